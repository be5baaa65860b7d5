/*
 * Collects error log events, and warning events when enabled, from BepInEx as a log listener. It
 * groups them into rows keyed by source plus a digit-masked form of the message's first lines.
 * LogEvent can run on any logging thread and changes shared counters only under one lock.
 * TakeIntervalTop reads the rows active in the interval, returns the interval and drop totals, and
 * zeroes them, while each row's TotalCount keeps growing until Clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Logging;

namespace LagWatch;

/// <summary>
/// Counts log messages by source + masked message. Events over MaxLogsPerSec within
/// one second are dropped (only counted), and a bounded number of distinct error
/// strings are kept; the rest roll into one overflow row so memory stays bounded.
/// </summary>
internal class ErrorCollector : ILogListener
{
    /// <summary>
    /// One row per key. IntervalCount is zeroed by each TakeIntervalTop, while TotalCount keeps
    /// adding up until Clear empties the table.
    /// </summary>
    internal class Entry
    {
        public string Source;
        public string Level;
        public string Message;
        public int IntervalCount;
        public long TotalCount;
    }

    /// <summary>
    /// Also used as the dictionary key. Real keys always contain '|' after the source name and this
    /// text has none, so it cannot collide with one.
    /// </summary>
    private const string OverflowKey = "(other: distinct limit reached)";
    private const int MaxLineLen = 160;

    private readonly bool _includeWarnings;
    private readonly int _maxDistinct;
    private readonly int _maxPerSec;

    private readonly object _lock = new object();
    private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

    private long _bucketSec;
    private int _bucketCount;
    private long _dropped;       // cleared on every report so stale drops never linger
    /// <summary>
    /// Counts every accepted and every rate-dropped event of the interval, so the reported total
    /// includes the dropped ones.
    /// </summary>
    private long _intervalTotal;

    internal ErrorCollector(bool includeWarnings, int maxDistinct, int maxPerSec)
    {
        _includeWarnings = includeWarnings;
        _maxDistinct = maxDistinct;
        _maxPerSec = maxPerSec;
    }

    // Runs on whatever thread logged the message, so all shared state is touched under the lock.
    public void LogEvent(object sender, LogEventArgs e)
    {
        LogLevel level = e.Level;
        // Fatal counts as an error and is later stored with level text "Error". Anything else
        // passes only when it is a warning and warnings were enabled.
        bool isError = (level & (LogLevel.Error | LogLevel.Fatal)) != 0;
        if (!isError && !(_includeWarnings && (level & LogLevel.Warning) != 0))
            return;

        long sec = Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        lock (_lock)
        {
            if (sec != _bucketSec) { _bucketSec = sec; _bucketCount = 0; }
            // With _maxPerSec 50, the 51st and later events within the same whole second are only
            // counted, never grouped or stored. The count restarts when the second changes.
            if (++_bucketCount > _maxPerSec) { _dropped++; _intervalTotal++; return; }
        }

        string source = e.Source?.SourceName ?? "?";
        // The key is built between the two locks so the string work does not hold up other logging
        // threads.
        string key = source + "|" + Normalize(e.Data?.ToString() ?? "");

        lock (_lock)
        {
            _intervalTotal++;
            if (!_entries.TryGetValue(key, out Entry entry))
            {
                // Existing rows keep counting and only new keys overflow, so the table holds at
                // most _maxDistinct rows plus the overflow row. With a limit of 0, every event
                // lands in the overflow row.
                if (_entries.Count >= _maxDistinct)
                {
                    key = OverflowKey;
                    if (!_entries.TryGetValue(key, out entry))
                        _entries[key] = entry = new Entry { Source = "-", Level = "-", Message = OverflowKey };
                }
                else
                {
                    // The message is the key minus its "source|" prefix, cut by the source's
                    // length, so a '|' inside the source name does not matter.
                    entry = new Entry { Source = source, Level = isError ? "Error" : "Warning",
                                        Message = key.Substring(source.Length + 1) };
                    _entries[key] = entry;
                }
            }
            entry.IntervalCount++;
            entry.TotalCount++;
        }
    }

    internal void Clear()
    {
        lock (_lock) { _entries.Clear(); _intervalTotal = 0; _dropped = 0; }
    }

    /// <summary>Top entries of this interval (copies) plus interval/drop totals, and resets the interval.</summary>
    internal List<Entry> TakeIntervalTop(int n, out long intervalTotal, out long dropped)
    {
        var all = new List<Entry>();
        lock (_lock)
        {
            // Rows are copied so the sort and trim below, done outside the lock, work on data
            // LogEvent no longer changes.
            foreach (Entry e in _entries.Values)
                if (e.IntervalCount > 0)
                    all.Add(new Entry { Source = e.Source, Level = e.Level, Message = e.Message,
                                        IntervalCount = e.IntervalCount, TotalCount = e.TotalCount });
            foreach (Entry e in _entries.Values) e.IntervalCount = 0;
            intervalTotal = _intervalTotal;
            dropped = _dropped;
            _intervalTotal = 0;
            _dropped = 0;
        }
        all.Sort((a, b) => b.IntervalCount.CompareTo(a.IntervalCount));
        // Keeps the n highest counts. With 15 active rows and n = 10, RemoveRange(10, 5) drops
        // five. Ties come back in no fixed order because List.Sort is unstable.
        if (all.Count > n) all.RemoveRange(n, all.Count - n);
        return all;
    }

    // First two non-empty, non-stack-trace lines, trimmed and with digit runs folded into '#'.
    private static string Normalize(string raw)
    {
        var sb = new StringBuilder(MaxLineLen * 2 + 4);
        int taken = 0;
        int i = 0;
        // Splits on '\n' only, caps each line at 160 characters before trimming, and skips blank
        // and "Stack trace" lines. "Timeout 30 on 12\nStack trace:\n  at X" gives "Timeout # on #
        // | at X".
        while (i < raw.Length && taken < 2)
        {
            int nl = raw.IndexOf('\n', i);
            if (nl < 0) nl = raw.Length;
            int len = nl - i;
            if (len > MaxLineLen) len = MaxLineLen;
            string line = raw.Substring(i, len).Trim();
            i = nl + 1;
            if (line.Length == 0 || line.StartsWith("Stack trace")) continue;
            if (taken > 0) sb.Append(" | ");
            AppendMasked(sb, line);
            taken++;
        }
        return sb.ToString();
    }

    private static void AppendMasked(StringBuilder sb, string line)
    {
        bool inRun = false;
        foreach (char c in line)
        {
            if (c >= '0' && c <= '9')
            {
                // Collapses each run of ASCII digits to one '#', so "id 1234 at 5" becomes "id #
                // at #" and messages differing only in numbers share a row.
                if (!inRun) sb.Append('#');
                inRun = true;
                continue;
            }
            inRun = false;
            sb.Append(c);
        }
    }

    public void Dispose() { }
}
