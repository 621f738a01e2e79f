/*
 * ReviewSession runs the core's command-line script for one scan or review and reads its output
 * on a background thread: "[n/4]" lines are scan steps, a "[judge]" line starts judging, "items: N"
 * gives the item count and the first loopback URL is the review page. Each of these, and the exit,
 * is passed to the callbacks on the thread that called Start. The last lines of output are kept
 * as the tail shown when a run fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Purrge {
    sealed class ReviewSession {
        public static readonly string[] StepNames = { "列出大文件", "查找缓存和临时文件", "查看下载文件夹", "整理扫描结果" };
        public enum Stage { ScanStep, Judging, Ready }

        public Action<Stage, int> OnStage;
        public Action<string> OnUrl;
        /// <summary>
        /// Exit code, whether a URL arrived, whether Stop ended it, and the output tail.
        /// </summary>
        public Action<int, bool, bool, string[]> OnExit;
        public int? Items { get; private set; }

        static readonly Regex StepLine = new Regex(@"^\s*\[(\d)/4\]");
        static readonly Regex ItemsLine = new Regex(@"^\s*items:\s*(\d+)");
        static readonly Regex UrlText = new Regex(@"https?://(127\.0\.0\.1|localhost)(:\d+)?/\S*");
        const int TailLines = 12;

        Process proc;
        volatile bool stopped;

        /// <summary>
        /// False when Python or the script is missing or the process does not start.
        /// </summary>
        public bool Start(string[] args, Dictionary<string, string> env) {
            var py = Core.Python();
            if (py == null || !File.Exists(Core.DgScript)) return false;
            var psi = new ProcessStartInfo(py, Core.QuoteArg(Core.DgScript) + " " + string.Join(" ", Array.ConvertAll(args, Core.QuoteArg))) {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Core.CoreDir,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            Core.ApplyEnv(psi.EnvironmentVariables);
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            try { proc = Process.Start(psi); } catch (Exception e) { Core.Log("扫描启动失败：" + e.Message); return false; }
            if (proc == null) return false;

            var ui = SynchronizationContext.Current;
            void OnUi(Action a) { if (ui != null) ui.Post(_ => a(), null); else a(); }
            var tail = new Queue<string>();
            void Keep(string l) { lock (tail) { if (l.Trim() == "") return; tail.Enqueue(l); while (tail.Count > TailLines) tail.Dequeue(); } }
            proc.ErrorDataReceived += (s, e) => { if (e.Data != null) Keep(e.Data); };
            proc.BeginErrorReadLine();
            var p = proc;
            new Thread(() => {
                bool gotUrl = false;
                string line;
                try {
                    while ((line = p.StandardOutput.ReadLine()) != null) {
                        Keep(line);
                        Match m;
                        if ((m = StepLine.Match(line)).Success) { int n = int.Parse(m.Groups[1].Value); OnUi(() => OnStage?.Invoke(Stage.ScanStep, n)); }
                        else if (line.TrimStart().StartsWith("[judge]")) OnUi(() => OnStage?.Invoke(Stage.Judging, 0));
                        else if ((m = ItemsLine.Match(line)).Success) Items = int.Parse(m.Groups[1].Value);
                        else if (!gotUrl && (m = UrlText.Match(line)).Success) {
                            gotUrl = true;
                            var url = m.Value;
                            OnUi(() => { OnStage?.Invoke(Stage.Ready, 0); OnUrl?.Invoke(url); });
                        }
                    }
                    p.WaitForExit();
                } catch (Exception e) { Keep(e.Message); }
                int code = -1;
                try { code = p.ExitCode; } catch { }
                string[] lines;
                lock (tail) lines = tail.ToArray();
                OnUi(() => OnExit?.Invoke(code, gotUrl, stopped, lines));
            }) { IsBackground = true }.Start();
            return true;
        }

        public void Stop() {
            stopped = true;
            Core.KillTree(proc);
        }
    }
}
