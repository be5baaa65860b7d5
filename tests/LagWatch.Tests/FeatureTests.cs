using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace LagWatch.Tests
{
    /// <summary>One test per feature of the plugin.</summary>
    public class FeatureTests
    {
        private static int PatchedByPlugin() =>
            Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));

        [Fact]
        public void Load_WritesEverySettingClampedAndPatchesUntilDestroyed()
        {
            Lab.Ensure();
            string cfg = File.ReadAllText(Lab.ConfigPath);
            Assert.Equal(36, Regex.Matches(cfg, "^\\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("SampleIntervalSec = 1\n", cfg);
            Assert.Contains("MinBytes = 128\n", cfg);
            Assert.Contains("PanelHotkey = F10\n", cfg);
            Assert.Equal(1f, Plugin.SampleIntervalSec.Value);
            Assert.Equal(9, PatchedByPlugin());
            Assert.NotNull(Chainloader.ManagerObject.GetComponent<PeerSampler>());
            Assert.NotNull(Chainloader.ManagerObject.GetComponent<ServerHealth>());
            Assert.NotNull(Chainloader.ManagerObject.GetComponent<ServerMaintenance>());
            Assert.NotNull(Chainloader.ManagerObject.GetComponent<ClientReporter>());
            Assert.NotNull(Chainloader.ManagerObject.GetComponent<LagPanel>());

            UnityEngine.Object.Destroy(Chainloader.ManagerObject);
            Assert.Equal(0, PatchedByPlugin());
            Lab.LoadPlugins();
            Assert.Equal(9, PatchedByPlugin());
        }

        [Fact]
        public void ClientReport_ReachesTheServerAndShowsInThePanel()
        {
            int port = GameProcess.FreePort();
            using var server = GameProcess.Server(port);
            using var ann = GameProcess.Client(port, "Ann");
            string row = ann.OpenPanelAt("Ann");
            Assert.Equal("--", Regex.Match(ann.Screen(row + "/Fps"), row + "/Fps \\S+ (\\S+)").Groups[1].Value);
            string screen = ann.Screen(row + "/Mods \\S+ 1\\b");
            Assert.Matches(row + "/Fps \\S+ \\d+\\n", screen);
        }

        [Fact]
        public void PeerSampling_LevelsLogsHostRowAndRpcFallback()
        {
            int port = GameProcess.FreePort();
            using var host = new GameProcess("[Server]\nSampleIntervalSec = 1\nZdoScanIntervalSec = 10\nLogSamples = true\n\n[Thresholds]\nOwnedObjectsWarn = 3\n\n[Client]\nReportIntervalSec = 2\n",
                "-host", "-name", "Hoster", "-port", port.ToString(), "-world", "W", "-crossplay").Await("Player Hoster spawned");
            using var bob = GameProcess.Client(port, "Bob");
            host.WaitFor("socket stats unavailable");
            host.WaitFor("rpc counters Bob: sent \\d+->\\d+ B");
            host.Send("spawn Wood 5 Bob");
            host.WaitFor("Bob\\(\\d+\\) status 0 -> 1 \\(ping=\\d+ms zdo=5 ");
            host.WaitFor("Bob\\(\\d+\\) lv=1 ping=\\d+ms .* zdo=5 .* top=\\[Wood 5\\]");
            host.WaitFor("Hoster\\(\\d+\\) lv=0 ping=0ms");
            host.WaitFor("Bob\\(\\d+\\) lv=1 ping=[1-9]\\d*ms", 40); // measured by ping/pong once Bob has reported
        }

        [Fact]
        public void OwnershipScan_CountsPerOwnerAndPrefabInSteps()
        {
            Lab.Ensure();
            var world = ZDOMan.instance = new ZDOMan();
            int wood = "Wood".GetStableHashCode(), greyling = "Greyling".GetStableHashCode();
            for (int i = 0; i < 3; i++) world.CreateNewZDO(wood, 1);
            world.CreateNewZDO(greyling, 1);
            world.CreateNewZDO(greyling, 2);

            ZdoOwnership.BeginScan();
            ZdoOwnership.Step(3);
            Assert.True(ZdoOwnership.Scanning);
            world.CreateNewZDO(wood, 3); // after the start: not in this scan
            ZdoOwnership.Step(3);

            Assert.False(ZdoOwnership.Scanning);
            Assert.True(ZdoOwnership.HasData);
            Assert.Equal(5, ZdoOwnership.TotalZdos);
            Assert.Equal(4, ZdoOwnership.Owners[1].Count);
            Assert.False(ZdoOwnership.Owners.ContainsKey(3));
            Assert.Equal(2, ZdoOwnership.GlobalPrefabs[greyling]);
            Assert.Equal("Wood 3, Greyling 1", ZdoOwnership.TopPrefabs(1, 3));
            Assert.Equal("", ZdoOwnership.TopPrefabs(3, 3));

            ZdoOwnership.BeginScan();
            ZdoOwnership.Step(1);
            ZdoOwnership.Abort();
            Assert.False(ZdoOwnership.Scanning);
            Assert.Equal(5, ZdoOwnership.TotalZdos);
        }

        [Fact]
        public void Panel_SortsRowsColoursCellsInKoreanAndClosesOnEscape()
        {
            int port = GameProcess.FreePort();
            using var server = GameProcess.Server(port, "[Thresholds]\nOwnedObjectsWarn = 3\n");
            using var ann = GameProcess.Client(port, "Ann", "-language", "Korean");
            using var cid = GameProcess.Client(port, "Cid");
            server.Send("spawn Wood 5 Cid");
            ann.OpenPanelAt("Cid");
            string screen = ann.Screen("정상 1  주의 1  위험 0");
            Assert.Contains("Panel/Title [#EBEBF2] 서버 랙 모니터", screen);
            Assert.True(screen.IndexOf("] Cid") < screen.IndexOf("] Ann"), screen);
            Assert.Matches("/Objects \\[#FF9933\\] 5\\n", screen);
            Assert.Matches("/Status \\[#FF9933\\] 주의\\n", screen);

            ann.Send("key Escape");
            Assert.DoesNotContain("랙 모니터", ann.Screen("^(?![\\s\\S]*랙 모니터)"));

            ann.Send("key F10");
            ann.Screen("랙 모니터");
            ann.Send("disconnect"); // the world unloads while the panel is open: it closes with it
            Assert.DoesNotContain("랙 모니터", ann.Screen("^(?![\\s\\S]*랙 모니터)"));
        }

        [Fact]
        public void Detail_ShowsTheSelectedPlayersModsAndItemOrigin()
        {
            int port = GameProcess.FreePort();
            using var server = GameProcess.Server(port);
            using var ann = GameProcess.Client(port, "Ann");
            using var bob = GameProcess.Client(port, "Bob");
            string row = ann.OpenPanelAt("Bob");
            ann.Send("click " + row); // before Bob's first report: the server has no mod list yet
            ann.Screen("Detail \\S+ Bob - .* \\| Mods: not reported");
            ann.Screen(row + "/Mods \\S+ 1\\b");
            ann.Send("click " + row);
            ann.Screen("Detail \\S+ Bob - OK \\| Ping avg .* \\| Mods: Lag Watch 0\\.3\\.22 \\| Item origin: no other-world items  /  unverified 0");
        }

        [Fact]
        public void SendNotice_NoModThenSentThenWait()
        {
            int port = GameProcess.FreePort();
            using var server = GameProcess.Server(port, "[Thresholds]\nOwnedObjectsWarn = 3\n");
            using var ann = GameProcess.Client(port, "Ann");
            using var bob = GameProcess.Client(port, "Bob");
            server.Send("spawn Wood 5 Bob");
            string row = ann.OpenPanelAt("Bob");
            ann.Send("click " + row + "/Send");
            ann.Screen("Send/Label \\S+ No mod");

            ann.Screen(row + "/Mods \\S+ 1\\b");
            ann.Send("click " + row + "/Send");
            bob.WaitFor("^\\[MessageHud Center\\] \\[Server admin\\] Your connection is causing lag on the server\\.");
            bob.WaitFor("^\\[MessageHud TopLeft\\] - 5 owned objects");
            ann.Screen("Send/Label \\S+ Sent");
            ann.Send("click " + row + "/Send");
            ann.Screen("Send/Label \\S+ Wait");
        }

        [Fact]
        public void AutoWarn_ToggleIsSavedAndRedPlayersGetTheNotice()
        {
            int port = GameProcess.FreePort();
            using var server = GameProcess.Server(port, "[Thresholds]\nOwnedObjectsWarn = 2\nOwnedObjectsBad = 4\n");
            using var ann = GameProcess.Client(port, "Ann");
            using var bob = GameProcess.Client(port, "Bob");
            ann.OpenPanelAt("Bob");
            ann.Send("click AutoBtn");
            ann.Screen("AutoBtn/Label \\S+ Auto warn: ON");
            Assert.Contains("AutoWarnEnabled = true", File.ReadAllText(Path.Combine(server.Dir, "BepInEx", "config", "captain.LagWatch.cfg")));
            server.Send("spawn Wood 5 Bob");
            server.WaitFor("notice sent to Bob\\(\\d+\\) auto=True lv=2");
            bob.WaitFor("^\\[MessageHud Center\\] \\[Server admin\\] Your connection is causing lag");
        }

        [Fact]
        public void ServerBar_ShowsEveryFigureWithItsLevel()
        {
            int port = GameProcess.FreePort();
            using var server = GameProcess.Server(port);
            server.Send("spawn Greyling 30");
            using var ann = GameProcess.Client(port, "Ann");
            ann.OpenPanelAt("Ann");
            string screen = ann.Screen("CPU \\(1 core=100\\) \\| \\[#4CD966\\]\\d+%");
            Assert.Contains("[#9a9aa5]Server | [#4CD966]Good", screen);
            Assert.Matches("Frame avg/max( \\(hitches \\d+\\))? \\| \\[#4CD966\\]\\d+/\\d+ms", screen);
            Assert.Matches("Memory \\| \\[#EBEBF2\\]\\d+MB", screen);
            Assert.Contains("Players | [#EBEBF2]1", screen);
            Assert.Contains("All objects | [#EBEBF2]30", screen);
            Assert.Matches("Traffic out/in \\| \\[#EBEBF2\\]\\d+/\\d+KB/s", screen);
            Assert.Contains("Uptime | [#EBEBF2]0m", screen);
            Assert.Matches("Send cap 1024KB/s \\| \\[#4CD966\\]\\d+%", screen);
        }

        [Fact]
        public void ServerClear_PreviewConfirmDeleteNoticeAndCooldown()
        {
            int port = GameProcess.FreePort();
            using var server = GameProcess.Server(port);
            foreach (string spawn in new[] { "Wood 3", "Greyling 2", "Greyling 1 - tamed", "Deer 1", "Eikthyr 1", "wood_wall 1", "piece_chest_wood 1",
                                             "Player_tombstone 1", "Greyling_ragdoll 1", "vfx_HitSparks 2", "bow_projectile 1" })
                server.Send("spawn " + spawn);
            server.WaitFor("spawned 1 bow_projectile .*; 15 objects in the world");
            using var ann = GameProcess.Client(port, "Ann");
            using var bob = GameProcess.Client(port, "Bob");
            ann.OpenPanelAt("Ann");
            ann.Send("click ClearBtn");
            ann.Screen("3 items and 2 monsters in the field will be cleared\\. \\| \\(Includes 3 temporary effects/debris\\.");
            ann.Send("click Ok");
            bob.WaitFor("^\\[MessageHud Center\\] For stable server operation, 3 items and 2 monsters in the field will be cleared\\.");
            ann.Screen("Server clear finished: removed 3 items, 2 monsters and 3 debris objects\\.");
            server.Send("spawn Wood 0");
            server.WaitFor("; 7 objects in the world");

            ann.Send("click Ok");
            ann.Send("click ClearBtn");
            ann.Screen("Nothing to clear\\.");
            server.Send("spawn Wood 1");
            ann.Send("click Ok");
            ann.Send("click ClearBtn");
            ann.Screen("1 items and 0 monsters");
            ann.Send("click Ok");
            ann.Screen("A cleanup just ran or is still running\\.");
        }

        [Fact]
        public void MemoryCleanup_ConfirmResultAndCooldown()
        {
            int port = GameProcess.FreePort();
            using var server = GameProcess.Server(port);
            using var ann = GameProcess.Client(port, "Ann");
            ann.OpenPanelAt("Ann");
            ann.Send("click MemBtn");
            ann.Screen("This frees server memory\\.");
            ann.Send("click Ok");
            ann.Screen("Memory cleanup finished \\(\\d+\\.\\ds\\) \\| Process memory: \\d+MB -> \\d+MB \\| Managed heap \\(GC\\): \\d+MB -> \\d+MB");
            server.WaitFor("memory cleanup by admin peer \\d+: process \\d+MB -> \\d+MB");
            ann.Send("click Ok");
            ann.Send("click MemBtn");
            ann.Send("click Ok");
            ann.Screen("A cleanup just ran or is still running\\.");
        }

        [Fact]
        public void SendLimit_RaisesTheBudgetPerCallAndZeroKeepsTheGames()
        {
            Lab.Ensure();
            var world = ZDOMan.instance = new ZDOMan();
            for (int i = 0; i < 3000; i++) world.CreateNewZDO("Wood".GetStableHashCode(), 1);
            var (peer, _) = Lab.Pair();
            long SentPerCall(int limitKBs)
            {
                Plugin.SendLimitKBs.Value = limitKBs;
                Thread.Sleep(300); // the send queue drains
                long before = peer.m_rpc.m_sentData;
                world.SendZDOs(peer, false);
                return peer.m_rpc.m_sentData - before;
            }
            try
            {
                Assert.InRange(SentPerCall(1024), 52428, 52428 + 200);
                Assert.InRange(SentPerCall(0), 10240, 10240 + 200);
            }
            finally { Plugin.SendLimitKBs.Value = 1024; }
        }

        [Fact]
        public void Compression_PacksBetweenCapablePeersOnlyAndRefusesABadSize()
        {
            Lab.Ensure();
            Plugin.CompressionEnabled.Value = true;
            try
            {
                var (a, b) = Lab.Pair();
                ZNet.instance.OnNewConnection(a);
                ZNet.instance.OnNewConnection(b);
                var (plainSender, _) = Lab.Pair(); // its other end has no Lag Watch: no caps come back
                ZNet.instance.OnNewConnection(plainSender);
                string got = null;
                b.m_rpc.Register<ZPackage>("Big", (rpc, p) => got = p.ReadString());
                for (int i = 0; i < 200 && !(RpcCompression.IsCapable(a.m_rpc) && RpcCompression.IsCapable(b.m_rpc)); i++)
                {
                    a.m_rpc.Update();
                    b.m_rpc.Update();
                    Thread.Sleep(10);
                }
                var big = new ZPackage();
                big.Write(new string('x', 4000));

                long before = a.m_rpc.m_sentData;
                a.m_rpc.Invoke("Big", big);
                Assert.InRange(a.m_rpc.m_sentData - before, 1, 500);
                for (int i = 0; i < 200 && got == null; i++, Thread.Sleep(10)) b.m_rpc.Update();
                Assert.Equal(new string('x', 4000), got);

                plainSender.m_rpc.Invoke("Big", big);
                Assert.True(plainSender.m_rpc.m_sentData > 4000);

                var bad = new ZPackage();
                bad.Write(RpcCompression.Marker);
                bad.Write(RpcCompression.MaxRawBytes + 1);
                bad.Write(Utils.Compress(new byte[16]));
                Assert.Throws<InvalidOperationException>(() => b.m_rpc.HandlePackage(new ZPackage(bad.GetArray())));
            }
            finally { Plugin.CompressionEnabled.Value = false; }
        }

        [Fact]
        public void Diagnostics_WritesAJsonLineWithMaskedErrorsAndDeletesOldFiles()
        {
            Lab.Ensure();
            string dir = Path.Combine(Lab.Root, "BepInEx", "LagWatch");
            Directory.CreateDirectory(dir);
            string old = Path.Combine(dir, "diag-2000-01-01.jsonl");
            File.WriteAllText(old, "{}\n");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-30));
            Plugin.DiagEnabled.Value = true;
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                Lab.Frames(1);
                Assert.True(ServerHealth.Active);
                UnityEngine.Debug.LogError("Missing prefab 12345 near 7");
                UnityEngine.Debug.LogError("Missing prefab 99 near 8");
                Plugin.Log.LogWarning("a warning is not counted");
                var health = Chainloader.ManagerObject.GetComponent<ServerHealth>();
                typeof(ServerHealth).GetField("_nextReport", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(health, 0f); // the interval is over
                CultureInfo.CurrentCulture = new CultureInfo("sv-SE"); // a decimal comma
                Lab.Frames(1);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                Plugin.DiagEnabled.Value = false;
                Lab.Frames(1);
            }
            string line = File.ReadAllLines(Path.Combine(dir, "diag-" + DateTime.Now.ToString("yyyy-MM-dd") + ".jsonl")).Last();
            Assert.StartsWith("{\"t\":\"", line);
            Assert.Matches(",\"frame\":{\"count\":\\d+,\"avgMs\":\\d+\\.\\d,", line);
            Assert.Contains(",\"net\":{\"outKBs\":0,\"inKBs\":0,\"queueKB\":0,\"limitKBs\":1024,\"usePct\":0}", line);
            Assert.Contains(",\"errors\":{\"total\":2,\"dropped\":0,\"top\":[{\"n\":2,\"total\":2,\"lvl\":\"Error\",\"src\":\"Unity Log\",\"msg\":\"Missing prefab # near #\"}]}", line);
            Assert.False(File.Exists(old));
            Assert.False(ServerHealth.Active);
        }

        [Fact]
        public void ItemOrigin_MarksItemsAndTheNextServerSeesForeignOnes()
        {
            int portA = GameProcess.FreePort();
            using var serverA = GameProcess.Server(portA, world: "Meadows");
            int portB = GameProcess.FreePort();
            using var serverB = GameProcess.Server(portB, world: "Swamp");
            using var bob = GameProcess.Client(portA, "Bob");
            string a = "Meadows".GetStableHashCode().ToString();
            bob.Send("craft Sword");
            bob.WaitFor("^craft Sword; inventory: Sword\\{LagWatch.world=" + a + "\\}$");
            bob.Send("take Stone");
            bob.WaitFor("^take Stone; inventory: .* Stone\\{\\}$");
            bob.Send("drop Stone");
            bob.WaitFor("^drop Stone; inventory: Sword\\{[^}]*\\}$");
            bob.Send("pickup Stone");
            bob.WaitFor("^pickup Stone; inventory: .* Stone\\{LagWatch.world=\\?\\}$");
            bob.Send("pickup Wood");
            bob.WaitFor("^pickup Wood; inventory: .* Wood\\{LagWatch.world=" + a + "\\}$");

            bob.Send("disconnect");
            bob.Send("connect 127.0.0.1:" + portB);
            bob.WaitFor("Player Bob spawned");
            serverB.WaitFor("Bob\\(\\d+\\) carries 2 item\\(s\\) marked from another world: Sword, Wood");
        }

        [Fact]
        public void AdminGate_TheServersAdminListDecides()
        {
            int port = GameProcess.FreePort();
            using var server = GameProcess.Server(port);
            using var dan = GameProcess.Client(port, "Dan");
            dan.Send("key F10");
            dan.WaitFor("^\\[MessageHud Center\\] The LagWatch panel is admin only\\.");
            File.WriteAllText(Path.Combine(server.Dir, "adminlist.txt"), "Dan\n");
            dan.OpenPanelAt("Dan"); // each refused F10 asks the server again
        }

        [Fact]
        public void Protocol_AnotherVersionIsIgnoredWithOneWarning()
        {
            Lab.Ensure();
            long me = ZNet.instance.GetUID();
            for (int i = 0; i < 2; i++)
            {
                var p = new ZPackage();
                p.Write("3");
                p.Write(60f);
                ZRoutedRpc.instance.InvokeRoutedRPC(me, "LagWatch.Report", p);
            }
            lock (Lab.Log) Assert.Single(Lab.Log, l => l.Contains("protocol mismatch (peer=3, local=4)"));
            Assert.False(ClientReportStore.Reports.ContainsKey(me));
        }
    }
}
