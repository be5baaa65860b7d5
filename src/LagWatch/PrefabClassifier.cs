/*
 * Classifies networked objects by prefab and uses that for admin-triggered server cleanups. A
 * clear is two-step: Preview counts what would go and issues a one-use token bound to the admin,
 * then TryRun checks that token, collects again and destroys the objects over several frames in a
 * coroutine. A memory cleanup unloads unused assets and forces a garbage collection, reporting
 * memory before and after. Both jobs share one busy flag and send results back through
 * AdminActionRpc.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LagWatch
{
    internal enum PrefabKind { None, Built, Monster, Item, Debris }

    // Categorises a prefab by the major Component it carries.
    // A prefab's component set never changes at runtime, so results are cached.
    internal static class PrefabClassifier
    {
        /// <summary>
        /// Keyed by prefab hash; a hash with no prefab in the scene is cached as None too.
        /// </summary>
        private static readonly Dictionary<int, PrefabKind> Cache = new Dictionary<int, PrefabKind>();

        internal static PrefabKind Classify(int prefabHash)
        {
            PrefabKind kind;
            if (Cache.TryGetValue(prefabHash, out kind)) return kind;
            // Returned uncached, so the lookup is retried once the scene exists.
            if (ZNetScene.instance == null) return PrefabKind.None;
            GameObject p = ZNetScene.instance.GetPrefab(prefabHash);
            kind = p != null ? ClassifyPrefab(p) : PrefabKind.None;
            Cache[prefabHash] = kind;
            return kind;
        }

        /// <summary>
        /// Checks run in order and the first match wins: anything with a Piece, Container or
        /// TombStone is Built whatever else it has, and players, traders and fish are excluded
        /// before the Character and ItemDrop checks could match them.
        /// </summary>
        private static PrefabKind ClassifyPrefab(GameObject p)
        {
            if (p.GetComponent<Piece>() != null || p.GetComponent<Container>() != null || p.GetComponent<TombStone>() != null)
                return PrefabKind.Built;
            if (p.GetComponent<Player>() != null || p.GetComponent<Trader>() != null || p.GetComponent<Fish>() != null)
                return PrefabKind.None;
            var character = p.GetComponent<Character>();
            if (character != null) return IsHostile(character) ? PrefabKind.Monster : PrefabKind.None;
            if (p.GetComponent<ItemDrop>() != null) return PrefabKind.Item;
            if (p.GetComponent<Ragdoll>() != null) return PrefabKind.Debris;
            var zn = p.GetComponent<ZNetView>();
            // Debris here means non-persistent objects that time out on their own, other than
            // projectiles.
            if (zn != null && !zn.m_persistent && p.GetComponent<TimedDestruction>() != null && p.GetComponent<Projectile>() == null)
                return PrefabKind.Debris;
            return PrefabKind.None;
        }

        private static bool IsHostile(Character c)
        {
            // Bosses never count as monsters, whatever their faction.
            if (c.m_boss) return false;
            switch (c.m_faction)
            {
                case Character.Faction.ForestMonsters: case Character.Faction.Undead:
                case Character.Faction.Demon: case Character.Faction.MountainMonsters:
                case Character.Faction.SeaMonsters: case Character.Faction.PlainsMonsters:
                case Character.Faction.MistlandsMonsters: case Character.Faction.Dverger:
                case Character.Faction.AshlandsMonsters:
                    return true;
                default: return false;
            }
        }
    }

    internal class ClearCounts
    {
        public int Items;
        public int Monsters;
        public int Debris;
    }

    internal class ServerMaintenance : MonoBehaviour
    {
        internal static ServerMaintenance Instance;
        /// <summary>
        /// Result codes returned by TryRun and TryCleanMemory and passed on in the result RPCs.
        /// </summary>
        internal const int ClearOk = 0, ClearExpired = 1, ClearBusy = 2, ClearDisabled = 3;
        private const float TokenLifeSec = 60f;
        private const float ClearCooldownSec = 30f;
        private const float MemCooldownSec = 60f;
        /// <summary>
        /// Starting far in the past lets the first run pass the cooldown check.
        /// </summary>
        private float _lastClear = -999f;
        private float _lastMem = -999f;
        private string _token;
        private long _tokenOwner;
        private float _tokenAt;
        /// <summary>
        /// Set while either coroutine runs, so a clear and a memory cleanup never overlap.
        /// </summary>
        private bool _busy;

        private void Awake() { Instance = this; }

        /// <summary>
        /// A new token replaces any earlier one, so only the latest preview can be run. With
        /// clearing disabled or no ZDOMan, counts are zero and the token is empty.
        /// </summary>
        internal ClearCounts Preview(long admin, out string token)
        {
            token = "";
            var counts = new ClearCounts();
            if (!Plugin.AllowServerClear.Value || ZDOMan.instance == null) return counts;
            List<ZDOID> items, monsters, debris;
            Collect(out items, out monsters, out debris);
            counts.Items = items.Count; counts.Monsters = monsters.Count; counts.Debris = debris.Count;
            token = Guid.NewGuid().ToString("N");
            _token = token; _tokenOwner = admin; _tokenAt = Time.realtimeSinceStartup;
            return counts;
        }

        internal int TryRun(long admin, string token, out ClearCounts counts)
        {
            counts = new ClearCounts();
            if (!Plugin.AllowServerClear.Value) return ClearDisabled;
            float now = Time.realtimeSinceStartup;
            // The token must match, belong to the same admin and be at most 60 seconds old; the
            // busy and cooldown check comes after, and a busy result leaves the token usable.
            if (string.IsNullOrEmpty(_token) || token != _token || admin != _tokenOwner || now - _tokenAt > TokenLifeSec)
                return ClearExpired;
            if (_busy || now - _lastClear < ClearCooldownSec) return ClearBusy;
            // Cleared only once the run is accepted, so each token works once.
            _token = null;
            _lastClear = now;
            List<ZDOID> items, monsters, debris;
            // Collects afresh, so the counts can differ from the preview.
            Collect(out items, out monsters, out debris);
            counts.Items = items.Count; counts.Monsters = monsters.Count; counts.Debris = debris.Count;
            _busy = true;
            StartCoroutine(RunClear(admin, items, monsters, debris));
            return ClearOk;
        }

        private System.Collections.IEnumerator RunClear(long admin, List<ZDOID> items, List<ZDOID> monsters, List<ZDOID> debris)
        {
            int doneItems = 0, doneMonsters = 0, doneDebris = 0;
            // At least 10 objects per frame; the counter carries across the three lists, so one
            // frame can mix kinds.
            int batch = Mathf.Max(10, Plugin.ClearBatchPerFrame.Value);
            int inBatch = 0;
            foreach (var id in items)
            {
                if (DestroyZdo(id, false)) doneItems++;
                if (++inBatch >= batch) { inBatch = 0; yield return null; }
            }
            foreach (var id in monsters)
            {
                // Tamed state is checked again because it may have changed between collection and
                // this frame.
                if (DestroyZdo(id, true)) doneMonsters++;
                if (++inBatch >= batch) { inBatch = 0; yield return null; }
            }
            foreach (var id in debris)
            {
                if (DestroyZdo(id, false)) doneDebris++;
                if (++inBatch >= batch) { inBatch = 0; yield return null; }
            }
            _busy = false;
            Plugin.Log.LogInfo($"[LagWatch] server clear by admin peer {admin}: items={doneItems} monsters={doneMonsters} debris={doneDebris}");
            AdminActionRpc.SendClearResult(admin, ClearOk, doneItems, doneMonsters, doneDebris);
        }

        private static bool DestroyZdo(ZDOID id, bool recheckTamed)
        {
            // An object already gone is skipped and not counted.
            ZDO z = ZDOMan.instance?.GetZDO(id);
            if (z == null) return false;
            if (recheckTamed && z.GetBool(ZDOVars.s_tamed, false)) return false;
            // This session becomes owner before the destroy is issued.
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
            return true;
        }

        private static void Collect(out List<ZDOID> items, out List<ZDOID> monsters, out List<ZDOID> debris)
        {
            items = new List<ZDOID>();
            monsters = new List<ZDOID>();
            debris = new List<ZDOID>();
            if (ZDOMan.instance == null || ZNetScene.instance == null) return;
            foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values)
            {
                switch (PrefabClassifier.Classify(z.GetPrefab()))
                {
                    case PrefabKind.Item:
                        items.Add(z.m_uid);
                        break;
                    case PrefabKind.Debris:
                        debris.Add(z.m_uid);
                        break;
                    case PrefabKind.Monster:
                        // Tamed monsters are left out here as well as at destroy time.
                        if (!z.GetBool(ZDOVars.s_tamed, false)) monsters.Add(z.m_uid);
                        break;
                }
            }
        }

        internal int TryCleanMemory(long admin)
        {
            float now = Time.realtimeSinceStartup;
            // Allows one cleanup per 60 seconds and refuses while a clear is running.
            if (_busy || now - _lastMem < MemCooldownSec) return ClearBusy;
            _lastMem = now;
            _busy = true;
            StartCoroutine(RunCleanMemory(admin));
            return ClearOk;
        }

        private System.Collections.IEnumerator RunCleanMemory(long admin)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            float wsBefore, heapBefore;
            ServerMonitor.ReadMemory(out wsBefore, out heapBefore);
            ServerHealth.ClearErrorTable();
            // Waits frame by frame until the unload finishes before collecting.
            var unload = Resources.UnloadUnusedAssets();
            while (!unload.isDone) yield return null;
            GC.Collect();
            yield return null;
            // The after reading waits one more frame and one real-time second, which unscaled time
            // keeps independent of game speed.
            yield return new WaitForSecondsRealtime(1f);
            float wsAfter, heapAfter;
            ServerMonitor.ReadMemory(out wsAfter, out heapAfter);
            sw.Stop();
            _busy = false;
            Plugin.Log.LogInfo($"[LagWatch] memory cleanup by admin peer {admin}: process {wsBefore:F0}MB -> {wsAfter:F0}MB, managed heap {heapBefore:F0}MB -> {heapAfter:F0}MB, {sw.Elapsed.TotalSeconds:F1}s");
            AdminActionRpc.SendMemResult(admin, ClearOk, wsBefore, wsAfter, heapBefore, heapAfter, (float)sw.Elapsed.TotalSeconds);
        }
    }
}
