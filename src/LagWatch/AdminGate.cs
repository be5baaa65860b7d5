using System;
using HarmonyLib;

namespace LagWatch;

/// <summary>Admin check. On the server, the server peer itself is admin; any other peer is admin when
/// the host name of its socket is on the server's admin list (<c>ZNet.IsAdmin</c>).
/// A client asks the server once its player spawns and remembers the answer.</summary>
internal static class AdminGate
{
    private const string RequestRpc = "LagWatch.AdminReq";
    private const string SyncRpc = "LagWatch.AdminSync";

    /// <summary>
    /// Last answer from the server; false until one arrives, and reset by each Register.
    /// </summary>
    private static bool _serverSaysAdmin;

    /// <summary>Server-confirmed admin, or the local vanilla admin/host check.</summary>
    internal static bool IsLocalAdmin
        => _serverSaysAdmin || (ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost());

    internal static void Register()
    {
        _serverSaysAdmin = false; // fresh session
        ZRoutedRpc.instance.Register<string>(RequestRpc, OnRequest);
        ZRoutedRpc.instance.Register<bool>(SyncRpc, OnSync);
    }

    /// <summary>Ask the server (fire-and-forget).</summary>
    internal static void Request()
    {
        if (ZRoutedRpc.instance == null) return;
        // The empty string is only a placeholder, because the RPC is registered with a string
        // parameter.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RequestRpc, new object[] { "" });
    }

    /// <summary>Server-side only: the server peer is admin; otherwise the peer's socket host name must be
    /// on the admin list.</summary>
    internal static bool IsAdmin(long sender)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
        // The server's own peer id is handled before GetPeer, so it counts as admin without a peer
        // lookup.
        if (sender == ZRoutedRpc.instance.GetServerPeerID()) return true;
        var peer = ZNet.instance.GetPeer(sender);
        // A peer that has already disconnected yields null here and is treated as not admin.
        string steamId = peer?.m_socket.GetHostName();
        return steamId != null && ZNet.instance.IsAdmin(steamId);
    }

    private static void OnRequest(long sender, string _)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        // The answer goes only to the peer that asked.
        try { ZRoutedRpc.instance.InvokeRoutedRPC(sender, SyncRpc, IsAdmin(sender)); }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LagWatch] admin check failed (ignored): {ex.Message}"); }
    }

    /// <summary>
    /// Each reply overwrites the previous one.
    /// </summary>
    private static void OnSync(long sender, bool isAdmin) => _serverSaysAdmin = isAdmin;
}

[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class Player_OnSpawned_AdminGatePatch
{
    /// <summary>
    /// Runs on every spawn of the local player, so the server is asked again after each respawn.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) AdminGate.Request(); }
}
