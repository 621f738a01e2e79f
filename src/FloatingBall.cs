/*
 * FloatingBall is a small borderless topmost window that mirrors the tray icon's frames. A click
 * calls Clicked, a drag moves it and keeps the place in the UI state, and a right-click shows the
 * menu from MenuProvider. Below the cat it can show the net speed, whose own right-click menu
 * comes from NetMenuProvider.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Purrge {
    sealed class FloatingBall : Form {
        public Action Clicked;
        public Func<ContextMenuStrip> MenuProvider, NetMenuProvider;

        readonly Image cat;
        readonly PictureBox face;
        readonly Label net;
        readonly ToolTip tip = new ToolTip { InitialDelay = 400 };
        const int Ball = 56, NetHeight = 34;
        Point downAt;
        bool dragging;
        // The menu last shown, disposed when the next one is shown or the ball is disposed, so
        // no finalizer disposes it after the message loop has ended.
        ContextMenuStrip shown;

        [DllImport("user32.dll")] static extern bool EnableWindow(IntPtr hWnd, bool enable);

        public FloatingBall(Image cat) {
            this.cat = cat;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(44, 44, 48);
            ClientSize = new Size(Ball, Ball);
            face = new PictureBox { Bounds = new Rectangle(0, 0, Ball, Ball), SizeMode = PictureBoxSizeMode.CenterImage };
            net = new Label {
                Bounds = new Rectangle(0, Ball, Ball + 40, NetHeight), Visible = false, ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 7.5f), TextAlign = ContentAlignment.MiddleCenter,
            };
            Controls.Add(face);
            Controls.Add(net);
            foreach (Control c in new Control[] { face, net }) {
                c.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { downAt = Cursor.Position; dragging = false; } };
                c.MouseMove += (s, e) => Drag(e);
                c.MouseUp += (s, e) => Up(e, c == net ? NetMenuProvider : MenuProvider);
            }
        }

        void Drag(MouseEventArgs e) {
            if (e.Button != MouseButtons.Left) return;
            var p = Cursor.Position;
            // Small movements still count as a click.
            if (!dragging && Math.Abs(p.X - downAt.X) + Math.Abs(p.Y - downAt.Y) < 4) return;
            dragging = true;
            Location = new Point(Location.X + p.X - downAt.X, Location.Y + p.Y - downAt.Y);
            downAt = p;
        }

        void Up(MouseEventArgs e, Func<ContextMenuStrip> menu) {
            if (e.Button == MouseButtons.Right) { shown?.Dispose(); shown = menu?.Invoke(); shown?.Show(Cursor.Position); return; }
            if (e.Button != MouseButtons.Left) return;
            if (!dragging) { Clicked?.Invoke(); return; }
            dragging = false;
            var st = Core.UiState(); st["ballX"] = Location.X; st["ballY"] = Location.Y; Core.SaveUiState(st);
        }

        /// <summary>
        /// Shows the ball where it was left, or near the bottom right of the screen, kept inside
        /// the visible area.
        /// </summary>
        public void ShowBall() {
            var area = Screen.PrimaryScreen.WorkingArea;
            var st = Core.UiState();
            int x = st.ContainsKey("ballX") ? (int)Core.Num(st, "ballX") : area.Right - Width - 24;
            int y = st.ContainsKey("ballY") ? (int)Core.Num(st, "ballY") : area.Bottom - Ball - NetHeight - 24;
            Location = new Point(Math.Max(area.Left, Math.Min(x, area.Right - Width)), Math.Max(area.Top, Math.Min(y, area.Bottom - Ball)));
            if (!Visible) Show();
        }

        public void Update(IconFrame f) {
            var old = face.Image;
            face.Image = IconArt.Draw(cat, f, Ball - 12, Color.White);
            old?.Dispose();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) shown?.Dispose();
            base.Dispose(disposing);
        }

        public void SetTip(string text) { tip.SetToolTip(face, text); tip.SetToolTip(net, text); }

        public bool NetVisible {
            get => net.Visible;
            set {
                if (net.Visible == value) return;
                net.Visible = value;
                ClientSize = value ? new Size(Ball + 40, Ball + NetHeight) : new Size(Ball, Ball);
                face.Left = value ? 20 : 0;
            }
        }

        public void SetNet(double down, double up, NetMonitor.Health health) {
            net.Text = "↓ " + NetFmt.Format(down) + "\n↑ " + NetFmt.Format(up);
            net.ForeColor = health == NetMonitor.Health.Poor ? Color.FromArgb(255, 120, 110)
                : health == NetMonitor.Health.Fair ? Color.FromArgb(255, 200, 90) : Color.White;
        }

        /// <summary>
        /// A modal dialog disables the app's other windows; the ball is enabled again so a click can
        /// still reach it.
        /// </summary>
        public void KeepEnabled() {
            if (IsDisposed || !IsHandleCreated || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            BeginInvoke((Action)(() => { try { EnableWindow(Handle, true); } catch { } }));
        }

        protected override CreateParams CreateParams {
            get {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x80;   // WS_EX_TOOLWINDOW：不进 Alt+Tab
                return cp;
            }
        }
    }
}
