/*
 * Turns per-metric levels and readings into localized hint lines, logs every line, then shows the
 * first line in the screen centre and the rest top-left. A metric appears only when its level is
 * above zero.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LagWatch
{
    internal class NoticeData
    {
        /// <summary>
        /// Level zero leaves the metric out; any other level adds its line.
        /// </summary>
        public byte PingLv, ZdoLv, FpsLv, QueueLv, TrafficLv;
        public int Ping, Zdo, QueueKB, TrafficKBs;
        public float Fps;
    }

    // Client-localized strings: no custom sync needed, independent language per player.
    internal static class NoticeText
    {
        internal static List<string> Build(NoticeData n)
        {
            var lines = new List<string>();
            if (n.PingLv > 0) lines.Add(Strings.Fmt("hintPing", n.Ping));
            if (n.ZdoLv > 0) lines.Add(Strings.Fmt("hintZdo", n.Zdo));
            // Formatted with no decimals, so 29.6 shows as "30".
            if (n.FpsLv > 0) lines.Add(Strings.Fmt("hintFps", n.Fps.ToString("F0")));
            if (n.QueueLv > 0) lines.Add(Strings.Fmt("hintQueue", n.QueueKB));
            if (n.TrafficLv > 0) lines.Add(Strings.Fmt("hintTraffic", n.TrafficKBs));
            // The header always sits at index 0, and the generic text is used when no metric
            // qualifies, so the list is never empty and Show can read lines[0].
            lines.Insert(0, Strings.Get(lines.Count > 0 ? "noticeHead" : "noticeGeneric"));
            return lines;
        }

        internal static void Show(NoticeData n)
        {
            var lines = Build(n);
            foreach (string l in lines) Plugin.Log.LogInfo("[LagWatch] notice: " + l);
            MessageHud hud = MessageHud.instance;
            // Lines are already logged even when no HUD exists to show them.
            if (hud == null) return;
            hud.ShowMessage(MessageHud.MessageType.Center, lines[0]);
            for (int i = 1; i < lines.Count; i++)
                hud.ShowMessage(MessageHud.MessageType.TopLeft, lines[i]);
        }
    }
}
