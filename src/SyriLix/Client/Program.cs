/*
 * Entry point. EvroMex.Updater first gets the arguments, and its exit code is returned if it
 * produces one. Otherwise a named local mutex allows one client instance per session, and the
 * window is run through the updater with ShowUpdate as its message sink.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace SyriLix.Client {
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            int? updateResult = EvroMex.Updater.ApplyIfRequested(args);
            if (updateResult.HasValue) return updateResult.Value;
            bool createdNew;
            // The mutex is held until the using block ends. A second launch in the meantime sees
            // createdNew as false and exits with 1.
            using (Mutex guard = new Mutex(true, @"Local\MI-USBFIX-customer", out createdNew)) {
                if (!createdNew) { MessageBox.Show("O ALMERIO Cliente já está aberto.", "ALMERIO Cliente"); return 1; }
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                using (CustomerWindow window = new CustomerWindow()) EvroMex.Updater.Run(window, window.ShowUpdate);
            }
            return 0;
        }
    }
}
