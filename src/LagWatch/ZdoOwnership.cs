/*
 * Spreads a count of ZDOs over many frames. BeginScan copies the current list and starts new
 * dictionaries. Each Step(max) counts up to max more entries by owner and by prefab. The step that
 * reaches the end swaps the new dictionaries into the public fields and records the total and the
 * time spent. Abort drops a scan in progress. TopPrefabs reads only the published figures.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace LagWatch
{
    // Counts the world's ZDOs per owner and per prefab, a slice per frame. The objects are taken at the start of
    // a scan; the figures of the last finished scan stay in place until the next one finishes.
    internal static class ZdoOwnership
    {
        internal class OwnerInfo
        {
            public int Count;
            public readonly Dictionary<int, int> Prefabs = new Dictionary<int, int>();
        }

        internal static Dictionary<long, OwnerInfo> Owners = new Dictionary<long, OwnerInfo>();
        internal static Dictionary<int, int> GlobalPrefabs = new Dictionary<int, int>();
        internal static int TotalZdos;
        internal static int LastScanMs;
        internal static bool HasData;

        private static List<ZDO> _pending;
        private static int _pos;
        private static Dictionary<long, OwnerInfo> _owners;
        private static Dictionary<int, int> _global;
        private static readonly Stopwatch Watch = new Stopwatch();

        internal static bool Scanning => _pending != null;

        internal static void BeginScan()
        {
            // The list is copied, so changes to ZDOMan's dictionary between steps don't affect the
            // scan.
            _pending = new List<ZDO>(ZDOMan.instance.m_objectsByID.Values);
            _pos = 0;
            _owners = new Dictionary<long, OwnerInfo>();
            _global = new Dictionary<int, int>();
            Watch.Reset();
        }

        /// <summary>
        /// Step may be called only between BeginScan and the end of that scan, while Scanning is
        /// true, because it reads _pending.
        /// </summary>
        internal static void Step(int max)
        {
            // The watch runs only inside Step, so LastScanMs counts the work itself and not the
            // frames between steps.
            Watch.Start();
            // For example, at position 900 with max 500 and 1200 objects, this step ends at 1200
            // and finishes the scan.
            int end = Mathf.Min(_pos + max, _pending.Count);
            for (; _pos < end; _pos++)
            {
                ZDO z = _pending[_pos];
                int prefab = z.GetPrefab();
                OwnerInfo info;
                if (!_owners.TryGetValue(z.GetOwner(), out info)) _owners[z.GetOwner()] = info = new OwnerInfo();
                info.Count++;
                int n;
                info.Prefabs.TryGetValue(prefab, out n);
                info.Prefabs[prefab] = n + 1;
                _global.TryGetValue(prefab, out n);
                _global[prefab] = n + 1;
            }
            Watch.Stop();
            if (_pos < _pending.Count) return;
            // Whole dictionaries are replaced, so readers see either the last full scan or the new
            // one, never a partial count.
            Owners = _owners;
            GlobalPrefabs = _global;
            TotalZdos = _pending.Count;
            LastScanMs = (int)Watch.ElapsedMilliseconds;
            HasData = true;
            _pending = null;
        }

        internal static void Abort() { _pending = null; }

        internal static string TopPrefabs(long uid, int n)
        {
            OwnerInfo info;
            // An owner that wasn't in the last finished scan gives an empty string.
            if (!Owners.TryGetValue(uid, out info)) return "";
            var list = new List<KeyValuePair<int, int>>(info.Prefabs);
            // Entries are sorted by count, highest first. The order among equal counts isn't
            // fixed.
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            var parts = new List<string>();
            for (int i = 0; i < list.Count && i < n; i++)
            {
                // When there is no scene or the prefab is unknown, the numeric key is shown
                // instead of a name.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(list[i].Key) : null;
                parts.Add((prefab != null ? prefab.name : list[i].Key.ToString()) + " " + list[i].Value);
            }
            return string.Join(", ", parts);
        }
    }
}
