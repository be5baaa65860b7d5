/*
 * On a server, a per-frame Unity component advances an incremental ZDO ownership scan and, at a
 * configured interval, samples every ready peer's ping, traffic and send queue into a static table
 * keyed by peer uid. Socket statistics are tried first. If reading them throws, ping comes from an
 * RPC round trip for peers that sent a report, and traffic comes from the change in the RPC byte
 * counters. Each reading goes through Record, which smooths ping, attaches ZDO ownership and the
 * fresh client report, then hands the row to LagScore. Peers missing from a sample are dropped
 * from every per-peer store.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace LagWatch
{
    /// <summary>
    /// One row per peer, overwritten on each sample. Level is compared with its value before
    /// LagScore.Apply so that status changes are logged.
    /// </summary>
    internal class PeerStat
    {
        public long Uid;
        public string Name;
        public int Ping;
        public int PingAvg;
        public int MaxPing;
        public float OutBytesSec;
        public float InBytesSec;
        public int SendQueue;
        public int OwnedZdos;
        public float SampledAt;
        public string TopPrefabs = "";
        public byte PingLv, ZdoLv, FpsLv, QueueLv, TrafficLv, Level;
    }

    internal class PeerSampler : MonoBehaviour
    {
        /// <summary>
        /// Shared per-peer rows. An entry is removed as soon as a sample no longer sees that uid.
        /// </summary>
        internal static readonly Dictionary<long, PeerStat> Stats = new Dictionary<long, PeerStat>();
        private float _nextSample;
        private float _nextZdoScan;
        /// <summary>
        /// Per uid, the last RPC reading as sent bytes, received bytes and time in milliseconds.
        /// </summary>
        private static readonly Dictionary<long, long[]> RpcBytes = new Dictionary<long, long[]>();
        /// <summary>
        /// Uids whose first counter movement has been logged. A uid is cleared when its peer
        /// leaves, so a rejoining peer logs again.
        /// </summary>
        private static readonly HashSet<long> _counterLogged = new HashSet<long>();
        private bool _scanErrorLogged;
        private static bool _socketStatsErrorLogged;

        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            float now = Time.realtimeSinceStartup;
            if (LagWatchRpc.HasSubscribers) ServerMonitor.OnFrame(Time.unscaledDeltaTime);
            try
            {
                // A running scan advances by one Step per frame instead of restarting. A new scan
                // starts only when its data is consumed: at once if no data exists yet, otherwise
                // after the interval.
                if (ZdoOwnership.Scanning)
                    ZdoOwnership.Step(20000);
                else if (ZdoScanNeeded() && (!ZdoOwnership.HasData || now >= _nextZdoScan))
                {
                    _nextZdoScan = now + Plugin.ZdoScanIntervalSec.Value;
                    ZdoOwnership.BeginScan();
                }
            }
            catch (Exception e)
            {
                // The scan is aborted so a later frame can start fresh. Only the first failure is
                // logged.
                ZdoOwnership.Abort();
                if (!_scanErrorLogged)
                {
                    _scanErrorLogged = true;
                    Plugin.Log.LogError($"[LagWatch] ZDO scan failed (peer sampling continues): {e}");
                }
            }
            // Sampling is outside the try, so it still runs after a failed scan.
            if (now >= _nextSample)
            {
                // The next deadline counts from now, not from the previous deadline, so a late
                // frame shifts all later samples.
                _nextSample = now + Plugin.SampleIntervalSec.Value;
                Sample(now);
                if (LagWatchRpc.HasSubscribers) ServerMonitor.Sample(now);
                LagWatchRpc.PushSnapshots();
            }
        }

        private static bool ZdoScanNeeded()
        {
            return LagWatchRpc.HasSubscribers || ServerHealth.Active || Plugin.AutoWarnEnabled.Value
                || Plugin.LogSamples.Value;
        }

        private static void Sample(float now)
        {
            var seen = new HashSet<long>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                int rtt = 0;
                int queue = 0;
                float outBps = 0f, inBps = 0f;
                try
                {
                    peer.m_socket.GetConnectionQuality(out _, out _, out rtt, out outBps, out inBps);
                    queue = peer.m_socket.GetSendQueueSize();
                }
                catch (Exception e)
                {
                    if (!_socketStatsErrorLogged)
                    {
                        _socketStatsErrorLogged = true;
                        Plugin.Log.LogWarning("[LagWatch] socket stats unavailable (ping measured via RPC; traffic/queue shown as 0): " + e.Message);
                    }
                    // Only measure peers that sent a report.
                    if (ClientReportStore.Reports.ContainsKey(peer.m_uid)) rtt = LagWatchRpc.PingAndGetRtt(peer.m_uid);
                    // If only GetSendQueueSize threw, rtt keeps the socket value unless the peer
                    // has a report. Queue stays 0 either way.
                    RpcTraffic(peer, now, out outBps, out inBps);
                }
                Record(peer.m_uid, peer.m_playerName, rtt, outBps, inBps, queue, now, seen, false);
            }
            // The host is not in GetPeers(); add their own machine as a row.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null && ZRoutedRpc.instance != null)
                Record(ZRoutedRpc.instance.GetServerPeerID(), Player.m_localPlayer.GetPlayerName(), 0, 0f, 0f, 0, now, seen, true);
            // Removals are collected first because changing Stats while enumerating its Keys would
            // throw.
            var gone = new List<long>();
            foreach (long uid in Stats.Keys)
                if (!seen.Contains(uid)) gone.Add(uid);
            foreach (long uid in gone)
            {
                Stats.Remove(uid);
                RpcBytes.Remove(uid);
                _counterLogged.Remove(uid);
                ClientReportStore.Reports.Remove(uid);
                LagWatchRpc.ForgetWarn(uid);
            }
        }

        // RpcSocket's counters, in bytes per second between samples.
        private static void RpcTraffic(ZNetPeer peer, float now, out float outBps, out float inBps)
        {
            outBps = inBps = 0f;
            if (peer.m_rpc == null) return;
            long sent = peer.m_rpc.m_sentData;
            long recv = peer.m_rpc.m_recvData;
            long mono = (long)(now * 1000f);
            long[] prev;
            // A rate needs a previous reading, time that has moved forward and counters that have
            // not decreased; otherwise both rates stay 0. Example: sent 10000 to 15000 bytes over
            // 2500 ms gives 2000 B/s.
            if (RpcBytes.TryGetValue(peer.m_uid, out prev) && mono > prev[2] && sent >= prev[0] && recv >= prev[1])
            {
                float dtSec = (mono - prev[2]) / 1000f;
                outBps = (sent - prev[0]) / dtSec;
                inBps = (recv - prev[1]) / dtSec;
            }
            // The baseline is replaced even when no rate was computed, so after a counter reset
            // the next sample measures from here.
            RpcBytes[peer.m_uid] = new[] { sent, recv, mono };
            // Logged once per uid, on the first sample whose counters differ from the previous
            // one.
            if (prev != null && !_counterLogged.Contains(peer.m_uid) && (sent != prev[0] || recv != prev[1]))
            {
                _counterLogged.Add(peer.m_uid);
                Plugin.Log.LogInfo($"[LagWatch] rpc counters {peer.m_playerName}: sent {prev[0]}->{sent} B, recv {prev[1]}->{recv} B over {(mono - prev[2]) / 1000f:F1}s");
            }
        }

        private static void Record(long uid, string name, int ping, float outBps, float inBps, int queue,
            float now, HashSet<long> seen, bool isHost)
        {
            bool first = !Stats.TryGetValue(uid, out PeerStat s);
            if (first)
            {
                s = new PeerStat { Uid = uid };
                Stats[uid] = s;
            }
            seen.Add(uid);
            // A new peer counts as level 0, so any nonzero first level is logged as a change.
            int oldLevel = first ? 0 : s.Level;
            s.Name = name;
            s.Ping = ping;
            // Exponential average weighting the new ping 0.4. Example: average 100 and ping 200
            // give 60 + 80 = 140.
            s.PingAvg = first ? ping : Mathf.RoundToInt(s.PingAvg * 0.6f + ping * 0.4f);
            // The maximum never decays while the row exists.
            s.MaxPing = Mathf.Max(s.MaxPing, ping);
            s.OutBytesSec = outBps;
            s.InBytesSec = inBps;
            s.SendQueue = queue;
            ZdoOwnership.OwnerInfo own;
            s.OwnedZdos = ZdoOwnership.Owners.TryGetValue(uid, out own) ? own.Count : 0;
            s.TopPrefabs = ZdoOwnership.TopPrefabs(uid, 3);
            s.SampledAt = now;
            ClientReport report = ClientReportStore.GetFresh(uid, now);
            LagScore.Apply(s, report);
            if (Plugin.LogSamples.Value)
                Plugin.Log.LogInfo($"[LagWatch] {s.Name}({s.Uid}) lv={s.Level} ping={s.PingAvg}ms out={s.OutBytesSec:F0}B/s in={s.InBytesSec:F0}B/s queue={s.SendQueue} zdo={s.OwnedZdos} fps={(report != null ? report.AvgFps.ToString("F0") : "n/a")} top=[{s.TopPrefabs}]");
            if (s.Level != oldLevel)
                Plugin.Log.LogInfo($"[LagWatch] {s.Name}({s.Uid}) status {oldLevel} -> {s.Level} (ping={s.PingAvg}ms zdo={s.OwnedZdos} queue={s.SendQueue / 1024}KB)");
            // The host row is never warned. TryWarn is called on every sample while the level
            // stays 2.
            if (s.Level == 2 && Plugin.AutoWarnEnabled.Value && !isHost)
                LagWatchRpc.TryWarn(uid, true);
        }
    }
}
