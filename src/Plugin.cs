/*
 * Sets up the plugin and sends a periodic client performance report. Awake binds every
 * configuration entry into static fields that other components read, applies the assembly's
 * Harmony patches, and then attaches the monitoring, maintenance, reporting and panel components
 * to the plugin's GameObject. ClientReporter runs only on a non-dedicated instance that has a
 * local player. It adds frame times into a report window, tracks the slowest half-second slice,
 * and hands the averages, a mod list sent every twelfth report and item-origin counts to
 * LagWatchRpc. How often it sends depends on the server acknowledgement flag and on LagWatchRpc's
 * session number.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LagWatch
{
    /// <summary>
    /// PluginGuid is both the BepInEx plugin id and the Harmony id, so UnpatchSelf removes only the
    /// patches applied under this id.
    /// </summary>
    [BepInPlugin(PluginGuid, "Lag Watch", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "captain.LagWatch";
        public const string Version = "0.3.22";

        internal const string Protocol = "4";

        internal static ManualLogSource Log;
        /// <summary>
        /// These entries are static so components and patches can read live values without a Plugin
        /// reference; each stays null until Awake binds it.
        /// </summary>
        internal static ConfigEntry<float> SampleIntervalSec, ZdoScanIntervalSec;
        internal static ConfigEntry<bool> LogSamples;
        internal static ConfigEntry<bool> AutoWarnEnabled;
        internal static ConfigEntry<float> WarnCooldownSec;
        internal static ConfigEntry<float> PingWarnMs, PingBadMs;
        internal static ConfigEntry<float> ZdoWarn, ZdoBad;
        internal static ConfigEntry<float> FpsWarn, FpsBad;
        internal static ConfigEntry<float> QueueWarnKB, QueueBadKB;
        internal static ConfigEntry<float> TrafficWarnKBs, TrafficBadKBs;
        internal static ConfigEntry<float> ServerCpuWarn, ServerCpuBad;
        internal static ConfigEntry<float> ServerFrameWarnMs, ServerFrameBadMs;
        internal static ConfigEntry<bool> AllowServerClear;
        internal static ConfigEntry<int> ClearBatchPerFrame;
        internal static ConfigEntry<int> SendLimitKBs;
        internal static ConfigEntry<bool> CompressionEnabled;
        internal static ConfigEntry<int> CompressionMinBytes;
        internal static ConfigEntry<bool> DiagEnabled;
        internal static ConfigEntry<float> DiagReportIntervalMin;
        internal static ConfigEntry<bool> DiagIncludeWarnings;
        internal static ConfigEntry<float> DiagHitchMs;
        internal static ConfigEntry<int> DiagMaxDistinctErrors;
        internal static ConfigEntry<int> DiagMaxLogsPerSec;
        internal static ConfigEntry<int> DiagRetainDays;
        internal static ConfigEntry<float> DiagMaxFileMB;

        internal static ConfigEntry<KeyboardShortcut> PanelHotkey;
        internal static ConfigEntry<bool> ReportEnabled;
        internal static ConfigEntry<float> ReportIntervalSec;
        internal static ConfigEntry<bool> ItemCheckEnabled;

        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches this instance applied.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Configuration is bound before PatchAll and AddComponent, so patched code and the new
        /// components find non-null entries from their first call.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // Entries with an AcceptableValueRange are clamped into that range by BepInEx, so
            // values edited out of range in the file never reach the code.
            SampleIntervalSec = Config.Bind("Server", "SampleIntervalSec", 5f,
                new ConfigDescription("Seconds between per-peer ping/traffic samples.", new AcceptableValueRange<float>(1f, 60f)));
            ZdoScanIntervalSec = Config.Bind("Server", "ZdoScanIntervalSec", 30f,
                new ConfigDescription("Seconds between full ZDO ownership scans (costly on large worlds).", new AcceptableValueRange<float>(10f, 600f)));
            LogSamples = Config.Bind("Server", "LogSamples", false, "Write every sample to the server log (for verification).");
            AutoWarnEnabled = Config.Bind("Server", "AutoWarnEnabled", false,
                "Automatically send the notice to a player whose status stays red. Admins can also toggle this in the panel.");
            WarnCooldownSec = Config.Bind("Server", "WarnCooldownSec", 120f,
                new ConfigDescription("Minimum seconds between notices to the same player (manual and automatic).", new AcceptableValueRange<float>(10f, 3600f)));
            // Threshold entries have no range, so nothing here enforces that a warn value is below
            // its bad value (or above it for FPS).
            PingWarnMs = Config.Bind("Thresholds", "PingWarnMs", 150f, "Ping (ms) at which a player turns orange.");
            PingBadMs = Config.Bind("Thresholds", "PingBadMs", 300f, "Ping (ms) at which a player turns red.");
            ZdoWarn = Config.Bind("Thresholds", "OwnedObjectsWarn", 3000f, "Owned ZDO count for orange.");
            ZdoBad = Config.Bind("Thresholds", "OwnedObjectsBad", 8000f, "Owned ZDO count for red.");
            FpsWarn = Config.Bind("Thresholds", "FpsWarn", 30f, "Client average FPS at or below this is orange (client-reported).");
            FpsBad = Config.Bind("Thresholds", "FpsBad", 15f, "Client average FPS at or below this is red (client-reported).");
            QueueWarnKB = Config.Bind("Thresholds", "SendQueueWarnKB", 50f, "Server send queue toward the player (KB) for orange.");
            QueueBadKB = Config.Bind("Thresholds", "SendQueueBadKB", 200f, "Server send queue toward the player (KB) for red.");
            TrafficWarnKBs = Config.Bind("Thresholds", "TrafficWarnKBs", 150f, "In+out traffic (KB/s) for orange.");
            TrafficBadKBs = Config.Bind("Thresholds", "TrafficBadKBs", 400f, "In+out traffic (KB/s) for red.");
            AllowServerClear = Config.Bind("Maintenance", "AllowServerClear", true,
                "Allow admins to run Server Clear from the panel (deletes ground items, hostile monsters and temporary debris after a preview and confirmation). Set to false to disable it completely.");
            ClearBatchPerFrame = Config.Bind("Maintenance", "ClearBatchPerFrame", 100,
                new ConfigDescription("Objects deleted per frame during Server Clear. Lower values spread the work out and avoid server stalls.", new AcceptableValueRange<int>(10, 2000)));
            SendLimitKBs = Config.Bind("Bandwidth", "SendLimitKBs", 1024,
                new ConfigDescription("Server only. Max ZDO data (KB/s) the server may send to each player. Default 1024 (1MB/s). 0 = game default (about 200KB/s). Use 2048 only if the server's upload line is fast. Applied live.",
                    new AcceptableValueRange<int>(0, 4000)));
            CompressionEnabled = Config.Bind("Compression", "Enabled", false,
                "Compress large packets (ZDO data etc.) with gzip. Only used on a connection where BOTH sides run LagWatch with this on; " +
                "everyone else gets normal packets. Needs a restart. Do not use together with Better Networking's compression.");
            CompressionMinBytes = Config.Bind("Compression", "MinBytes", 512,
                new ConfigDescription("Packets smaller than this are never compressed.", new AcceptableValueRange<int>(128, 65536)));
            DiagEnabled = Config.Bind("Diagnostics", "Enabled", false,
                "Record server load factors and frequent error messages to BepInEx/LagWatch/diag-YYYY-MM-DD.jsonl for later analysis. " +
                "Off = no listener and no per-frame work. Can be toggled while running.");
            DiagReportIntervalMin = Config.Bind("Diagnostics", "ReportIntervalMin", 10f,
                new ConfigDescription("Minutes between written records (one line per record).", new AcceptableValueRange<float>(1f, 120f)));
            DiagIncludeWarnings = Config.Bind("Diagnostics", "IncludeWarnings", false,
                "Also count warnings, not only errors. Applied when diagnostics start.");
            DiagHitchMs = Config.Bind("Diagnostics", "HitchMs", 100f,
                new ConfigDescription("A single frame at or above this many ms counts as a hitch.", new AcceptableValueRange<float>(30f, 2000f)));
            DiagMaxDistinctErrors = Config.Bind("Diagnostics", "MaxDistinctErrors", 300,
                new ConfigDescription("Cap on distinct error messages tracked (memory limit). Applied when diagnostics start.", new AcceptableValueRange<int>(50, 2000)));
            DiagMaxLogsPerSec = Config.Bind("Diagnostics", "MaxLogsPerSec", 500,
                new ConfigDescription("Log events processed per second; the rest are only counted as dropped (protects the server during error storms). Applied when diagnostics start.", new AcceptableValueRange<int>(50, 10000)));
            DiagRetainDays = Config.Bind("Diagnostics", "RetainDays", 7,
                new ConfigDescription("Delete record files older than this many days.", new AcceptableValueRange<int>(1, 90)));
            DiagMaxFileMB = Config.Bind("Diagnostics", "MaxFileMB", 5f,
                new ConfigDescription("Stop writing to today's file after it reaches this size.", new AcceptableValueRange<float>(1f, 100f)));
            ServerCpuWarn = Config.Bind("Thresholds", "ServerCpuWarn", 85f,
                "Server process CPU for Fair (yellow). 100 = one full core, so values above 100 mean several cores are busy.");
            ServerCpuBad = Config.Bind("Thresholds", "ServerCpuBad", 130f, "Server process CPU for Struggling (red).");
            ServerFrameWarnMs = Config.Bind("Thresholds", "ServerFrameWarnMs", 50f, "Average server frame time (ms) for Fair (yellow).");
            ServerFrameBadMs = Config.Bind("Thresholds", "ServerFrameBadMs", 100f, "Average server frame time (ms) for Struggling (red).");

            PanelHotkey = Config.Bind("Client", "PanelHotkey", new KeyboardShortcut(KeyCode.F10), "Opens the lag panel (admins only).");
            ReportEnabled = Config.Bind("Client", "ReportEnabled", true,
                "Send your FPS and installed mod list to the server so admins can diagnose lag.");
            ReportIntervalSec = Config.Bind("Client", "ReportIntervalSec", 5f,
                new ConfigDescription("Seconds between client reports.", new AcceptableValueRange<float>(2f, 60f)));
            ItemCheckEnabled = Config.Bind("Client", "ItemOriginCheck", true,
                "Mark items crafted or picked up on this server's world and report to the server whether you carry items " +
                "marked from another world. The server only receives counts and up to 3 item names.");

            _harmony = new Harmony(PluginGuid);
            // PatchAll applies every Harmony patch class found in this assembly.
            _harmony.PatchAll();

            // AddComponent runs each component's Awake right away, in this order, and all
            // components share the plugin's GameObject lifetime.
            gameObject.AddComponent<PeerSampler>();
            gameObject.AddComponent<ServerHealth>();
            gameObject.AddComponent<ServerMaintenance>();
            gameObject.AddComponent<ClientReporter>();
            gameObject.AddComponent<LagPanel>();
        }

        private void OnDestroy()
        {
            // The null check covers the case where Awake failed before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
        }
    }

    /// <summary>
    /// Client-side sampler: Update adds up frames into a window and Send turns the window into one
    /// report, then ResetWindow starts the next one.
    /// </summary>
    internal class ClientReporter : MonoBehaviour
    {
        /// <summary>
        /// The minimum FPS is the lowest average over 0.5 s slices, not over single frames; for
        /// example, 10 frames in a 0.5 s slice give 20 FPS.
        /// </summary>
        const float SliceSec = 0.5f;
        const float WarmupSec = 10f;
        /// <summary>
        /// A value of -1 means no local player yet; it is set to the time the player first appears
        /// so the warmup can be measured.
        /// </summary>
        float _inGameSince = -1f;
        float _winTime, _winFrames, _sliceTime, _sliceFrames;
        float _minSliceFps = float.MaxValue;
        /// <summary>
        /// Starting at -1 makes the first Send adopt LagWatchRpc's current session and reset the
        /// counters.
        /// </summary>
        int _session = -1;
        /// <summary>
        /// While the server has not acknowledged, at most this many reports go out per session;
        /// after that each finished window is dropped.
        /// </summary>
        const int MaxUnacked = 3;
        int _reportCount;
        int _unacked;
        /// <summary>
        /// The mod list is included only in reports 0, 12, 24 and so on within a session; the other
        /// reports send an empty string.
        /// </summary>
        const int ModsEveryNReports = 12; // mods repeat in every report otherwise

        /// <summary>
        /// Built once by GetMods; _modCount stays 0 until that first call, which is the first
        /// report of any session.
        /// </summary>
        string _modsCache;
        int _modCount;

        void Update()
        {
            if (!Plugin.ReportEnabled.Value) return;
            if (ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            // Leaving the world restarts the warmup and clears partial data, so the next session
            // starts with clean averages.
            if (Player.m_localPlayer == null) { _inGameSince = -1f; ResetWindow(); return; }
            float now = Time.realtimeSinceStartup;
            if (_inGameSince < 0f) _inGameSince = now;
            if (now - _inGameSince < WarmupSec) return; // loading hitches skew the average
            // Unscaled time keeps game time scaling from distorting the FPS figures.
            float d = Time.unscaledDeltaTime;
            _winTime += d; _winFrames++;
            _sliceTime += d; _sliceFrames++;
            // A slice closes once 0.5 s of frame time has built up; a partial slice is dropped on
            // reset and never counts toward the minimum.
            if (_sliceTime >= SliceSec)
            {
                _minSliceFps = Mathf.Min(_minSliceFps, _sliceFrames / _sliceTime);
                _sliceTime = 0f; _sliceFrames = 0f;
            }
            // The window closes on summed frame time, so with the default 5 s a report goes out
            // after about 5 s of measured frames.
            if (_winTime >= Plugin.ReportIntervalSec.Value) Send();
        }

        void Send()
        {
            // A new session resets the unacked budget and the report count, so the first report of
            // the session carries the mod list again.
            if (_session != LagWatchRpc.Session) { _session = LagWatchRpc.Session; _unacked = 0; _reportCount = 0; }
            if (!LagWatchRpc.ServerAcked)
            {
                // When the budget is spent, each window is discarded unsent and measuring
                // continues until ServerAcked turns true or the session changes.
                if (_unacked >= MaxUnacked) { ResetWindow(); return; }
                _unacked++;
            }
            // _winTime is at least ReportIntervalSec (minimum 2) here, so there is no division by
            // zero; for example, 300 frames over 5.0 s give 60 FPS.
            float avg = _winFrames / _winTime;
            // If no slice was recorded, the window average is reported as the minimum instead of
            // float.MaxValue.
            float min = _minSliceFps == float.MaxValue ? avg : _minSliceFps;
            string mods = "";
            if (_reportCount % ModsEveryNReports == 0) mods = GetMods();
            // The count goes up after the mod check, so the first report in a session (count 0)
            // includes mods.
            _reportCount++;
            int foreign, unverified;
            string names;
            // Scan's return value and out values are forwarded to SendReport unchanged.
            bool itemsChecked = ItemOrigin.Scan(out foreign, out unverified, out names);
            LagWatchRpc.SendReport(avg, min, _modCount, mods, itemsChecked, foreign, unverified, names);
            ResetWindow();
        }

        /// <summary>
        /// Slice values are cleared with the window so a partial slice never spills into the next
        /// report.
        /// </summary>
        void ResetWindow() { _winTime = _winFrames = _sliceTime = _sliceFrames = 0f; _minSliceFps = float.MaxValue; }

        string GetMods()
        {
            // The cached string lasts for the whole process, so plugins loaded after the first
            // call never appear in it.
            if (_modsCache != null) return _modsCache;
            var list = new List<string>();
            foreach (var p in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                list.Add(p.Metadata.Name + " " + p.Metadata.Version);
            // Sorting makes the joined "Name Version|..." string independent of dictionary order,
            // so identical mod sets produce identical strings.
            list.Sort();
            _modCount = list.Count;
            _modsCache = string.Join("|", list);
            return _modsCache;
        }
    }
}
