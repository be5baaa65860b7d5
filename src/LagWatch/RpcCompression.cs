using System;
using System.Runtime.CompilerServices;

namespace LagWatch;

/// <summary>Shared state of the ZRpc compression: caps handshake, capable peers and the package marker.</summary>
internal static class RpcCompression
{
    internal const string CapsRpc = "LW_ZCaps";
    internal const int CapsVersion = 1;
    // Max accepted uncompressed size of a received package; a bogus length must not reach the decompressor.
    internal const int MaxRawBytes = 16 * 1024 * 1024;

    internal static readonly int Marker = "LW_ZPack".GetStableHashCode();
    /// <summary>
    /// Weak keys: a peer's entry goes away with its ZRpc, so disconnects need no cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<ZRpc, object> Capable = new ConditionalWeakTable<ZRpc, object>();
    private static bool _errorLogged;

    internal static bool IsCapable(ZRpc rpc) => Capable.TryGetValue(rpc, out _);

    internal static void OnCaps(ZRpc rpc, int version)
    {
        if (version != CapsVersion) return; // different scheme: stay plain (never compress toward it)
        // ConditionalWeakTable.Add throws on an existing key, so repeated caps from one peer are
        // ignored.
        if (!IsCapable(rpc)) Capable.Add(rpc, null);
    }

    internal static void LogOnce(string what, Exception ex)
    {
        // Only the first failure is logged, whatever stage it came from.
        if (_errorLogged) return;
        _errorLogged = true;
        Plugin.Log.LogWarning($"[LagWatch] RPC compression {what} failed (skipped, logged once): {ex.Message}");
    }
}
