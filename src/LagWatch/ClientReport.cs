/*
 * Keeps the latest client report per peer uid and hands it out only while it is recent.
 */
using System.Collections.Generic;

namespace LagWatch
{
    internal class ClientReport
    {
        public float AvgFps;
        public float MinFps;
        public int ModCount;
        public float ReceivedAt;
        public string Mods = "";
        public bool ItemsChecked;
        public int ForeignItems;
        public int UnverifiedItems;
        public string ForeignNames = "";
    }

    internal static class ClientReportStore
    {
        private const float StaleSec = 30f;
        internal static readonly Dictionary<long, ClientReport> Reports = new Dictionary<long, ClientReport>();

        /// <summary>
        /// Null when no report exists or it is over 30 seconds old; now must use ReceivedAt's
        /// clock, e.g. received at 100 and asked at 131 gives null.
        /// </summary>
        internal static ClientReport GetFresh(long uid, float now)
        {
            ClientReport r;
            if (Reports.TryGetValue(uid, out r) && now - r.ReceivedAt <= StaleSec) return r;
            return null;
        }
    }
}
