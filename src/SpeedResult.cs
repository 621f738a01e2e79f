/*
 * SpeedResult holds one speed-test measurement and converts it to and from a string-keyed
 * dictionary of plain values. Time is stored as Unix seconds.
 */
using System;
using System.Collections.Generic;

namespace Purrge {
    internal sealed class SpeedResult {
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public DateTime At = DateTime.Now;
        public double Down, Up;
        public double? IdleRTT, LoadedRTT;
        public bool ViaProxy;
        public string Endpoint;

        public Dictionary<string, object> ToDict() {
            // Null round-trip times are left out rather than stored. FromDict treats a missing key
            // and a null value the same way.
            var d = new Dictionary<string, object> { ["down"] = Down, ["up"] = Up, ["viaProxy"] = ViaProxy, ["at"] = Unix(At), ["endpoint"] = Endpoint };
            if (IdleRTT != null) d["idleRTT"] = IdleRTT.Value;
            if (LoadedRTT != null) d["loadedRTT"] = LoadedRTT.Value;
            return d;
        }
        public static SpeedResult FromDict(Dictionary<string, object> d) {
            double? Opt(string k) => d.ContainsKey(k) && d[k] != null ? Core.Num(d, k) : null;
            return new SpeedResult {
                Down = Core.Num(d, "down"), Up = Core.Num(d, "up"),
                IdleRTT = Opt("idleRTT"), LoadedRTT = Opt("loadedRTT"),
                ViaProxy = Core.Bool(d, "viaProxy"), At = FromUnix(Core.Num(d, "at")),
                Endpoint = Core.Str(d, "endpoint", null)
            };
        }
        /// <summary>
        /// Local times are converted to UTC first, so 1970-01-02 00:00 UTC gives 86400. FromUnix
        /// returns local time, so a round trip keeps the local wall-clock time.
        /// </summary>
        public static double Unix(DateTime t) => (t.ToUniversalTime() - Epoch).TotalSeconds;
        public static DateTime FromUnix(double s) => Epoch.AddSeconds(s).ToLocalTime();
    }
}
