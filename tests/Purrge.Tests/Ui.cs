// Test helpers: settings that point the app at stubs/ and temporary folders, one UI thread for
// every test, and pumping its messages until a condition holds.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Purrge.Tests {
    static class Ui {
        public static readonly string Repo, Data, UserHome;
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Ui() {
            Repo = Path.GetDirectoryName(new Uri(typeof(Ui).Assembly.CodeBase).LocalPath);
            while (!File.Exists(Path.Combine(Repo, "Purrge.csproj"))) Repo = Path.GetDirectoryName(Repo);
            var tmp = Path.Combine(Path.GetTempPath(), "purrge-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Data = Path.Combine(tmp, "data"); UserHome = Path.Combine(tmp, "user");
            Directory.CreateDirectory(Data); Directory.CreateDirectory(UserHome);
            Set("PURRGE_APP_CORE", Path.Combine(Repo, "stubs", "core"));
            Set("PURRGE_APP_PYTHON", new[] { "/usr/bin/python3", "/usr/local/bin/python3" }.First(File.Exists));
            Set("PURRGE_APP_HOME", Data);
            Set("PURRGE_APP_PING_TARGETS", "127.0.0.1");
            Set("HOME", UserHome);
            new Thread(() => {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var a in Work.GetConsumingEnumerable()) a();
            }) { IsBackground = true }.Start();
        }

        public static void Set(string k, string v) => Environment.SetEnvironmentVariable(k, v);

        /// <summary>Runs the test body on the UI thread and rethrows its failure.</summary>
        public static void Run(Action body) {
            Exception err = null;
            using (var done = new ManualResetEventSlim()) {
                Work.Add(() => {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    try { body(); } catch (Exception e) { err = e; } finally { done.Set(); }
                });
                done.Wait();
            }
            if (err != null) throw new Exception(err.Message, err);
        }

        /// <summary>Pumps messages until the condition holds; fails after the timeout.</summary>
        public static void Until(Func<bool> ok, string what, int seconds = 20) {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!ok()) {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Waits for a reply of the page command sent through the app's own handler.</summary>
        public static Dictionary<string, object> Call(HomeForm home, string cmd, Dictionary<string, object> args = null) {
            string reply = null;
            home.Handler(cmd, args ?? new Dictionary<string, object>(), r => reply = r);
            Until(() => reply != null, "reply to " + cmd, 30);
            return Core.Obj(reply);
        }

        public static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        public static object Invoke(object o, string name, params object[] args) =>
            o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);

        /// <summary>Titles of the app's dialogs, each closed as soon as it shows.</summary>
        public static List<string> AutoCloseDialogs() {
            var seen = new List<string>();
            Dialogs.ModalShown = () => {
                var f = Application.OpenForms.Cast<Form>().Last();
                seen.Add(f.Text);
                f.BeginInvoke((Action)(() => Dialogs.CancelCurrent()));
            };
            return seen;
        }

        /// <summary>A tray app started as the program starts it, with its home window open.</summary>
        public static TrayApp App(out HomeForm home) {
            var test = Dialogs.ModalShown;
            var app = new TrayApp(false);
            // The app sets its own hook for the ball; the test's runs after it.
            var own = Dialogs.ModalShown;
            Dialogs.ModalShown = () => { own?.Invoke(); test?.Invoke(); };
            home = Field<HomeForm>(app, "home");
            return app;
        }

        public static void Quit(TrayApp app) { Invoke(app, "Quit"); app.Dispose(); }
    }
}
