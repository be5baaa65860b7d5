/*
 * Carries one server health snapshot (CPU, memory, frame times, bandwidth, counts and 0 to 2
 * levels) and serialises it to and from a ZPackage.
 */
namespace LagWatch
{
    internal class ServerSnap
    {
        public bool Valid;
        public float CpuPct;
        public float MemMB;
        public float GcMB;
        public float FrameAvgMs;
        public float FrameMaxMs;
        public float OutKBs, InKBs, LimitKBs, UsePct;
        public byte BwLv;
        public int Hitches;
        public int Peers;
        public int Zdo;
        public int ScanMs;
        public int UptimeMin;
        public byte CpuLv, FrameLv, Level;

        /// <summary>
        /// Wire order differs from declaration order: LimitKBs, UsePct and BwLv go last, after
        /// Level, and Read must keep exactly that sequence and those types.
        /// </summary>
        internal void Write(ZPackage p)
        {
            p.Write(Valid);
            p.Write(CpuPct); p.Write(MemMB); p.Write(GcMB);
            p.Write(FrameAvgMs); p.Write(FrameMaxMs);
            p.Write(OutKBs); p.Write(InKBs);
            p.Write(Hitches); p.Write(Peers); p.Write(Zdo); p.Write(ScanMs); p.Write(UptimeMin);
            p.Write(CpuLv); p.Write(FrameLv); p.Write(Level);
            p.Write(LimitKBs); p.Write(UsePct); p.Write(BwLv);
        }

        internal static ServerSnap Read(ZPackage p)
        {
            // Initializer assignments run top to bottom, so each read lines up with its matching
            // write, types included.
            return new ServerSnap
            {
                Valid = p.ReadBool(), CpuPct = p.ReadSingle(), MemMB = p.ReadSingle(), GcMB = p.ReadSingle(),
                FrameAvgMs = p.ReadSingle(), FrameMaxMs = p.ReadSingle(),
                OutKBs = p.ReadSingle(), InKBs = p.ReadSingle(),
                Hitches = p.ReadInt(), Peers = p.ReadInt(), Zdo = p.ReadInt(), ScanMs = p.ReadInt(), UptimeMin = p.ReadInt(),
                CpuLv = p.ReadByte(), FrameLv = p.ReadByte(), Level = p.ReadByte(),
                LimitKBs = p.ReadSingle(), UsePct = p.ReadSingle(), BwLv = p.ReadByte()
            };
        }
    }
}
