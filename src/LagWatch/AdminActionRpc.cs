/*
 * Carries admin maintenance commands between an admin client and the server as routed RPCs, and
 * every package starts with the protocol version string. A client asks for a preview and gets back
 * whether clearing is allowed, a token and the counts. It then sends that token back in a run
 * request, and the server checks the version and the sender's admin status before asking
 * ServerMaintenance to act. A successful clear is announced to every peer as a centered HUD
 * notice, while a failure code goes back only to the requester. Memory cleanup follows the same
 * request, check and result pattern, and received replies are handed to the open LagPanel, if any.
 */
using System;

namespace LagWatch;

/// <summary>RPCs for the server-maintenance actions (see <see cref="ServerMaintenance"/>): clear preview,
/// clear run with its result and broadcast notice, and memory cleanup with its result.
/// Every server-side handler re-checks the admin status of the sender.</summary>
internal static class AdminActionRpc
{
    /// <summary>
    /// Sender and receiver must register these same strings for a routed call to reach its handler.
    /// </summary>
    private const string RpcClearPreview = "LagWatch.ClearPreview";
    private const string RpcClearPreviewReply = "LagWatch.ClearPreviewReply";
    private const string RpcClearRun = "LagWatch.ClearRun";
    private const string RpcClearResult = "LagWatch.ClearResult";
    private const string RpcClearNotice = "LagWatch.ClearNotice";
    private const string RpcMemRun = "LagWatch.MemRun";
    private const string RpcMemResult = "LagWatch.MemResult";

    /// <summary>
    /// Needs ZRoutedRpc.instance to be set; LagWatchRpc.RegisterHandlers calls this on each game
    /// start, so every session registers these handlers again.
    /// </summary>
    internal static void Register()
    {
        var r = ZRoutedRpc.instance;
        r.Register<ZPackage>(RpcClearPreview, OnClearPreview);
        r.Register<ZPackage>(RpcClearPreviewReply, OnClearPreviewReply);
        r.Register<ZPackage>(RpcClearRun, OnClearRun);
        r.Register<ZPackage>(RpcClearResult, OnClearResult);
        r.Register<ZPackage>(RpcClearNotice, OnClearNotice);
        r.Register<ZPackage>(RpcMemRun, OnMemRun);
        r.Register<ZPackage>(RpcMemResult, OnMemResult);
    }

    private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

    // --- client → server requests ---

    internal static void RequestClearPreview() => LagWatchRpc.ToServer(RpcClearPreview, LagWatchRpc.NewPackage());
    /// <summary>
    /// A null token is sent as an empty string, so the server always finds a string to read after
    /// the version.
    /// </summary>
    internal static void RequestClearRun(string token)
    {
        var p = LagWatchRpc.NewPackage();
        p.Write(token ?? "");
        LagWatchRpc.ToServer(RpcClearRun, p);
    }
    internal static void RequestMemoryCleanup() => LagWatchRpc.ToServer(RpcMemRun, LagWatchRpc.NewPackage());

    // --- server-side handlers ---

