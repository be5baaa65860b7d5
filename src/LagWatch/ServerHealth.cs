/*
 * Runs a frame-by-frame monitor that switches itself on only while diagnostics are enabled in
 * config and this process is the server. While active, Update sums frame times and hitches, and an
 * ErrorCollector is registered as a BepInEx log listener. When the interval timer expires, Report
 * gathers frame, network, memory, ZDO, error and player figures into one JSON object. WriteLine
 * appends that object to a per-day file, and Report then resets the frame counters. Stopping
 * unregisters the listener, and its collected errors are discarded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace LagWatch;

/// <summary>
/// Dedicated-server background monitor, enabled only with Diagnostics.Enabled in server
/// config. Every interval it appends ONE JSON line to
/// BepInEx/LagWatch/diag-yyyy-MM-dd.jsonl, keyed by real time.
///
///  - a daily file over DiagMaxFileMB stops growing for that day;
///  - files older than DiagRetainDays are deleted, checked once a day.
/// </summary>
internal class ServerHealth : MonoBehaviour
{
    private const int TopErrors = 10;
    private const int TopPrefabs = 10;

    /// <summary>
    /// Set in Awake so the static ClearErrorTable can reach the live collector. The null checks
    /// there make it a no-op when no instance exists or monitoring is off.
    /// </summary>
    private static ServerHealth _instance;
    private ErrorCollector _errors;
    /// <summary>
    /// Holds the DayOfYear of the last cleanup. The value -1 matches no real day, so the first
    /// write always runs a cleanup.
    /// </summary>
    private int _lastCleanupDay = -1;
    private float _nextReport;
    private float _startedAt;
    private int _frames;
    private int _hitches;
    private float _sumDt, _maxDt;
    private bool _sizeWarned;

    internal static bool Active { get; private set; }

    /// <summary>Drops every collected error row.</summary>
    internal static void ClearErrorTable() => _instance?._errors?.Clear();

    private void Awake() => _instance = this;

    private static string Dir => Path.Combine(Paths.BepInExRootPath, "LagWatch");

    private void Update()
    {
        // Re-checked every frame so flipping Diagnostics.Enabled or reconnecting takes
        // effect without a restart.
        bool want = Plugin.DiagEnabled.Value && ZNet.instance != null && ZNet.instance.IsServer();
        // Start or stop runs only on a change of state, so each is called once per transition
        // rather than every frame.
        if (want != Active)
        {
            if (want) StartMonitoring(); else StopMonitoring();
        }
        if (!Active) return;

        // Unscaled time keeps the figures independent of Time.timeScale.
        float dt = Time.unscaledDeltaTime;
        _frames++;
        _sumDt += dt;
        if (dt > _maxDt) _maxDt = dt;
        // With DiagHitchMs 100, a 0.12 s frame gives 120 ms, which is at least 100, so it counts
        // as a hitch.
        if (dt * 1000f >= Plugin.DiagHitchMs.Value) _hitches++;

        if (Time.realtimeSinceStartup >= _nextReport) Report();
    }

    private void OnDestroy() => StopMonitoring();

    private void StartMonitoring()
    {
        // A fresh collector per start means error rows and totals begin from zero each time
        // monitoring is switched back on.
        _errors = new ErrorCollector(Plugin.DiagIncludeWarnings.Value,
                                     Plugin.DiagMaxDistinctErrors.Value,
                                     Plugin.DiagMaxLogsPerSec.Value);
        BepInEx.Logging.Logger.Listeners.Add(_errors);
        Active = true;
        _startedAt = Time.realtimeSinceStartup;
        // With DiagReportIntervalMin 5, the first report fires 300 seconds of real time after
        // start.
        _nextReport = _startedAt + Plugin.DiagReportIntervalMin.Value * 60f;
        ResetFrameStats();
        Plugin.Log.LogInfo($"[LagWatch] diagnostics ON (every {Plugin.DiagReportIntervalMin.Value} min, dir={Dir})");
    }

    private void StopMonitoring()
    {
        // The guard makes OnDestroy harmless when monitoring never started and keeps the OFF
        // message from repeating.
        if (!Active) return;
        Active = false;
        if (_errors != null) BepInEx.Logging.Logger.Listeners.Remove(_errors);
        _errors = null;
        Plugin.Log.LogInfo("[LagWatch] diagnostics OFF");
    }

    private void ResetFrameStats() { _frames = _hitches = 0; _sumDt = _maxDt = 0f; }

    private void Report()
    {
        // The next time is scheduled before the try block, so a failing report waits a full
        // interval instead of retrying every frame.
        _nextReport = Time.realtimeSinceStartup + Plugin.DiagReportIntervalMin.Value * 60f;
        try
        {
            // This already zeroes the collector's interval counts, even if building or writing the
            // line fails afterwards.
            List<ErrorCollector.Entry> top = _errors.TakeIntervalTop(TopErrors, out long errTotal, out long dropped);
            string line = BuildJson(top, errTotal, dropped);
            WriteLine(line);

            float avg = _frames > 0 ? _sumDt / _frames * 1000f : 0f;
            Bandwidth.Summarize(out _, out _, out _, out float worstUse);
            // Warns when the busiest peer uses 90% or more of the per-peer send limit.
            if (worstUse >= 90f)
                Plugin.Log.LogWarning($"[LagWatch] busiest player is using {worstUse:F0}% of the {Bandwidth.PeerLimitKBs():F0}KB/s send limit; consider raising Bandwidth.SendLimitKBs.");
            Plugin.Log.LogInfo($"[LagWatch] diag: frame avg {avg:F1}ms max {_maxDt*1000f:F0}ms hitches {_hitches}, " +
                               $"peers {PeerSampler.Stats.Count}, errors {errTotal} (distinct top {top.Count}), zdo {ZdoOwnership.TotalZdos}");
        }
        catch (Exception e)
        {
            // A broken diag pass must never take the server down with it.
            Plugin.Log.LogWarning($"[LagWatch] diag report failed (ignored): {e.Message}");
        }
        // Placed after the catch so frame stats restart even when the report failed.
        ResetFrameStats();
    }

    private string BuildJson(List<ErrorCollector.Entry> top, long errTotal, long dropped)
    {
        var sb = new StringBuilder(2048);
        float avg = _frames > 0 ? _sumDt / _frames * 1000f : 0f;

        sb.Append("{\"t\":\"").Append(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)).Append('"');
        // Uptime here is minutes since monitoring started, not since the process started.
        sb.Append(",\"uptimeMin\":").Append(((Time.realtimeSinceStartup - _startedAt) / 60f).ToString("F0"));
        sb.Append(",\"peers\":").Append(PeerSampler.Stats.Count);

        sb.Append(",\"frame\":{\"count\":").Append(_frames)
          .Append(",\"avgMs\":").Append(avg.ToString("F1", CultureInfo.InvariantCulture))
          .Append(",\"maxMs\":").Append((_maxDt * 1000f).ToString("F0"))
          .Append(",\"hitches\":").Append(_hitches).Append('}');

        Bandwidth.Summarize(out float outKBs, out float inKBs, out float queueKB, out float worstUse);
        sb.Append(",\"net\":{\"outKBs\":").Append(outKBs.ToString("F0"))
          .Append(",\"inKBs\":").Append(inKBs.ToString("F0"))
          .Append(",\"queueKB\":").Append(queueKB.ToString("F0"))
          .Append(",\"limitKBs\":").Append(Bandwidth.PeerLimitKBs().ToString("F0"))
          .Append(",\"usePct\":").Append(worstUse.ToString("F0")).Append('}');
        sb.Append(",\"gcMB\":").Append((GC.GetTotalMemory(false) / 1048576f).ToString("F0"));
        sb.Append(",\"scene\":").Append(ZNetScene.instance != null ? ZNetScene.instance.m_instances.Count : 0);

        sb.Append(",\"zdo\":{\"total\":").Append(ZdoOwnership.TotalZdos)
          .Append(",\"scanMs\":").Append(ZdoOwnership.LastScanMs).Append(",\"top\":[");
        AppendTopPrefabs(sb);
        sb.Append("]}");

        // The total includes rate-dropped events, which are also given separately as "dropped".
        sb.Append(",\"errors\":{\"total\":").Append(errTotal).Append(",\"dropped\":").Append(dropped).Append(",\"top\":[");
        for (int i = 0; i < top.Count; i++)
        {
            ErrorCollector.Entry e = top[i];
            if (i > 0) sb.Append(',');
            sb.Append("{\"n\":").Append(e.IntervalCount).Append(",\"total\":").Append(e.TotalCount)
              .Append(",\"lvl\":").Append(Q(e.Level)).Append(",\"src\":").Append(Q(e.Source))
              .Append(",\"msg\":").Append(Q(e.Message)).Append('}');
        }
        sb.Append("]}");

        sb.Append(",\"players\":[");
        bool first = true;
        foreach (PeerStat s in PeerSampler.Stats.Values)
        {
            if (!first) sb.Append(',');
            first = false;
            // One object per sampled peer. queueKB is the send queue divided by 1024.
            sb.Append("{\"name\":").Append(Q(s.Name)).Append(",\"lv\":").Append(s.Level)
              .Append(",\"ping\":").Append(s.PingAvg).Append(",\"zdo\":").Append(s.OwnedZdos)
              .Append(",\"queueKB\":").Append(s.SendQueue / 1024).Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    private static void AppendTopPrefabs(StringBuilder sb)
    {
        // Copied before sorting so the source collection is left untouched. Entries are ordered by
        // count, highest first, and the top ten are written as [name, count] pairs.
        var list = new List<KeyValuePair<int, int>>(ZdoOwnership.GlobalPrefabs);
        list.Sort((a, b) => b.Value.CompareTo(a.Value));
        for (int i = 0; i < list.Count && i < TopPrefabs; i++)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(list[i].Key) : null;
            // When the scene is missing or has no prefab for the key, the numeric key itself is
            // written as the name.
            string name = prefab != null ? prefab.name : list[i].Key.ToString();
            if (i > 0) sb.Append(',');
            sb.Append('[').Append(Q(name)).Append(',').Append(list[i].Value).Append(']');
        }
    }

    private void WriteLine(string json)
    {
        // The directory must exist before CleanupOldFiles lists it and before the append.
        Directory.CreateDirectory(Dir);
        CleanupOldFiles();

        string path = Path.Combine(Dir, "diag-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl");
        // With DiagMaxFileMB 5, the limit is 5 × 1048576 = 5242880 bytes.
        long limit = (long)(Plugin.DiagMaxFileMB.Value * 1048576f);
        // The size is checked before appending, so the last accepted line can push a file somewhat
        // past the limit. Once the local date changes, writing resumes in a new file.
        if (File.Exists(path) && new FileInfo(path).Length > limit)
        {
            if (!_sizeWarned)
            {
                _sizeWarned = true;
                Plugin.Log.LogWarning($"[LagWatch] diag file reached {Plugin.DiagMaxFileMB.Value}MB; skipping writes for today.");
            }
            return;
        }
        // Cleared after any accepted write, so the warning can appear again for a later day's
        // file.
        _sizeWarned = false;
        // UTF-8 without a byte order mark, so repeated appends never insert BOM bytes mid-file.
        File.AppendAllText(path, json + "\n", new UTF8Encoding(false));
    }

    private void CleanupOldFiles()
    {
        int day = DateTime.Now.DayOfYear;
        // Runs at most once per calendar day, on the first write of that day.
        if (day == _lastCleanupDay) return;
        _lastCleanupDay = day;
        DateTime cutoff = DateTime.Now.AddDays(-Plugin.DiagRetainDays.Value);
        // With DiagRetainDays 7, matching files last written more than seven days before now are
        // deleted.
        foreach (string f in Directory.GetFiles(Dir, "diag-*.jsonl"))
            if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
    }

    private static string Q(string s)
    {
        // A null string becomes an empty JSON string.
        if (s == null) return "\"\"";
        var sb = new StringBuilder(s.Length + 2);
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                // Carriage returns are dropped and tabs become spaces. The default branch drops
                // any other character below a space, so every output stays a single JSON line.
                case '\r': break;
                case '\t': sb.Append(' '); break;
                default:   if (c >= ' ') sb.Append(c); break;
            }
        }
        return sb.Append('"').ToString();
    }
}
