// Stand-in for Valheim's networking (assembly_valheim): packages, per-connection RPCs, routed RPCs through the
// server, and ZNet, which runs a server on 127.0.0.1 or connects to one, one TCP connection per client.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

/// <summary>
/// ZNet's Awake creates the shared instances, then either listens on loopback with a background
/// accept thread or connects once, destroying its GameObject if that fails. Each TCP link becomes a
/// ZNetPeer whose ZSocket sends length-and-kind frames on its own reader and writer threads and
/// answers pings. ZNet.Update runs on the main thread: it adds accepted links, runs each peer's
/// ZRpc over the queued packages, drops dead peers and ticks sockets once a second. Peers trade
/// PeerInfo before they count as ready, and a client leaves when its server link drops. ZRpc and
/// ZRoutedRpc find handlers by the hash of the method name written into each ZPackage, and routed
/// calls go through the server.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public void Write(ZPackage v) => Write(v.GetArray());

    public void Write(byte[] v)
    {
        m_writer.Write(v.Length);
        m_writer.Write(v);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;

    public void Clear()
    {
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    internal void WriteParams(object[] parameters)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: Write(v); break;
                case long v: Write(v); break;
                case float v: Write(v); break;
                case bool v: Write(v); break;
                case byte v: Write(v); break;
                case string v: Write(v); break;
                case byte[] v: Write(v); break;
                case ZPackage v: Write(v); break;
                default: throw new ArgumentException("unsupported RPC parameter " + p?.GetType());
            }
        }
    }

    internal T Read<T>()
    {
        Type t = typeof(T);
        object v = t == typeof(int) ? ReadInt() : t == typeof(long) ? ReadLong() : t == typeof(float) ? ReadSingle()
            : t == typeof(bool) ? ReadBool() : t == typeof(byte) ? ReadByte() : t == typeof(string) ? ReadString()
            : t == typeof(byte[]) ? ReadByteArray() : t == typeof(ZPackage) ? (object)ReadPackage()
            : throw new ArgumentException("unsupported RPC parameter " + t);
        return (T)v;
    }
}

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the string's chars: the same number in every process.</summary>
    public static int GetStableHashCode(this string str)
    {
        // The game's GetStableHashCode mixes chars differently, so a name hashes to other numbers
        // here than in the game; the values only have to agree among processes running this stub.
        uint h = 2166136261;
        foreach (char c in str) h = (h ^ c) * 16777619;
        return (int)h;
    }
}

public static class Utils
{
    public static byte[] Compress(byte[] data)
    {
        var output = new MemoryStream();
        using (var gz = new GZipStream(output, CompressionLevel.Fastest)) gz.Write(data, 0, data.Length);
        return output.ToArray();
    }
}

public interface ISocket
{
    string GetHostName();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
    int GetSendQueueSize();
    void Send(ZPackage pkg);
    ZPackage Recv();
    bool IsConnected();
}

/// <summary>A TCP connection that carries whole packages, measures its round-trip time with its own ping
/// frames and counts its traffic. A crossplay socket gives no figures, as the game's relayed ones don't.</summary>
public class ZSocket : ISocket
{
    private const byte KindPackage = 0, KindPing = 1, KindPong = 2;
    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    private readonly TcpClient m_client;
    private readonly Stream m_stream;
    private readonly bool m_noStats;
    private readonly ConcurrentQueue<ZPackage> m_recv = new ConcurrentQueue<ZPackage>();
    private readonly BlockingCollection<byte[]> m_send = new BlockingCollection<byte[]>();
    private volatile bool m_connected = true;
    private long m_sentBytes, m_recvBytes, m_lastSent, m_lastRecv;
    private float m_lastTick, m_outRate, m_inRate;
    private int m_ping;
    internal int m_queued;
    internal string m_hostName;

