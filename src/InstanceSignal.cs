/*
 * Mono keeps named mutexes and wait handles inside one process, so off Windows the single-instance
 * check in Program goes through a loopback listener as well: the first copy listens on a free port
 * that it writes to instance.port in the data folder, and a later launch that can connect there
 * has asked that copy to show its window and exits.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Purrge {
    static class InstanceSignal {
        static TcpListener listener;
        static string PortFile => Path.Combine(Core.PurrgeHome, "instance.port");

        /// <summary>
        /// True when a running copy took the show request.
        /// </summary>
        public static bool SignalOther() {
            try {
                using (var c = new TcpClient()) {
                    c.Connect(IPAddress.Loopback, int.Parse(File.ReadAllText(PortFile).Trim()));
                    c.GetStream().WriteByte(1);
                    return true;
                }
            } catch { return false; }
        }

        /// <summary>
        /// Calls onShow on a background thread for each later launch.
        /// </summary>
        public static void Listen(Action onShow) {
            try {
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Directory.CreateDirectory(Core.PurrgeHome);
                File.WriteAllText(PortFile, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            } catch (Exception e) { Core.Log("单实例监听没开成：" + e.Message); return; }
            new Thread(() => {
                while (true) {
                    try { using (var c = listener.AcceptTcpClient()) if (c.GetStream().ReadByte() == 1) onShow(); }
                    catch { return; }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
