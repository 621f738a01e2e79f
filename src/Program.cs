/*
 * Allows only one copy of the tray app to run per session by holding a named mutex. A second
 * launch signals a named auto-reset event and exits. The first copy waits on that event on a
 * thread-pool thread and posts each signal to the UI thread as a request to show its window.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Purrge {
    internal static class Program {
        const string MutexName = @"Local\ZenriRia.Purrge.App";
        const string ShowEventName = @"Local\ZenriRia.Purrge.Show";

        [STAThread]
        static void Main(string[] args) {
            bool created;
            // The mutex is requested already owned, so created is false exactly when another
            // process in this session holds the name.
            var mutex = new Mutex(true, MutexName, out created);
            // Mono keeps the mutex to this process, so elsewhere the loopback signal decides too.
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            if (!windows && created) created = !InstanceSignal.SignalOther();
            try {
                if (!created) {
                    // Already running — hand the second launch to it and exit quietly.
                    try {
                        using (var wake = EventWaitHandle.OpenExisting(ShowEventName)) wake.Set();
                    } catch { }
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += (s, e) => Core.Log("未处理的错误：" + e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Core.Log("未处理的错误：" + e.ExceptionObject);
                // So the "show the window" event can be handled on the UI thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

                bool quiet = Array.Exists(args, a => a == "--autostart");
                var app = new TrayApp(quiet);

                using (var wake = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName)) {
                    var ui = SynchronizationContext.Current;
                    // ui was captured on the main thread after the context was installed above.
                    // Timeout.Infinite waits forever, and executeOnlyOnce false re-arms the wait
                    // after every signal, so each later launch produces another show request.
                    ThreadPool.RegisterWaitForSingleObject(wake, (o, timedOut) =>
                        ui.Post(_ => app.ShowFromSecondInstance(), null), null, Timeout.Infinite, false);
                    if (!windows) InstanceSignal.Listen(() => ui.Post(_ => app.ShowFromSecondInstance(), null));
                    Application.Run(app);
                }
                GC.KeepAlive(mutex);
            } finally {
                mutex?.Dispose();
            }
        }
    }
}
