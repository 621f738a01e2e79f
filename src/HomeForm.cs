/*
 * HomeForm is the home window: a WebBrowser that shows the core's page (ui/index.html in the core
 * folder) or, during a review, the review page that the scan serves. The page calls
 * window.external.Call(cmd, argsJson, id); the command goes to Handler, and its reply comes back
 * through the page's purrgeReply(id, json). Event pushes purrgeEvent(name, json) to the page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Purrge {
    sealed class HomeForm : Form {
        public Action<string, Dictionary<string, object>, Action<string>> Handler;
        /// <summary>
        /// Called when the user leaves the review page, so the session behind it can stop.
        /// </summary>
        public Action ReviewClosed;
        public bool InReview { get; private set; }

        readonly WebBrowser web;
        public readonly PageBridge Bridge;

        public HomeForm() {
            Text = "Purrge";
            ClientSize = new Size(980, 680);
            MinimumSize = new Size(720, 520);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9);
            Bridge = new PageBridge(this);
            web = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true, IsWebBrowserContextMenuEnabled = false, AllowWebBrowserDrop = false };
            try { web.ObjectForScripting = Bridge; } catch (Exception e) { Core.Log("网页桥接没接上：" + e.Message); }
            Controls.Add(web);
            // Closing the window while a review shows leaves the review, which stops its session.
            FormClosing += (s, e) => { if (InReview) CloseReview(true); };
        }

        static string HomePage => Path.Combine(Core.CoreDir, "ui", "index.html");

        public void ShowHome() {
            if (web.Url == null) Navigate(new Uri(HomePage).AbsoluteUri);
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        public void ShowReview(string url) {
            InReview = true;
            Navigate(url);
            ShowHome();
        }

        /// <summary>
        /// Returns to the home page; with stop, ReviewClosed is called as the user has left the
        /// review.
        /// </summary>
        public void CloseReview(bool stop) {
            if (!InReview) return;
            InReview = false;
            if (!IsDisposed) Navigate(new Uri(HomePage).AbsoluteUri);
            if (stop) ReviewClosed?.Invoke();
        }

        void Navigate(string url) {
            try { web.Navigate(url); } catch (Exception e) { Core.Log("页面没打开 " + url + "：" + e.Message); }
        }

        public void Event(string name, string json) => Script("purrgeEvent", name, json);

        void Script(string fn, params object[] args) {
            if (IsDisposed || InReview) return;
            try { web.Document?.InvokeScript(fn, args); } catch { }
        }

        /// <summary>
        /// The page's window.external.
        /// </summary>
        [ComVisible(true)]
        public sealed class PageBridge {
            readonly HomeForm form;
            internal PageBridge(HomeForm form) { this.form = form; }

            public void Call(string cmd, string argsJson, string id) {
                try { form.Handler?.Invoke(cmd, Core.Obj(argsJson), json => form.Script("purrgeReply", id, json)); }
                catch (Exception e) { Core.Log("页面命令 " + cmd + " 出错：" + e); form.Script("purrgeReply", id, "null"); }
            }
        }
    }
}