    public ZSocket(TcpClient client, bool noStats)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        m_noStats = noStats;
        m_hostName = client.Client.RemoteEndPoint?.ToString();
        new Thread(ReadLoop) { IsBackground = true }.Start();
        new Thread(WriteLoop) { IsBackground = true }.Start();
    }

    public string GetHostName() => m_hostName;

    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        if (m_noStats) throw new NotSupportedException("this connection gives no statistics");
        localQuality = remoteQuality = 1f;
        ping = m_ping;
        outByteSec = m_outRate;
        inByteSec = m_inRate;
    }

    public int GetSendQueueSize()
    {
        if (m_noStats) throw new NotSupportedException("this connection gives no statistics");
        return m_queued;
    }

    public void Send(ZPackage pkg) => Enqueue(KindPackage, pkg.GetArray());
    public ZPackage Recv() => m_recv.TryDequeue(out ZPackage p) ? p : null;
    public bool IsConnected() => m_connected;

    public void Close()
    {
        m_connected = false;
        m_send.CompleteAdding();
        m_client.Close();
    }

    /// <summary>Once a second: sends a ping and turns the byte counters into rates.</summary>
    internal void Tick(float now)
    {
        Enqueue(KindPing, BitConverter.GetBytes(Clock.ElapsedMilliseconds));
        float dt = now - m_lastTick;
        long sent = Interlocked.Read(ref m_sentBytes), recv = Interlocked.Read(ref m_recvBytes);
        if (m_lastTick > 0f && dt > 0f)
        {
            m_outRate = (sent - m_lastSent) / dt;
            m_inRate = (recv - m_lastRecv) / dt;
        }
        m_lastTick = now;
        m_lastSent = sent;
        m_lastRecv = recv;
    }

    private void Enqueue(byte kind, byte[] data)
    {
        var frame = new byte[data.Length + 5];
        BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
        frame[4] = kind;
        data.CopyTo(frame, 5);
        Interlocked.Add(ref m_queued, frame.Length);
        try { m_send.Add(frame); }
        catch (InvalidOperationException) { } // closed
    }

    private void WriteLoop()
    {
        try
        {
            foreach (byte[] frame in m_send.GetConsumingEnumerable())
            {
                m_stream.Write(frame, 0, frame.Length);
                Interlocked.Add(ref m_queued, -frame.Length);
                Interlocked.Add(ref m_sentBytes, frame.Length);
            }
        }
        catch (Exception) { m_connected = false; }
    }

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            while (true)
            {
                int len = reader.ReadInt32();
                byte kind = reader.ReadByte();
                byte[] data = reader.ReadBytes(len);
                if (data.Length < len) break;
                Interlocked.Add(ref m_recvBytes, len + 5);
                if (kind == KindPackage) m_recv.Enqueue(new ZPackage(data));
                else if (kind == KindPing) Enqueue(KindPong, data);
                else m_ping = (int)(Clock.ElapsedMilliseconds - BitConverter.ToInt64(data, 0));
            }
        }
        catch (Exception) { }
        m_connected = false;
    }
}

