using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LagWatch.Tests
{
    /// <summary>One run of the stand-in game program, started as the README starts it, in a folder of its own,
    /// driven through its standard input and read from its standard output.</summary>
    internal sealed class GameProcess : IDisposable
    {
        private static readonly string HostDll = typeof(GameProcess).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "HostDll").Value;
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        private int _cursor;
        internal readonly string Dir;

        /// <summary>settings: the text of BepInEx/config/captain.LagWatch.cfg written before the start.</summary>
        internal GameProcess(string settings, params string[] args)
        {
            Dir = Path.Combine(Path.GetTempPath(), "lagwatch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "captain.LagWatch.cfg"), settings ?? "");
            File.WriteAllText(Path.Combine(Dir, "adminlist.txt"), "Ann\n");
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(HostDll);
            foreach (string a in args.Concat(new[] { "-savedir", Dir })) psi.ArgumentList.Add(a);
            _process = Process.Start(psi);
            _process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); }
            };
            _process.BeginOutputReadLine();
        }

        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>A dedicated server whose admin list holds Ann.</summary>
        internal static GameProcess Server(int port, string settings = "", string world = "Meadows", params string[] extra) =>
            new GameProcess("[Server]\nSampleIntervalSec = 1\nZdoScanIntervalSec = 10\n" + settings,
                new[] { "-server", "-name", "Test", "-port", port.ToString(), "-world", world }.Concat(extra).ToArray()).Await("Game started");

        internal static GameProcess Client(int port, string name, params string[] extra) =>
            new GameProcess("[Client]\nReportIntervalSec = 2\n",
                new[] { "+connect", "127.0.0.1:" + port, "-name", name, "-id", name }.Concat(extra).ToArray()).Await("Player " + name + " spawned");

        internal void Send(string line) => _process.StandardInput.WriteLine(line);

        /// <summary>Waits for a line after the last one waited for that matches the pattern; returns its match.</summary>
        internal Match WaitFor(string pattern, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            lock (_lines)
            {
                while (true)
                {
                    for (; _cursor < _lines.Count; _cursor++)
                    {
                        Match m = Regex.Match(_lines[_cursor], pattern);
                        if (m.Success) { _cursor++; return m; }
                    }
                    TimeSpan left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) throw new Xunit.Sdk.XunitException($"no line matching '{pattern}' in:\n" + string.Join("\n", _lines));
                    Monitor.Wait(_lines, left);
                }
            }
        }

        internal GameProcess Await(string pattern)
        {
            WaitFor(pattern);
            return this;
        }

        /// <summary>Prints the screen until it matches the pattern; returns the screen.</summary>
        internal string Screen(string pattern, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                Send("screen");
                int start;
                lock (_lines) start = _cursor;
                WaitFor("^-- end of screen");
                string screen;
                lock (_lines) screen = string.Join("\n", _lines.Skip(start).Take(_cursor - start));
                if (Regex.IsMatch(screen, pattern)) return screen;
                if (DateTime.UtcNow > until) throw new Xunit.Sdk.XunitException($"screen never matched '{pattern}':\n" + screen);
                Thread.Sleep(300);
            }
        }

        /// <summary>Presses F10 until the panel opens (the client learns from the server that it is an admin) and waits
        /// until the row of the player shows; returns the row's GameObject name.</summary>
        internal string OpenPanelAt(string player)
        {
            for (int tries = 0; ; tries++)
            {
                Send("key F10");
                try { Screen("Panel/Title", 2); break; }
                catch (Xunit.Sdk.XunitException) when (tries < 10) { }
            }
            return Regex.Match(Screen("Row_\\d+/Name \\S+ " + player), "(Row_\\d+)/Name \\S+ " + player).Groups[1].Value;
        }

        public void Dispose()
        {
            try
            {
                Send("quit");
                if (!_process.WaitForExit(5000)) _process.Kill();
            }
            catch (Exception) { }
        }
    }
}
