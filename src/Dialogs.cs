/*
 * Dialogs shows the app's own modal message boxes: the cat, a title, the text, an optional usage
 * bar and a row of buttons. Ask returns the index of the chosen button, or -1 when the dialog is
 * closed another way or cancelled through CancelCurrent. UsageBar draws the used share of the
 * disk with a marker at the reminder threshold.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Purrge {
    static class Dialogs {
        public static Image Cat;
        /// <summary>
        /// Called each time a dialog has been shown, so other windows can stay usable.
        /// </summary>
        public static Action ModalShown;
        static Form current;

        public static void Info(string title, string text) => Ask(title, text, new[] { "好" });

        public static int Ask(string title, string text, string[] buttons, double used = -1, double marker = -1) {
            int chosen = -1;
            using (var f = new Form {
                Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen, TopMost = true, ShowInTaskbar = true,
                Font = new Font("Microsoft YaHei UI", 9.5f), ClientSize = new Size(440, 10), Padding = new Padding(16),
            }) {
                int x = 16, y = 16;
                if (Cat != null) {
                    f.Controls.Add(new PictureBox { Image = Cat, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(16, 16, 48, 48) });
                    x = 76;
                }
                var head = new Label { Text = title, Font = new Font(f.Font.FontFamily, 11.5f, FontStyle.Bold), AutoSize = true, MaximumSize = new Size(440 - x - 16, 0), Location = new Point(x, y) };
                f.Controls.Add(head);
                y = head.Bottom + 8;
                var body = new Label { Text = text, AutoSize = true, MaximumSize = new Size(440 - x - 16, 0), Location = new Point(x, y) };
                f.Controls.Add(body);
                y = Math.Max(body.Bottom, Cat != null ? 64 : 0) + 12;
                if (used >= 0) {
                    f.Controls.Add(new UsageBar(used, marker) { Bounds = new Rectangle(x, y, 440 - x - 16, 14) });
                    y += 26;
                }
                // Buttons are laid out from the right, the first one rightmost and accepted by Enter.
                int bx = 440 - 16;
                for (int i = 0; i < buttons.Length; i++) {
                    int index = i;
                    var b = new Button { Text = buttons[i], AutoSize = true, MinimumSize = new Size(88, 30) };
                    b.Click += (s, e) => { chosen = index; f.Close(); };
                    f.Controls.Add(b);
                    bx -= b.PreferredSize.Width;
                    b.Location = new Point(bx, y);
                    bx -= 8;
                    if (i == 0) f.AcceptButton = b;
                }
                f.ClientSize = new Size(440, y + 46);
                f.Shown += (s, e) => ModalShown?.Invoke();
                var outer = current;
                current = f;
                try { f.ShowDialog(); } finally { current = outer; }
            }
            return chosen;
        }

        /// <summary>
        /// Closes the dialog on screen as if dismissed; false when none is open.
        /// </summary>
        public static bool CancelCurrent() {
            if (current == null || current.IsDisposed) return false;
            current.Close();
            return true;
        }
    }

    sealed class UsageBar : Control {
        readonly double used, marker;

        public UsageBar(double used, double marker) {
            this.used = Math.Max(0, Math.Min(1, used));
            this.marker = Math.Max(0, Math.Min(1, marker));
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            var r = new Rectangle(0, 2, Width - 1, Height - 5);
            using (var bg = new SolidBrush(Color.FromArgb(225, 225, 228))) g.FillRectangle(bg, r);
            // Past the marker the used part turns orange, as free space is under the threshold.
            using (var fill = new SolidBrush(used >= marker && marker > 0 ? Color.FromArgb(255, 149, 0) : Color.FromArgb(0, 122, 255)))
                g.FillRectangle(fill, r.X, r.Y, (int)(r.Width * used), r.Height);
            int mx = r.X + (int)(r.Width * marker);
            using (var p = new Pen(Color.FromArgb(60, 60, 67), 2)) g.DrawLine(p, mx, 0, mx, Height - 1);
        }
    }
}
