/*
 * NetMonitor is a shared single instance that turns successive snapshots of physical adapters'
 * byte counters into smoothed per-second rates, running totals and a 60-entry raw history. Start
 * runs one Step, and the owner must keep calling Step afterwards. Every second Step fires one
 * ping, whose result goes into a 20-entry window. Latency and Loss are read from that window,
 * State combines them, and Verdict turns State into text. OnUpdate fires after every Step, and
 * Stop clears all collected data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Purrge {
    sealed class NetMonitor {
        public static readonly NetMonitor Shared = new NetMonitor();

        public enum Health { Unknown, Offline, Good, Fair, Poor }

        /// <summary>
        /// Only one target is pinged at a time. After three failures in a row the next target is
        /// used, wrapping back to the first. PURRGE_APP_PING_TARGETS, comma-separated, replaces them.
        /// </summary>
        static readonly string[] Targets = Environment.GetEnvironmentVariable("PURRGE_APP_PING_TARGETS")?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) is string[] t && t.Length > 0
            ? t : new[] { "223.5.5.5", "119.29.29.29", "1.1.1.1" };
        /// <summary>
        /// Matched as substrings against the lowercased name plus description. Any hit excludes the
        /// adapter.
        /// </summary>
        static readonly string[] VirtualWords = { "virtual", "vpn", "tap-", "tap ", "tun", "wintun", "wireguard", "hyper-v",
            "vmware", "virtualbox", "loopback", "bluetooth", "miniport", "npcap", "pseudo", "clash", "zerotier", "tailscale",
            "teredo", "isatap", "6to4" };

        public NetSample Sample { get; private set; } = new NetSample();
        /// <summary>
        /// Each entry is {down, up} in raw bytes per second, unsmoothed, oldest first.
        /// </summary>
        public readonly List<double[]> History = new List<double[]>();
        /// <summary>
        /// A null entry marks a failed ping or a round taken while offline.
        /// </summary>
        public readonly List<double?> Pings = new List<double?>();
        public int Seq { get; private set; }
        public bool Running { get; private set; }
        public Action OnUpdate;

        /// <summary>
        /// Previous counters keyed by interface Id. Null means there is no baseline yet, so the
        /// next Step only records a snapshot and leaves Seq unchanged.
        /// </summary>
        Dictionary<string, (long Down, long Up)> last;
        DateTime lastAt;
        int tick, targetIndex, misses;
        bool pinging;

        public void Start() { if (Running) return; Running = true; last = null; Step(); }
        public void Stop() { Running = false; History.Clear(); Pings.Clear(); last = null; Sample = new NetSample(); }

        public void Step() {
            if (!Running) return;
            var now = DateTime.UtcNow;
            string primary; bool wifi;
            var current = Counters(out primary, out wifi);
            var next = new NetSample { TotalDown = Sample.TotalDown, TotalUp = Sample.TotalUp, Iface = primary, Wifi = wifi };
            if (last != null) {
                // The interval is floored at 0.2 s so that back-to-back calls cannot inflate the
                // rates.
                double dt = Math.Max(0.2, (now - lastAt).TotalSeconds);
                long down = 0, up = 0;
                // Only adapters present in both snapshots count. A direction whose counter went
                // backwards is skipped for that step.
                foreach (var kv in current) if (last.TryGetValue(kv.Key, out var prev)) {
                    if (kv.Value.Down >= prev.Down) down += kv.Value.Down - prev.Down;
                    if (kv.Value.Up >= prev.Up) up += kv.Value.Up - prev.Up;
                }
                next.TotalDown += (ulong)down; next.TotalUp += (ulong)up;
                double d = down / dt, u = up / dt;
                // Exponential smoothing: a previous rate of 1000 and a new one of 2000 give 350 +
                // 1300 = 1650.
                next.Down = Sample.Down * 0.35 + d * 0.65;
                next.Up = Sample.Up * 0.35 + u * 0.65;
                History.Add(new[] { d, u });
                if (History.Count > 60) History.RemoveRange(0, History.Count - 60);
                Seq++;
            }
            last = current; lastAt = now; Sample = next;

            // The tick count includes the first Step, so a ping fires on even ticks only.
            if (++tick % 2 == 0) Probe(primary != null);     // latency every other tick
            OnUpdate?.Invoke();
        }

        async void Probe(bool online) {
            // While an earlier ping is still outstanding, this round is skipped entirely and
            // nothing is recorded.
            if (pinging) return;
            // Offline rounds count as losses right away but leave the miss counter and target
            // unchanged.
            if (!online) { Record(null); return; }
            pinging = true;
            double? ms = null;
            try {
                using (var p = new Ping()) {
                    var reply = await p.SendPingAsync(Targets[targetIndex], 1500);
                    // Floored at 1 ms so that a successful reply never reads as zero.
                    if (reply.Status == IPStatus.Success) ms = Math.Max(1, reply.RoundtripTime);
                }
            } catch { }
            pinging = false;
            // A reply that arrives after Stop is discarded, since Stop has already cleared Pings.
            if (!Running) return;
            if (ms == null) { if (++misses >= 3) { misses = 0; targetIndex = (targetIndex + 1) % Targets.Length; } }
            else misses = 0;
            Record(ms);
        }

        void Record(double? ms) {
            Pings.Add(ms);
            if (Pings.Count > 20) Pings.RemoveRange(0, Pings.Count - 20);
        }

        public double? Latency {
            get {
                // Median of the successful pings among the last five. With an even count it takes
                // the upper middle value: [20,30,40,90] gives index 2, which is 40.
                var v = Pings.Skip(Math.Max(0, Pings.Count - 5)).Where(x => x != null).Select(x => x.Value).OrderBy(x => x).ToList();
                return v.Count == 0 ? null : v[v.Count / 2];
            }
        }
        public double? Loss {
            get {
                var v = Pings.Skip(Math.Max(0, Pings.Count - 10)).ToList();
                // Needs at least three of the last ten entries. For example, 3 nulls out of 10
                // gives 0.3, which already counts as Poor in State.
                return v.Count < 3 ? null : (double)v.Count(x => x == null) / v.Count;
            }
        }
        public Health State {
            get {
                if (Sample.Iface == null) return Health.Offline;
                if (Loss is double l && l >= 0.30) return Health.Poor;
                if (Latency is double lat) return lat < 80 ? Health.Good : lat < 200 ? Health.Fair : Health.Poor;
                // Fewer than three pings with no successful reply reads as Unknown rather than
                // Poor.
                return Pings.Count >= 3 ? Health.Poor : Health.Unknown;
            }
        }
        public string Verdict {
            get {
                // Busy means the smoothed rates add up to more than 1,000,000 bytes per second.
                bool busy = Sample.Down + Sample.Up > 1_000_000;
                switch (State) {
                    case Health.Unknown: return "正在测量…";
                    case Health.Offline: return "没有连接网络";
                    case Health.Good: return busy ? "网络通畅，正在大量传输" : "网络通畅";
                    case Health.Fair: return busy ? "有程序在占用带宽，延迟上升了" : "延迟略高，一般使用不受影响";
                    default:
                        // Loss of 0.30 or more gets the packet-loss text whatever the bandwidth
                        // use.
                        if (Loss is double l && l >= 0.30) return "丢包严重，网页、视频可能断断续续";
                        return busy ? "带宽被占满，游戏、视频通话会卡顿" : "延迟很高，可能是信号弱或线路拥堵";
                }
            }
        }
        public string IfaceLabel => Sample.Iface == null ? "未连接" : (Sample.Wifi ? "Wi-Fi" : "有线");

        /// <summary>
        /// Only Ethernet-type and Wi-Fi adapters pass this check. They then still have to get past
        /// the name filter.
        /// </summary>
        static bool IsPhysical(NetworkInterface n) {
            switch (n.NetworkInterfaceType) {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.Wireless80211:
                case NetworkInterfaceType.GigabitEthernet:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx: break;
                default: return false;
            }
            var hay = (n.Name + " " + n.Description).ToLowerInvariant();
            return !VirtualWords.Any(hay.Contains);
        }

        static Dictionary<string, (long Down, long Up)> Counters(out string primary, out bool wifi) {
            var result = new Dictionary<string, (long, long)>();
            primary = null; wifi = false;
            NetworkInterface[] all;
            // If enumeration fails, an empty result with a null primary follows, which State
            // reports as Offline.
            try { all = NetworkInterface.GetAllNetworkInterfaces(); } catch { return result; }
            NetworkInterface best = null;
            foreach (var n in all) {
                try {
                    if (n.OperationalStatus != OperationalStatus.Up || !IsPhysical(n)) continue;
                    // Counters are kept for every qualifying adapter, including those without a
                    // gateway, so all of them add to the totals. Where GetIPStatistics is not
                    // implemented (Mono), the IPv4 statistics hold the same two counters.
                    try { var s = n.GetIPStatistics(); result[n.Id] = (s.BytesReceived, s.BytesSent); }
                    catch (NotImplementedException) { var s = n.GetIPv4Statistics(); result[n.Id] = (s.BytesReceived, s.BytesSent); }
                    // Addresses beginning with "0." do not count as gateways. The first adapter
                    // with a gateway becomes primary, and only a wired adapter can replace a Wi-Fi
                    // pick.
                    var hasGw = n.GetIPProperties().GatewayAddresses.Any(g => g.Address != null && !g.Address.ToString().StartsWith("0."));
                    if (hasGw && (best == null || (best.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && n.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)))
                        best = n;
                } catch { }
            }
            // primary holds the adapter name, not its Id, and is used for display and offline
            // detection.
            if (best != null) { primary = best.Name; wifi = best.NetworkInterfaceType == NetworkInterfaceType.Wireless80211; }
            return result;
        }
    }
}