public class ZRpc
{
    public ZPackage m_pkg = new ZPackage();
    public long m_sentData, m_recvData;
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, pkg.Read<T>());

    public void Invoke(string method, params object[] parameters)
    {
        m_pkg.Clear();
        m_pkg.Write(method.GetStableHashCode());
        m_pkg.WriteParams(parameters);
        SendPackage(m_pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPackage(ZPackage pkg)
    {
        m_sentData += pkg.Size();
        m_socket.Send(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandlePackage(ZPackage package)
    {
        if (m_functions.TryGetValue(package.ReadInt(), out Action<ZRpc, ZPackage> f)) f(this, package);
    }

    /// <summary>Handles every package that has arrived.</summary>
    public void Update()
    {
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            m_recvData += pkg.Size();
            HandlePackage(pkg);
        }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ISocket m_socket;
    public ZRpc m_rpc;
    internal bool m_ready;
    internal readonly HashSet<ZDOID> m_sentZDOs = new HashSet<ZDOID>();

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady() => m_ready;
}

/// <summary>RPCs addressed to a peer by uid (0 = everybody); a client's calls go through the server.
/// Wire data: sender, target, method hash, parameters.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, pkg.Read<T>());

    public long GetServerPeerID() => ZNet.instance.IsServer() ? ZNet.instance.GetUID() : ZNet.instance.m_serverUid;

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(ZNet.instance.GetUID());
        pkg.Write(target);
        pkg.Write(method.GetStableHashCode());
        pkg.WriteParams(parameters);
        Route(pkg.GetArray(), null);
    }

    internal void Route(byte[] data, ZNetPeer from)
    {
        var pkg = new ZPackage(data);
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        ZNet net = ZNet.instance;
        long me = net.GetUID();
        foreach (ZNetPeer peer in net.GetPeers().ToArray())
        {
            if (peer == from || !peer.IsReady()) continue;
            bool send = net.IsServer() ? target == 0 || target == peer.m_uid : from == null && target != me;
            if (send) peer.m_rpc.Invoke("RoutedRPC", data);
        }
        if (target != 0 && target != me) return;
        if (m_functions.TryGetValue(pkg.ReadInt(), out Action<long, ZPackage> f)) f(sender, pkg);
    }
}

/// <summary>The session: a server (dedicated, or a host with its own player) listening on 127.0.0.1, or a client
/// connected to one. The program sets the static settings, then adds this component; destroying its GameObject
/// leaves the world.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool s_server, s_dedicated, s_crossplay;
    public static string s_host = "127.0.0.1", s_worldName = "", s_playerName = "", s_platformId = "", s_saveDir = ".";
    public static int s_port = 2456;

    internal long m_serverUid;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<TcpClient> m_accepted = new ConcurrentQueue<TcpClient>();
    private readonly long m_uid = System.Random.Shared.NextInt64(1000000000L, 9999999999L);
    private long m_worldUID;
    private TcpListener m_listener;
    private float m_nextTick, m_nextSend;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZDOMan.instance = new ZDOMan();
        ZNetScene.instance = new ZNetScene();
        if (s_server)
        {
            m_worldUID = s_worldName.GetStableHashCode();
            // Binds only the loopback address, so only processes on this machine can join, unlike
            // the game's server, which accepts remote players.
            m_listener = new TcpListener(IPAddress.Loopback, s_port);
            m_listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            Debug.Log($"Server started: world {s_worldName} on 127.0.0.1:{((IPEndPoint)m_listener.LocalEndpoint).Port}");
            gameObject.AddComponent<Game>();
            return;
        }
        var client = new TcpClient();
        try { client.Connect(s_host, s_port); }
        catch (SocketException e)
        {
            Debug.LogError($"Connection to {s_host}:{s_port} failed: {e.Message}");
            Destroy(gameObject);
            return;
        }
        AddPeer(client);
    }

    public bool IsServer() => s_server;
    public bool IsDedicated() => s_server && s_dedicated;
    public long GetUID() => m_uid;
    public long GetWorldUID() => m_worldUID;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    /// <summary>
    /// Gives true only on the server, so an admin on a client gets false here, unlike the game,
    /// which also counts the local player's admin status.
    /// </summary>
    public bool LocalPlayerIsAdminOrHost() => IsServer();

    /// <summary>adminlist.txt in the save folder: one platform id a line, read at each check.</summary>
    public bool IsAdmin(string hostName)
    {
        string path = Path.Combine(s_saveDir, "adminlist.txt");
        return File.Exists(path) && Array.Exists(File.ReadAllLines(path), l => l.Trim() == hostName);
    }

    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = outByteSec = inByteSec = 0f;
        ping = 0;
        if (m_peers.Count == 0) return;
        try { m_peers[0].m_socket.GetConnectionQuality(out localQuality, out remoteQuality, out ping, out outByteSec, out inByteSec); }
        catch (NotSupportedException) { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<byte[]>("RoutedRPC", (rpc, data) => ZRoutedRpc.instance.Route(data, peer));
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => ZDOMan.instance.RPC_ZDOData(pkg));
        if (IsServer()) return;
        var info = new ZPackage();
        info.Write(m_uid);
        info.Write(s_playerName);
        info.Write(s_platformId);
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        peer.m_uid = pkg.ReadLong();
        if (IsServer())
        {
            peer.m_playerName = pkg.ReadString();
            ((ZSocket)peer.m_socket).m_hostName = pkg.ReadString();
            var reply = new ZPackage();
            reply.Write(m_uid);
            reply.Write(m_worldUID);
            rpc.Invoke("PeerInfo", reply);
            Debug.Log($"Player {peer.m_playerName} ({peer.m_socket.GetHostName()}) connected, uid {peer.m_uid}");
        }
        else
        {
            m_serverUid = peer.m_uid;
            m_worldUID = pkg.ReadLong();
            Debug.Log($"Connected to {s_host}:{s_port}, world {m_worldUID}");
            gameObject.AddComponent<Game>();
        }
        peer.m_ready = true;
    }

    private void AcceptLoop()
    {
        try
        {
            while (true) m_accepted.Enqueue(m_listener.AcceptTcpClient());
        }
        catch (Exception) { } // stopped
    }

    private void AddPeer(TcpClient client)
    {
        var peer = new ZNetPeer(new ZSocket(client, s_server && s_crossplay));
        m_peers.Add(peer);
        OnNewConnection(peer);
    }

    private void Update()
    {
        while (m_accepted.TryDequeue(out TcpClient client)) AddPeer(client);
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (peer.m_socket.IsConnected()) continue;
            m_peers.Remove(peer);
            ((ZSocket)peer.m_socket).Close();
            Debug.Log($"Peer {peer.m_playerName} ({peer.m_uid}) disconnected");
            if (!IsServer()) { Destroy(gameObject); return; }
        }
        float now = Time.realtimeSinceStartup;
        if (now >= m_nextTick)
        {
            m_nextTick = now + 1f;
            foreach (ZNetPeer peer in m_peers) ((ZSocket)peer.m_socket).Tick(now);
        }
        if (IsServer() && now >= m_nextSend)
        {
            m_nextSend = now + 0.05f;
            foreach (ZNetPeer peer in m_peers)
                if (peer.IsReady()) ZDOMan.instance.SendZDOs(peer, false);
        }
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers) ((ZSocket)peer.m_socket).Close();
        instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        ZNetScene.instance = null;
        Player.m_localPlayer = null;
    }
}
