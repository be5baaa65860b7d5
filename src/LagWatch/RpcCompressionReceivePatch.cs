using System;
using System.IO;
using System.IO.Compression;
using HarmonyLib;

namespace LagWatch;

/// <summary>Receiving half of the compression: a package that starts with the marker is replaced by its
/// decompressed original; any other package is rewound and handled as usual. A declared size out of
/// range, or data that does not inflate to exactly the declared size, throws.</summary>
[HarmonyPatch(typeof(ZRpc), nameof(ZRpc.HandlePackage))]
internal static class CompressionReceivePatch
{
    private static void Prefix(ref ZPackage package)
    {
        if (package.Size() < 12) return;
        int pos = package.GetPos();
        int hash = package.ReadInt();
        // Not compressed: rewind so the original handler reads the package from its start.
        if (hash != RpcCompression.Marker) { package.SetPos(pos); return; }
        int rawLen = package.ReadInt();
        byte[] data = package.ReadByteArray();
        // Checked before Inflate allocates rawLen bytes.
        if (rawLen <= 0 || rawLen > RpcCompression.MaxRawBytes)
            throw new InvalidOperationException("compressed packet size out of range");
        package = new ZPackage(Inflate(data, rawLen));
    }

    private static byte[] Inflate(byte[] data, int rawLen)
    {
        using (var input = new MemoryStream(data))
        using (var gz = new GZipStream(input, CompressionMode.Decompress))
        {
            var output = new byte[rawLen];
            int total = 0, n;
            while (total < rawLen && (n = gz.Read(output, total, rawLen - total)) > 0) total += n;
            // A short stream and any byte past rawLen both count as a mismatch.
            if (total != rawLen || gz.ReadByte() != -1)
                throw new InvalidOperationException("compressed packet size mismatch");
            return output;
        }
    }
}
