/*
 * Defines the LagWatch protocol over Valheim's routed RPCs and keeps the server's per-session
 * state for it. When a game starts, all session state is cleared before the handlers are
 * registered, so subscribers, cooldowns, RTT entries and reports never carry over. Clients send
 * reports and answer pings; the server stores reports in ClientReportStore, reads peer stats from
 * PeerSampler and pushes snapshots to subscribed admins. Admin requests other than unsubscribing
 * are acted on only after the protocol string matches and AdminGate confirms the sender, and the
 * replies flow back to the admin's LagPanel.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LagWatch;

/// <summary>Custom routed RPCs between clients and the server.
/// Clients report their FPS, mod list and item check results; the server keeps them per peer.
/// Admins subscribe to snapshots (server stats + one row per peer), can request a peer's mod list,
/// send lag notices to players and toggle automatic warnings. The server also measures per-peer
/// round-trip times with a ping/pong pair. Every package starts with the protocol version.</summary>
[HarmonyPatch]
internal static class LagWatchRpc
{
    private const string RpcReport = "LagWatch.Report";
    private const string RpcSubscribe = "LagWatch.Subscribe";
    private const string RpcSnapshot = "LagWatch.Snapshot";
    private const string RpcWarn = "LagWatch.Warn";
    private const string RpcWarnAck = "LagWatch.WarnAck";
    private const string RpcNotice = "LagWatch.Notice";
    private const string RpcSetAuto = "LagWatch.SetAuto";
    private const string RpcDetail = "LagWatch.Detail";
    private const string RpcDetailReply = "LagWatch.DetailReply";
    private const string RpcReportAck = "LagWatch.ReportAck";
    private const string RpcPing = "LagWatch.Ping";
    private const string RpcPong = "LagWatch.Pong";

    /// <summary>
    /// Result codes returned by TryWarn and passed back to the requesting admin in WarnAck.
    /// </summary>
    internal const int WarnSent = 0;
    internal const int WarnCooldown = 1;
    internal const int WarnNoMod = 2;

    /// <summary>
    /// ServerAcked turns true on a client once the server acknowledges its first report; Session is
    /// incremented on every reset, so each game start gets a distinct number.
    /// </summary>
    internal static bool ServerAcked;
    internal static int Session;

    /// <summary>
    /// Server-side collections keyed by peer uid: admins receiving snapshots, the time of each
    /// peer's last notice for the cooldown, and per-peer ping state.
    /// </summary>
    private static readonly HashSet<long> Subscribers = new HashSet<long>();
    private static readonly Dictionary<long, float> LastWarn = new Dictionary<long, float>();
    private static readonly Dictionary<long, RttState> Rtt = new Dictionary<long, RttState>();

    private sealed class RttState
    {
        /// <summary>
        /// Seq numbers the most recent ping; only a pong echoing this value is timed against
        /// SentAt.
        /// </summary>
        public int Seq;
        public float SentAt;   // Time.realtimeSinceStartup
        public int LastMs;     // RTT of the last successful round-trip (init 0). Late Pong from the previous round → Seq is used to ignore them
    }

    /// <summary>
    /// Runs before the handlers are registered on each game start, so no state from a previous
    /// session leaks into the new one.
    /// </summary>
    private static void ResetSession()
    {
        Subscribers.Clear();
        LastWarn.Clear();
        Rtt.Clear();
        ClientReportStore.Reports.Clear();
        PeerSampler.Stats.Clear();
        ServerAcked = false;
        Session++;
    }
    /// <summary>
    /// Drops both per-peer entries for one uid; otherwise they would stay until the next session
    /// reset.
    /// </summary>
    internal static void ForgetWarn(long uid) { LastWarn.Remove(uid); Rtt.Remove(uid); }

    // =================== RTT measurement ===================

    /// <summary>Returns the last measured round-trip time in ms (0 until one has completed) and sends a
    /// new ping to the peer.</summary>
    internal static int PingAndGetRtt(long uid)
    {
        RttState st;
        // A peer seen for the first time gets a zeroed state, so the first call reports 0.
        if (!Rtt.TryGetValue(uid, out st)) { st = new RttState(); Rtt[uid] = st; }
        // The returned value comes from the previous round, so it lags one ping behind: the first
        // call returns 0, and the second returns what the first pong measured if that pong arrived
        // before this call.
        int report = st.LastMs;
        // Bumping Seq before sending makes any pong still in flight for an older ping stale, and
        // OnPong ignores it.
        st.Seq++;
        st.SentAt = Time.realtimeSinceStartup;
        var p = NewPackage();
        p.Write(st.Seq);
        ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcPing, p);
        return report;
    }

    private static void OnPing(long sender, ZPackage p)
    {
        try
        {
            if (!VersionOk(p)) return;
            // Runs on the pinged client, which echoes the sequence number unchanged to the server
            // and does no timing itself.
            int seq = p.ReadInt();
            var back = NewPackage();
            back.Write(seq);
            ToServer(RpcPong, back);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] ping failed (ignored): {ex.Message}"); }
    }

    private static void OnPong(long sender, ZPackage p)
    {
        if (!IsServer) return;
        try
        {
            if (!VersionOk(p)) return;
            int seq = p.ReadInt();
            RttState st;
            // Only a pong for the latest Seq counts. Example: SentAt 100.000 s and a pong at
            // 100.0423 s give 42.3 ms, rounded to 42; results are clamped to 0–10000 ms.
            if (Rtt.TryGetValue(sender, out st) && st.Seq == seq)
                st.LastMs = Mathf.Clamp(Mathf.RoundToInt((Time.realtimeSinceStartup - st.SentAt) * 1000f), 0, 10000);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] pong failed (ignored): {ex.Message}"); }
    }

    /// <summary>
    /// Harmony postfix on Game.Start; the handlers rely on ZRoutedRpc.instance being set at this
    /// point, and AdminGate and AdminActionRpc are registered here too, so all LagWatch RPCs come
    /// up together.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    [HarmonyPostfix]
    private static void RegisterHandlers()
    {
        ResetSession();
        var r = ZRoutedRpc.instance;
        r.Register<ZPackage>(RpcPing, OnPing);
        r.Register<ZPackage>(RpcPong, OnPong);
        r.Register<ZPackage>(RpcReportAck, OnReportAck);
        r.Register<ZPackage>(RpcReport, OnReport);
        r.Register<ZPackage>(RpcSubscribe, OnSubscribe);
        r.Register<ZPackage>(RpcSnapshot, OnSnapshot);
        r.Register<ZPackage>(RpcWarn, OnWarn);
        r.Register<ZPackage>(RpcWarnAck, OnWarnAck);
        r.Register<ZPackage>(RpcNotice, OnNotice);
        r.Register<ZPackage>(RpcSetAuto, OnSetAuto);
        r.Register<ZPackage>(RpcDetail, OnDetail);
        r.Register<ZPackage>(RpcDetailReply, OnDetailReply);
        AdminGate.Register();
        AdminActionRpc.Register();
    }

    /// <summary>
    /// Every outgoing package starts with Plugin.Protocol; receivers strip and check it with
    /// VersionOk before reading anything else.
    /// </summary>
    internal static ZPackage NewPackage()
    {
        var p = new ZPackage();
        p.Write(Plugin.Protocol);
        return p;
    }

    /// <summary>
    /// With no routed RPC instance, the message is dropped silently.
    /// </summary>
    internal static void ToServer(string rpc, ZPackage p)
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), rpc, p);
    }

    /// <summary>
    /// Write order must match OnReport: two floats, the mod count, the mod string, the checked
    /// flag, two counts and the names; null strings become empty.
    /// </summary>
    internal static void SendReport(float avgFps, float minFps, int modCount, string mods,
                                    bool itemsChecked, int foreignItems, int unverifiedItems, string foreignNames)
    {
        var p = NewPackage();
        p.Write(avgFps);
        p.Write(minFps);
        p.Write(modCount);
        p.Write(mods ?? "");
        p.Write(itemsChecked);
        p.Write(foreignItems);
        p.Write(unverifiedItems);
        p.Write(foreignNames ?? "");
        ToServer(RpcReport, p);
    }

    internal static void SendSubscribe(bool on)
    {
        var p = NewPackage();
        p.Write(on);
        ToServer(RpcSubscribe, p);
    }

    /// <summary>
    /// Only the target uid is sent; the server builds the notice from its own stored state.
    /// </summary>
    internal static void SendWarn(long targetUid)
    {
        var p = NewPackage();
        p.Write(targetUid);
        ToServer(RpcWarn, p);
    }

    internal static void SendSetAuto(bool on)
    {
        var p = NewPackage();
        p.Write(on);
        ToServer(RpcSetAuto, p);
    }

    internal static void SendDetailRequest(long targetUid)
    {
        var p = NewPackage();
        p.Write(targetUid);
        ToServer(RpcDetail, p);
    }

    private static bool _versionWarned;

    /// <summary>
    /// Consumes the leading version string, so it must be the first read on any package. On a
    /// mismatch the message is ignored, and the warning is logged only once per process.
    /// </summary>
    internal static bool VersionOk(ZPackage p)
    {
        var v = p.ReadString();
        if (v == Plugin.Protocol) return true;
        if (!_versionWarned)
        {
            _versionWarned = true;
            Plugin.Log.LogWarning($"[LagWatch] protocol mismatch (peer={v}, local={Plugin.Protocol}); ignoring messages. Update LagWatch on both server and client.");
        }
        return false;
    }

    private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

    internal static bool HasSubscribers => Subscribers.Count > 0;

    // =================== server-side handlers ===================

    private static void OnReport(long sender, ZPackage p)
    {
        if (!IsServer) return;
        try
        {
            if (!VersionOk(p)) return;
            // Client values are clamped before storing; for example, a reported 5000 fps becomes
            // 1000, and a negative mod count becomes 0.
            float avgFps = Mathf.Clamp(p.ReadSingle(), 0f, 1000f);
            float minFps = Mathf.Clamp(p.ReadSingle(), 0f, 1000f);
            int modCount = Mathf.Clamp(p.ReadInt(), 0, 2000);
            string mods = p.ReadString();
            bool itemsChecked = p.ReadBool();
            int foreignItems = Mathf.Clamp(p.ReadInt(), 0, 10000);
            int unverifiedItems = Mathf.Clamp(p.ReadInt(), 0, 10000);
            string foreignNames = p.ReadString();
            // Names are cut to 200 characters, and the mod list below to 16384, so each peer's
            // stored report stays bounded in size.
            if (foreignNames.Length > 200) foreignNames = foreignNames.Substring(0, 200);

            ClientReport report;
            // The first report from a peer creates its entry and triggers a one-time ack, which
            // sets ServerAcked on that client.
            if (!ClientReportStore.Reports.TryGetValue(sender, out report))
            {
                report = new ClientReport();
                ClientReportStore.Reports[sender] = report;
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcReportAck, NewPackage());
            }
            report.AvgFps = avgFps;
            report.MinFps = minFps;
            report.ModCount = modCount;
            // An empty mod string keeps the list stored earlier, so a client can leave the list
            // out of later reports.
            if (mods.Length > 0) report.Mods = mods.Length > 16384 ? mods.Substring(0, 16384) : mods;
            report.ReceivedAt = Time.realtimeSinceStartup;
            // Logs only when the check ran, foreign items are present, and this is either the
            // first checked report or the count changed. Example: stored 3 and new 3 gives no log;
            // new 5 logs; new 0 gives no log.
            if (itemsChecked && (!report.ItemsChecked || report.ForeignItems != foreignItems) && foreignItems > 0)
            {
                PeerStat stat;
                string name = PeerSampler.Stats.TryGetValue(sender, out stat) ? stat.Name : sender.ToString();
                Plugin.Log.LogInfo($"[LagWatch] {name}({sender}) carries {foreignItems} item(s) marked from another world: {foreignNames}");
            }
            report.ItemsChecked = itemsChecked;
            report.ForeignItems = foreignItems;
            report.UnverifiedItems = unverifiedItems;
            report.ForeignNames = foreignNames;
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] report parse failed (ignored): {ex.Message}"); }
    }

    private static void OnSubscribe(long sender, ZPackage p)
    {
        if (!IsServer) return;
        try
        {
            if (!VersionOk(p)) return;
            bool on = p.ReadBool();
            // Unsubscribing needs no admin check, and removing a uid that is not in the set does
            // nothing.
            if (!on)
            {
                Subscribers.Remove(sender);
                return;
            }
            if (!AdminGate.IsAdmin(sender)) return;
            bool first = Subscribers.Count == 0;
            Subscribers.Add(sender);
            // When the set was empty, a server sample is taken right away, before the first
            // snapshot is built.
            if (first) ServerMonitor.Sample(Time.realtimeSinceStartup);
            SendSnapshot(sender);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] subscribe failed (ignored): {ex.Message}"); }
    }

    private static void OnSetAuto(long sender, ZPackage p)
    {
        if (!IsServer) return;
        try
        {
            if (!VersionOk(p)) return;
            bool on = p.ReadBool();
            if (!AdminGate.IsAdmin(sender)) return;
            // Sets the server's config value directly, then pushes snapshots so every subscribed
            // admin sees the new flag.
            Plugin.AutoWarnEnabled.Value = on;
            Plugin.Log.LogInfo($"[LagWatch] AutoWarnEnabled set to {on} by admin peer {sender}");
            PushSnapshots();
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] set-auto failed (ignored): {ex.Message}"); }
    }

    private static void OnDetail(long sender, ZPackage p)
    {
        if (!IsServer) return;
        try
        {
            if (!VersionOk(p)) return;
            long target = p.ReadLong();
            if (!AdminGate.IsAdmin(sender)) return;
            var r = NewPackage();
            r.Write(target);
            ClientReport report;
            // A peer without a stored report yields an empty mod string, so the admin still gets a
            // reply.
            r.Write(ClientReportStore.Reports.TryGetValue(target, out report) ? report.Mods : "");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDetailReply, r);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] detail failed (ignored): {ex.Message}"); }
    }

    private static void OnWarn(long sender, ZPackage p)
    {
        if (!IsServer) return;
        try
        {
            if (!VersionOk(p)) return;
            long target = p.ReadLong();
            if (!AdminGate.IsAdmin(sender)) return;
            // Manual warnings pass auto=false, which only changes the log line; an admin who
            // passed the check gets a WarnAck with the result code.
            int result = TryWarn(target, false);
            var r = NewPackage();
            r.Write(target);
            r.Write(result);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcWarnAck, r);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] warn failed (ignored): {ex.Message}"); }
    }

    /// <summary>Sends a lag notice to the target peer. Returns <see cref="WarnSent"/>,
    /// <see cref="WarnCooldown"/> or <see cref="WarnNoMod"/> (no fresh report or no stats for the peer).</summary>
    internal static int TryWarn(long target, bool auto)
    {
        float now = Time.realtimeSinceStartup;
        // A notice needs both a fresh client report and sampler stats for the peer; if either is
        // missing, WarnNoMod is returned and the cooldown is left untouched.
        var report = ClientReportStore.GetFresh(target, now);
        PeerStat stat;
        if (report == null || !PeerSampler.Stats.TryGetValue(target, out stat)) return WarnNoMod;
        float last;
        // The cooldown runs from the last notice actually sent. Example: with WarnCooldownSec 60
        // and the last notice at 100 s, a request at 130 s returns WarnCooldown; at 161 s the
        // notice is sent and 161 becomes the new start.
        if (LastWarn.TryGetValue(target, out last) && now - last < Plugin.WarnCooldownSec.Value) return WarnCooldown;
        LastWarn[target] = now;
        var p = NewPackage();
        // Field order must match OnNotice: the five levels, ping, owned ZDOs, average fps, queue
        // size and total traffic.
        p.Write(stat.PingLv);
        p.Write(stat.ZdoLv);
        p.Write(stat.FpsLv);
        p.Write(stat.QueueLv);
        p.Write(stat.TrafficLv);
        p.Write(stat.PingAvg);
        p.Write(stat.OwnedZdos);
        p.Write(report.AvgFps);
        // Integer division converts to KB, so a 3000-byte queue sends 2. Traffic adds both
        // directions: 1536 + 512 bytes/s sends 2.
        p.Write(stat.SendQueue / 1024);
        p.Write((int)((stat.OutBytesSec + stat.InBytesSec) / 1024f));
        ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcNotice, p);
        Plugin.Log.LogInfo($"[LagWatch] notice sent to {stat.Name}({target}) auto={auto} lv={stat.Level}");
        return WarnSent;
    }

    private static void SendSnapshot(long to)
    {
        float now = Time.realtimeSinceStartup;
        // Snapshot layout is the auto-warn flag, the server stats, a row count, then one row per
        // sampled peer; the count tells OnSnapshot how many rows to read.
        var p = NewPackage();
        p.Write(Plugin.AutoWarnEnabled.Value);
        ServerMonitor.Current.Write(p);
        p.Write(PeerSampler.Stats.Count);
        foreach (var stat in PeerSampler.Stats.Values)
            SnapRow.From(stat, ClientReportStore.GetFresh(stat.Uid, now)).Write(p);
        ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcSnapshot, p);
    }

    /// <summary>Sends a snapshot to every subscriber; subscribers that are no longer connected are dropped.</summary>
    internal static void PushSnapshots()
    {
        if (Subscribers.Count == 0) return;
        var gone = new List<long>();
        foreach (long uid in Subscribers)
        {
            // The server's own id is never looked up as a peer, so a host admin stays subscribed;
            // any other uid with no connected peer is collected for removal.
            if (uid != ZRoutedRpc.instance.GetServerPeerID() && ZNet.instance.GetPeer(uid) == null)
                gone.Add(uid);
            else
                SendSnapshot(uid);
        }
        // Removal waits until after the loop because a HashSet cannot be changed while it is being
        // enumerated.
        foreach (long uid in gone) Subscribers.Remove(uid);
    }

    // =================== client-side handlers ===================

    private static void OnReportAck(long sender, ZPackage p)
    {
        try
        {
            // Only a matching protocol marks the server as having acknowledged this client.
            if (VersionOk(p)) ServerAcked = true;
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] report ack parse failed (ignored): {ex.Message}"); }
    }

    private static void OnSnapshot(long sender, ZPackage p)
    {
        try
        {
            if (!VersionOk(p)) return;
            bool autoWarn = p.ReadBool();
            var server = ServerSnap.Read(p);
            int count = p.ReadInt();
            // A negative count makes the List constructor throw, and the catch then drops the
            // whole snapshot.
            var rows = new List<SnapRow>(count);
            for (int i = 0; i < count; i++) rows.Add(SnapRow.Read(p));
            // If no panel is open, the parsed snapshot is discarded.
            LagPanel.Instance?.OnSnapshot(autoWarn, server, rows);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] snapshot parse failed (ignored): {ex.Message}"); }
    }

    private static void OnWarnAck(long sender, ZPackage p)
    {
        try
        {
            if (!VersionOk(p)) return;
            long target = p.ReadLong();
            int result = p.ReadInt();
            LagPanel.Instance?.OnWarnAck(target, result);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] ack parse failed (ignored): {ex.Message}"); }
    }

    private static void OnDetailReply(long sender, ZPackage p)
    {
        try
        {
            if (!VersionOk(p)) return;
            long target = p.ReadLong();
            string mods = p.ReadString();
            LagPanel.Instance?.OnDetail(target, mods);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] detail parse failed (ignored): {ex.Message}"); }
    }

    private static void OnNotice(long sender, ZPackage p)
    {
        try
        {
            if (!VersionOk(p)) return;
            // Reads the layout written by TryWarn: the five levels as bytes, ping and ZDOs as
            // ints, fps as a float, then queue and traffic as ints.
            var data = new NoticeData
            {
                PingLv = p.ReadByte(),
                ZdoLv = p.ReadByte(),
                FpsLv = p.ReadByte(),
                QueueLv = p.ReadByte(),
                TrafficLv = p.ReadByte(),
                Ping = p.ReadInt(),
                Zdo = p.ReadInt(),
                Fps = p.ReadSingle(),
                QueueKB = p.ReadInt(),
                TrafficKBs = p.ReadInt()
            };
            NoticeText.Show(data);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] notice parse failed (ignored): {ex.Message}"); }
    }
}
