/*
 * Checks the plugin's scoring, serialisation, log collection, text, bandwidth, maintenance,
 * monitoring, admin, report freshness and compression rules. Tests that need the running plugin
 * call Lab.Ensure first. Every config value a test changes is restored in a finally block, so
 * later tests see the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Xunit;

namespace LagWatch.Tests
{
    /// <summary>The rules, branches and error paths that the features rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void LagScore_RatesEachFigureAgainstItsThresholdsAndTakesTheWorst()
        {
            Lab.Ensure();
            // A ping of 149 gives 0 and 150 gives 1. Here 8000 owned ZDOs and 300 KB/s out both
            // reach level 2 while a 49 KB queue stays at 0, so Level takes the worst, 2. A null
            // report leaves FpsLv at 0.
            var s = new PeerStat { PingAvg = 150, OwnedZdos = 8000, SendQueue = 49 * 1024, OutBytesSec = 300 * 1024, InBytesSec = 100 * 1024 };
            LagScore.Apply(s, null);
            Assert.Equal(new byte[] { 1, 2, 0, 2, 0, 2 }, new[] { s.PingLv, s.ZdoLv, s.QueueLv, s.TrafficLv, s.FpsLv, s.Level });

            s = new PeerStat { PingAvg = 149 };
            // Applying again to the same stat overwrites the FPS level: 30 fps gives 1, 15 gives
            // 2, and 0 (no reading) resets it to 0.
            LagScore.Apply(s, new ClientReport { AvgFps = 30f });
            Assert.Equal(new byte[] { 0, 1, 1 }, new[] { s.PingLv, s.FpsLv, s.Level });
            LagScore.Apply(s, new ClientReport { AvgFps = 15f });
            Assert.Equal(2, s.FpsLv);
            LagScore.Apply(s, new ClientReport { AvgFps = 0f }); // no figure yet
            Assert.Equal(0, s.FpsLv);
        }

        [Fact]
        public void Snapshot_RowsAndServerSnapReadBackInTheirWireOrder()
        {
            var row = new SnapRow
            {
                Uid = 7, Name = "Bob", PingAvg = 1, PingMax = 2, OutKBs = 3, InKBs = 4, QueueBytes = 5, Zdo = 6, Top = "Wood 6",
                Reported = true, AvgFps = 7, MinFps = 8, ModCount = 9, ItemsChecked = true, ForeignItems = 10, UnverifiedItems = 11,
                ForeignNames = "Sword", PingLv = 1, ZdoLv = 2, FpsLv = 0, QueueLv = 1, TrafficLv = 2, Level = 2
            };
            var snap = new ServerSnap
            {
                Valid = true, CpuPct = 1, MemMB = 2, GcMB = 3, FrameAvgMs = 4, FrameMaxMs = 5, OutKBs = 6, InKBs = 7, LimitKBs = 8,
                UsePct = 9, BwLv = 1, Hitches = 10, Peers = 11, Zdo = 12, ScanMs = 13, UptimeMin = 14, CpuLv = 2, FrameLv = 1, Level = 2
            };
            // Both records share one package and are read back in the order written after
            // rewinding to 0. Strict equivalence fails if any field is left out of Write or Read,
            // or if the order differs.
            var p = new ZPackage();
            snap.Write(p);
            row.Write(p);
            p.SetPos(0);
            Assert.Equivalent(snap, ServerSnap.Read(p), strict: true);
            Assert.Equivalent(row, SnapRow.Read(p), strict: true);
        }

        /// <summary>
        /// Feeds the collector directly as a log listener, bypassing BepInEx's logger.
        /// </summary>
        private static void Log(ErrorCollector c, LogLevel level, string text) =>
            c.LogEvent(null, new LogEventArgs(text, level, new ManualLogSource("Src")));

        [Fact]
        public void ErrorCollector_MasksDigitsKeepsTwoLinesAndCapsRateAndDistinctRows()
        {
            // As expected below, both Failed messages mask digits to '#', skip the blank and
            // 'Stack trace:' lines, and keep two lines joined by ' | ', so they merge into one row
            // counted twice. The warning is not counted, giving a total of 4. The Fatal takes the
            // second distinct row, and the third distinct error falls into the overflow row.
            var c = new ErrorCollector(false, 2, 1000);
            Log(c, LogLevel.Error, "Failed 12 of 345\n\nStack trace:\nsecond line 6\nthird");
            Log(c, LogLevel.Error, "Failed 9 of 8\nStack trace:\nsecond line 77");
            Log(c, LogLevel.Warning, "a warning");
            Log(c, LogLevel.Fatal, "other 1");
            Log(c, LogLevel.Error, "third distinct");
            List<ErrorCollector.Entry> top = c.TakeIntervalTop(10, out long total, out long dropped);
            Assert.Equal(4, total);
            Assert.Equal(0, dropped);
            Assert.Equal("Failed # of # | second line #", top[0].Message);
            Assert.Equal(2, top[0].IntervalCount);
            Assert.Equal(new[] { "(other: distinct limit reached)", "other #" }, new[] { top[1].Message, top[2].Message }.OrderBy(m => m));
            // Taking the top rows clears the interval, so a second take is empty.
            Assert.Empty(c.TakeIntervalTop(10, out total, out _));

            // Here all 60 warnings reach the total, but at least 10 are dropped, and the row's
            // interval count holds only the accepted ones.
            var slow = new ErrorCollector(true, 10, 50);
            for (int i = 0; i < 60; i++) Log(slow, LogLevel.Warning, "storm");
            top = slow.TakeIntervalTop(10, out total, out dropped);
            Assert.True(dropped >= 10 && total == 60 && top[0].IntervalCount == 60 - dropped, $"dropped {dropped}");
        }

        [Fact]
        public void Strings_KoreanOnlyWhereTheGameIsKorean()
        {
            // German falls back to English text, and an unknown key comes back as itself. The
            // instance is reset to null afterwards.
            Localization.instance = new Localization("Korean");
            try
            {
                Assert.Equal("정상 1  주의 2  위험 3", Strings.Fmt("summary", 1, 2, 3));
                Localization.instance = new Localization("German");
                Assert.Equal("OK 1  Caution 2  Critical 3", Strings.Fmt("summary", 1, 2, 3));
                Assert.Equal("noSuchKey", Strings.Get("noSuchKey"));
            }
            finally { Localization.instance = null; }
        }

        [Fact]
        public void Bandwidth_BudgetNeverBelowTheGamesAndUseLevels()
        {
            Lab.Ensure();
            try
            {
                Assert.Equal(52428, Bandwidth.Budget());
                // Limits of 100 and 0 both give the same 10240 budget, which the budget does not
                // go under.
                Plugin.SendLimitKBs.Value = 100;
                Assert.Equal(10240, Bandwidth.Budget());
                Plugin.SendLimitKBs.Value = 0;
                Assert.Equal(10240, Bandwidth.Budget());
            }
            finally { Plugin.SendLimitKBs.Value = 1024; }
            // Use levels change at 70 and 90 percent.
            Assert.Equal(new byte[] { 0, 1, 2 }, new[] { Bandwidth.Level(69.9f), Bandwidth.Level(70f), Bandwidth.Level(90f) });
        }

        [Fact]
        public void NoticeText_HeadlineAndOneHintPerCause()
        {
            Lab.Ensure();
            Assert.Equal(new[] { Strings.Get("noticeGeneric") }, NoticeText.Build(new NoticeData()));
            // Each cause with a nonzero level adds one hint after the headline, so QueueKB without
            // a queue level adds none. An FPS of 24.6 is shown rounded as 25.
            List<string> lines = NoticeText.Build(new NoticeData { PingLv = 2, Ping = 320, FpsLv = 1, Fps = 24.6f, QueueKB = 9 });
            Assert.Equal(3, lines.Count);
            Assert.Equal(Strings.Get("noticeHead"), lines[0]);
            Assert.StartsWith("- Ping 320ms:", lines[1]);
            Assert.StartsWith("- FPS 25:", lines[2]);
        }

        [Fact]
        public void ServerMaintenance_RefusesDisabledStaleOthersTokenAndBusy()
        {
            Lab.Ensure();
            var world = ZDOMan.instance = new ZDOMan();
            // The tamed Greyling is left out of the monster count and survives the clear.
            world.CreateNewZDO("Wood".GetStableHashCode(), 1);
            world.CreateNewZDO("Greyling".GetStableHashCode(), 1).Set(ZDOVars.s_tamed, true);
            world.CreateNewZDO("Greyling".GetStableHashCode(), 1);
            ServerMaintenance m = ServerMaintenance.Instance;

            // A run needs the token from Preview. An empty token, the token used with another
            // argument (6 instead of 5) and an altered token are all refused as expired. The
            // disabled setting is reported even with a valid token. The real token still works
            // afterwards, so refusals do not use it up.
            Assert.Equal(ServerMaintenance.ClearExpired, m.TryRun(5, "", out _));
            ClearCounts preview = m.Preview(5, out string token);
            Assert.Equal(new[] { 1, 1, 0 }, new[] { preview.Items, preview.Monsters, preview.Debris });
            Assert.Equal(ServerMaintenance.ClearExpired, m.TryRun(6, token, out _));
            Assert.Equal(ServerMaintenance.ClearExpired, m.TryRun(5, token + "x", out _));
            Plugin.AllowServerClear.Value = false;
            try { Assert.Equal(ServerMaintenance.ClearDisabled, m.TryRun(5, token, out _)); }
            finally { Plugin.AllowServerClear.Value = true; }

            Assert.Equal(ServerMaintenance.ClearOk, m.TryRun(5, token, out ClearCounts counts));
            Assert.Equal(1, counts.Monsters);
            // A fresh token is refused as busy while the first clear is pending. That clear
            // finishes over the next two frames.
            m.Preview(5, out token);
            Assert.Equal(ServerMaintenance.ClearBusy, m.TryRun(5, token, out _));
            Lab.Frames(2);
            Assert.Single(world.m_objectsByID); // the tamed one stays
        }

        [Fact]
        public void ServerMonitor_NotValidUntilTwoSamplesAndLevelIsTheWorst()
        {
            Lab.Ensure();
            // Thresholds of 0 and a very high bad value pin CpuLv to 1 whatever the real CPU use
            // is.
            Plugin.ServerCpuWarn.Value = 0f;
            Plugin.ServerCpuBad.Value = 100000f;
            try
            {
                ServerMonitor.Sample(UnityEngine.Time.realtimeSinceStartup);
                Assert.False(ServerMonitor.Current.Valid);
                // After the first sample, which is not yet valid, frames of 40 ms and 200 ms give
                // an average of 120 ms and a maximum of 200 ms. Only the 200 ms frame counts as a
                // hitch. The sleep puts time between the samples.
                ServerMonitor.OnFrame(0.04f);
                ServerMonitor.OnFrame(0.2f);
                System.Threading.Thread.Sleep(50);
                ServerMonitor.Sample(UnityEngine.Time.realtimeSinceStartup);
            }
            finally
            {
                Plugin.ServerCpuWarn.Value = 85f;
                Plugin.ServerCpuBad.Value = 130f;
            }
            ServerSnap s = ServerMonitor.Current;
            Assert.True(s.Valid);
            Assert.Equal(120f, s.FrameAvgMs, 1);
            Assert.Equal(200f, s.FrameMaxMs, 1);
            Assert.Equal(1, s.Hitches);
            // Frame level 2 outweighs CPU 1 and bandwidth 0.
            Assert.Equal(new byte[] { 1, 2, 0, 2 }, new[] { s.CpuLv, s.FrameLv, s.BwLv, s.Level });
        }

        [Fact]
        public void AdminGate_ServerIsAdminAndPeersOnlyFromTheAdminList()
        {
            Lab.Ensure();
            var (peer, _) = Lab.Pair();
            peer.m_uid = 42;
            // Registering uid 42 as a connected peer lets AdminGate look up its host name.
            ZNet.instance.GetPeers().Add(peer);
            string list = Path.Combine(Lab.Root, "adminlist.txt");
            try
            {
                Assert.True(AdminGate.IsAdmin(ZNet.instance.GetUID()));
                Assert.False(AdminGate.IsAdmin(42));
                // The list sits in the save directory Lab set. Uid 43 matches no peer and stays
                // refused.
                File.WriteAllText(list, peer.m_socket.GetHostName() + "\n");
                Assert.True(AdminGate.IsAdmin(42));
                Assert.False(AdminGate.IsAdmin(43));
            }
            finally
            {
                ZNet.instance.GetPeers().Remove(peer);
                File.Delete(list);
            }
        }

        [Fact]
        public void ClientReportStore_AReportIsStaleAfter30Seconds()
        {
            // Reports is static, so the entry is removed in finally. A report received at 100 is
            // fresh at exactly 30 seconds later and stale at 130.5.
            ClientReportStore.Reports[99] = new ClientReport { ReceivedAt = 100f };
            try
            {
                Assert.NotNull(ClientReportStore.GetFresh(99, 130f));
                Assert.Null(ClientReportStore.GetFresh(99, 130.5f));
                Assert.Null(ClientReportStore.GetFresh(98, 100f));
            }
            finally { ClientReportStore.Reports.Remove(99); }
        }

        [Fact]
        public void CompressionSend_KeepsSmallIncompressibleAndOtherVersionsPlain()
        {
            Lab.Ensure();
            Plugin.CompressionEnabled.Value = true;
            try
            {
                var (capable, _) = Lab.Pair();
                RpcCompression.OnCaps(capable.m_rpc, RpcCompression.CapsVersion);
                var (other, _) = Lab.Pair();
                // A caps version one higher marks the RPC as not capable.
                RpcCompression.OnCaps(other.m_rpc, RpcCompression.CapsVersion + 1);
                Assert.False(RpcCompression.IsCapable(other.m_rpc));

                long Sent(ZNetPeer peer, byte[] data)
                {
                    long before = peer.m_rpc.m_sentData;
                    peer.m_rpc.Invoke("X", data);
                    return peer.m_rpc.m_sentData - before;
                }
                var noise = new byte[400];
                new Random(1).NextBytes(noise);
                // Plain sends cost the payload plus 8 bytes. Only 4000 zero bytes to the capable
                // peer come out compressed.
                Assert.Equal(4 + 4 + 100, Sent(capable, new byte[100]));    // under MinBytes
                Assert.Equal(4 + 4 + 400, Sent(capable, noise));             // does not shrink
                Assert.Equal(4 + 4 + 4000, Sent(other, new byte[4000]));    // another caps version
                Assert.True(Sent(capable, new byte[4000]) < 200);
            }
            finally { Plugin.CompressionEnabled.Value = false; }
        }
    }
}
