/*
 * Collects the server's own figures for the panel. OnFrame adds each frame's time into running
 * totals. Sample turns the totals gathered since the previous sample into a new ServerSnap, clears
 * them, and publishes the snap as Current. CPU use is the change in process CPU time between two
 * samples, so the first sample has no CPU figure. The snap also takes peer, ZDO and bandwidth
 * figures from other classes and folds three levels into one.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace LagWatch
{
    // The server's own status for the panel's server bar. Frames are only counted and samples only taken
    // while an admin watches.
    internal static class ServerMonitor
    {
        internal static ServerSnap Current = new ServerSnap();
        private static int _frames, _hitches;
        private static float _sumDt, _maxDt;
        private static double _lastCpuSec = -1;
        private static float _lastSampleAt;

        internal static void OnFrame(float dt)
        {
            _frames++;
            _sumDt += dt;
            if (dt > _maxDt) _maxDt = dt;
            // A hitch is a frame at or over the configured limit in milliseconds. With a limit of
            // 50, a 0.06 s frame (60 ms) counts and a 0.04 s frame does not.
            if (dt * 1000f >= Plugin.DiagHitchMs.Value) _hitches++;
        }

        internal static void Sample(float now)
        {
            var s = new ServerSnap();
            double cpuSec;
            using (Process proc = Process.GetCurrentProcess()) cpuSec = proc.TotalProcessorTime.TotalSeconds;
            // This needs an earlier reading and a later time. The first call only stores the
            // baseline and sets neither CpuPct nor Valid.
            if (_lastCpuSec >= 0 && now > _lastSampleAt)
            {
                // The result is process CPU seconds per wall-clock second. For example, 3 s of CPU
                // over a 2 s interval gives 150, so with several cores the figure can go above
                // 100.
                s.CpuPct = (float)((cpuSec - _lastCpuSec) / (now - _lastSampleAt) * 100.0);
                s.Valid = true;
            }
            _lastCpuSec = cpuSec;
            _lastSampleAt = now;
            ReadMemory(out s.MemMB, out s.GcMB);
            s.FrameAvgMs = _frames > 0 ? _sumDt / _frames * 1000f : 0f;
            s.FrameMaxMs = _maxDt * 1000f;
            s.Hitches = _hitches;
            // The totals are cleared only after they are copied, so the next sample covers only
            // the frames since this one.
            _frames = _hitches = 0;
            _sumDt = _maxDt = 0f;
            s.Peers = PeerSampler.Stats.Count;
            s.Zdo = ZdoOwnership.TotalZdos;
            s.ScanMs = ZdoOwnership.LastScanMs;
            s.UptimeMin = (int)(now / 60f);
            Bandwidth.Summarize(out s.OutKBs, out s.InKBs, out _, out s.UsePct);
            s.LimitKBs = Bandwidth.PeerLimitKBs();
            s.BwLv = Bandwidth.Level(s.UsePct);
            s.CpuLv = LagScore.High(s.CpuPct, Plugin.ServerCpuWarn.Value, Plugin.ServerCpuBad.Value);
            s.FrameLv = LagScore.High(s.FrameAvgMs, Plugin.ServerFrameWarnMs.Value, Plugin.ServerFrameBadMs.Value);
            // The overall level is the worst of the CPU, frame and bandwidth levels.
            s.Level = (byte)Mathf.Max(s.CpuLv, s.FrameLv, s.BwLv);
            Current = s;
        }

        internal static void ReadMemory(out float workingSetMB, out float managedMB)
        {
            using (Process proc = Process.GetCurrentProcess()) workingSetMB = proc.WorkingSet64 / 1048576f;
            managedMB = GC.GetTotalMemory(false) / 1048576f;
        }
    }
}