    private static void OnClearPreview(long sender, ZPackage p)
    {
        if (!IsServer) return;
        try
        {
            // VersionOk consumes the leading version string, so it must come before any other
            // read; a non-admin gets no reply at all.
            if (!LagWatchRpc.VersionOk(p) || !AdminGate.IsAdmin(sender)) return;
            var counts = ServerMaintenance.Instance.Preview(sender, out var token);
            var r = LagWatchRpc.NewPackage();
            // Reply layout is the allowed flag, the token, then the item, monster and debris
            // counts; OnClearPreviewReply reads them in this same order.
            r.Write(Plugin.AllowServerClear.Value);
            r.Write(token);
            r.Write(counts.Items);
            r.Write(counts.Monsters);
            r.Write(counts.Debris);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcClearPreviewReply, r);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] clear preview failed (ignored): {ex.Message}"); }
    }

    private static void OnClearRun(long sender, ZPackage p)
    {
        if (!IsServer) return;
        try
        {
            if (!LagWatchRpc.VersionOk(p)) return;
            var token = p.ReadString();
            // A non-admin is dropped silently, even though the token has already been read.
            if (!AdminGate.IsAdmin(sender)) return;
            int code = ServerMaintenance.Instance.TryRun(sender, token, out var counts);
            // Any code other than ClearOk goes back to the requester with zero counts; on success
            // this handler sends no result, only the broadcast notice below.
            if (code != ServerMaintenance.ClearOk)
            {
                SendClearResult(sender, code, 0, 0, 0);
                return;
            }
            var notice = LagWatchRpc.NewPackage();
            notice.Write(counts.Items);
            notice.Write(counts.Monsters);
            // Target 0 sends the notice to every peer, and each peer shows it through
            // OnClearNotice; debris is left out of the notice and appears only in the log.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcClearNotice, notice);
            Plugin.Log.LogInfo($"[LagWatch] server clear started by admin peer {sender}: items={counts.Items} monsters={counts.Monsters} debris={counts.Debris}");
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] clear run failed (ignored): {ex.Message}"); }
    }

    private static void OnMemRun(long sender, ZPackage p)
    {
        if (!IsServer) return;
        try
        {
            if (!LagWatchRpc.VersionOk(p) || !AdminGate.IsAdmin(sender)) return;
            int code = ServerMaintenance.Instance.TryCleanMemory(sender);
            // As with the clear run, only a failure code is answered here, with all five
            // measurements set to zero.
            if (code != ServerMaintenance.ClearOk) SendMemResult(sender, code, 0f, 0f, 0f, 0f, 0f);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] memory cleanup failed (ignored): {ex.Message}"); }
    }

    /// <summary>
    /// Sends a clear outcome to one peer; the order code, items, monsters, debris must match what
    /// OnClearResult reads.
    /// </summary>
    internal static void SendClearResult(long admin, int code, int items, int monsters, int debris)
    {
        var r = LagWatchRpc.NewPackage();
        r.Write(code);
        r.Write(items);
        r.Write(monsters);
        r.Write(debris);
        ZRoutedRpc.instance.InvokeRoutedRPC(admin, RpcClearResult, r);
    }

    /// <summary>
    /// The order code, working set before and after, heap before and after, then seconds must match
    /// OnMemResult, which reads all five numbers as singles.
    /// </summary>
    internal static void SendMemResult(long admin, int code, float wsBefore, float wsAfter, float heapBefore,
                                       float heapAfter, float seconds)
    {
        var r = LagWatchRpc.NewPackage();
        r.Write(code);
        r.Write(wsBefore);
        r.Write(wsAfter);
        r.Write(heapBefore);
        r.Write(heapAfter);
        r.Write(seconds);
        ZRoutedRpc.instance.InvokeRoutedRPC(admin, RpcMemResult, r);
    }

    // --- admin-side receiving ---

    private static void OnClearPreviewReply(long sender, ZPackage p)
    {
        try
        {
            if (!LagWatchRpc.VersionOk(p)) return;
            bool allowed = p.ReadBool();
            string token = p.ReadString();
            // Reads must follow the writer's order exactly; a package that is too short throws,
            // and the catch logs it and drops it.
            int items = p.ReadInt(), monsters = p.ReadInt(), debris = p.ReadInt();
            LagPanel.Instance?.OnClearPreview(allowed, token, items, monsters, debris);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] preview reply parse failed (ignored): {ex.Message}"); }
    }

    private static void OnClearResult(long sender, ZPackage p)
    {
        try
        {
            if (!LagWatchRpc.VersionOk(p)) return;
            int code = p.ReadInt();
            int items = p.ReadInt(), monsters = p.ReadInt(), debris = p.ReadInt();
            LagPanel.Instance?.OnClearResult(code, items, monsters, debris);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] clear result parse failed (ignored): {ex.Message}"); }
    }

    private static void OnMemResult(long sender, ZPackage p)
    {
        try
        {
            if (!LagWatchRpc.VersionOk(p)) return;
            int code = p.ReadInt();
            float wsBefore = p.ReadSingle(), wsAfter = p.ReadSingle(), heapBefore = p.ReadSingle(), heapAfter = p.ReadSingle(), secs = p.ReadSingle();
            LagPanel.Instance?.OnMemResult(code, wsBefore, wsAfter, heapBefore, heapAfter, secs);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] memory result parse failed (ignored): {ex.Message}"); }
    }

    /// <summary>Broadcast to everyone when a clear starts; shown as a centered HUD message.</summary>
    private static void OnClearNotice(long sender, ZPackage p)
    {
        try
        {
            if (!LagWatchRpc.VersionOk(p)) return;
            int items = p.ReadInt(), monsters = p.ReadInt();
            // The clearNotice text is formatted with the two counts; when MessageHud.instance is
            // null, only the log line remains.
            string line = Strings.Fmt("clearNotice", items, monsters);
            Plugin.Log.LogInfo($"[LagWatch] notice: {line}");
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, line, 0, null, false, true);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] clear notice parse failed (ignored): {ex.Message}"); }
    }
}
