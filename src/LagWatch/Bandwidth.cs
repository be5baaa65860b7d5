/*
 * Raises the per-player ZDO send budget on a server and summarises per-peer traffic. A Harmony
 * transpiler swaps the two fixed 10240-byte limits in ZDOMan.SendZDOs for calls to
 * Bandwidth.Budget, which turns the configured KB/s limit into bytes per send tick. Summarize and
 * Level compare the sampler's per-peer rates against that same limit. SnapRow flattens one peer's
 * stats and optional client report into a row written to and read from a ZPackage in a fixed
 * order.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace LagWatch
{
    /// <summary>
    /// One peer's server-measured network stats joined with what its client reported; the byte
    /// fields are 0 to 2 levels copied from PeerStat.
    /// </summary>
    internal class SnapRow
    {
        public long Uid;
        public string Name;
        public int PingAvg;
        public int PingMax;
        public float OutKBs;
        public float InKBs;
        public int QueueBytes;
        public int Zdo;
        public string Top;
        public bool Reported;
        public float AvgFps;
        public float MinFps;
        public int ModCount;
        public bool ItemsChecked;
        public int ForeignItems;
        public int UnverifiedItems;
        public string ForeignNames = "";
        public byte PingLv, ZdoLv, FpsLv, QueueLv, TrafficLv, Level;

        /// <summary>
        /// A null report leaves every client-side field at zero, false or empty and Reported false,
        /// so "no report" stays distinct from a report of zero FPS. Byte rates become KB, e.g.
        /// 51200 B/s gives 50 KB/s.
        /// </summary>
        internal static SnapRow From(PeerStat s, ClientReport r)
        {
            return new SnapRow
            {
                Uid = s.Uid, Name = s.Name ?? "",
                PingAvg = s.PingAvg, PingMax = s.MaxPing,
                OutKBs = s.OutBytesSec / 1024f, InKBs = s.InBytesSec / 1024f, QueueBytes = s.SendQueue,
                Zdo = s.OwnedZdos, Top = s.TopPrefabs ?? "",
                Reported = r != null,
                AvgFps = r != null ? r.AvgFps : 0f, MinFps = r != null ? r.MinFps : 0f,
                ModCount = r != null ? r.ModCount : 0,
                ItemsChecked = r != null && r.ItemsChecked,
                ForeignItems = r != null ? r.ForeignItems : 0, UnverifiedItems = r != null ? r.UnverifiedItems : 0,
                ForeignNames = r != null ? (r.ForeignNames ?? "") : "",
                PingLv = s.PingLv, ZdoLv = s.ZdoLv, FpsLv = s.FpsLv, QueueLv = s.QueueLv,
                TrafficLv = s.TrafficLv, Level = s.Level
            };
        }

        public float TrafficKBs { get { return OutKBs + InKBs; } }
        /// <summary>
        /// This order is the wire format: Read must consume the same types in the same sequence, so
        /// a new field has to be appended to both.
        /// </summary>
        internal void Write(ZPackage p)
        {
            p.Write(Uid); p.Write(Name);
            p.Write(PingAvg); p.Write(PingMax);
            p.Write(OutKBs); p.Write(InKBs);
            p.Write(QueueBytes); p.Write(Zdo);
            p.Write(Top);
            p.Write(Reported); p.Write(AvgFps); p.Write(MinFps);
            p.Write(ModCount); p.Write(ItemsChecked); p.Write(ForeignItems); p.Write(UnverifiedItems);
            p.Write(ForeignNames ?? "");
            p.Write(PingLv); p.Write(ZdoLv); p.Write(FpsLv); p.Write(QueueLv); p.Write(TrafficLv); p.Write(Level);
        }

        /// <summary>
        /// Initializer assignments run in written order, so these reads follow Write one for one.
        /// </summary>
        internal static SnapRow Read(ZPackage p)
        {
            return new SnapRow
            {
                Uid = p.ReadLong(), Name = p.ReadString(),
                PingAvg = p.ReadInt(), PingMax = p.ReadInt(),
                OutKBs = p.ReadSingle(), InKBs = p.ReadSingle(),
                QueueBytes = p.ReadInt(), Zdo = p.ReadInt(),
                Top = p.ReadString(),
                Reported = p.ReadBool(), AvgFps = p.ReadSingle(), MinFps = p.ReadSingle(),
                ModCount = p.ReadInt(), ItemsChecked = p.ReadBool(),
                ForeignItems = p.ReadInt(), UnverifiedItems = p.ReadInt(),
                ForeignNames = p.ReadString(),
                PingLv = p.ReadByte(), ZdoLv = p.ReadByte(), FpsLv = p.ReadByte(), QueueLv = p.ReadByte(),
                TrafficLv = p.ReadByte(), Level = p.ReadByte()
            };
        }
    }

    internal static class Bandwidth
    {
        /// <summary>
        /// Bytes per send tick; at 20 ticks a second this is 10240 * 20 / 1024 = 200 KB/s, the
        /// value of VanillaLimitKBs.
        /// </summary>
        internal const int VanillaBudget = 10240;
        internal const int SendHz = 20;
        internal const float VanillaLimitKBs = VanillaBudget * SendHz / 1024f;
        private static int _lastBudget;

        /// <summary>
        /// Called from the patched SendZDOs on each send, so it takes no arguments and stays cheap.
        /// Clients, a missing ZNet or a limit of 0 or less keep the vanilla budget, and the result
        /// never drops below it: 400 KB/s gives 400 * 1024 / 20 = 20480 bytes, while 100 KB/s gives
        /// 5120, raised to 10240.
        /// </summary>
        internal static int Budget()
        {
            int limitKBs = Plugin.SendLimitKBs.Value;
            if (limitKBs <= 0 || ZNet.instance == null || !ZNet.instance.IsServer()) return VanillaBudget;
            int budget = Mathf.Max(VanillaBudget, limitKBs * 1024 / SendHz);
            // Logs only when the budget changes, not on every tick.
            if (budget != _lastBudget)
            {
                _lastBudget = budget;
                Plugin.Log.LogInfo($"[LagWatch] ZDO send budget per player: {VanillaBudget}B -> {budget}B per tick (about {budget * SendHz / 1024}KB/s)");
            }
            return budget;
        }

        internal static float PeerLimitKBs() { return Budget() * SendHz / 1024f; }

        /// <summary>
        /// Out, in and queue are summed over all peers, but usePct is the highest single peer's
        /// outgoing rate against the per-peer limit; peers at 50 and 150 KB/s with a 200 limit give
        /// 75%.
        /// </summary>
        internal static void Summarize(out float outKBs, out float inKBs, out float queueKB, out float usePct)
        {
            outKBs = inKBs = queueKB = usePct = 0f;
            float limit = PeerLimitKBs();
            foreach (var s in PeerSampler.Stats.Values)
            {
                float outK = s.OutBytesSec / 1024f;
                outKBs += outK;
                inKBs += s.InBytesSec / 1024f;
                queueKB += s.SendQueue / 1024f;
                usePct = Mathf.Max(usePct, outK / limit * 100f);
            }
        }

        /// <summary>
        /// Thresholds are inclusive: 69.9% is 0, 70% is 1, 90% is 2.
        /// </summary>
        internal static byte Level(float usePct) { return usePct >= 90f ? (byte)2 : usePct >= 70f ? (byte)1 : (byte)0; }
    }

    [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
    [HarmonyPriority(Priority.First)]
    [HarmonyBefore("VitByr.VBNetTweaks", "DIT.BetterNetworking10")]
    internal static class ZdoSendBudgetPatch
    {
        /// <summary>
        /// Patches only when exactly two ldc.i4 10240 instructions exist; any other count leaves
        /// the method as is. Each match becomes a call to Budget, which also pushes one int, so the
        /// stack stays balanced.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int found = 0;
            foreach (var c in code)
                if (c.opcode == OpCodes.Ldc_I4 && c.operand is int && (int)c.operand == Bandwidth.VanillaBudget) found++;
            if (found != 2)
            {
                Plugin.Log.LogWarning($"[LagWatch] ZDOMan.SendZDOs layout changed (found {found} send-limit constants, expected 2); send limit setting disabled.");
                return code;
            }
            var target = AccessTools.Method(typeof(Bandwidth), "Budget");
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode == OpCodes.Ldc_I4 && code[i].operand is int && (int)code[i].operand == Bandwidth.VanillaBudget)
                {
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = target;
                }
            }
            return code;
        }
    }
}
