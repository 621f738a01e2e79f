/*
 * Runs a network speed test that Start drives through four steps: fetch the server config, falling
 * back to a second server on failure; probe idle latency; then run a download phase and an upload
 * phase over parallel HTTP connections. During each phase a 200ms loop samples a byte counter that
 * the worker tasks share, derives live and peak rates, and fires latency probes under load. Start,
 * Cancel and Fail each bump a generation counter, so awaits from a superseded run see the mismatch
 * and quit. Figures build up in Partial and move into History, newest first and capped at ten,
 * only when both phases complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Threading;
using System.Threading.Tasks;

namespace Purrge
{
    // 网页测速（Apple 协议：mensura.cdn-apple.com/api/v1/gm/*，Cloudflare 作备用）。
    // 是否经过系统代理随结果一起记下。
    internal sealed class SpeedTest
    {
        public static readonly SpeedTest Shared = new SpeedTest();
        public SpeedTest() { }

        /// <summary>
        /// Runs once before first use. The connection limit is raised to at least 64 so the
        /// parallel worker requests are not queued behind a low default limit. Expect100Continue is
        /// turned off so each upload POST sends its body without first waiting a round trip for a
        /// 100 Continue reply. A failure to enable TLS 1.2 is ignored.
        /// </summary>
        static SpeedTest()
        {
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 64);
            ServicePointManager.Expect100Continue = false;
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        public enum State { Idle, Running, Failed }
        public enum Phase { Connect, Latency, Download, Upload }

        public static bool Available => true;

        /// <summary>状态（Idle/Running/Failed）或阶段进度发生变化时调用</summary>
        public Action OnChange;
        /// <summary>进度每 200ms 滴答一次时调用（不重排界面）</summary>
        public Action OnProgress;

        public State Status { get; private set; } = State.Idle;
        public DateTime Since { get; private set; }
        public string Error { get; private set; }          // Failed 时的提示
        /// <summary>
        /// History is kept newest first, so its head is the latest completed result, or null when
        /// there is none.
        /// </summary>
        public SpeedResult Last => History.FirstOrDefault();
        public List<SpeedResult> History { get; private set; } = new List<SpeedResult>();
        /// <summary>本轮结果；全部跑完后才入 History</summary>
        public SpeedResult Partial { get; private set; } = new SpeedResult();
        /// <summary>每 200ms 的瞬时读数，绘图用</summary>
        public readonly List<double> Samples = new List<double>();

        public Phase CurPhase { get; private set; } = Phase.Connect;
        public double Live { get; private set; }           // 当前读数
        public double Progress { get; private set; }       // 全程 0…1
        public bool DownDone { get; private set; }
        public bool UpDone { get; private set; }
        /// <summary>是否还在爬坡阶段：本阶段尚未收/发到首字节。</summary>
        public bool Ramping { get; private set; } = true;

        public bool Running => Status == State.Running;

        /// <summary>读 / 存历史的窄接口（默认走 state.json，测试可替换）</summary>
        public Func<List<Dictionary<string, object>>> Load = () =>
            Core.UiState().TryGetValue("speedTests", out var o) && o is ArrayList a
                ? a.OfType<Dictionary<string, object>>().ToList()
                : new List<Dictionary<string, object>>();
        /// <summary>
        /// Overwrites the "speedTests" entry and writes the whole UI state back. Finish is the only
        /// caller and ignores any exception.
        /// </summary>
        public Action<List<Dictionary<string, object>>> Save = (List<Dictionary<string, object>> list) =>
        {
            var s = Core.UiState(); s["speedTests"] = list; Core.SaveUiState(s);
        };

        private bool loaded;

        /// <summary>
        /// Runs at most once per instance, and the flag is set before loading so a throwing Load is
        /// not retried. Only the first ten stored entries are kept, and any error leaves an empty
        /// history.
        /// </summary>
        public void LoadHistory()
        {
            if (loaded) return;
            loaded = true;
            try { History = Load().Select(SpeedResult.FromDict).Take(10).ToList(); }
            catch { History = new List<SpeedResult>(); }
        }

        // ---------- 服务器（Apple → Cloudflare 备用） ----------
        private const string AppleSmall = "https://mensura.cdn-apple.com/api/v1/gm/small";
        private const string AppleLarge = "https://mensura.cdn-apple.com/api/v1/gm/large";
        private const string AppleUpload = "https://mensura.cdn-apple.com/api/v1/gm/slurp";
        private const string CfSmall = "https://speed.cloudflare.com/__down?bytes=0";
        private const string CfLarge = "https://speed.cloudflare.com/__down?bytes=50000000";
        private const string CfUpload = "https://speed.cloudflare.com/__up";
        /// <summary>
        /// The active endpoints start at the first server's defaults. They persist across runs and
        /// change only in FetchConfig.
        /// </summary>
        private string urlSmall = AppleSmall, urlLarge = AppleLarge, urlUpload = AppleUpload;

        // ---------- 计时 ----------
        private const int Streams = 6;             // 并行连接数
        /// <summary>
        /// Seconds counted from the first byte of a phase: no early exit before MinPhase, and a
        /// forced stop at MaxPhase.
        /// </summary>
        private const double MinPhase = 4, MaxPhase = 10;
        private const double Tick = 0.2;           // 采样间隔 200ms
        private long bytes;                        // 原子读写：多个 IO 线程同时 Add
        /// <summary>
        /// Holds one (elapsed seconds, cumulative bytes) pair per tick, seeded with (0, 0). Live,
        /// Rate, Stable and Result all read rates from differences between these pairs.
        /// </summary>
        private readonly List<(double, long)> marks = new List<(double, long)>();
        private double? firstByte;                 // 这一轮最先收/发到字节的时刻，秒
        /// <summary>
        /// Cleared only in Start, so the loaded-latency median spans both the download and upload
        /// phases.
        /// </summary>
        private readonly List<double> loadedRTTs = new List<double>();

        private int generation;                    // Cancel 或重启都会加一；在飞的 await 醒来一看
                                                   // 不对就直接退出。
        private CancellationTokenSource cts;

        /// <summary>
        /// Ignored while a run is active. Each await is followed by a generation check, so after
        /// Cancel or Fail this method returns without touching state again. An exception is
        /// reported only if this run is still the current one.
        /// </summary>
        public async void Start()
        {
            if (Running) return;
            LoadHistory();
            int gen = ++generation;
            // Cancels the previous run's token so any of its leftover workers or probes stop.
            cts?.Cancel();
            cts = new CancellationTokenSource();
            var ct = cts.Token;
            Status = State.Running;
            Since = DateTime.Now;
            Error = null;
            CurPhase = Phase.Connect;
            Live = 0;
            Progress = 0;
            Samples.Clear();
            DownDone = UpDone = false;
            loadedRTTs.Clear();
            // Proxy use is captured once when the run starts, not when it ends.
            Partial = new SpeedResult { ViaProxy = SystemProxyOn };
            OnChange?.Invoke();
            try
            {
                // Cancellation during the config fetch is not swallowed there: the abort
                // propagates to the catch below, where the bumped generation keeps it silent.
                await FetchConfig(ct);
                if (gen != generation) return;
                CurPhase = Phase.Latency;
                // Progress bands: 0–0.04 connect, 0.04–0.10 idle latency, 0.10–0.55 download,
                // 0.55–1 upload.
                Progress = 0.04;
                OnProgress?.Invoke();
                if (!await MeasureIdle(gen, ct)) return;

                if (!await RunPhase(Phase.Download, gen)) return;
                if (!await RunPhase(Phase.Upload, gen)) return;

                Finish();
            }
            catch (Exception e) { if (gen == generation) Fail("测速出错：" + e.Message); }
        }

        /// <summary>
        /// Returns to Idle and drops Partial without saving it. The generation bump makes every
        /// pending await of this run exit.
        /// </summary>
        public void Cancel()
        {
            if (!Running) return;
            generation++;
            cts?.Cancel();
            Status = State.Idle;
            OnChange?.Invoke();
        }

        /// <summary>
        /// Also bumps the generation, so the phase loop and pending probes of the failed run stop
        /// at their next check.
        /// </summary>
        private void Fail(string msg)
        {
            generation++;
            cts?.Cancel();
            Status = State.Failed;
            Error = msg;
            OnChange?.Invoke();
        }

        /// <summary>
        /// Does not bump the generation. Cancelling cts stops any workers still linked to the run
        /// before the result is stored.
        /// </summary>
        private void Finish()
        {
            cts?.Cancel();
            var r = Partial;
            r.At = DateTime.Now;
            r.LoadedRTT = Median(loadedRTTs);
            History.Insert(0, r);
            if (History.Count > 10) History.RemoveRange(10, History.Count - 10);
            try { Save(History.Select(x => x.ToDict()).ToList()); } catch { }
            Status = State.Idle;
            OnChange?.Invoke();
        }

        // ---------- HTTP ----------
        private static HttpWebRequest Req(string url, string group, int timeoutMs)
        {
            // Every measurement request skips caches, uses timeoutMs for both the connect and the
            // read/write timeout, and stays alive in its named connection group.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            req.Timeout = req.ReadWriteTimeout = timeoutMs;
            // 同组共连接池，复用 TCP + TLS，不必每轮重握手
            req.ConnectionGroupName = group;
            req.KeepAlive = true;
            // 测速只认原始字节，不解压。
            req.AutomaticDecompression = DecompressionMethods.None;
            req.UserAgent = "Purrge";
            return req;
        }

        // ---------- 发现 ----------
        private async Task FetchConfig(CancellationToken ct)
        {
            // 先取 Apple config（超时 8s），拿不到就退回 Cloudflare。
            try
            {
                // Uses the same "probe" group as Probe, so the idle pings can reuse this
                // connection. PURRGE_APP_SPEEDTEST_CONFIG points it at another server.
                var req = Req(Environment.GetEnvironmentVariable("PURRGE_APP_SPEEDTEST_CONFIG") ?? "https://mensura.cdn-apple.com/api/v1/gm/config", "probe", 8000);
                // Cancellation, or a timer at req.Timeout (which async calls ignore), aborts the
                // request, which surfaces as an exception from the await.
                using (ct.Register(req.Abort))
                using (new Timer(_ => req.Abort(), null, req.Timeout, Timeout.Infinite))
                using (var resp = (HttpWebResponse)await req.GetResponseAsync())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    // If "urls" is missing or is not an object, the URLs from before are kept.
                    var d = Core.Obj(await sr.ReadToEndAsync());
                    if (d.TryGetValue("urls", out var u) && u is Dictionary<string, object> urls)
                    {
                        urlSmall = Core.Str(urls, "small_https_download_url", AppleSmall);
                        urlLarge = Core.Str(urls, "large_https_download_url", AppleLarge);
                        urlUpload = Core.Str(urls, "https_upload_url", AppleUpload);
                    }
                    // Records which server reported itself, so it is stored with the result.
                    Partial.Endpoint = Core.Str(d, "test_endpoint");
                }
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                // 取不到 Apple 配置时退回 Cloudflare。
                Core.Log("speedtest: apple config failed, using cloudflare: " + e.Message);
                // Falls back only on failures that were not caused by cancellation.
                urlSmall = CfSmall; urlLarge = CfLarge; urlUpload = CfUpload;
                Partial.Endpoint = "cloudflare";
            }
        }

        /// <summary>
        /// Makes five probes. The first warms up the connection and is discarded, and only its
        /// failure aborts the run. Each later probe that succeeds adds its time. Progress goes
        /// 0.052, 0.064 … 0.10. For example, times of 20, 22, 25 and 30 ms give IdleRTT 25.
        /// </summary>
        private async Task<bool> MeasureIdle(int gen, CancellationToken ct)
        {
            var rtts = new List<double>();
            for (int i = 0; i <= 4; i++)
            {
                var rtt = await Probe(ct);
                if (gen != generation) return false;
                if (i == 0 && rtt == null) { Fail("连接不上测速服务器，请检查网络"); return false; }
                if (i > 0 && rtt != null) rtts.Add(rtt.Value);
                Progress = 0.04 + 0.06 * (i + 1) / 5.0;
                if (Median(rtts) is double m) Partial.IdleRTT = m;
                OnProgress?.Invoke();
            }
            return true;
        }

        /// <summary>发起一次探测；随机 query + no-store 强制走网络，不让系统代理缓存掉。</summary>
        private async Task<double?> Probe(CancellationToken ct)
        {
            // The timer starts before the request is built and stops after the whole body is read.
            // A probe therefore measures one full request-response round trip and not the
            // connection alone. Any exception, including cancellation, gives null.
            var sw = Stopwatch.StartNew();
            try
            {
                // 每次读 this.urlSmall：config 取到后可能已换成新地址。
                var req = Req(urlSmall + (urlSmall.Contains("?") ? "&" : "?") + "r=" + Guid.NewGuid().ToString("N").Substring(0, 8), "probe", 8000);
                using (ct.Register(req.Abort))
                using (new Timer(_ => req.Abort(), null, req.Timeout, Timeout.Infinite))
                {
                    using (var resp = (HttpWebResponse)await req.GetResponseAsync())
                    using (var s = resp.GetResponseStream())
                    {
                        var buf = new byte[16384];
                        // Draining the body ends the timing at the last byte and lets the
                        // keep-alive connection return to the pool.
                        while (await s.ReadAsync(buf, 0, buf.Length) > 0) { }
                        var code = (int)resp.StatusCode;
                        // Any 2xx or 3xx status counts as a reply.
                        return code >= 200 && code < 400 ? sw.Elapsed.TotalMilliseconds : null;
                    }
                }
            }
            catch { return null; }
        }

        // ---------- 阶段 ----------
        private async Task<bool> RunPhase(Phase p, int gen)
        {
            // Resets all per-phase sampling state. loadedRTTs and Partial carry over.
            CurPhase = p;
            Live = 0;
            Samples.Clear();
            Interlocked.Exchange(ref bytes, 0);
            marks.Clear();
            marks.Add((0, 0));
            firstByte = null;
            Ramping = true;

            var sw = Stopwatch.StartNew();
            // Linked to the run's token, so either a run-level cancel or the finally block at the
            // end of this phase stops the workers.
            var phaseCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            var pct = phaseCts.Token;

            // Starts 6 download workers, or 6×3 = 18 upload workers, each in its own connection
            // group. They are not awaited; they stop when the phase token is cancelled.
            for (int g = 0; g < Streams; g++)
                for (int k = 0; k < (p == Phase.Upload ? 3 : 1); k++)
                {
                    var group = "s" + g + "-" + k;      // 每组独立连接池
                    _ = Task.Run(() => Worker(p, group, pct));
                }

            probing = false;
            double lastProbe = 0;
            try
            {
                while (true)
                {
                    // One tick every 200ms. If the run is superseded, returning still runs the
                    // finally that stops the workers.
                    await Task.Delay(TimeSpan.FromSeconds(Tick));
                    if (gen != generation) return false;

                    double el = sw.Elapsed.TotalSeconds;
                    long b = Interlocked.Read(ref bytes);
                    marks.Add((el, b));

                    // 瞬时值：最近 1 秒（上传 2 秒）的收/发速度
                    double win = p == Phase.Upload ? 2 : 1;
                    // Finds the newest mark at least win seconds old. If there is none, the
                    // default (0, 0) matches marks[0]. Example: at el = 3.0 with 30,000,000 bytes
                    // and a mark (2.0, 18,000,000), Live = 12,000,000 bytes/s.
                    var past = marks.LastOrDefault(m => m.Item1 <= el - win);
                    if (past == default) past = marks[0];
                    if (el > past.Item1) Live = (b - past.Item2) / (el - past.Item1);
                    Samples.Add(Live);

                    // The ramp ends on the first tick that sees any byte, so its timing is only as
                    // fine as one tick.
                    if (firstByte == null && b > 0) { firstByte = el; Ramping = false; }

                    double since = firstByte is double f ? el - f : 0;
                    double baseP = p == Phase.Download ? 0.10 : 0.55;
                    // Before the first byte, the phase fills up to 12% of its 0.45 span over 12
                    // seconds. After it, the rest follows time against MaxPhase. Download with
                    // since = 5 gives 0.10 + 0.45 × (0.12 + 0.88 × 0.5) = 0.352.
                    Progress = baseP + 0.45 * (firstByte == null
                        ? Math.Min(el / 12, 1) * 0.12
                        : 0.12 + 0.88 * Math.Min(since / MaxPhase, 1));

                    // The reported figure is the sliding-window peak, recomputed on every tick.
                    if (p == Phase.Download) Partial.Down = Result(el, p);
                    else Partial.Up = Result(el, p);

                    // 饱和负载下探 RTT（排队延迟）
                    if (!probing && el - lastProbe >= 0.5 && el > 1)
                    {
                        // At most one loaded probe is in flight, started at least 0.5s after the
                        // previous one and only after the first second. It runs unawaited.
                        probing = true;
                        lastProbe = el;
                        ProbeLoaded(gen, pct);
                    }

                    OnProgress?.Invoke();

                    // Fails if nothing has arrived after 12 seconds. Otherwise the phase ends 10s
                    // after the first byte, at 20s elapsed, or once stable after 4s (5s for
                    // upload).
                    if (el >= 12 && b == 0) { Fail("测速服务器一直没有响应，请稍后再试"); return false; }
                    if (firstByte != null)
                    {
                        if (since >= MaxPhase) break;
                        if (el >= 20) break;
                        if (since >= MinPhase + (p == Phase.Upload ? 1 : 0) && Stable(el)) break;
                    }
                }

                // Only a break from the loop reaches this point.
                if (p == Phase.Download) DownDone = true; else UpDone = true;
                Progress = p == Phase.Download ? 0.55 : 1;
                OnProgress?.Invoke();
                return true;
            }
            finally { phaseCts.Cancel(); }
        }

        private bool probing;
        /// <summary>
        /// Runs in the "probe" group, separate from the workers' groups, so it measures delay
        /// through the loaded link rather than waiting for a worker connection. A late result from
        /// a superseded run is dropped.
        /// </summary>
        private async void ProbeLoaded(int gen, CancellationToken ct)
        {
            var rtt = await Probe(ct);
            probing = false;
            if (rtt != null && gen == generation)
            {
                loadedRTTs.Add(rtt.Value);
                Partial.LoadedRTT = Median(loadedRTTs);
            }
        }

        /// <summary>一条连接循环收/发，把字节累加进总流量；上传只在响应成功后计数。</summary>
        private async Task Worker(Phase p, string group, CancellationToken ct)
        {
            // Each worker issues requests one after another until the phase token is cancelled.
            // Downloads count bytes as they are read, even mid-response, while an upload counts
            // its whole body only after a 2xx reply.
            var buf = new byte[65536];
            while (!ct.IsCancellationRequested)
            {
                HttpWebRequest r = null;
                try
                {
                    if (p == Phase.Download)
                    {
                        r = Req(urlLarge, group, timeoutMs: 15000);
                        using (ct.Register(r.Abort))
                        using (var resp = (HttpWebResponse)await r.GetResponseAsync().ConfigureAwait(false))
                        using (var s = resp.GetResponseStream())
                        {
                            int n;
                            while ((n = await s.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                                Interlocked.Add(ref bytes, n);
                        }
                    }
                    else
                    {
                        r = Req(urlUpload, group, timeoutMs: 15000);
                        r.Method = "POST";
                        r.ContentType = "application/octet-stream";
                        r.ContentLength = UploadBody.Length;
                        // With ContentLength set and buffering off, the body is streamed straight
                        // to the socket instead of first being copied into memory.
                        r.AllowWriteStreamBuffering = false;
                        using (ct.Register(r.Abort))
                        {
                            using (var s = await r.GetRequestStreamAsync().ConfigureAwait(false))
                                await s.WriteAsync(UploadBody, 0, UploadBody.Length, ct).ConfigureAwait(false);
                            using (var resp = (HttpWebResponse)await r.GetResponseAsync().ConfigureAwait(false))
                            {
                                // 只计成功的上传
                                var code = (int)resp.StatusCode;
                                if (code >= 200 && code < 300 && !ct.IsCancellationRequested)
                                    Interlocked.Add(ref bytes, UploadBody.Length);
                            }
                        }
                    }
                }
                catch
                {
                    // After an error, the worker waits 300ms and retries. It exits if the phase
                    // has ended, even during the wait.
                    if (ct.IsCancellationRequested) return;
                    try { await Task.Delay(300, ct).ConfigureAwait(false); } catch { return; }
                }
            }
        }

        // 512KB 全零上传体
        private static readonly byte[] UploadBody = new byte[512 * 1024];

        // ---------- 算法 ----------
        /// <summary>(a, b] 段的总字节差 ÷ 秒差；取不到返回 null</summary>
        private double? Rate(double a, double b)
        {
            // Takes the last mark at or before a and the last at or before b. Because marks[0] is
            // at 0, a negative a gives null. For example, Stable at el = 3 asks for Rate(-1, 1),
            // which is null.
            var first = default((double, long));
            (double, long) last = default;
            bool hasA = false, hasB = false;
            foreach (var m in marks)
            {
                if (m.Item1 <= a) { first = m; hasA = true; }
                if (m.Item1 <= b) { last = m; hasB = true; }
            }
            return hasA && hasB && last.Item1 > first.Item1 ? (last.Item2 - first.Item2) / (last.Item1 - first.Item1) : null;
        }

        /// <summary>「最近 2 秒」相对「再往前 2 秒」的偏差 &lt; 7% 即稳定退出</summary>
        private bool Stable(double el)
        {
            // Needs two positive rates, which in practice means about four seconds of marks. With
            // prev 10,000,000 and recent 9,500,000 the deviation is 5%, so the phase counts as
            // stable.
            if (Rate(el - 2, el) is double recent && Rate(el - 4, el - 2) is double prev && prev > 0)
                return Math.Abs(recent - prev) / prev < 0.07;
            return false;
        }

        /// <summary>滑窗峰值：按 200ms 步长滑动窗口，取窗口内最高速度。
        /// 下载 2 秒、上传 3 秒（上传窗口长）。</summary>
        private double Result(double el, Phase p)
        {
            // Windows start at 0.2s and step by one tick. The 0.01 tolerance absorbs float drift
            // in a. For download at el = 5, the windows run from [0.2, 2.2] to [3.0, 5.0].
            var window = p == Phase.Upload ? 3.0 : 2.0;
            if (el <= window + Tick) return Live;      // 首窗口还不够长，先用瞬时值
            double best = 0;
            for (double a = Tick; a + window <= el + 0.01; a += Tick)
                if (Rate(a, a + window) is double s && s > best) best = s;
            return best > 0 ? best : Live;
        }

        /// <summary>探针已排序后的中位数：偶数个时取下标 n/2 处的一个样本</summary>
        private static double? Median(List<double> a)
        {
            // Returns null when empty. For [30, 20, 25, 22] it sorts to [20, 22, 25, 30] and
            // returns 25.
            if (a.Count == 0) return null;
            var s = a.OrderBy(x => x).ToList();
            return s[s.Count / 2];
        }

        // ---------- 系统代理 ----------
        /// <summary>读系统 WebRequest 代理；读不到返回 false——
        /// 用 GetProxy(url) == url 判断「没有经过代理」。</summary>
        public static bool SystemProxyOn
        {
            get
            {
                try
                {
                    // Always checks the first server's large-download URL, even when the run uses
                    // the fallback server.
                    var u = new Uri(AppleLarge);
                    var p = WebRequest.GetSystemWebProxy();
                    return !p.IsBypassed(u) && p.GetProxy(u) != u;
                }
                catch { return false; }
            }
        }
    }
}
