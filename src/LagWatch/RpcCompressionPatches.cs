using System;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace LagWatch;

/// <summary>Compression of large ZRpc packages between peers that both have the mod.
/// <para>Wire format: the whole package is replaced by [int32 marker][int32 rawLen][gzip bytes of the
/// original package].</para>
/// <para>Handshake: on a new connection each side registers the caps RPC and, when compression is enabled,
/// announces its caps version; a peer is packed toward only after it announced a matching version.
/// Capability rides on the ZRpc itself via a ConditionalWeakTable, so nothing needs pruning.</para></summary>
[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
internal static class CompressionHandshakePatch
{
    private static void Postfix(ZNetPeer peer)
    {
        try
        {
            peer.m_rpc.Register<int>(RpcCompression.CapsRpc, RpcCompression.OnCaps);
            if (Plugin.CompressionEnabled.Value)
                peer.m_rpc.Invoke(RpcCompression.CapsRpc, RpcCompression.CapsVersion);
        }
        catch (Exception ex) { RpcCompression.LogOnce("handshake", ex); }
    }
}

[HarmonyPatch(typeof(ZRpc), nameof(ZRpc.SendPackage))]
internal static class CompressionSendPatch
{
    private static void Prefix(ZRpc __instance, ZPackage pkg)
    {
        try
        {
            if (!Plugin.CompressionEnabled.Value || !ReferenceEquals(pkg, __instance.m_pkg)) return;
            int size = pkg.Size();
            if (size < Plugin.CompressionMinBytes.Value || !RpcCompression.IsCapable(__instance))
                return;
            byte[] raw = pkg.GetArray();
            byte[] z = Utils.Compress(raw);
            if (z.Length + 12 >= raw.Length) return; // incompressible — keep the plain package
            pkg.Clear();
            pkg.Write(RpcCompression.Marker);
            pkg.Write(raw.Length);
            pkg.Write(z);
        }
        catch (Exception ex) { RpcCompression.LogOnce("send", ex); }
    }
}
