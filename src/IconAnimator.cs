/*
 * IconAnimator keeps the phase of the cat icon and, while a phase is active, ticks a WinForms
 * timer that renders one IconFrame per tick to every sink. Done and Failed are shown for a few
 * seconds before it falls back to Idle and calls OnIdle. IconArt draws a frame: the cat recoloured
 * in the tint, a ring of scan steps, a turning dot while judging, and a badge for low space.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Purrge {
    sealed class IconFrame {
        public IconAnimator.Phase Phase;
        /// <summary>
        /// Finished scan steps, 0 to 4.
        /// </summary>
        public int Step;
        /// <summary>
        /// Frame counter within the phase, for the turning and blinking marks.
        /// </summary>
        public int Tick;
        public bool Badge;
    }

    sealed class IconAnimator {
        public enum Phase { Idle, Scanning, Judging, Opening, Done, Failed }

        public Phase Current { get; private set; } = Phase.Idle;
        public int Step { get; private set; }
        public readonly List<Action<IconFrame>> Sinks = new List<Action<IconFrame>>();
        public Action OnIdle;

        readonly Timer timer = new Timer { Interval = 150 };
        DateTime since = DateTime.Now;
        int tick;
        bool badge;
        /// <summary>
        /// How long Done and Failed stay before the icon returns to Idle.
        /// </summary>
        const int ShowEndSeconds = 4;

        public IconAnimator() {
            timer.Tick += (s, e) => {
                tick++;
                if ((Current == Phase.Done || Current == Phase.Failed) && Elapsed >= ShowEndSeconds) {
                    Set(Phase.Idle);
                    OnIdle?.Invoke();
                    return;
                }
                Render();
            };
        }

        /// <summary>
        /// Whole seconds since the current phase began.
        /// </summary>
        public int Elapsed => (int)(DateTime.Now - since).TotalSeconds;
        /// <summary>
        /// Scanning, judging or opening, while work is under way.
        /// </summary>
        public bool Active => Current == Phase.Scanning || Current == Phase.Judging || Current == Phase.Opening;
        public bool Badge { set { if (badge != value) { badge = value; Render(); } } }

        public void Set(Phase p) {
            Current = p;
            since = DateTime.Now;
            tick = 0;
            if (p == Phase.Idle || p == Phase.Scanning) Step = 0;
            if (p == Phase.Idle) timer.Stop(); else timer.Start();
            Render();
        }
        public void ScanStep(int n) { Step = Math.Max(0, Math.Min(4, n)); Render(); }
        public void ScanFinished() { Step = 4; Render(); }

        public void Render() {
            var f = new IconFrame { Phase = Current, Step = Step, Tick = tick, Badge = badge };
            foreach (var s in Sinks) s(f);
        }
    }

    static class IconArt {
        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Draws the frame at size and returns it as an icon whose native handle comes out in
        /// handle, to be given back to Release once the icon is no longer shown.
        /// </summary>
        public static Icon TrayIcon(Image cat, IconFrame f, int size, Color tint, out IntPtr handle) {
            using (var bmp = Draw(cat, f, size, tint)) {
                handle = bmp.GetHicon();
                return Icon.FromHandle(handle);
            }
        }

        public static void Release(IntPtr handle) {
            if (handle == IntPtr.Zero || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            try { DestroyIcon(handle); } catch { }
        }

        public static Bitmap Draw(Image cat, IconFrame f, int size, Color tint) {
            var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                float pad = size * 0.08f;
                var box = new RectangleF(pad, pad, size - 2 * pad, size - 2 * pad);
                if (cat != null) {
                    // Keeps only the picture's alpha, painted in the tint.
                    var m = new ColorMatrix(new[] {
                        new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 0, 0 },
                        new float[] { 0, 0, 0, 1, 0 }, new[] { tint.R / 255f, tint.G / 255f, tint.B / 255f, 0, 1 } });
                    using (var ia = new ImageAttributes()) {
                        ia.SetColorMatrix(m);
                        g.DrawImage(cat, Rectangle.Round(box), 0, 0, cat.Width, cat.Height, GraphicsUnit.Pixel, ia);
                    }
                } else using (var b = new SolidBrush(tint)) g.FillEllipse(b, box);

                float w = Math.Max(1.5f, size / 10f);
                var ring = RectangleF.Inflate(box, pad / 2, pad / 2);
                switch (f.Phase) {
                    case IconAnimator.Phase.Scanning:
                        // One quarter of the ring per finished step, with the current quarter
                        // blinking.
                        using (var p = new Pen(Color.FromArgb(0, 150, 255), w)) {
                            if (f.Step > 0) g.DrawArc(p, ring, -90, 90 * f.Step);
                            if (f.Step < 4 && f.Tick % 4 < 2) g.DrawArc(p, ring, -90 + 90 * f.Step, 90);
                        }
                        break;
                    case IconAnimator.Phase.Judging:
                    case IconAnimator.Phase.Opening:
                        using (var p = new Pen(Color.FromArgb(0, 150, 255), w)) g.DrawArc(p, ring, f.Tick * 30 % 360, 100);
                        break;
                    case IconAnimator.Phase.Done:
                        using (var b = new SolidBrush(Color.FromArgb(52, 199, 89))) g.FillEllipse(b, size * 0.55f, size * 0.55f, size * 0.45f, size * 0.45f);
                        break;
                    case IconAnimator.Phase.Failed:
                        using (var b = new SolidBrush(Color.FromArgb(255, 59, 48))) g.FillEllipse(b, size * 0.55f, size * 0.55f, size * 0.45f, size * 0.45f);
                        break;
                }
                // 空间不足的小红点
                if (f.Badge)
                    using (var b = new SolidBrush(Color.FromArgb(255, 149, 0))) g.FillEllipse(b, size * 0.62f, 0, size * 0.38f, size * 0.38f);
            }
            return bmp;
        }
    }
}
