/*
 * Builds and drives an in-game admin overlay that lists per-player connection and performance
 * snapshots, shows server health in a top bar, and offers per-player warn buttons plus server
 * maintenance actions behind a modal dialog. Update polls the hotkey each frame and calls Open or
 * Close. Open checks admin status, builds the UI once through EnsureUi, relabels it, shows it and
 * subscribes. Close unsubscribes and hides it. Network callbacks (OnSnapshot, OnDetail, OnWarnAck
 * and the clear and memory results) store data in fields that Refresh shares, and Refresh
 * reorders, creates and destroys row objects keyed by player uid. Snapshot, detail and maintenance
 * callbacks redraw only while the panel is open.
 */
namespace LagWatch
{
    internal class LagPanel : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it holds the most recently awakened panel.
        /// </summary>
        internal static LagWatch.LagPanel Instance;

        /// <summary>
        /// Maximum number of mod names ModPreview lists before folding the rest into a count.
        /// </summary>
        private const int ModPreviewCount = 12;

        /// <summary>
        /// Seconds an acknowledgement label (sent, cooldown or no mod) stays on a Send button
        /// before TickLabels resets it.
        /// </summary>
        private const float AckLabelSec = 2.5f;

        /// <summary>
        /// Seconds a clicked Send button waits for OnWarnAck before TickLabels gives up and
        /// restores it.
        /// </summary>
        private const float AckTimeoutSec = 6f;

        /// <summary>
        /// Root canvas created by EnsureUi; null means the UI has not been built yet, which is
        /// EnsureUi's build-once guard.
        /// </summary>
        private UnityEngine.GameObject _canvasGo;

        /// <summary>
        /// Parent of all player row objects; the rows' sibling order here is their on-screen order.
        /// </summary>
        private UnityEngine.Transform _content;

        private UnityEngine.UI.Text _summary;

        private UnityEngine.UI.Text _autoLabel;

        private UnityEngine.UI.Text _detail;

        private UnityEngine.UI.Text _empty;

        private UnityEngine.UI.Button _autoBtn;

        /// <summary>
        /// Latest server metrics from OnSnapshot; RefreshServer treats null or not Valid as no
        /// data.
        /// </summary>
        private LagWatch.ServerSnap _server;

        private UnityEngine.UI.Image _srvLight;

        /// <summary>
        /// The ten server bar text cells, indexed in the same order as SrvCols and filled by
        /// RefreshServer.
        /// </summary>
        private UnityEngine.UI.Text[] _srvCells;

        /// <summary>
        /// Dimming overlay that holds the dialog box; hiding it hides the whole dialog.
        /// </summary>
        private UnityEngine.GameObject _dialog;

        private UnityEngine.UI.Text _dialogText;

        private UnityEngine.UI.Text _dialogOkLabel;

        private UnityEngine.UI.Text _dialogCancelLabel;

        private UnityEngine.UI.Button _dialogOk;

        private UnityEngine.UI.Button _dialogCancel;

        /// <summary>
        /// Action the dialog's OK button runs; null means the dialog is a plain message with only
        /// OK.
        /// </summary>
        private System.Action _onConfirm;

        /// <summary>
        /// Auto-warn flag from the last snapshot; the auto button sends its negation, so the label
        /// only flips when a later snapshot reports the new state.
        /// </summary>
        private bool _auto;

        /// <summary>
        /// Uid of the clicked row; starts at 0 and drives the detail text and the row highlight.
        /// </summary>
        private long _selected;

        private bool _open;

        /// <summary>
        /// True only when Open itself showed the inventory, so Close hides the inventory only in
        /// that case.
        /// </summary>
        private bool _openedInventory;

        /// <summary>
        /// Maps each static text widget to its string key; Open re-resolves every entry so the
        /// labels follow the current language.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UnityEngine.UI.Text, string> _labels = new System.Collections.Generic.Dictionary<UnityEngine.UI.Text, string>();

        /// <summary>
        /// One widget set per player uid, created lazily by Refresh and destroyed when the uid
        /// leaves the snapshot.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, LagWatch.LagPanel.Row> _rows = new System.Collections.Generic.Dictionary<long, LagWatch.LagPanel.Row>();

        /// <summary>
        /// Cached pipe-separated mod list per uid from OnDetail; an entry is dropped together with
        /// its row.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, string> _mods = new System.Collections.Generic.Dictionary<long, string>();

        /// <summary>
        /// Most recent snapshot rows; OnSnapshot replaces a null list with an empty one, so this is
        /// not null.
        /// </summary>
        private System.Collections.Generic.List<LagWatch.SnapRow> _latest = new System.Collections.Generic.List<LagWatch.SnapRow>();

        /// <summary>
        /// Widths of the ten row columns: light, name, ping, fps, objects, queue, traffic, mods,
        /// status and the Send button. Header and rows share these widths so their cells line up.
        /// </summary>
        private static readonly float[] Cols = new float[] { 32f, 230f, 100f, 90f, 130f, 110f, 120f, 80f, 100f, 150f };

        /// <summary>
        /// Header string keys by column; the empty keys for the light and button columns leave
        /// those headers without text.
        /// </summary>
        private static readonly string[] ColKeys = new string[] { "", "colPlayer", "colPing", "colFps", "colObjects", "colQueue", "colTraffic", "colMods", "colStatus", "" };

