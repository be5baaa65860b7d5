/*
 * Grades a peer's ping, owned ZDOs, send queue, traffic and client FPS as 0, 1 or 2 against
 * configured thresholds, and sets Level to the worst of them.
 */
using UnityEngine;

namespace LagWatch
{
    internal static class LagScore
    {
        internal static void Apply(PeerStat s, ClientReport report)
        {
            s.PingLv = High(s.PingAvg, Plugin.PingWarnMs.Value, Plugin.PingBadMs.Value);
            s.ZdoLv = High(s.OwnedZdos, Plugin.ZdoWarn.Value, Plugin.ZdoBad.Value);
            s.QueueLv = High(s.SendQueue / 1024f, Plugin.QueueWarnKB.Value, Plugin.QueueBadKB.Value);
            s.TrafficLv = High((s.OutBytesSec + s.InBytesSec) / 1024f, Plugin.TrafficWarnKBs.Value, Plugin.TrafficBadKBs.Value);
            // FPS grades 0 with no report or no positive average, since lower FPS is worse and a
            // missing 0 would otherwise grade as bad.
            s.FpsLv = (report != null && report.AvgFps > 0f) ? Low(report.AvgFps, Plugin.FpsWarn.Value, Plugin.FpsBad.Value) : (byte)0;
            s.Level = (byte)Mathf.Max(s.PingLv, s.ZdoLv, s.QueueLv, s.TrafficLv, s.FpsLv);
        }

        internal static byte High(float v, float warn, float bad) { return v >= bad ? (byte)2 : v >= warn ? (byte)1 : (byte)0; }
        private static byte Low(float v, float warn, float bad) { return v <= bad ? (byte)2 : v <= warn ? (byte)1 : (byte)0; }
    }
}
