// One test per job of the app, each through TrayApp as Program joins it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Purrge.Tests.Ui;

namespace Purrge.Tests {
    public class AppTests {
        /// <summary>
        /// Builds the argument dictionary for a page command from alternating keys and values, so
        /// A("key", "intervalMinutes", "value", "45") gives two entries. A repeated key keeps the
        /// later value. An odd count throws IndexOutOfRangeException when it reads the last value,
        /// and a key that is not a string throws InvalidCastException.
        /// </summary>
        static Dictionary<string, object> A(params object[] kv) {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        [Fact]
        public void SecondLaunchExitsAndFirstKeepsRunning() {
            // Purrge.exe is looked for beside the test assembly, and each copy runs under mono as
            // its own process. The single-instance check therefore runs between two real
            // processes, not inside the shared UI thread.
            var exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(AppTests).Assembly.CodeBase).LocalPath), "Purrge.exe");
            Process Launch(string args) => Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false });
            // The first copy writes instance.port into the data folder once its listener is up,
            // and Ui points the app's data folder at Data through PURRGE_APP_HOME.
            var port = Path.Combine(Data, "instance.port");
            var first = Launch("--autostart");
            try {
                // Polls every 200 ms for up to 30 s and then goes on without failing, so the
                // assertions below decide the result.
                var end = DateTime.Now.AddSeconds(30);
                while (!File.Exists(port) && DateTime.Now < end) System.Threading.Thread.Sleep(200);
                var second = Launch("");
                // The later launch must signal the first copy and exit by itself with code 0. The
                // first copy still running shows that the later launch neither replaced it nor
                // closed it.
                Assert.True(second.WaitForExit(30000), "second launch still running");
                Assert.Equal(0, second.ExitCode);
                Assert.False(first.HasExited);
            } finally { if (!first.HasExited) first.Kill(); }
        }

        [Fact]
        public void StartOpensHomeUnlessAutostarted() => Run(() => {
            AutoCloseDialogs();
            // TrayApp(true) is the autostart path, so no home form exists until
            // ShowFromSecondInstance creates and shows one.
            var quiet = new TrayApp(true);
            Assert.Null(Field<HomeForm>(quiet, "home"));
            quiet.ShowFromSecondInstance();
            Assert.True(Field<HomeForm>(quiet, "home").Visible);
            Quit(quiet);
            // App starts TrayApp(false), the normal launch, which opens the home window at once.
            var app = App(out var home);
            Assert.True(home.Visible);
            Quit(app);
        });

        [Fact]
        public void TrayMenuShowsDiskAndSavesThreshold() => Run(() => {
            AutoCloseDialogs();
            var app = App(out _);
            var m = Field<NotifyIcon>(app, "tray").ContextMenuStrip;
            // BuildMenu is private, so it is called by reflection to fill the tray's existing
            // strip as it would be filled before showing.
            Invoke(app, "BuildMenu", m);
            var texts = m.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
            // The null check skips items that have no text before the disk line is matched on "剩余
            // " and "共".
            Assert.Contains(texts, t => t != null && t.StartsWith("剩余 ") && t.Contains("共"));
            Assert.Contains("AI：" + Core.EngineName, texts);
            var thr = m.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith("提醒阈值"));
            thr.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "15 GB").PerformClick();
            // The 15 GB click saves the threshold without blocking, so the test pumps messages
            // until it lands. It then sets 10 back, because every test shares the same data
            // folder.
            Until(() => Core.ThresholdGB == 15, "threshold saved");
            Invoke(app, "SetThreshold", 10.0);
            Until(() => Core.ThresholdGB == 10, "threshold restored");
            Assert.NotNull(Field<NotifyIcon>(app, "tray").Icon);
            Quit(app);
        });

        [Fact]
        public void PageBridgeCommandsReachTheCore() => Run(() => {
            AutoCloseDialogs();
            var app = App(out var home);
            // The stub core starts on claude. Switching to codex must show as "Codex", and "use
            // claude" at the end puts the shared state back.
            Assert.Equal("claude", Core.Str(Call(home, "status"), "engine"));
            Assert.True(Core.Bool(Call(home, "use", A("engine", "codex")), "ok"));
            Assert.Equal("Codex", Core.EngineName);
            var bad = Call(home, "config", A("key", "intervalMinutes", "value", "abc"));
            Assert.False(Core.Bool(bad, "ok"));
            Assert.NotEqual("", Core.Str(bad, "error"));
            Assert.True(Core.Bool(Call(home, "config", A("key", "intervalMinutes", "value", "45")), "ok"));
            // Only the valid value is applied: 45 minutes reaches checkTimer as 45 × 60000 =
            // 2,700,000 ms.
            Assert.Equal(45 * 60000, Field<Timer>(app, "checkTimer").Interval);
            Assert.True(Core.Bool(Call(home, "install", A("engine", "claude")), "ok"));
            Assert.True(Core.Bool(Call(home, "setKey", A("key", "sk-test")), "ok"));
            Assert.False(Core.Bool(Call(home, "setKey", A("key", "")), "ok"));
            string login = null;
            // The handler is called directly because Call would pump until a reply arrives, and
            // the login reply only comes after cancelLogin below.
            home.Handler("login", A("engine", "claude"), r => login = r);
            Call(home, "cancelLogin");
            Until(() => login != null, "login ends after cancel");
            Assert.False(Core.Bool(Core.Obj(login), "ok"));
            Assert.False(Core.Bool(Call(home, "setPref", A("key", "ball", "value", false)), "ball"));
            Call(home, "revealRuns");
            Assert.True(Directory.Exists(Path.Combine(Data, "runs")));
            Call(home, "use", A("engine", "claude"));
            Quit(app);
        });

        [Fact]
        public void ScanOpensReviewAndClosingStopsIt() => Run(() => {
            var dialogs = AutoCloseDialogs();
            var cache = Path.Combine(UserHome, ".cache", "thumbs");
            Directory.CreateDirectory(cache);
            // Creates a 4096-byte file under the test HOME's .cache folder, so the scan has a
            // cache file to find.
            File.WriteAllBytes(Path.Combine(cache, "a.bin"), new byte[4096]);
            var app = App(out var home);
            var anim = Field<IconAnimator>(app, "anim");
            var phases = new List<IconAnimator.Phase>();
            // Each animation frame's phase is recorded, so the test can check that the icon went
            // through Scanning and Judging before the review page opened.
            anim.Sinks.Add(f => phases.Add(f.Phase));
            Call(home, "scan");
            Until(() => home.InReview, "review page", 60);
            Assert.Contains(IconAnimator.Phase.Scanning, phases);
            Assert.Contains(IconAnimator.Phase.Judging, phases);
            // A non-null Items means the session parsed an "items: N" line from the script's
            // output.
            Assert.NotNull(Field<ReviewSession>(app, "session").Items);
            Call(home, "leaveReview");
            // Leaving the review stops the session, and the app clears its session field. The last
            // review is still there to reopen.
            Until(() => Field<ReviewSession>(app, "session") == null, "session stopped");
            Assert.True((bool)Invoke(app, "HasLastReview"));
            Call(home, "openLast");
            Until(() => home.InReview, "last review", 30);
            home.Close();
            // Closing the home window while a review is open must also stop the session.
            Until(() => Field<ReviewSession>(app, "session") == null, "closing stops the session");
            Assert.Empty(dialogs);
            var app2 = App(out var home2);
            // A second app asks for a run id that does not exist. The failure dialog's title is
            // recorded by AutoCloseDialogs, and the icon ends in the Failed phase.
            Call(home2, "openRun", A("id", "1999-x"));
            Until(() => dialogs.Contains("没能打开审查页面"), "failure dialog");
            Assert.Equal(IconAnimator.Phase.Failed, Field<IconAnimator>(app2, "anim").Current);
            Quit(app2); Quit(app);
        });

        [Fact]
        public void WhitelistListsAndRemoves() => Run(() => {
            AutoCloseDialogs();
            var app = App(out var home);
            var dir = Path.Combine(UserHome, "keep me");
            Directory.CreateDirectory(dir);
            string added = null;
            // The path is added through the core script directly, with a space in its name. The
            // page's list must then include it, and removing it returns the updated, empty list.
            Core.Py("appapi.py", new[] { "whitelist", "add", dir }, r => added = r);
            Until(() => added != null, "add");
            Assert.Contains(dir, ((ArrayList)Call(home, "whitelist")["whitelist"]).Cast<string>());
            Assert.Empty((ArrayList)Call(home, "whitelistRemove", A("path", dir))["whitelist"]);
            Quit(app);
        });

        [Fact]
        public void ForcedCheckAsksAndRecordsTheAnswer() => Run(() => {
            var dialogs = AutoCloseDialogs();
            var app = App(out var home);
            Call(home, "config", A("key", "thresholdGB", "value", "2000"));
            // A threshold of 2000 GB makes the forced check prompt. The dialog is cancelled at
            // once, and the test waits for "later" to be written to activity.jsonl. No scan
            // session may start from that answer.
            Assert.Equal("prompted", Core.Str(Call(home, "checkNow"), "result"));
            Assert.Contains("磁盘空间快不够了", dialogs);
            Until(() => File.ReadAllText(Path.Combine(Data, "activity.jsonl")).Contains("later"), "answer recorded");
            Assert.Null(Field<ReviewSession>(app, "session"));
            var g = Call(home, "guardSet", A("paused", true));
            Assert.True(Core.Bool(g, "paused"));
            // Pausing the guard disables checkTimer and unpausing enables it again. The threshold
            // is then put back to 10 for later tests.
            Assert.False(Field<Timer>(app, "checkTimer").Enabled);
            Call(home, "guardSet", A("paused", false));
            Assert.True(Field<Timer>(app, "checkTimer").Enabled);
            Call(home, "config", A("key", "thresholdGB", "value", "10"));
            Quit(app);
        });

        [Fact]
        public void NoticesLoadAndDismiss() => Run(() => {
            AutoCloseDialogs();
            var feed = Path.Combine(Data, "feed.json");
            File.WriteAllText(feed, "{\"notices\":[{\"id\":\"n1\",\"title\":\"公告\",\"body\":\"内容\"}],\"update\":{\"version\":\"9.0.0\"}}");
            // The notice feed file is given through PURRGE_APP_NOTICES. Notices load without
            // blocking, hence the wait, and the update version is read from the same file. The
            // variable is cleared afterwards, so later apps do not load the feed.
            Set("PURRGE_APP_NOTICES", feed);
            var app = App(out var home);
            Until(() => ((ArrayList)Call(home, "notices")["notices"]).Count == 1, "notice loaded");
            Assert.Equal("9.0.0", Field<string>(app, "updateVersion"));
            Assert.Empty((ArrayList)Call(home, "dismissNotice", A("id", "n1"))["notices"]);
            Set("PURRGE_APP_NOTICES", null);
            Quit(app);
        });

        [Fact]
        public void BallMirrorsFramesAndClickOpensHome() => Run(() => {
            AutoCloseDialogs();
            var app = new TrayApp(true);
            Invoke(app, "SetBall", true, false);
            var ball = Field<FloatingBall>(app, "ball");
            Assert.True(ball.Visible);
            Assert.NotNull(Field<PictureBox>(ball, "face").Image);
            Assert.True(ball.NetVisible);
            // On an autostarted app, clicking the ball creates and shows the home window that did
            // not exist before.
            ball.Clicked();
            Assert.True(Field<HomeForm>(app, "home").Visible);
            // Each right-click builds a menu; the one shown before and the last are disposed
            // while the app runs, so no finalizer disposes them after the loop (a crash on Mono).
            var menus = new List<ContextMenuStrip>();
            Func<ContextMenuStrip> Keep(Func<ContextMenuStrip> f) => () => { var m = f(); menus.Add(m); return m; };
            // Keep wraps each provider so that every menu it builds is recorded.
            ball.MenuProvider = Keep(ball.MenuProvider); ball.NetMenuProvider = Keep(ball.NetMenuProvider);
            Invoke(Field<PictureBox>(ball, "face"), "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
            Invoke(Field<Label>(ball, "net"), "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
            // Right-clicking the face and then the net label builds two menus. Building the second
            // disposes the first, and the second is still live.
            Assert.Equal(new[] { true, false }, menus.Select(m => m.IsDisposed));
            Invoke(app, "SetBall", false, false);
            Assert.False(ball.Visible);
            Quit(app);
            // Quit must dispose the last ball menu and the tray menu.
            Assert.True(menus[1].IsDisposed && Field<NotifyIcon>(app, "tray").ContextMenuStrip.IsDisposed);
        });

        [Fact]
        public void NetMonitorSamplesAndPings() => Run(() => {
            AutoCloseDialogs();
            var app = App(out var home);
            var net = Call(home, "netWatch", A("on", true));
            Assert.True(Core.Bool(net, "running"));
            Until(() => NetMonitor.Shared.Pings.Count >= 2, "pings", 15);
            var state = Call(home, "net");
            Assert.NotEqual("未连接", Core.Str(state, "iface"));
            Assert.Equal("good", Core.Str(state, "health"));
            Assert.True(state.ContainsKey("latency"));
            Assert.Equal("bits", Core.Str(Call(home, "netPref", A("k", "unit", "v", "bits")), "unit"));
            // The unit is stored in the UI state, so it is set back to bytes for the tests that
            // follow.
            Call(home, "netPref", A("k", "unit", "v", "bytes"));
            Quit(app);
        });

        [Fact]
        public void SpeedTestRunsAgainstTheLocalServer() => Run(() => {
            AutoCloseDialogs();
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); l.Start();
            // A free port is found by binding port 0 and releasing it, then passed to the stub
            // speed server. The one-second sleep gives the server time to start listening.
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            var server = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("PURRGE_APP_PYTHON"),
                "\"" + Path.Combine(Repo, "stubs", "speedserver.py") + "\" " + port) { UseShellExecute = false });
            try {
                System.Threading.Thread.Sleep(1000);
                Set("PURRGE_APP_SPEEDTEST_CONFIG", $"http://127.0.0.1:{port}/config");
                var app = App(out var home);
                int before = SpeedTest.Shared.History.Count;
                Assert.Equal("running", Core.Str((Dictionary<string, object>)Call(home, "netTest")["test"], "state"));
                Until(() => !SpeedTest.Shared.Running, "speed test", 60);
                Assert.Null(SpeedTest.Shared.Error);
                // A finished test with no error adds exactly one result, both to History and to
                // the speedTests list kept in the UI state.
                Assert.Equal(before + 1, SpeedTest.Shared.History.Count);
                Assert.True(SpeedTest.Shared.Last.Down > 0 && SpeedTest.Shared.Last.Up > 0);
                Assert.Equal(before + 1, ((ArrayList)Core.UiState()["speedTests"]).Count);
                Quit(app);
            } finally { server.Kill(); }
        });
    }
}
