/*
 * NetSample is one reading of NetMonitor. NetFmt turns rates into text in bytes or bits per
 * second, the unit being kept in the UI state. NetMenu builds the live net panel and unit items for
 * the tray menu and the ball's net menu; the panel on screen is OpenPanel, which Refresh redraws.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Purrge {
    sealed class NetSample {
        /// <summary>
        /// Smoothed rates in bytes per second.
        /// </summary>
        public double Down, Up;
        public ulong TotalDown, TotalUp;
        /// <summary>
        /// Name of the adapter with a gateway, or null when offline.
        /// </summary>
        public string Iface;
        public bool Wifi;
    }

    static class NetFmt {
        static bool? bits;
        /// <summary>
        /// True shows bits per second; stored in the UI state under netBits.
        /// </summary>
        public static bool Bits {
            get => bits ?? (bits = Core.Bool(Core.UiState(), "netBits")).Value;
            set { bits = value; var st = Core.UiState(); st["netBits"] = value; Core.SaveUiState(st); }
        }
        public static string UnitName => Bits ? "bits" : "bytes";

        /// <summary>
        /// Steps of 1000 in bits (1250000 B/s is "10 Mbps") and of 1024 in bytes ("1.2 MB/s").
        /// </summary>
        public static string Format(double bytesPerSec) {
            double v = Bits ? bytesPerSec * 8 : bytesPerSec;
            double k = Bits ? 1000 : 1024;
            string[] units = Bits ? new[] { "bps", "Kbps", "Mbps", "Gbps" } : new[] { "B/s", "KB/s", "MB/s", "GB/s" };
            int i = 0;
            while (v >= k && i < units.Length - 1) { v /= k; i++; }
            return (v >= 100 || i == 0 ? Core.Fmt(Math.Round(v)) : v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)) + " " + units[i];
        }

        public static string HealthName(NetMonitor.Health h) => h.ToString().ToLowerInvariant();
    }

    static class NetMenu {
        /// <summary>
        /// The live panel of the menu that is open, or null.
        /// </summary>
        public static Label OpenPanel;

        public static ToolStripItem PanelItem() {
            OpenPanel = new Label { AutoSize = false, Size = new Size(240, 58), Font = new Font("Microsoft YaHei UI", 9), BackColor = Color.Transparent };
            Refresh();
            return new ToolStripControlHost(OpenPanel) { AutoSize = false, Size = new Size(240, 60), Margin = new Padding(8, 4, 8, 2) };
        }

        public static void Refresh() {
            var p = OpenPanel;
            if (p == null || p.IsDisposed) return;
            var mon = NetMonitor.Shared;
            var lat = mon.Latency is double ms ? $" · {(long)Math.Round(ms)} ms" : "";
            var test = SpeedTest.Shared.Running ? "\n正在测速…" : "";
            p.Text = $"↓ {NetFmt.Format(mon.Sample.Down)}   ↑ {NetFmt.Format(mon.Sample.Up)}\n{mon.IfaceLabel}{lat} · {mon.Verdict}{test}";
        }

        /// <summary>
        /// Menu of the ball's net display: the live panel, the unit choice and the item that turns
        /// the display off.
        /// </summary>
        public static ContextMenuStrip Build(string text, Action off, Action changed) {
            var m = new ContextMenuStrip { Font = new Font("Microsoft YaHei UI", 10) };
            m.Items.Add(PanelItem());
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(UnitItem("网速单位", changed));
            var it = new ToolStripMenuItem(text);
            it.Click += (s, e) => off();
            m.Items.Add(it);
            m.Closed += (s, e) => OpenPanel = null;
            return m;
        }

        public static ToolStripMenuItem UnitItem(string text, Action changed) {
            var unit = new ToolStripMenuItem(text);
            foreach (var b in new[] { false, true }) {
                var it = new ToolStripMenuItem(b ? "比特（Mbps）" : "字节（MB/s）") { Checked = NetFmt.Bits == b };
                it.Click += (s, e) => { NetFmt.Bits = b; changed?.Invoke(); };
                unit.DropDownItems.Add(it);
            }
            return unit;
        }
    }
}
