/*
 * Runs the app's tray side as a WinForms ApplicationContext: a tray icon, an optional floating
 * ball, and a home window whose page sends commands back through Handle. Most work goes to the
 * appcore.py and appapi.py scripts through Core.Py and Core.Stream, and their JSON replies drive
 * dialogs, menus and page events. Several WinForms timers keep the tray text, disk checks, notices
 * and network sampling current, while the icon animator's phases become text through StageText and
 * page events through PushStage. At most one ReviewSession runs at a time, and the session field
 * also serves as the busy flag for scans, reminders and menus. Network sampling is started and
 * stopped only in SyncNet, according to which views are watching.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Purrge {
    /// <summary>
    /// Holds the tray objects, timers and session state; the message loop ends when Quit calls
    /// ExitThread.
    /// </summary>
    sealed class TrayApp : ApplicationContext {
        readonly NotifyIcon tray;
        readonly IconAnimator anim = new IconAnimator();
        readonly Image cat;
        Icon trayIcon;
        /// <summary>
        /// Native handle that comes with trayIcon from IconArt.TrayIcon; it goes back through
        /// IconArt.Release when the icon is replaced or disposed.
        /// </summary>
        IntPtr trayHandle = IntPtr.Zero;
        HomeForm home;
        FloatingBall ball;
        ReviewSession session;
        Process loginProcess;
        /// <summary>
        /// WinForms timers tick on the UI thread, and their intervals are in milliseconds: 60000 is
        /// one minute, 600000 is ten minutes and 1800000 is thirty minutes.
        /// </summary>
        readonly Timer refreshTimer = new Timer { Interval = 60000 };
        /// <summary>
        /// ScheduleCheck sets the interval from the configured minutes, and the timer stays stopped
        /// while guard checks are paused.
        /// </summary>
        readonly Timer checkTimer = new Timer();
        readonly Timer stageTimer = new Timer { Interval = 1000 };
        readonly Timer noticeTimer = new Timer { Interval = 600000 };
        readonly Timer dayTimer = new Timer { Interval = 1800000 };
        readonly Timer netTimer = new Timer { Interval = 1000 };
        /// <summary>
        /// netWatch is set by the page's netWatch command and dropped by SyncNet once the home
        /// window is hidden; trayNetOpen is true while the tray menu shows the live net panel.
        /// </summary>
        bool netWatch, trayNetOpen;
        /// <summary>
        /// Caches for ballNet and netCollect; null means the value has not yet been read from the
        /// UI state file.
        /// </summary>
        bool? ballNetV, netCollectV;
        /// <summary>
        /// Defaults used until the boot reply replaces the whole dictionary.
        /// </summary>
        Dictionary<string, object> prefs = new Dictionary<string, object> { ["ball"] = true, ["guardPaused"] = false };
        /// <summary>
        /// Last notice payload, served unchanged to the page's notices command; it starts as an
        /// empty list.
        /// </summary>
        string noticesJson = "{\"notices\":[]}";
        string freeTip = "Purrge";
        string updateVersion;
        /// <summary>
        /// When checkTimer fires next, sent to appcore.py guard as Unix seconds; it is null while
        /// checks are paused.
        /// </summary>
        DateTime? nextCheckAt;
        readonly bool autostarted;
        const string Site = "https://downloads.example/purrge/index.html";

        public TrayApp(bool autostarted) {
            this.autostarted = autostarted;
            // A missing or unreadable icon file is ignored, which leaves cat null for the dialogs,
            // the tray art and the ball.
            try { cat = Image.FromFile(Path.Combine(Core.CoreDir, "assets", "icon-256.png")); } catch { }
            Dialogs.Cat = cat;
            tray = new NotifyIcon { Text = "Purrge", Visible = true, ContextMenuStrip = new ContextMenuStrip() };
            // The menu is rebuilt from current state each time it opens, so the disk figures and
            // toggles match the moment it appears.
            tray.ContextMenuStrip.Opening += (s, e) => { BuildMenu(tray.ContextMenuStrip); e.Cancel = false; };
            tray.ContextMenuStrip.Closed += (s, e) => {
                // Closing the menu releases the live net panel, and SyncNet then stops sampling if
                // nothing else needs it.
                if (trayNetOpen) { trayNetOpen = false; NetMenu.OpenPanel = null; SyncNet(); }
            };
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) OpenHome(); };
            tray.BalloonTipClicked += (s, e) => OpenHome();
            // Each animation frame goes to SetTrayFrame, and when the animator goes idle the page
            // gets a fresh stage event.
            anim.Sinks.Add(SetTrayFrame);
            anim.OnIdle = PushStage;
            anim.Render();
            RefreshTitle();

            refreshTimer.Tick += (s, e) => RefreshTitle();
            refreshTimer.Start();
            checkTimer.Tick += (s, e) => {
                // Recorded before the check so the guard page can show when the next one is due;
                // the timer keeps its interval, so the next tick comes one interval later.
                nextCheckAt = DateTime.Now.AddMilliseconds(checkTimer.Interval);
                CheckSpace(false, null);
            };
            stageTimer.Tick += (s, e) => PushStage();
            noticeTimer.Tick += (s, e) => FetchNotices(false, null);
            noticeTimer.Start();
            // Every 30 minutes this reloads notices without --fetch, separately from the 10-minute
            // fetch driven by noticeTimer.
            dayTimer.Tick += (s, e) => Core.Py("appcore.py", new[] { "notices" }, OnNotices);
            dayTimer.Start();
            Microsoft.Win32.SystemEvents.PowerModeChanged += (s, e) => {
                // After the machine wakes from sleep, notices are fetched 5 seconds later.
                if (e.Mode == Microsoft.Win32.PowerModes.Resume) After(5, () => FetchNotices(false, null));
            };
            // Each 1-second tick takes one sample; NetTick is registered just below as the
            // monitor's update callback.
            netTimer.Tick += (s, e) => NetMonitor.Shared.Step();
            NetMonitor.Shared.OnUpdate = NetTick;
            SpeedTest.Shared.OnChange = SyncNet;
            SpeedTest.Shared.OnProgress = () => {
                NetMenu.Refresh();
                if (netWatch && HomeVisible) home.Event("net", NetJson());
            };
            Dialogs.ModalShown = () => ball?.KeepEnabled();
            SyncNet();

            // A missing bundled Python only raises a warning; the constructor carries on and still
            // issues its script calls.
            if (Core.Python() == null)
                Dialogs.Info("程序文件不完整", "应用里缺少内置的 Python，请重新下载安装 Purrge。");

            // The boot reply may replace prefs wholesale. The ball is then shown without saving,
            // because the value just came from storage. The periodic check is armed only at this
            // point, so a stored guardPaused is honoured.
            Core.Py("appcore.py", new[] { "boot" }, json => {
                if (Core.Obj(json).TryGetValue("prefs", out var p) && p is Dictionary<string, object> d) prefs = d;
                if (Core.Bool(prefs, "ball", true)) SetBall(true, false);
                ScheduleCheck();
            });
            // Local notices load at once, while the network fetch follows after 4 seconds and the
            // takeover question after 3 seconds, each on a one-shot timer.
            Core.Py("appcore.py", new[] { "notices" }, OnNotices);
            After(4, () => FetchNotices(false, null));
            After(3, OfferTakeover);

            // 空间提醒：启动 5 秒后检查一次（见 appcore.py check）
            After(5, () => CheckSpace(false, null));
            // The environment flag starts a scan straight away; otherwise the home window opens,
            // except when the app was launched by autostart.
            if (Environment.GetEnvironmentVariable("PURRGE_APP_AUTOSCAN") == "1") StartScan();
            else if (!autostarted) OpenHome();
        }

        /// <summary>
        /// One-shot delay on a WinForms timer: it stops and disposes itself before running the
        /// action, so it fires once. A delay of 0.15 seconds becomes an interval of 150 ms.
        /// </summary>
        static void After(double seconds, Action a) {
            var t = new Timer { Interval = (int)(seconds * 1000) };
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); a(); };
            t.Start();
        }

        // ---- 托盘图标 ----

        void SetTrayFrame(IconFrame f) {
            // Draws at the system small-icon size, with a white or near-black tint to match the
            // taskbar.
            int s = SystemInformation.SmallIconSize.Width;
            var tint = Core.TaskbarDark ? Color.White : Color.FromArgb(28, 28, 30);
            var icon = IconArt.TrayIcon(cat, f, s, tint, out var h);
            // The new icon is assigned before the old one is disposed and its handle released, so
            // the tray is never left holding a freed icon.
            tray.Icon = icon;
            trayIcon?.Dispose();
            IconArt.Release(trayHandle);
            trayIcon = icon;
            trayHandle = h;
            // The same frame is mirrored on the floating ball when one exists.
            ball?.Update(f);
        }

        /// <summary>
        /// Text for the current animator phase, or null when idle, in which case callers fall back
        /// to the free-space text.
        /// </summary>
        string StageText {
            get {
                switch (anim.Current) {
                    case IconAnimator.Phase.Scanning: {
                        // Step is clamped to at least 1, so step 0 still reads 1/4 and uses
                        // StepNames[0]; step 3 reads 3/4 with StepNames[2].
                        var step = Math.Max(anim.Step, 1);
                        return $"正在扫描 · {step}/4 {ReviewSession.StepNames[step - 1]}";
                    }
                    case IconAnimator.Phase.Judging:
                        return $"{Core.EngineName} 正在判断 · 已用 {anim.Elapsed} 秒";
                    case IconAnimator.Phase.Opening: return "正在打开上次的审查…";
                    case IconAnimator.Phase.Done: return "完成，审查窗口已打开";
                    case IconAnimator.Phase.Failed: return "没能完成，详情见提示";
                    default: return null;
                }
            }
        }

        void RefreshTitle() {
            var (free, _) = Core.DiskStatus();
            // The threshold is in GB of 1073741824 bytes, so with 10 GB the badge shows once free
            // space drops under 10737418240 bytes.
            anim.Badge = free < Core.ThresholdGB * 1073741824.0;
            freeTip = "Purrge · 剩余 " + Core.Human(free);
            SetTrayText();
            // The ball's tooltip prefers the stage text and otherwise adds usage hints under the
            // free-space line.
            ball?.SetTip(StageText ?? ("Purrge · 剩余 " + Core.Human(free) + "\n单击打开，拖动换位置，右键更多"));
        }

        // 托盘提示文字上限 63 个 UTF-16 单元
        void SetTrayText() {
            // The speed line is added only when no stage is shown, sampling is running and
            // collection is on; latency is rounded to whole milliseconds.
            var tip = StageText ?? freeTip;
            var mon = NetMonitor.Shared;
            if (StageText == null && mon.Running && netCollect) {
                tip += $"\n↓ {NetFmt.Format(mon.Sample.Down)}  ↑ {NetFmt.Format(mon.Sample.Up)}";
                if (mon.Latency is double ms) tip += $" · {(long)Math.Round(ms)} ms";
            }
            // NotifyIcon.Text rejects longer text, so the tip is cut to 63 units, and it is
            // written only when it differs from the current text.
            if (tip.Length > 63) tip = tip.Substring(0, 63);
            if (tray.Text != tip) tray.Text = tip;
        }

        // ---- 网速 ----

        bool ballNet {
            // Read once from the UI state file, with true as the default, and then served from
            // ballNetV; the setter updates the cache and writes the file at once.
            get => ballNetV ?? (ballNetV = Core.Bool(Core.UiState(), "ballShowsNet", true)).Value;
            set { ballNetV = value; var st = Core.UiState(); st["ballShowsNet"] = value; Core.SaveUiState(st); }
        }
        bool netCollect {
            // Same cached, write-through pattern as ballNet, stored under the netCollect key.
            get => netCollectV ?? (netCollectV = Core.Bool(Core.UiState(), "netCollect", true)).Value;
            set { netCollectV = value; var st = Core.UiState(); st["netCollect"] = value; Core.SaveUiState(st); }
        }
        /// <summary>
        /// The ball shows speed only when the ball itself, its speed display and collection are all
        /// on.
        /// </summary>
        bool BallNetOn => Core.Bool(prefs, "ball", true) && ballNet && netCollect;
        /// <summary>
        /// The home window counts as visible only if it exists, is not disposed, is shown and is
        /// not minimized.
        /// </summary>
        bool HomeVisible => home != null && !home.IsDisposed && home.Visible && home.WindowState != FormWindowState.Minimized;

        // 启停决策只在这里：采样跑着（菜单、首页、悬浮球任一在看 / 要看 / 在测）就 1 秒节拍，否则完全不碰系统
        void SyncNet() {
            // A page watch lapses once the home window is hidden, so a minimized page no longer
            // keeps sampling alive.
            if (netWatch && !HomeVisible) netWatch = false;
            var need = netCollect;
            // Sampling is needed for the ball's speed display, an open tray panel or a watching
            // page (these two only with collection on), or a running speed test, which keeps
            // sampling even with collection off.
            if (BallNetOn || (trayNetOpen && need) || (netWatch && need) || SpeedTest.Shared.Running) {
                // Monitor and timer are started together, and only when the monitor is not already
                // running.
                if (!NetMonitor.Shared.Running) { NetMonitor.Shared.Start(); netTimer.Start(); }
            } else {
                netTimer.Stop(); NetMonitor.Shared.Stop();
            }
            if (ball != null && !ball.IsDisposed) ball.NetVisible = BallNetOn;
            // Pushes the current values right away instead of waiting for the next tick.
            NetTick();
        }
        void NetTick() {
            var mon = NetMonitor.Shared;
            if (BallNetOn) ball?.SetNet(mon.Sample.Down, mon.Sample.Up, mon.State);
            NetMenu.Refresh();
            SetTrayText();   // 托盘区也随网速变
            // If the page has gone hidden, SyncNet clears netWatch and may stop sampling; the
            // NetTick call inside it then skips this branch, so the two do not loop.
            if (netWatch) { if (HomeVisible) home.Event("net", NetJson()); else SyncNet(); }
        }
        void SetBallNet(bool on) {
            // Turning the ball's display off leaves collection as it was.
            ballNet = on;
            if (on) netCollect = true;   // 要显示就得采
            SyncNet();
        }

        // 网速页所需的全部状态
        string NetJson() {
            var mon = NetMonitor.Shared;
            var test = SpeedTest.Shared;
            test.LoadHistory();
            // The test entry starts as idle; a running test adds live progress, and a failed one
            // adds its error.
            var t = new Dictionary<string, object> { ["state"] = "idle", ["available"] = SpeedTest.Available };
            if (test.Status == SpeedTest.State.Running) {
                var cur = test.Partial;
                t["state"] = "running";
                t["since"] = SpeedResult.Unix(test.Since);
                t["phase"] = test.CurPhase.ToString().ToLowerInvariant();
                t["live"] = test.Live;
                t["progress"] = test.Progress;
                t["ramping"] = test.Ramping;
                t["downDone"] = test.DownDone;
                t["upDone"] = test.UpDone;
                t["down"] = cur.Down; t["up"] = cur.Up; t["viaProxy"] = cur.ViaProxy;
                // Only the newest 60 samples are sent: with 75 samples the first 15 are skipped,
                // and with 40 none are.
                t["samples"] = test.Samples.Skip(Math.Max(0, test.Samples.Count - 60)).ToList();
                // Round-trip times appear only once they have been measured.
                if (cur.IdleRTT != null) t["idleRTT"] = cur.IdleRTT.Value;
                if (cur.LoadedRTT != null) t["loadedRTT"] = cur.LoadedRTT.Value;
            }
            else if (test.Status == SpeedTest.State.Failed) { t["state"] = "failed"; t["error"] = test.Error; }
            var d = new Dictionary<string, object> {
                ["running"] = mon.Running,
                ["seq"] = mon.Seq,
                ["down"] = mon.Sample.Down,
                ["up"] = mon.Sample.Up,
                ["history"] = mon.History.Select(h => new[] { h[0], h[1] }).ToList(),
                ["health"] = NetFmt.HealthName(mon.State),
                ["verdict"] = mon.Verdict,
                ["iface"] = mon.IfaceLabel,
                ["totalDown"] = (double)mon.Sample.TotalDown,
                ["totalUp"] = (double)mon.Sample.TotalUp,
                ["unit"] = NetFmt.UnitName,
                ["bar"] = null,
                ["ball"] = ballNet,
                ["ballOn"] = Core.Bool(prefs, "ball", true),
                ["collect"] = netCollect,
                ["proxy"] = SpeedTest.SystemProxyOn,
                ["test"] = t,
                ["tests"] = test.History.Select(x => x.ToDict()).ToList(),
            };
            // Latency and loss keys are present only when the monitor has a value for them.
            if (mon.Latency is double l) d["latency"] = l;
            if (mon.Loss is double ls) d["loss"] = ls;
            return Core.Json(d);
        }

        ContextMenuStrip BallNetMenu() => NetMenu.Build("悬浮球不显示网速", () => SetBallNet(false), NetTick);

        void BallClicked() {
            // Clicking the ball while a dialog is open dismisses that dialog before opening the
            // home window.
            if (Dialogs.CancelCurrent()) {
                After(0.15, OpenHome);   // 等弹窗收尾再开窗
                return;
            }
            OpenHome();
        }

        /// <summary>
        /// Menu item helper: the action runs on click, and the item can start disabled or checked.
        /// </summary>
        ToolStripMenuItem Item(string text, Action a, bool enabled = true, bool check = false) {
            var it = new ToolStripMenuItem(text) { Enabled = enabled, Checked = check };
            it.Click += (s, e) => a();
            return it;
        }

        static ToolStripMenuItem Disabled(string text) => new ToolStripMenuItem(text) { Enabled = false };

        void BuildMenu(ContextMenuStrip m) {
            // Hosted controls from the previous build, such as the usage bar, are disposed before
            // the item list is cleared.
            foreach (var host in m.Items.OfType<ToolStripControlHost>().ToList()) host.Control.Dispose();
            m.Items.Clear();
            // 网速测量开着就把实时面板放在最上面
            if (netCollect) {
                // Marks the panel as open so SyncNet starts sampling; the menu's Closed handler
                // clears the flag.
                trayNetOpen = true;
                m.Items.Add(NetMenu.PanelItem());
                m.Items.Add(new ToolStripSeparator());
                SyncNet();
            }
            var open = Item("打开 Purrge", OpenHome);
            open.Font = new Font(open.Font, FontStyle.Bold);
            m.Items.Add(open);
            m.Items.Add(new ToolStripSeparator());

            var (free, total) = Core.DiskStatus();
            double thr = Core.ThresholdGB;
            m.Items.Add(Disabled("剩余 " + Core.Human(free) + "  /  共 " + Core.Human(total)));
            // The bar takes the used share and a marker at the threshold: a 20 GB threshold on a
            // 200 GB disk puts the marker at 1 - 21474836480/214748364800 = 0.9. A zero total
            // draws both at 0.
            var bar = new UsageBar(total > 0 ? 1 - free / total : 0, total > 0 ? 1 - thr * 1073741824 / total : 0) { Size = new Size(220, 16) };
            m.Items.Add(new ToolStripControlHost(bar) { AutoSize = false, Size = new Size(220, 18), Margin = new Padding(28, 0, 8, 4) });
            var thrMenu = new ToolStripMenuItem("提醒阈值：低于 " + Core.Fmt(thr) + " GB");
            // Presets plus the current threshold, deduplicated and sorted: a 12 GB threshold gives
            // 5, 10, 12, 15, 20, 30 and 50, with 12 checked.
            foreach (var v in new[] { 5d, 10, 15, 20, 30, 50, thr }.Distinct().OrderBy(x => x))
                thrMenu.DropDownItems.Add(Item(Core.Fmt(v) + " GB", () => SetThreshold(v), true, v == thr));
            m.Items.Add(thrMenu);
            m.Items.Add(Disabled("AI：" + Core.EngineName));
            m.Items.Add(new ToolStripSeparator());

            AddScanItems(m.Items, "打开上次的审查");

            m.Items.Add(new ToolStripSeparator());
            // The check mark reflects Core.Autostart, and clicking asks for the opposite state.
            m.Items.Add(Item("开机时自动启动", () => SetLogin(!Core.Autostart), true, Core.Autostart));
            m.Items.Add(Item("显示悬浮球", () => SetBall(!Core.Bool(prefs, "ball", true)), true, Core.Bool(prefs, "ball", true)));
            // Checked only when both display and collection are on. Clicking then turns the
            // display off; otherwise it turns the display on, which also enables collection. The
            // item is disabled while the ball is off.
            m.Items.Add(Item("在悬浮球显示网速", () => SetBallNet(!ballNet || !netCollect), Core.Bool(prefs, "ball", true), ballNet && netCollect));
            if (netCollect) m.Items.Add(NetMenu.UnitItem("网速单位", NetTick));
            // 仅调试：不依赖磁盘真的低于阈值也能看到提醒弹窗（环境变量 PURRGE_APP_DEBUG=1 才出现）
            if (Environment.GetEnvironmentVariable("PURRGE_APP_DEBUG") == "1")
                m.Items.Add(Item("预览低空间提醒", () => AskLowSpace(Core.Obj("{}"), true)));
            m.Items.Add(new ToolStripSeparator());
            // Appears only after a notice reply has reported an update version.
            if (updateVersion != null) m.Items.Add(Item("有新版本 " + updateVersion + "，去官网下载…", () => Core.OpenUrl(Site), true));
            m.Items.Add(Item("检查新公告", CheckNotices));
            m.Items.Add(Item("访问 Purrge 官网", () => Core.OpenUrl(Site)));
            m.Items.Add(Item("关于 Purrge", About));
            m.Items.Add(Item("退出 Purrge", Quit));
        }

        // 托盘菜单与悬浮球菜单共用的扫描操作
        void AddScanItems(ToolStripItemCollection items, string lastLabel) {
            // The first item is the running stage as disabled text, a way back to the review while
            // a session runs, or a fresh scan.
            if (anim.Active && StageText != null) items.Add(Disabled(StageText));
            else if (Busy) items.Add(Item("回到审查页", OpenHome));
            else items.Add(Item("立即扫描", StartScan));
            // The last-review entry is disabled during a session, or when no run folder holds a
            // review.json.
            items.Add(Item(lastLabel, OpenLastReview, !Busy && HasLastReview()));
        }

        ContextMenuStrip BallMenu() {
            // Built anew each time the ball asks for its menu.
            var m = new ContextMenuStrip { Font = new Font("Microsoft YaHei UI", 10) };
            m.Items.Add(Item("打开 Purrge", OpenHome));
            AddScanItems(m.Items, "查看上次结果");
            m.Items.Add(Item("访问官网", () => Core.OpenUrl(Site)));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Item("显示网速", () => SetBallNet(!ballNet || !netCollect), true, ballNet && netCollect));
            // Hides the ball without changing the saved preference, so boot shows it again on the
            // next start.
            m.Items.Add(Item("隐藏直到下次启动", () => ball?.Hide()));
            m.Items.Add(Item("停用悬浮球", () => {
                // Disabling saves the preference, unlike hiding.
                SetBall(false, true);
                Dialogs.Info("已停用悬浮球", "之后想用，可以在 Purrge 的「设置 → 显示」里重新打开，或在任务栏右下角的猫头菜单里勾选「显示悬浮球」。");
            }));
            return m;
        }

        /// <summary>
        /// Saves the threshold through appapi.py config; a reply without ok shows its error, and
        /// the title and page refresh either way.
        /// </summary>
        void SetThreshold(double v) => Core.Py("appapi.py", args: new[] { "config", "thresholdGB", Core.Fmt(v) }, then: json => {
            if (!Core.Bool(Core.Obj(json), "ok")) Dialogs.Info("设置没保存成功", Core.Str(Core.Obj(json), "error"));
            RefreshTitle();
            home?.Event("refresh", "{}");
        });

        // ---- 扫描 / 审查会话 ----

        bool Busy => session != null;

        void StartScan() => Begin(new[] { "run", "--no-open" }, "manual");
        void OpenLastReview() => Begin(new[] { "review", "--no-open" }, "");

        /// <summary>
        /// Starts a session with run or review arguments; while one is already running, a second
        /// call only shows the home window.
        /// </summary>
        void Begin(string[] args, string trigger) {
            if (session != null) { OpenHome(); return; }
            var s = new ReviewSession();
            // Only run scans the disk and gets the scanning animation, while review shows the
            // opening phase.
            bool heavy = args[0] == "run";
            // Maps session stages onto the animator: steps advance the scan, judging ends the scan
            // phase and ready marks it done. Each stage refreshes the tray text and the page.
            s.OnStage = (st, n) => {
                switch (st) {
                    case ReviewSession.Stage.ScanStep:
                        anim.ScanStep(n);
                        break;
                    case ReviewSession.Stage.Judging:
                        anim.ScanFinished();
                        anim.Set(IconAnimator.Phase.Judging);
                        break;
                    case ReviewSession.Stage.Ready:
                        anim.Set(IconAnimator.Phase.Done);
                        break;
                }
                RefreshTitle();
                PushStage();
            };
            s.OnUrl = u => OpenReview(u);
            s.OnExit = (code, gotUrl, stopped, tail) => {
                // Cleared only if no newer session has replaced this one.
                if (ReferenceEquals(session, s)) session = null;
                var wasReview = home != null && home.InReview;
                // If a URL arrived and the review page is still showing, an exit not caused by
                // Stop calls CloseReview(false).
                if (gotUrl && wasReview && !stopped) {
                    home.CloseReview(false);
                }
                // An exit before any URL, not caused by Stop, counts as a failure: the animator
                // shows Failed and a dialog shows the output tail, or the exit code when the tail
                // is empty.
                if (!gotUrl && !stopped) {
                    anim.Set(IconAnimator.Phase.Failed);
                    PushStage();
                    Dialogs.Info("没能打开审查页面", tail.Length == 0 ? $"退出码 {code}" : string.Join("\n", tail));
                }
                RefreshTitle();
                home?.Event("refresh", "{}");
            };
            // PURRGE_TRIGGER is set only for triggered runs such as manual and reminder; reviews
            // pass no extra environment.
            var env = trigger == "" ? null : new Dictionary<string, string> { ["PURRGE_TRIGGER"] = trigger };
            // When Start fails, session stays null, so the app is not left marked busy.
            if (!s.Start(args, env)) {
                Dialogs.Info("启动失败", "没有找到 Python，或者程序文件不完整。");
                return;
            }
            // Stored only after a successful start.
            session = s;
            anim.Set(heavy ? IconAnimator.Phase.Scanning : IconAnimator.Phase.Opening);
            RefreshTitle();
            PushStage();
        }

        void OpenReview(string url) {
            OpenHome();
            // Closing the review page stops the running session.
            home.ReviewClosed = () => { session?.Stop(); RefreshTitle(); };
            home.ShowReview(url);
        }

        bool HasLastReview() {
            try {
                var d = Path.Combine(Core.PurrgeHome, "runs");
                // A previous review counts as present if any subfolder of runs holds review.json;
                // IO errors count as none.
                return Directory.Exists(d) && Directory.GetDirectories(d).Any(x => File.Exists(Path.Combine(x, "review.json")));
            } catch { return false; }
        }

        public void ShowFromSecondInstance() => OpenHome();

        // ---- 首页 ----

        void OpenHome() {
            // Recreated after disposal, with Handle as the page's command bridge.
            if (home == null || home.IsDisposed) {
                home = new HomeForm { Handler = Handle };
                // Clears the field only when the closing form is still the current one.
                home.FormClosed += (s, e) => { if (ReferenceEquals(s, home)) home = null; };
            }
            home.ShowHome();
            PushStage();
            FetchNotices(true, null);   // 公告更新了页面就地换上去，不用等定时刷新
        }

        // ---- 悬浮球 ----

        void SetBall(bool on, bool save = true) {
            // prefs is updated first, so SyncNet and the menus see the new value.
            prefs["ball"] = on;
            // Saves through appcore.py pref unless save is false, as it is at boot.
            if (save) Core.Py("appcore.py", args: new[] { "pref", "ball", on ? "true" : "false" }, then: _ => { });
            if (on) {
                // The ball is created once and reused, since hiding keeps the instance.
                if (ball == null || ball.IsDisposed) ball = new FloatingBall(cat) {
                    Clicked = BallClicked, MenuProvider = BallMenu, NetMenuProvider = BallNetMenu
                };
                ball.ShowBall();
                anim.Render();
                RefreshTitle();
            } else ball?.Hide();
            SyncNet();
            home?.Event("prefs", PrefsJson());
        }

        void SetLogin(bool on) {
            // The setting is written and then read back; a mismatch means it did not take, and the
            // user is told to set it manually.
            Core.Autostart = on;
            if (Core.Autostart != on) Dialogs.Info("设置开机启动失败", "可以在 设置 → 应用 → 启动 里手动打开 Purrge。");
            home?.Event("prefs", PrefsJson());
            // Guard status carries the login state, so it is sent again.
            PushGuard();
        }

        string PrefsJson() => Core.Json(new Dictionary<string, object> {
            ["ball"] = Core.Bool(prefs, "ball", true), ["login"] = Core.Autostart
        });

        /// <summary>
        /// Sends the phase, step, elapsed seconds, engine and item count to the page.
        /// </summary>
        void PushStage() {
            var phase = anim.Current.ToString().ToLowerInvariant();
            var d = new Dictionary<string, object> { ["phase"] = phase, ["step"] = anim.Step, ["elapsed"] = anim.Elapsed, ["engine"] = Core.EngineName };
            // items is included only once the session has a count.
            if (session?.Items != null) d["items"] = session.Items.Value;
            home?.Event("stage", Core.Json(d));
            // 判断阶段每秒推送一次已用时间
            if (anim.Current == IconAnimator.Phase.Judging) { if (!stageTimer.Enabled) stageTimer.Start(); }
            else stageTimer.Stop();
        }

        static string OkJson => "{\"ok\":true}";

        // ---- 首页 JS 桥接 ----

        void Handle(string cmd, Dictionary<string, object> args, Action<string> reply) {
            // The engine argument is read once and shared by several commands.
            var e = Core.Str(args, "engine");
            // Engine output lines go to the page, cut to 160 characters.
            void EngineLog(string engine, string line) =>
                home?.Event("engineLog", Core.Json(new Dictionary<string, object> { ["engine"] = engine, ["line"] = line.Length > 160 ? line.Substring(0, 160) : line }));
            switch (cmd) {
                case "status": Core.Py("appapi.py", args: new[] { "status" }, then: reply); break;
                case "engines": Core.Py("appapi.py", args: new[] { "engines" }, then: reply); break;
                case "use":
                    // Streams the output of an engine switch to the page line by line, then
                    // replies with the final JSON and refreshes the title.
                    Core.Stream("appapi.py", new[] { "use", e }, null, l => EngineLog(e, l),
                        json => { reply(json); RefreshTitle(); });
                    break;
                case "config": {
                    var key = Core.Str(args, "key");
                    Core.Py("appapi.py", args: new[] { "config", key, Core.Str(args, "value") }, then: json => {
                        reply(json);
                        // A new interval re-arms the check timer.
                        if (key == "intervalMinutes") ScheduleCheck();
                        RefreshTitle();
                    });
                    break;
                }
                case "setup": OpenTerminalSetup(e); reply(OkJson); break;
                case "scan": StartScan(); reply(OkJson); break;
                case "openLast": OpenLastReview(); reply(OkJson); break;
                case "revealRuns": Core.OpenFolder(Path.Combine(Core.PurrgeHome, "runs")); reply(OkJson); break;
                case "whitelist": Core.Py("appapi.py", args: new[] { "whitelist" }, then: reply); break;
                case "whitelistRemove": Core.Py("appapi.py", args: new[] { "whitelist", "remove", Core.Str(args, "path") }, then: reply); break;
                case "pickWhitelist": {
                    var paths = PickPaths();
                    // A cancelled picker still replies with the current list, so the page always
                    // gets a whitelist answer.
                    if (paths.Length == 0) { Core.Py("appapi.py", args: new[] { "whitelist" }, then: reply); break; }
                    Core.Py("appapi.py", args: new[] { "whitelist", "add" }.Concat(paths).ToArray(), then: reply);
                    break;
                }
                case "openURL": {
                    var u = Core.Str(args, "url");
                    // Only https URLs are opened; others are ignored but still acknowledged.
                    if (u.StartsWith("https://")) Core.OpenUrl(u);
                    reply(OkJson); break;
                }
                case "copy": {
                    // Clipboard.SetText rejects an empty string, so empty text becomes a single
                    // space, and clipboard errors are swallowed.
                    try { Clipboard.SetText(Core.Str(args, "text") is var t && t != "" ? t : " "); } catch { }
                    reply(OkJson); break;
                }
                // Stops the process tree stored by the login branch below.
                case "cancelLogin": Core.KillTree(loginProcess); reply(OkJson); break;

                case "install":
                case "login": {
                    // WorkBuddy 登录是交互式的，必须走真实终端，不能接管道捕获输出
                    if (cmd == "login" && e == "workbuddy") {
                        // This engine's login opens the terminal setup instead, and the reply
                        // carries ok false with guidance for the page.
                        OpenTerminalSetup(e);
                        reply(Core.Json(new Dictionary<string, object> { ["ok"] = false, ["error"] = "已打开终端窗口：在里面完成 WorkBuddy 登录后，关掉这个提示，点「重新检测」或重新选择 WorkBuddy。" }));
                        break;
                    }
                    var site = Core.Str(args, "site");
                    // site is passed as a third argument only when one is given.
                    var pa = site == "" ? new[] { cmd, e } : new[] { cmd, e, site };
                    var proc = Core.Stream("appapi.py", pa, null, l => EngineLog(e, l),
                        json => {
                            // Cleared when the login stream finishes, so cancelLogin no longer
                            // targets it.
                            if (cmd == "login") loginProcess = null;
                            reply(json);
                            RefreshTitle();
                        });
                    // Stored for cancelLogin; install processes are not tracked.
                    if (cmd == "login") loginProcess = proc;
                    break;
                }
                case "setKey":
                    // The key goes as the stream's third argument rather than on the argument
                    // list, and output lines are dropped.
                    Core.Stream("appapi.py", new[] { "setkey" }, Core.Str(args, "key"), _ => { }, reply);
                    break;

                case "guard": GuardJson(reply); break;

                case "guardSet": {
                    var paused = Core.Bool(args, "paused");
                    // The local pref is set before saving, so ScheduleCheck in the callback sees
                    // it; resuming also schedules a check one second later.
                    prefs["guardPaused"] = paused;
                    Core.Py("appcore.py", args: new[] { "pref", "guardPaused", paused ? "true" : "false" }, then: _ => {
                        ScheduleCheck();
                        GuardJson(reply);
                        if (!paused) After(1, () => CheckSpace(false, null));
                    });
                    break;
                }

                case "activity": Core.Py("appapi.py", args: new[] { "activity" }, then: reply); break;

                case "openRun": {
                    // Keeps only digits and hyphens, so "12-34x" becomes "12-34"; an empty id
                    // opens nothing but is still acknowledged.
                    var id = new string(Core.Str(args, "id").Where(c => char.IsDigit(c) || c == '-').ToArray());
                    if (id != "") Begin(new[] { "review", "--no-open", "--run", id }, "");
                    reply(OkJson); break;
                }

                case "monitor": Core.Py("appcore.py", args: new[] { "monitor" }, then: reply); break;
                case "checkNow":
                    // Forced check: the page gets busy, prompted or the script's own result, which
                    // defaults to error.
                    CheckSpace(true, r => reply(Core.Json(new Dictionary<string, object> { ["result"] = r })));
                    break;
                case "cliMonitor":
                    Core.Py("appcore.py", args: new[] { "climonitor", Core.Bool(args, "enabled", true) ? "on" : "off" }, then: json => {
                        reply(json);
                        home?.Event("refresh", "{}");
                        PushGuard();
                    });
                    break;

                case "notices": reply(noticesJson); break;
                // The dismiss reply replaces the cached notices directly.
                case "dismissNotice": Core.Py("appcore.py", args: new[] { "dismiss", Core.Str(args, "id") }, then: json => { noticesJson = json; reply(json); }); break;
                case "openSite": Core.OpenUrl(Site); reply(OkJson); break;
                case "openFDA": reply(OkJson); break;
                // Leaves the review only when one is shown.
                case "leaveReview": if (home != null && home.InReview) home.CloseReview(true); reply(OkJson); break;
                case "prefs": reply(PrefsJson()); break;
                case "net": reply(NetJson()); break;
                // A page watch switches sampling on or off, and the reply carries the full net
                // state.
                case "netWatch": netWatch = Core.Bool(args, "on"); SyncNet(); reply(NetJson()); break;
                case "netTest":
                    if (Core.Str(args, "action") == "cancel") SpeedTest.Shared.Cancel();
                    else SpeedTest.Shared.Start();
                    reply(NetJson()); break;
                case "netPref": {
                    args.TryGetValue("v", out var v);
                    switch (Core.Str(args, "k")) {
                        // ball and collect accept only boolean values and ignore anything else.
                        case "ball": if (v is bool b) { ballNet = b; SyncNet(); } break;
                        case "collect": if (v is bool c) { netCollect = c; SyncNet(); } break;
                        // Bits is set only for the exact string bits; any other value clears it.
                        case "unit": NetFmt.Bits = Core.Str(args, "v") == "bits"; NetTick(); break;
                    }
                    reply(NetJson()); break;
                }
                case "setPref": {
                    var key = Core.Str(args, "key");
                    var value = Core.Bool(args, "value");
                    if (key == "ball") SetBall(value, true);
                    // Login changes only when the value differs from the current autostart state.
                    if (key == "login" && value != Core.Autostart) SetLogin(value);
                    reply(PrefsJson());
                    break;
                }
                // Unknown commands get a JSON null.
                default: reply("null"); break;
            }
        }

        // 选文件或文件夹：文件名保持「选择这个文件夹」时取所在目录
        string[] PickPaths() {
            // Lets a file dialog pick folders too: names are neither validated nor required to
            // exist, and the preset file name comes back unchanged when the user accepts it inside
            // a folder.
            using (var d = new OpenFileDialog {
                Title = "选择的文件或文件夹以后永远不会被 Purrge 清理",
                Multiselect = true, CheckFileExists = false, ValidateNames = false,
                FileName = "选择这个文件夹", InitialDirectory = Core.Home,
                Filter = "所有文件|*.*",
            }) {
                if (d.ShowDialog(home) != DialogResult.OK) return new string[0];
                return d.FileNames
                    .Select(f => Path.GetFileName(f) == "选择这个文件夹" ? Path.GetDirectoryName(f) : f)
                    .Where(p => File.Exists(p) || Directory.Exists(p)).Distinct().ToArray();
            }
        }

        void OpenTerminalSetup(string engine) {
            var py = Core.Python();
            // An unknown engine or a missing Python returns silently.
            if (!Core.EngineNames.ContainsKey(engine) || py == null) return;
            // The cmd chain sets the window title, runs the script's engine command, prints a
            // blank line and pauses so the window stays open.
            var script = "title Purrge - " + Core.EngineNames[engine] + " & " + Core.QuoteArg(py) + " " + Core.QuoteArg(Core.DgScript) + " engine " + engine + " & echo. & pause";
            // UseShellExecute must be false for the variables ApplyEnv sets to apply, and
            // CreateNoWindow false keeps the console visible.
            var psi = new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"") { UseShellExecute = false, CreateNoWindow = false, WorkingDirectory = Core.Home };
            Core.ApplyEnv(psi.EnvironmentVariables);
            try { Process.Start(psi); }
            catch (Exception err) { Dialogs.Info("没能打开终端", err.Message); }
        }

        /// <summary>
        /// soon adds --soon, and done receives the reply's changed flag.
        /// </summary>
        void FetchNotices(bool soon, Action<bool> done) => Core.Py("appcore.py", args: soon ? new[] { "notices", "--fetch", "--soon" } : new[] { "notices", "--fetch" }, then: json => {
            OnNotices(json);
            done?.Invoke(Core.Bool(Core.Obj(json), "changed"));
        });

        void OnNotices(string json) {
            var r = Core.Obj(json);
            // A reply without notices is ignored and keeps the previous cache.
            if (!r.ContainsKey("notices")) return;
            // An update object sets updateVersion, and a reply without one clears it.
            updateVersion = r.TryGetValue("update", out var u) && u is Dictionary<string, object> up ? Core.Str(up, "version") : null;
            if (r.TryGetValue("notify", out var n) && n is System.Collections.ArrayList na) {
                // At most three notify entries become 8-second balloons; ShowBalloonTip rejects
                // empty text, so an empty body becomes a space.
                foreach (var item in na.OfType<Dictionary<string, object>>().Take(3))
                    tray.ShowBalloonTip(8000, Core.Str(item, "title", "Purrge"), Core.Str(item, "body", " ") is var body && body != "" ? body : " ", ToolTipIcon.None);
            }
            // The cached copy served to the page carries neither key.
            r.Remove("notify"); r.Remove("changed");
            noticesJson = Core.Json(r);
            home?.Event("notices", noticesJson);
        }

        void CheckNotices() => FetchNotices(false, changed => {
            // Counts the notices in the cache that OnNotices has just refreshed.
            var count = Core.Obj(noticesJson).TryGetValue("notices", out var v) && v is System.Collections.ArrayList a ? a.Count : 0;
            if (count > 0 || updateVersion != null) { OpenHome(); return; }
            Dialogs.Info("没有新公告", changed ? "已经读取了最新的公告文件，目前没有需要显示的公告。" : "公告文件没有变化。");
        });

        void About() {
            // Ask returns the chosen button's index, and 1 is the site button.
            if (Dialogs.Ask("Purrge " + Core.Version,
                "Windows 版 · by Example Studio\n官网：downloads.example/purrge/index.html",
                new[] { "好", "访问官网" }) == 1) Core.OpenUrl(Site);
        }

        /// <summary>
        /// Stops background work first, then hides the tray icon and closes the windows before
        /// ending the loop.
        /// </summary>
        void Quit() {
            SpeedTest.Shared.Cancel();   // 否则退出时测速下载还会继续跑
            netTimer.Stop();
            session?.Stop();
            Core.KillTree(loginProcess);
            // Hidden explicitly so the icon leaves the tray before the loop ends.
            tray.Visible = false;
            tray.ContextMenuStrip.Dispose();
            ball?.Close();
            home?.Close();
            ExitThread();
        }

        /// <summary>
        /// Releases the tray icon along with the last frame's icon and handle.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                tray.Dispose();
                trayIcon?.Dispose();
                IconArt.Release(trayHandle);
            }
            base.Dispose(disposing);
        }

        // ---- 磁盘空间提醒 ----

        void ScheduleCheck() {
            // Always stops and clears first, so a paused guard leaves no timer and no due time.
            checkTimer.Stop();
            nextCheckAt = null;
            if (!Core.Bool(prefs, "guardPaused", false)) {
                // Minutes to milliseconds: 30 minutes gives 1800000.
                checkTimer.Interval = (int)(Core.IntervalMinutes * 60000);
                checkTimer.Start();
                nextCheckAt = DateTime.Now.AddMilliseconds(checkTimer.Interval);
            }
            PushGuard();
        }

        /// <summary>
        /// Local time to Unix seconds.
        /// </summary>
        static double Ts(DateTime t) => (t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        void GuardJson(Action<string> done) {
            // Whole seconds in invariant culture, or 0 when no check is scheduled.
            var next = nextCheckAt.HasValue ? Ts(nextCheckAt.Value).ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "0";
            Core.Py("appcore.py", args: new[] { "guard", "--next", next, "--login", Core.Autostart ? "1" : "0" }, then: done);
        }

        void PushGuard() {
            // Skipped when the home window has never been opened.
            if (home == null) return;
            GuardJson(json => home?.Event("guard", json));
        }

        void CheckSpace(bool force, Action<string> done) {
            RefreshTitle();
            // Skipped while a session runs or the review page is open, and the callback gets busy.
            if (session != null) { done?.Invoke("busy"); return; }
            if (home != null && home.InReview) { done?.Invoke("busy"); return; }
            Core.Py("appcore.py", args: force ? new[] { "check", "--force" } : new[] { "check" }, then: json => {
                var r = Core.Obj(json);
                var result = Core.Str(r, "result", "error");
                if (result == "prompt") {
                    // prompt asks the user; the answer, the force flag and any reason are reported
                    // back through answer.
                    var scan = AskLowSpace(r);
                    var a = new List<string> { "answer", scan ? "scan" : "later" };
                    if (force) a.Add("--force");
                    if (Core.Str(r, "why") != "") { a.Add("--why"); a.Add(Core.Str(r, "why")); }
                    Core.Py("appcore.py", args: a.ToArray(), then: _ => { PushGuard(); home?.Event("activity", "{}"); });
                    // Accepting starts a scan marked as a reminder.
                    if (scan) Begin(new[] { "run", "--no-open" }, "reminder");
                    result = "prompted";
                }
                PushGuard();
                home?.Event("activity", "{}");
                done?.Invoke(result);
            });
        }

        /// <summary>
        /// Returns true only when the first button is chosen outside preview, so a preview never
        /// scans.
        /// </summary>
        bool AskLowSpace(Dictionary<string, object> r, bool preview = false) {
            var (free, total) = Core.DiskStatus();
            double thr = Core.ThresholdGB;
            var msg = "剩余 " + Core.Human(free) + "（共 " + Core.Human(total) + "），低于你设的 " + Core.Fmt(thr) + " GB。\n要我帮你看看哪些可以清理吗？只有你勾选确认的才会清理。" + (preview ? "\n\n（预览，不会开始扫描）" : "");
            double used = total > 0 ? 1 - free / total : 0;
            // Same used and marker fractions as the tray menu's usage bar.
            double marker = total > 0 ? 1 - thr * 1073741824 / total : 0;
            return Dialogs.Ask("磁盘空间快不够了", msg, new[] { "帮我看看", "等会儿再说" }, used, marker) == 0 && !preview;
        }

        void OfferTakeover() => Core.Py("appcore.py", args: new[] { "takeover" }, then: json => {
            // Asked only when the script says so, and any answer but the first leaves things as
            // they are.
            if (!Core.Bool(Core.Obj(json), "ask")) return;
            if (Dialogs.Ask("改由 Purrge 应用负责空间提醒？",
                "这台电脑上还装着命令行版 Purrge，它也在后台检查空间，而且不会跟随应用里的设置（检查频率、冷却时间）。\n\n改由应用负责后，命令行版只是不再自己检查，purrge 命令和 purrge update 照常可以用；以后想换回来，在「设置 → 提醒」里也能改。",
                new[] { "改由应用负责", "保持现状" }) != 0) return;
            // Accepting turns the command-line monitor off, then refreshes the page and the guard
            // status.
            Core.Py("appcore.py", args: new[] { "climonitor", "off" }, then: _ => { home?.Event("refresh", "{}"); PushGuard(); });
        });
    }
}
