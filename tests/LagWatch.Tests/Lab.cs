/*
 * Builds a working plugin setup once per test process. The static constructor lays out a temporary
 * BepInEx tree holding a copy of the plugin assembly and a config file, starts the chainloader on
 * it, then brings up a dedicated ZNet server and runs two frames. Tests call Ensure first so this
 * setup exists before they touch the plugin. Log captures every log line from the start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace LagWatch.Tests
{
    /// <summary>The plugin inside this test process, loaded by the chainloader from a plugins folder of its own,
    /// with a dedicated server (world "Lab", a free port on 127.0.0.1) whose Game.Start registered the RPCs.</summary>
    internal static class Lab
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "lagwatch-lab-" + Guid.NewGuid().ToString("N"));
        internal static string ConfigPath => Path.Combine(Root, "BepInEx", "config", "captain.LagWatch.cfg");

        /// <summary>Every log line of this process.</summary>
        internal static readonly List<string> Log = new List<string>();

        static Lab()
        {
            // Added before the chainloader starts, so plugin load messages are recorded too.
            BepInEx.Logging.Logger.Listeners.Add(new Recorder());
            Directory.CreateDirectory(Path.Combine(Root, "plugins"));
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(Root, "plugins", "LagWatch.dll"));
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[Server]\nSampleIntervalSec = 0.2\n\n[Compression]\nMinBytes = 5\n");
            LoadPlugins();
            ZNet.s_server = ZNet.s_dedicated = true;
            ZNet.s_port = 0;
            ZNet.s_worldName = "Lab";
            ZNet.s_saveDir = Root;
            new GameObject("_NetScene").AddComponent<ZNet>();
            Frames(2);
        }

        /// <summary>
        /// Has no body: calling it forces the static constructor to run first, so the setup exists
        /// before a test goes on.
        /// </summary>
        internal static void Ensure() { }

        internal static void LoadPlugins() => Chainloader.Start(Path.Combine(Root, "BepInEx"), Path.Combine(Root, "plugins"));

        internal static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Engine.Frame();
        }

        /// <summary>Two peers joined by a TCP connection on 127.0.0.1.</summary>
        internal static (ZNetPeer, ZNetPeer) Pair()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            // Connect finishes against the listening socket before AcceptTcpClient runs. The
            // listener is stopped once its one connection is accepted, and the accepted end is
            // returned first.
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            var a = new ZNetPeer(new ZSocket(listener.AcceptTcpClient(), false));
            listener.Stop();
            return (a, new ZNetPeer(new ZSocket(client, false)));
        }

        private sealed class Recorder : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e)
            {
                // The lock serialises additions to the shared list.
                lock (Log) Log.Add(e.ToString());
            }

            public void Dispose() { }
        }
    }
}