        /// <summary>
        /// Widths of the ten server bar cells, matching _srvCells index by index.
        /// </summary>
        private static readonly float[] SrvCols = new float[] { 96f, 90f, 160f, 120f, 100f, 90f, 110f, 150f, 90f, 120f };

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Runs every frame. With no network instance, or on a dedicated server, the panel is
        /// forced closed. While open, Escape or the hotkey closes it, and closing the inventory the
        /// panel opened also closes it; otherwise the ack labels are aged. While closed, the hotkey
        /// opens it unless the player is typing.
        /// </summary>
        private void Update()
        {
            if (ZNet.instance == null || ZNet.instance.IsDedicated())
            {
                // Close returns at once when the panel is already closed, so calling it every
                // frame here does nothing further.
                Close();
                return;
            }

            if (_open)
            {
                if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape) || LagWatch.Plugin.PanelHotkey.Value.IsDown())
                {
                    Close();
                }
                else if (_openedInventory && !InventoryGui.IsVisible())
                {
                    // The player closed the inventory the panel had opened, so the panel closes
                    // with it.
                    Close();
                }
                else
                {
                    TickLabels();
                }
            }
            else if (LagWatch.Plugin.PanelHotkey.Value.IsDown() && !TypingInGame())
            {
                Open();
            }
        }

        /// <summary>
        /// True when chat has focus, or the console or a text input prompt is visible, so the
        /// hotkey is not taken while typing.
        /// </summary>
        private static bool TypingInGame()
        {
            return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible();
        }

        /// <summary>
        /// Opening needs a local player and admin status; a non-admin gets a centered message and
        /// an admin request instead of the panel. For admins the UI is built on first use,
        /// relabeled, shown, redrawn from the latest stored snapshot and then subscribed for
        /// updates.
        /// </summary>
        private void Open()
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            if (!LagWatch.AdminGate.IsLocalAdmin)
            {
                // Asks for admin status so that a later attempt can succeed; the panel stays
                // closed this time.
                LagWatch.AdminGate.Request();
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, LagWatch.Strings.Get("adminOnly"), 0, null, false, true);
                return;
            }

            EnsureUi();
            // Relabeling on every open lets a language change take effect without rebuilding the
            // UI.
            foreach (System.Collections.Generic.KeyValuePair<UnityEngine.UI.Text, string> entry in _labels)
            {
                entry.Key.text = LagWatch.Strings.Get(entry.Value);
            }

            _canvasGo.SetActive(true);
            _open = true;
            // The inventory is shown only if it is not already visible, and the flag records that
            // the panel owns it.
            if (InventoryGui.instance != null && !InventoryGui.IsVisible())
            {
                InventoryGui.instance.Show(null, 1);
                _openedInventory = true;
            }

            // Redraws from whatever snapshot arrived while the panel was closed, before asking for
            // fresh ones.
            Refresh();
            LagWatch.LagWatchRpc.SendSubscribe(true);
        }

        /// <summary>
        /// Reverses Open. It clears _open first, unsubscribes, and hides any dialog while dropping
        /// its pending action so a stale confirmation cannot run later. It then hides the canvas,
        /// and hides the inventory only if Open showed it.
        /// </summary>
        private void Close()
        {
            if (!_open)
            {
                return;
            }

            _open = false;
            LagWatch.LagWatchRpc.SendSubscribe(false);
            if (_dialog != null)
            {
                _dialog.SetActive(false);
            }

            _onConfirm = null;
            if (_canvasGo != null)
            {
                _canvasGo.SetActive(false);
            }

            if (_openedInventory && InventoryGui.instance != null && InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide();
            }

            _openedInventory = false;
        }

        /// <summary>
        /// Stores the latest auto-warn flag, server metrics and player rows even while the panel is
        /// closed, so Open can draw them at once; it redraws only when open. A null row list
        /// becomes an empty list, which Refresh shows as the empty message and uses to remove every
        /// row.
        /// </summary>
        internal void OnSnapshot(bool autoWarn, LagWatch.ServerSnap server, System.Collections.Generic.List<LagWatch.SnapRow> rows)
        {
            _auto = autoWarn;
            _server = server;
            _latest = rows ?? new System.Collections.Generic.List<LagWatch.SnapRow>();
            if (_open)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Shows the outcome of a warn on that player's Send button. The sent and cooldown codes
        /// pick their own labels, any other code shows the no-mod label, and only sent gets the
        /// success style. It stops the pending timeout and schedules the reset: an ack at time 12.0
        /// gets LabelResetAt 14.5. Acks for uids without a row are ignored.
        /// </summary>
        internal void OnWarnAck(long uid, int code)
        {
            LagWatch.LagPanel.Row row;
            if (!_rows.TryGetValue(uid, out row))
            {
                return;
            }

            string key;
            switch (code)
            {
                case LagWatch.LagWatchRpc.WarnSent:
                    key = "btnSent";
                    break;
                case LagWatch.LagWatchRpc.WarnCooldown:
                    key = "btnCooldown";
                    break;
                default:
                    key = "btnNoMod";
                    break;
            }

            row.SendLabel.text = LagWatch.Strings.Get(key);
            LagWatch.UiKit.SetButtonStyle(row.SendBtn, code == LagWatch.LagWatchRpc.WarnSent ? LagWatch.UiKit.BtnStyle.Success : LagWatch.UiKit.BtnStyle.Neutral);
            row.PendingSince = 0f;
            row.LabelResetAt = UnityEngine.Time.unscaledTime + AckLabelSec;
        }

        /// <summary>
        /// Caches the mod list for a player and redraws the detail box only if that player is
        /// selected and the panel is open.
        /// </summary>
        internal void OnDetail(long uid, string mods)
        {
            _mods[uid] = mods;
            if (_open && uid == _selected)
            {
                RefreshDetail();
            }
        }

        /// <summary>
        /// Restores a Send button to its default label and style when its ack wait exceeds
        /// AckTimeoutSec or its ack label time has passed; a zero in either field means that timer
        /// is off. Example: a click at 10.0 with no ack resets on the first frame after 16.0.
        /// </summary>
        private void TickLabels()
        {
            // Unscaled time keeps these timers running when the game's time scale changes.
            float now = UnityEngine.Time.unscaledTime;
            foreach (LagWatch.LagPanel.Row row in _rows.Values)
            {
                bool timedOut = row.PendingSince > 0f && now - row.PendingSince > AckTimeoutSec;
                bool expired = row.LabelResetAt > 0f && now >= row.LabelResetAt;
                if (!timedOut && !expired)
                {
                    continue;
                }

                row.SendLabel.text = LagWatch.Strings.Get("btnSend");
                LagWatch.UiKit.SetButtonStyle(row.SendBtn, LagWatch.UiKit.BtnStyle.Primary);
                row.PendingSince = 0f;
                row.LabelResetAt = 0f;
            }
        }

        /// <summary>
        /// Redraws the auto button, server bar, summary, rows and detail from _latest and _server.
        /// It uses the widgets built by EnsureUi, so it is reached only while the panel is open or
        /// from a row click.
        /// </summary>
        private void Refresh()
        {
            _autoLabel.text = LagWatch.Strings.Get(_auto ? "autoOn" : "autoOff");
            LagWatch.UiKit.SetButtonStyle(_autoBtn, _auto ? LagWatch.UiKit.BtnStyle.Success : LagWatch.UiKit.BtnStyle.Neutral);
            RefreshServer();

            // Counts players per level for the summary: level 2 or higher is bad, 1 is warn, and
            // anything else, negatives included, is ok.
            int ok = 0;
            int warn = 0;
            int bad = 0;
            foreach (LagWatch.SnapRow snap in _latest)
            {
                if (snap.Level >= 2)
                {
                    bad++;
                }
                else if (snap.Level == 1)
                {
                    warn++;
                }
                else
                {
                    ok++;
                }
            }

            _summary.text = LagWatch.Strings.Fmt("summary", new object[] { ok, warn, bad });
            _empty.gameObject.SetActive(_latest.Count == 0);

            // Sorting a copy leaves _latest unchanged. The order is worst level first, then
            // highest average ping: rows (level 1, 80 ms), (level 2, 40 ms) and (level 1, 120 ms)
            // become level 2/40, level 1/120, level 1/80.
            System.Collections.Generic.List<LagWatch.SnapRow> sorted = new System.Collections.Generic.List<LagWatch.SnapRow>(_latest);
            sorted.Sort((a, b) => a.Level != b.Level ? b.Level.CompareTo(a.Level) : b.PingAvg.CompareTo(a.PingAvg));

            // Collects every uid in this snapshot so that rows for players no longer listed can be
            // removed below.
            System.Collections.Generic.HashSet<long> seen = new System.Collections.Generic.HashSet<long>();
            for (int i = 0; i < sorted.Count; i++)
            {
                LagWatch.SnapRow snap = sorted[i];
                seen.Add(snap.Uid);
                LagWatch.LagPanel.Row row;
                if (!_rows.TryGetValue(snap.Uid, out row))
                {
                    row = CreateRow(snap.Uid);
                    _rows[snap.Uid] = row;
                }

                // Moves an existing row into its sorted slot, since the vertical layout places
                // rows by sibling position.
                row.Go.transform.SetSiblingIndex(i);
                UpdateRow(row, snap);
            }

            // Stale uids are gathered first because removing from _rows while enumerating its keys
            // would throw.
            System.Collections.Generic.List<long> stale = new System.Collections.Generic.List<long>();
            foreach (long uid in _rows.Keys)
            {
                if (!seen.Contains(uid))
                {
                    stale.Add(uid);
                }
            }

            foreach (long uid in stale)
            {
                UnityEngine.Object.Destroy(_rows[uid].Go);
                _rows.Remove(uid);
                // The cached mod list goes with the row, so a returning player's mods are
                // requested again when the player is selected.
                _mods.Remove(uid);
            }

            // Detail is redrawn last so it reflects the new snapshot and the current selection.
            RefreshDetail();
        }

        /// <summary>
        /// Fills the ten server bar cells. With no or invalid server data, every server cell shows
        /// -- and the light and state are gray, while the local ping is still shown. Each metric's
        /// color comes from its own level field, so frame time, CPU and bandwidth can warn
        /// separately from the overall state.
        /// </summary>
        private void RefreshServer()
        {
            // Guards against a call before BuildServerBar has created the cells.
            if (_srvCells == null)
            {
                return;
            }

            LagWatch.ServerSnap srv = (_server != null && _server.Valid) ? _server : null;
            int level = srv == null ? 0 : srv.Level;
            string state = srv == null ? "--" : LagWatch.Strings.Get(level >= 2 ? "srvBad" : level == 1 ? "srvFair" : "srvGood");
            _srvLight.color = srv == null ? LagWatch.UiKit.Gray : LagWatch.UiKit.ServerColor(level);
            _srvCells[0].text = Cell(LagWatch.Strings.Get("srvState"), state, srv == null ? LagWatch.UiKit.Gray : LagWatch.UiKit.ServerColor(level));
            _srvCells[1].text = Cell(LagWatch.Strings.Get("srvPing"), MyPing(), LagWatch.UiKit.TextMain);
            // When the server reported hitches, the label becomes the hitch count. The value is
            // average and maximum frame time in whole milliseconds, for example 16/48ms.
            _srvCells[2].text = srv == null
                ? Cell(LagWatch.Strings.Get("srvFrame"), "--", LagWatch.UiKit.Gray)
                : Cell(srv.Hitches > 0 ? LagWatch.Strings.Fmt("srvHitch", new object[] { srv.Hitches }) : LagWatch.Strings.Get("srvFrame"), string.Format("{0:F0}/{1:F0}ms", srv.FrameAvgMs, srv.FrameMaxMs), LagWatch.UiKit.ServerColor(srv.FrameLv));
            _srvCells[3].text = srv == null
                ? Cell(LagWatch.Strings.Get("srvCpu"), "--", LagWatch.UiKit.Gray)
                : Cell(LagWatch.Strings.Get("srvCpu"), string.Format("{0:F0}%", srv.CpuPct), LagWatch.UiKit.ServerColor(srv.CpuLv));
            _srvCells[4].text = Cell(LagWatch.Strings.Get("srvMem"), srv == null ? "--" : FormatMem(srv.MemMB), LagWatch.UiKit.TextMain);
            _srvCells[5].text = Cell(LagWatch.Strings.Get("srvPlayers"), srv == null ? "--" : srv.Peers.ToString(), LagWatch.UiKit.TextMain);
            _srvCells[6].text = Cell(LagWatch.Strings.Get("srvObjects"), srv == null ? "--" : srv.Zdo.ToString("N0"), LagWatch.UiKit.TextMain);
            // Outgoing traffic first, then incoming, for example 120/35KB/s.
            _srvCells[7].text = Cell(LagWatch.Strings.Get("srvTraffic"), srv == null ? "--" : string.Format("{0:F0}/{1:F0}KB/s", srv.OutKBs, srv.InKBs), LagWatch.UiKit.TextMain);
            _srvCells[8].text = Cell(LagWatch.Strings.Get("srvUptime"), srv == null ? "--" : FormatUptime(srv.UptimeMin), LagWatch.UiKit.TextMain);
            // The bandwidth label carries the limit in KB/s, and the value is the percentage used.
            _srvCells[9].text = srv == null
                ? Cell(LagWatch.Strings.Get("srvBwShort"), "--", LagWatch.UiKit.Gray)
                : Cell(LagWatch.Strings.Fmt("srvBw", new object[] { srv.LimitKBs.ToString("F0") }), string.Format("{0:F0}%", srv.UsePct), LagWatch.UiKit.ServerColor(srv.BwLv));
        }

        /// <summary>
        /// Builds a two-line rich text cell: a small gray label above a value tinted with color,
        /// which is written as an RGB hex string so its alpha is dropped.
        /// </summary>
        private static string Cell(string label, string value, UnityEngine.Color color)
        {
            return "<size=15><color=#9a9aa5>" + label + "</color></size>\n<color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(color) + ">" + value + "</color>";
        }

        /// <summary>
        /// On the host, its own ping shows as 0 ms with a host tag. On a client it is the ping from
        /// the network stats, and -- when there is no network instance.
        /// </summary>
        private static string MyPing()
        {
            if (ZNet.instance == null)
            {
                return "--";
            }

            if (ZNet.instance.IsServer())
            {
                return "0ms (" + LagWatch.Strings.Get("srvHost") + ")";
            }

            ZNet.instance.GetNetStats(out _, out _, out int ping, out _, out _);
            return ping.ToString() + "ms";
        }

        /// <summary>
        /// Switches to gigabytes from 1024 MB: 1536 gives 1.5GB and 900 gives 900MB.
        /// </summary>
        private static string FormatMem(float mb)
        {
            return mb >= 1024f ? string.Format("{0:F1}GB", mb / 1024f) : string.Format("{0:F0}MB", mb);
        }

        /// <summary>
        /// 135 minutes gives 2h 15m and 45 gives 45m.
        /// </summary>
        private static string FormatUptime(int min)
        {
            return min >= 60 ? string.Format("{0}h {1}m", min / 60, min % 60) : string.Format("{0}m", min);
        }

        /// <summary>
        /// Writes one snapshot into its row widgets. The selected uid gets a lighter background,
        /// which is how the selection is shown. Fps and the mod count show -- in gray when the
        /// client has not reported.
        /// </summary>
        private void UpdateRow(LagWatch.LagPanel.Row row, LagWatch.SnapRow s)
        {
            row.Light.color = LagWatch.UiKit.LevelColor(s.Level);
            row.Bg.color = s.Uid == _selected ? new UnityEngine.Color(0.24f, 0.28f, 0.38f, 0.95f) : new UnityEngine.Color(0.14f, 0.14f, 0.17f, 0.92f);
            row.Name.text = s.Name;
            SetCell(row.Ping, string.Format("{0}ms", s.PingAvg), s.PingLv);
            SetCell(row.Fps, s.Reported ? s.AvgFps.ToString("F0") : "--", s.Reported ? s.FpsLv : -1);
            SetCell(row.Objects, s.Zdo.ToString(), s.ZdoLv);
            // Queue bytes are shown in KB.
            SetCell(row.Queue, string.Format("{0}KB", s.QueueBytes / 1024), s.QueueLv);
            SetCell(row.Traffic, string.Format("{0:F0}KB/s", s.TrafficKBs), s.TrafficLv);
            // The mod count always passes level -1, so it is gray whatever its value.
            SetCell(row.Mods, s.Reported ? s.ModCount.ToString() : "--", -1);
            row.Status.text = LagWatch.Strings.Get(s.Level >= 2 ? "stBad" : s.Level == 1 ? "stWarn" : "stOk");
            row.Status.color = LagWatch.UiKit.LevelColor(s.Level);
        }

        /// <summary>
        /// A negative level means no data and paints gray, 0 uses the normal text color, and higher
        /// levels use the level color.
        /// </summary>
        private static void SetCell(UnityEngine.UI.Text t, string value, int level)
        {
            t.text = value;
            t.color = level < 0 ? LagWatch.UiKit.Gray : level == 0 ? LagWatch.UiKit.TextMain : LagWatch.UiKit.LevelColor(level);
        }

        /// <summary>
        /// Fills the detail box for the selected uid from the latest snapshot; if that player is
        /// not in it, the empty-detail text is shown. The thirteen format arguments are positional,
        /// so their order must match the placeholders of the detail string.
        /// </summary>
        private void RefreshDetail()
        {
            LagWatch.SnapRow snap = _latest.Find(r => r.Uid == _selected);
            if (snap == null)
            {
                _detail.text = LagWatch.Strings.Get("detailEmpty");
                return;
            }

            string status = LagWatch.Strings.Get(snap.Level >= 2 ? "stBad" : snap.Level == 1 ? "stWarn" : "stOk");
            string avgFps = snap.Reported ? snap.AvgFps.ToString("F0") : "--";
            string minFps = snap.Reported ? snap.MinFps.ToString("F0") : "--";
            string modCount = snap.Reported ? snap.ModCount.ToString() : "--";
            _detail.text = LagWatch.Strings.Fmt("detail", new object[]
            {
                snap.Name,
                status,
                snap.PingAvg,
                snap.PingMax,
                snap.Zdo,
                snap.QueueBytes / 1024,
                snap.TrafficKBs.ToString("F0"),
                avgFps,
                minFps,
                modCount,
                string.IsNullOrEmpty(snap.Top) ? "-" : snap.Top,
                ModPreview(snap),
                ItemLine(snap)
            });
        }

        /// <summary>
        /// Without a report or an item check this returns the none text. Otherwise it gives foreign
        /// items in red with their count and names, or the clean text, followed by the unverified
        /// item count.
        /// </summary>
        private static string ItemLine(LagWatch.SnapRow s)
        {
            if (!s.Reported || !s.ItemsChecked)
            {
                return LagWatch.Strings.Get("itemsNone");
            }

            string foreign = s.ForeignItems > 0
                ? "<color=#ff6a5a>" + LagWatch.Strings.Fmt("itemsForeign", new object[] { s.ForeignItems, s.ForeignNames }) + "</color>"
                : LagWatch.Strings.Get("itemsClean");
            return foreign + "  /  " + LagWatch.Strings.Fmt("itemsUnverified", new object[] { s.UnverifiedItems });
        }

        /// <summary>
        /// Returns the not-reported text when the client sent no report, and an ellipsis until a
        /// non-empty mod list is cached. Otherwise it lists the first ModPreviewCount names: 15
        /// names show the first 12 joined by commas, plus the more text with 3.
        /// </summary>
        private string ModPreview(LagWatch.SnapRow s)
        {
            if (!s.Reported)
            {
                return LagWatch.Strings.Get("notReported");
            }

            string mods;
            if (!_mods.TryGetValue(s.Uid, out mods) || string.IsNullOrEmpty(mods))
            {
                return "...";
            }

            string[] names = mods.Split('|');
            int shown = UnityEngine.Mathf.Min(names.Length, ModPreviewCount);
            string preview = string.Join(", ", names, 0, shown);
            return names.Length > shown ? preview + LagWatch.Strings.Fmt("modsMore", new object[] { names.Length - shown }) : preview;
        }

        /// <summary>
        /// Marks a uid as selected and requests its mod list only when none is cached. It then
        /// redraws so the highlight and detail move at once; the mod list fills in later through
        /// OnDetail.
        /// </summary>
        private void Select(long uid)
        {
            _selected = uid;
            string mods;
            if (!_mods.TryGetValue(uid, out mods) || string.IsNullOrEmpty(mods))
            {
                LagWatch.LagWatchRpc.SendDetailRequest(uid);
            }

            Refresh();
        }

        /// <summary>
        /// Builds the whole widget tree once and leaves it inactive; later calls return at once
        /// because _canvasGo is set. Texts registered in _labels are created empty and get their
        /// wording on each Open.
        /// </summary>
        private void EnsureUi()
        {
            if (_canvasGo != null)
            {
                return;
            }

            _canvasGo = new UnityEngine.GameObject("LagWatchCanvas");
            // Kept across scene loads, so the built UI survives and EnsureUi never rebuilds it
            // while it exists.
            UnityEngine.Object.DontDestroyOnLoad(_canvasGo);
            UnityEngine.Canvas canvas = _canvasGo.AddComponent<UnityEngine.Canvas>();
            canvas.renderMode = UnityEngine.RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws this overlay above screen-space canvases with a lower
            // order.
            canvas.sortingOrder = 5000;
            UnityEngine.UI.CanvasScaler scaler = _canvasGo.AddComponent<UnityEngine.UI.CanvasScaler>();
            // Scales with screen size against 1920x1080, weighting width and height equally, so
            // the fixed unit sizes below keep their proportions.
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new UnityEngine.Vector2(1920f, 1080f);
            scaler.screenMatchMode = UnityEngine.UI.CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            _canvasGo.AddComponent<UnityEngine.UI.GraphicRaycaster>();

            UnityEngine.UI.Image panelImage = LagWatch.UiKit.AddImage(_canvasGo.transform, "Panel", new UnityEngine.Color(0.05f, 0.05f, 0.07f, 0.94f));
            panelImage.raycastTarget = true;
            // Fixed 1280x840 panel centered on screen; every child below is positioned in these
            // units.
            LagWatch.UiKit.Anchor(panelImage.rectTransform, new UnityEngine.Vector2(0.5f, 0.5f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(1280f, 840f));
            UnityEngine.Transform panel = panelImage.transform;

            UnityEngine.UI.Text title = LagWatch.UiKit.AddText(panel, "Title", "", 30, LagWatch.UiKit.TextMain, UnityEngine.TextAnchor.MiddleLeft, -1f, -1f);
            LagWatch.UiKit.Anchor(title.rectTransform, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(24f, -14f), new UnityEngine.Vector2(340f, 44f));
            title.rectTransform.pivot = new UnityEngine.Vector2(0f, 1f);
            _labels[title] = "title";

            _summary = LagWatch.UiKit.AddText(panel, "Summary", "", 22, LagWatch.UiKit.TextMain, UnityEngine.TextAnchor.MiddleLeft, -1f, -1f);
            LagWatch.UiKit.Anchor(_summary.rectTransform, new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(380f, -14f), new UnityEngine.Vector2(420f, 44f));
            _summary.rectTransform.pivot = new UnityEngine.Vector2(0f, 1f);

            _autoBtn = LagWatch.UiKit.AddButton(panel, "AutoBtn", "", 20, LagWatch.UiKit.BtnStyle.Neutral, 230f, 40f, out _autoLabel);
            UnityEngine.RectTransform autoRect = (UnityEngine.RectTransform)_autoBtn.transform;
            LagWatch.UiKit.Anchor(autoRect, new UnityEngine.Vector2(1f, 1f), new UnityEngine.Vector2(-134f, -16f), new UnityEngine.Vector2(230f, 40f));
            autoRect.pivot = new UnityEngine.Vector2(1f, 1f);
            // Sends the opposite of the last reported flag; the label changes only when a later
            // snapshot reports the new state.
            _autoBtn.onClick.AddListener(() => LagWatch.LagWatchRpc.SendSetAuto(!_auto));

            UnityEngine.UI.Text closeLabel;
            UnityEngine.UI.Button closeBtn = LagWatch.UiKit.AddButton(panel, "CloseBtn", "", 20, LagWatch.UiKit.BtnStyle.Danger, 90f, 40f, out closeLabel);
            UnityEngine.RectTransform closeRect = (UnityEngine.RectTransform)closeBtn.transform;
            LagWatch.UiKit.Anchor(closeRect, new UnityEngine.Vector2(1f, 1f), new UnityEngine.Vector2(-24f, -16f), new UnityEngine.Vector2(90f, 40f));
            closeRect.pivot = new UnityEngine.Vector2(1f, 1f);
            closeBtn.onClick.AddListener(Close);
            _labels[closeLabel] = "close";

            // Top to bottom: server bar, column header, then the scrolling list, which fills the
            // space above the detail box.
            BuildServerBar(panel);
            BuildHeader(panel);
            BuildList(panel);

            // The detail box sits 50 units above the panel's bottom edge and is 190 tall, just
            // below the list.
            UnityEngine.UI.Image detailBg = LagWatch.UiKit.AddImage(panel, "DetailBg", new UnityEngine.Color(0.1f, 0.1f, 0.13f, 0.95f));
            LagWatch.UiKit.Anchor(detailBg.rectTransform, new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(0f, 50f), new UnityEngine.Vector2(1236f, 190f));
            detailBg.rectTransform.pivot = new UnityEngine.Vector2(0.5f, 0f);
            _detail = LagWatch.UiKit.AddText(detailBg.transform, "Detail", "", 20, LagWatch.UiKit.TextMain, UnityEngine.TextAnchor.UpperLeft, -1f, -1f);
            LagWatch.UiKit.Stretch(_detail.rectTransform, 12f, 8f, 12f, 8f);

            UnityEngine.UI.Text hint = LagWatch.UiKit.AddText(panel, "Hint", "", 18, LagWatch.UiKit.Gray, UnityEngine.TextAnchor.MiddleLeft, -1f, -1f);
            LagWatch.UiKit.Anchor(hint.rectTransform, new UnityEngine.Vector2(0.5f, 0f), new UnityEngine.Vector2(0f, 10f), new UnityEngine.Vector2(1236f, 32f));
            hint.rectTransform.pivot = new UnityEngine.Vector2(0.5f, 0f);
            _labels[hint] = "hint";

            // Centered message that Refresh shows only when the snapshot has no rows.
            _empty = LagWatch.UiKit.AddText(panel, "Empty", "", 22, LagWatch.UiKit.Gray, UnityEngine.TextAnchor.MiddleCenter, -1f, -1f);
            LagWatch.UiKit.Anchor(_empty.rectTransform, new UnityEngine.Vector2(0.5f, 0.5f), new UnityEngine.Vector2(0f, 60f), new UnityEngine.Vector2(1000f, 80f));
            _labels[_empty] = "empty";

            BuildActionButtons(panel);
            // Built last so the dialog overlay is the last sibling, which draws over everything
            // else on the panel and takes its raycasts.
            BuildDialog(panel);
            _canvasGo.SetActive(false);
        }

        /// <summary>
        /// Places the clear and memory buttons side by side at the panel's bottom right; each
        /// starts a flow that runs through the dialog.
        /// </summary>
        private void BuildActionButtons(UnityEngine.Transform panel)
        {
            UnityEngine.UI.Text clearLabel;
            UnityEngine.UI.Button clearBtn = LagWatch.UiKit.AddButton(panel, "ClearBtn", "", 20, LagWatch.UiKit.BtnStyle.Danger, 170f, 38f, out clearLabel);
            UnityEngine.RectTransform clearRect = (UnityEngine.RectTransform)clearBtn.transform;
            LagWatch.UiKit.Anchor(clearRect, new UnityEngine.Vector2(1f, 0f), new UnityEngine.Vector2(-24f, 8f), new UnityEngine.Vector2(170f, 38f));
            clearRect.pivot = new UnityEngine.Vector2(1f, 0f);
            clearBtn.onClick.AddListener(OnClearClicked);
            _labels[clearLabel] = "btnClear";

            UnityEngine.UI.Text memLabel;
            UnityEngine.UI.Button memBtn = LagWatch.UiKit.AddButton(panel, "MemBtn", "", 20, LagWatch.UiKit.BtnStyle.Primary, 170f, 38f, out memLabel);
            UnityEngine.RectTransform memRect = (UnityEngine.RectTransform)memBtn.transform;
            LagWatch.UiKit.Anchor(memRect, new UnityEngine.Vector2(1f, 0f), new UnityEngine.Vector2(-204f, 8f), new UnityEngine.Vector2(170f, 38f));
            memRect.pivot = new UnityEngine.Vector2(1f, 0f);
            memBtn.onClick.AddListener(OnMemoryClicked);
            _labels[memLabel] = "btnMemory";
        }

        /// <summary>
        /// Builds a dim overlay stretched over the whole panel, which takes raycasts so clicks
        /// cannot reach the widgets under it. On it sits a centered box holding the message, with
        /// OK and Cancel anchored at its bottom center; ShowDialog sets their horizontal positions
        /// each time it is called.
        /// </summary>
        private void BuildDialog(UnityEngine.Transform panel)
        {
            UnityEngine.UI.Image dim = LagWatch.UiKit.AddImage(panel, "DialogDim", new UnityEngine.Color(0f, 0f, 0f, 0.62f));
            dim.raycastTarget = true;
            LagWatch.UiKit.Stretch(dim.rectTransform, 0f, 0f, 0f, 0f);
            _dialog = dim.gameObject;

            UnityEngine.UI.Image box = LagWatch.UiKit.AddImage(dim.transform, "Box", new UnityEngine.Color(0.09f, 0.1f, 0.14f, 0.99f));
            LagWatch.UiKit.Anchor(box.rectTransform, new UnityEngine.Vector2(0.5f, 0.5f), UnityEngine.Vector2.zero, new UnityEngine.Vector2(740f, 360f));

            _dialogText = LagWatch.UiKit.AddText(box.transform, "Msg", "", 22, LagWatch.UiKit.TextMain, UnityEngine.TextAnchor.MiddleCenter, -1f, -1f);
            LagWatch.UiKit.Stretch(_dialogText.rectTransform, 28f, 96f, 28f, 24f);

            _dialogOk = LagWatch.UiKit.AddButton(box.transform, "Ok", "", 22, LagWatch.UiKit.BtnStyle.Primary, 190f, 50f, out _dialogOkLabel);
            UnityEngine.RectTransform okRect = (UnityEngine.RectTransform)_dialogOk.transform;
            okRect.anchorMin = okRect.anchorMax = new UnityEngine.Vector2(0.5f, 0f);
            okRect.pivot = new UnityEngine.Vector2(0.5f, 0f);
            _dialogOk.onClick.AddListener(OnDialogOk);

            _dialogCancel = LagWatch.UiKit.AddButton(box.transform, "Cancel", "", 22, LagWatch.UiKit.BtnStyle.Neutral, 190f, 50f, out _dialogCancelLabel);
            UnityEngine.RectTransform cancelRect = (UnityEngine.RectTransform)_dialogCancel.transform;
            cancelRect.anchorMin = cancelRect.anchorMax = new UnityEngine.Vector2(0.5f, 0f);
            cancelRect.pivot = new UnityEngine.Vector2(0.5f, 0f);
            _dialogCancel.onClick.AddListener(() => _dialog.SetActive(false));

            _dialog.SetActive(false);
        }

        /// <summary>
        /// With an action, the dialog is a confirmation: OK reads run and moves 110 units left, and
        /// Cancel appears 110 units right. With null, Cancel is hidden and OK is centered. Calling
        /// it while the dialog is shown replaces the message and the action.
        /// </summary>
        private void ShowDialog(string message, System.Action onConfirm)
        {
            _dialogText.text = message;
            _onConfirm = onConfirm;
            bool confirm = onConfirm != null;
            _dialogOkLabel.text = LagWatch.Strings.Get(confirm ? "dlgRun" : "dlgOk");
            _dialogCancelLabel.text = LagWatch.Strings.Get("dlgCancel");
            _dialogCancel.gameObject.SetActive(confirm);
            ((UnityEngine.RectTransform)_dialogOk.transform).anchoredPosition = new UnityEngine.Vector2(confirm ? -110f : 0f, 26f);
            ((UnityEngine.RectTransform)_dialogCancel.transform).anchoredPosition = new UnityEngine.Vector2(110f, 26f);
            _dialog.SetActive(true);
        }

        /// <summary>
        /// Takes and clears the pending action and hides the dialog before running it, because the
        /// actions here call ShowDialog to show a working message; hiding the dialog afterwards
        /// would hide that new message.
        /// </summary>
        private void OnDialogOk()
        {
            System.Action confirm = _onConfirm;
            _onConfirm = null;
            _dialog.SetActive(false);
            if (confirm != null)
            {
                confirm();
            }
        }

        /// <summary>
        /// Shows a working message with no action while the preview request is outstanding;
        /// OnClearPreview replaces it.
        /// </summary>
        private void OnClearClicked()
        {
            ShowDialog(LagWatch.Strings.Get("dlgWorking"), null);
            LagWatch.AdminActionRpc.RequestClearPreview();
        }

        /// <summary>
        /// Memory cleanup asks for confirmation first. Confirming shows a working message and sends
        /// the request, and OnMemResult reports the outcome.
        /// </summary>
        private void OnMemoryClicked()
        {
            ShowDialog(LagWatch.Strings.Get("memConfirm"), () =>
            {
                ShowDialog(LagWatch.Strings.Get("dlgWorking"), null);
                LagWatch.AdminActionRpc.RequestMemoryCleanup();
            });
        }

        /// <summary>
        /// Second step of the clear flow. Disallowed clearing and an empty preview each end with a
        /// message. Otherwise the counts are shown with a confirm action that sends this preview's
        /// token to run the clear. Ignored when the panel is closed.
        /// </summary>
        internal void OnClearPreview(bool allowed, string token, int items, int monsters, int debris)
        {
            if (!_open)
            {
                return;
            }

            if (!allowed)
            {
                ShowDialog(LagWatch.Strings.Get("clearDisabled"), null);
            }
            else if (items + monsters + debris == 0)
            {
                ShowDialog(LagWatch.Strings.Get("clearNone"), null);
            }
            else
            {
                ShowDialog(LagWatch.Strings.Fmt("clearPreview", new object[] { items, monsters, debris }), () =>
                {
                    ShowDialog(LagWatch.Strings.Get("dlgWorking"), null);
                    LagWatch.AdminActionRpc.RequestClearRun(token);
                });
            }
        }

        /// <summary>
        /// Final step of the clear flow; any code other than ok, expired and disabled shows the
        /// busy text.
        /// </summary>
        internal void OnClearResult(int code, int items, int monsters, int debris)
        {
            if (!_open)
            {
                return;
            }

            string message;
            switch (code)
            {
                case LagWatch.ServerMaintenance.ClearOk:
                    message = LagWatch.Strings.Fmt("clearDone", new object[] { items, monsters, debris });
                    break;
                case LagWatch.ServerMaintenance.ClearExpired:
                    message = LagWatch.Strings.Get("clearExpired");
                    break;
                case LagWatch.ServerMaintenance.ClearDisabled:
                    message = LagWatch.Strings.Get("clearDisabled");
                    break;
                default:
                    message = LagWatch.Strings.Get("clearBusy");
                    break;
            }

            ShowDialog(message, null);
        }

        /// <summary>
        /// Success is recognized by the same ok code used for clearing. The working set and heap
        /// before and after are shown as whole numbers, and the duration with one decimal.
        /// </summary>
        internal void OnMemResult(int code, float wsBefore, float wsAfter, float heapBefore, float heapAfter, float seconds)
        {
            if (!_open)
            {
                return;
            }

            string message = code == LagWatch.ServerMaintenance.ClearOk
                ? LagWatch.Strings.Fmt("memDone", new object[] { wsBefore.ToString("F0"), wsAfter.ToString("F0"), heapBefore.ToString("F0"), heapAfter.ToString("F0"), seconds.ToString("F1") })
                : LagWatch.Strings.Get("clearBusy");
            ShowDialog(message, null);
        }

        /// <summary>
        /// Builds the bar under the title: a status light followed by one text cell per SrvCols
        /// width, laid out left to right by ConfigureRowLayout. Rich text is enabled because
        /// RefreshServer writes Cell markup into these cells.
        /// </summary>
        private void BuildServerBar(UnityEngine.Transform panel)
        {
            UnityEngine.UI.Image bar = LagWatch.UiKit.AddImage(panel, "ServerBar", new UnityEngine.Color(0.11f, 0.12f, 0.17f, 0.96f));
            LagWatch.UiKit.Anchor(bar.rectTransform, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -62f), new UnityEngine.Vector2(1236f, 62f));
            bar.rectTransform.pivot = new UnityEngine.Vector2(0.5f, 1f);
            ConfigureRowLayout(bar.gameObject);

            _srvLight = LagWatch.UiKit.AddImage(bar.transform, "Light", LagWatch.UiKit.Gray);
            _srvLight.sprite = LagWatch.UiKit.Circle();
            LagWatch.UiKit.Fixed(_srvLight.gameObject, 34f, 34f);

            _srvCells = new UnityEngine.UI.Text[SrvCols.Length];
            for (int i = 0; i < SrvCols.Length; i++)
            {
                UnityEngine.UI.Text cell = LagWatch.UiKit.AddText(bar.transform, "S" + i.ToString(), "", 22, LagWatch.UiKit.TextMain, UnityEngine.TextAnchor.MiddleCenter, SrvCols[i], 58f);
                cell.supportRichText = true;
                _srvCells[i] = cell;
            }
        }

        /// <summary>
        /// Adds one header label per Cols entry with the same row layout as the player rows, so
        /// headers align with row cells; the name column is left aligned like the names.
        /// </summary>
        private void BuildHeader(UnityEngine.Transform panel)
        {
            UnityEngine.GameObject header = LagWatch.UiKit.Child(panel, "Header");
            UnityEngine.RectTransform headerRect = (UnityEngine.RectTransform)header.transform;
            LagWatch.UiKit.Anchor(headerRect, new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -130f), new UnityEngine.Vector2(1236f, 34f));
            headerRect.pivot = new UnityEngine.Vector2(0.5f, 1f);
            ConfigureRowLayout(header);

            for (int i = 0; i < Cols.Length; i++)
            {
                UnityEngine.UI.Text label = LagWatch.UiKit.AddText(header.transform, "H" + i.ToString(), "", 19, LagWatch.UiKit.Gray, i == 1 ? UnityEngine.TextAnchor.MiddleLeft : UnityEngine.TextAnchor.MiddleCenter, Cols[i], 34f);
                if (ColKeys[i].Length > 0)
                {
                    _labels[label] = ColKeys[i];
                }
            }
        }

        /// <summary>
        /// Builds the scrolling list: a masked viewport between the header and the detail box, a
        /// content object that grows with its rows, and a vertical scrollbar beside it. _content is
        /// the parent that CreateRow uses.
        /// </summary>
        private void BuildList(UnityEngine.Transform panel)
        {
            UnityEngine.GameObject viewport = LagWatch.UiKit.Child(panel, "Viewport");
            LagWatch.UiKit.Stretch((UnityEngine.RectTransform)viewport.transform, 22f, 250f, 22f, 172f);
            // The nearly transparent image gives the viewport a raycast target, so drags and wheel
            // input over empty space reach the ScrollRect.
            UnityEngine.UI.Image viewportImage = viewport.AddComponent<UnityEngine.UI.Image>();
            viewportImage.color = new UnityEngine.Color(0f, 0f, 0f, 0.01f);
            // Clips rows that scroll outside the viewport.
            viewport.AddComponent<UnityEngine.UI.RectMask2D>();

            UnityEngine.GameObject content = LagWatch.UiKit.Child(viewport.transform, "Content");
            UnityEngine.RectTransform contentRect = (UnityEngine.RectTransform)content.transform;
            contentRect.anchorMin = new UnityEngine.Vector2(0f, 1f);
            contentRect.anchorMax = new UnityEngine.Vector2(1f, 1f);
            contentRect.pivot = new UnityEngine.Vector2(0.5f, 1f);
            contentRect.offsetMin = new UnityEngine.Vector2(0f, 0f);
            contentRect.offsetMax = new UnityEngine.Vector2(0f, 0f);
            UnityEngine.UI.VerticalLayoutGroup layout = content.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            // Content height follows the rows' preferred heights, which gives the ScrollRect a
            // range to scroll.
            content.AddComponent<UnityEngine.UI.ContentSizeFitter>().verticalFit = UnityEngine.UI.ContentSizeFitter.FitMode.PreferredSize;

            UnityEngine.UI.ScrollRect scroll = viewport.AddComponent<UnityEngine.UI.ScrollRect>();
            scroll.content = contentRect;
            scroll.viewport = (UnityEngine.RectTransform)viewport.transform;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = 30f;
            // Clamped stops scrolling at the ends with no elastic overshoot.
            scroll.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;

            UnityEngine.GameObject scrollbarGo = LagWatch.UiKit.Child(panel, "Scrollbar");
            UnityEngine.RectTransform scrollbarRect = (UnityEngine.RectTransform)scrollbarGo.transform;
            scrollbarRect.anchorMin = new UnityEngine.Vector2(1f, 0f);
            scrollbarRect.anchorMax = new UnityEngine.Vector2(1f, 1f);
            scrollbarRect.pivot = new UnityEngine.Vector2(1f, 0.5f);
            // Uses the same 250 bottom and 172 top insets as the viewport, so the track spans the
            // list.
            scrollbarRect.offsetMin = new UnityEngine.Vector2(-18f, 250f);
            scrollbarRect.offsetMax = new UnityEngine.Vector2(-8f, -172f);
            UnityEngine.UI.Image trackImage = scrollbarGo.AddComponent<UnityEngine.UI.Image>();
            trackImage.color = new UnityEngine.Color(1f, 1f, 1f, 0.08f);

            UnityEngine.GameObject slidingArea = LagWatch.UiKit.Child(scrollbarGo.transform, "Sliding Area");
            LagWatch.UiKit.Stretch((UnityEngine.RectTransform)slidingArea.transform, 0f, 0f, 0f, 0f);

            UnityEngine.GameObject handle = LagWatch.UiKit.Child(slidingArea.transform, "Handle");
            UnityEngine.RectTransform handleRect = (UnityEngine.RectTransform)handle.transform;
            handleRect.anchorMin = UnityEngine.Vector2.zero;
            handleRect.anchorMax = UnityEngine.Vector2.one;
            handleRect.offsetMin = handleRect.offsetMax = UnityEngine.Vector2.zero;
            UnityEngine.UI.Image handleImage = handle.AddComponent<UnityEngine.UI.Image>();
            handleImage.color = new UnityEngine.Color(0.65f, 0.68f, 0.75f, 0.9f);

            UnityEngine.UI.Scrollbar scrollbar = scrollbarGo.AddComponent<UnityEngine.UI.Scrollbar>();
            scrollbar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;

            scroll.verticalScrollbar = scrollbar;
            // AutoHide hides the scrollbar while all rows fit.
            scroll.verticalScrollbarVisibility = UnityEngine.UI.ScrollRect.ScrollbarVisibility.AutoHide;
            scroll.verticalScrollbarSpacing = 0f;
            _content = content.transform;
        }

        /// <summary>
        /// Shared horizontal layout for the server bar, the header and the rows. The group sizes
        /// children from their own layout preferences without stretching them, with 6 units between
        /// cells and 8 on each side.
        /// </summary>
        private static void ConfigureRowLayout(UnityEngine.GameObject go)
        {
            UnityEngine.UI.HorizontalLayoutGroup layout = go.AddComponent<UnityEngine.UI.HorizontalLayoutGroup>();
            layout.spacing = 6f;
            layout.padding = new UnityEngine.RectOffset(8, 8, 0, 0);
            layout.childAlignment = UnityEngine.TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
        }

        /// <summary>
        /// Creates a row under _content for one uid. The whole row is a button that selects the
        /// uid, and its background doubles as the button graphic. It holds the light, eight text
        /// cells and the Send button, sized by Cols in the header's order. Both click handlers
        /// capture the uid.
        /// </summary>
        private LagWatch.LagPanel.Row CreateRow(long uid)
        {
            LagWatch.LagPanel.Row row = new LagWatch.LagPanel.Row();
            row.Go = LagWatch.UiKit.Child(_content, "Row_" + uid.ToString());
            row.Bg = row.Go.AddComponent<UnityEngine.UI.Image>();
            row.Bg.color = new UnityEngine.Color(0.14f, 0.14f, 0.17f, 0.92f);
            UnityEngine.UI.Button button = row.Go.AddComponent<UnityEngine.UI.Button>();
            button.targetGraphic = row.Bg;
            button.onClick.AddListener(() => Select(uid));
            LagWatch.UiKit.Fixed(row.Go, -1f, 46f);
            ConfigureRowLayout(row.Go);

            UnityEngine.Transform parent = row.Go.transform;
            row.Light = LagWatch.UiKit.AddImage(parent, "Light", LagWatch.UiKit.Gray);
            row.Light.sprite = LagWatch.UiKit.Circle();
            LagWatch.UiKit.Fixed(row.Light.gameObject, Cols[0], 30f);
            row.Name = LagWatch.UiKit.AddText(parent, "Name", "", 21, LagWatch.UiKit.TextMain, UnityEngine.TextAnchor.MiddleLeft, Cols[1], 46f);
            row.Ping = LagWatch.UiKit.AddText(parent, "Ping", "", 21, LagWatch.UiKit.TextMain, UnityEngine.TextAnchor.MiddleCenter, Cols[2], 46f);
            row.Fps = LagWatch.UiKit.AddText(parent, "Fps", "", 21, LagWatch.UiKit.TextMain, UnityEngine.TextAnchor.MiddleCenter, Cols[3], 46f);
            row.Objects = LagWatch.UiKit.AddText(parent, "Objects", "", 21, LagWatch.UiKit.TextMain, UnityEngine.TextAnchor.MiddleCenter, Cols[4], 46f);
            row.Queue = LagWatch.UiKit.AddText(parent, "Queue", "", 21, LagWatch.UiKit.TextMain, UnityEngine.TextAnchor.MiddleCenter, Cols[5], 46f);
            row.Traffic = LagWatch.UiKit.AddText(parent, "Traffic", "", 21, LagWatch.UiKit.TextMain, UnityEngine.TextAnchor.MiddleCenter, Cols[6], 46f);
            row.Mods = LagWatch.UiKit.AddText(parent, "Mods", "", 21, LagWatch.UiKit.TextMain, UnityEngine.TextAnchor.MiddleCenter, Cols[7], 46f);
            row.Status = LagWatch.UiKit.AddText(parent, "Status", "", 21, LagWatch.UiKit.TextMain, UnityEngine.TextAnchor.MiddleCenter, Cols[8], 46f);
            row.SendBtn = LagWatch.UiKit.AddButton(parent, "Send", LagWatch.Strings.Get("btnSend"), 19, LagWatch.UiKit.BtnStyle.Primary, Cols[9], 34f, out row.SendLabel);
            row.SendBtn.onClick.AddListener(() => OnSendClicked(uid));
            return row;
        }

        /// <summary>
        /// Shows the sending state, starts the ack timeout and cancels any pending label reset,
        /// then sends the warning; OnWarnAck or TickLabels later restores the button.
        /// </summary>
        private void OnSendClicked(long uid)
        {
            LagWatch.LagPanel.Row row;
            if (!_rows.TryGetValue(uid, out row))
            {
                return;
            }

            row.SendLabel.text = LagWatch.Strings.Get("btnSending");
            LagWatch.UiKit.SetButtonStyle(row.SendBtn, LagWatch.UiKit.BtnStyle.Neutral);
            row.PendingSince = UnityEngine.Time.unscaledTime;
            row.LabelResetAt = 0f;
            LagWatch.LagWatchRpc.SendWarn(uid);
        }

        /// <summary>
        /// Widgets of one player row, plus its two Send button timers in unscaled seconds, where 0
        /// means the timer is not running.
        /// </summary>
        private class Row
        {
            public UnityEngine.GameObject Go;

            public UnityEngine.UI.Image Bg;

            public UnityEngine.UI.Image Light;

            public UnityEngine.UI.Text Name;

            public UnityEngine.UI.Text Ping;

            public UnityEngine.UI.Text Fps;

            public UnityEngine.UI.Text Objects;

            public UnityEngine.UI.Text Queue;

            public UnityEngine.UI.Text Traffic;

            public UnityEngine.UI.Text Mods;

            public UnityEngine.UI.Text Status;

            public UnityEngine.UI.Text SendLabel;

            public UnityEngine.UI.Button SendBtn;

            /// <summary>
            /// Time at which an ack label reverts to Send; set by OnWarnAck.
            /// </summary>
            public float LabelResetAt;

            /// <summary>
            /// Time Send was clicked; TickLabels treats more than AckTimeoutSec after it as no ack.
            /// </summary>
            public float PendingSince;
        }
    }
}
