/*
 * Wires a button to run an embedded installer off the UI thread and report the outcome through a
 * callback. OpenInstaller extracts the resource to a new unique folder and checks its SHA-256
 * against a constant. It then launches the file elevated, blocks until it exits, and deletes the
 * file and folder. When the resource is not embedded, it opens a download address through the
 * shell instead. Bind disables the button while this runs and turns each outcome or exception into
 * a message and color.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace GarroTra {
    internal static class UltraViewerSetup {
        private const string Payload = "ULTRAVIEWER.SETUP";
        private const string Sha256 = "020AAC79A14717E316A593155CA778DD3E253B888BF62633B174838D35DF7F41";
        private const string OfficialDownload = "https://www.ultraviewer.net/en/UltraViewer_setup_6.6_en.exe";

        public static void Bind(Button button, Action<string, Color> feedback) {
            // After the await the async handler resumes on the UI thread, so the feedback and
            // button updates run there. The IsDisposed checks cover the window closing while the
            // installer was still running.
            button.Click += async delegate {
                button.Enabled = false;
                feedback("Abrindo o instalador do UltraViewer…", Theme.Muted);
                try {
                    // Task.Run keeps the blocking WaitForExit in OpenInstaller off the UI thread.
                    string message = await System.Threading.Tasks.Task.Run(delegate { return OpenInstaller(); });
                    if (!button.IsDisposed) feedback(message, Theme.Muted);
                }
                catch (Win32Exception exception) {
                    // Native error 1223 gets its own cancelled message, and any other Win32
                    // failure gets a generic one.
                    if (!button.IsDisposed) feedback(exception.NativeErrorCode == 1223
                        ? "Instalação do UltraViewer cancelada." : "O instalador do UltraViewer não pôde ser aberto.", Theme.Amber);
                }
                catch (Exception) { if (!button.IsDisposed) feedback("Não foi possível iniciar a instalação do UltraViewer.", Theme.Amber); }
                finally { if (!button.IsDisposed) button.Enabled = true; }
            };
        }

        private static string OpenInstaller() {
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(Payload)) {
                if (source == null) {
                    // The address is handed to the shell, and the returned process object is
                    // disposed right away.
                    using (Process.Start(new ProcessStartInfo(OfficialDownload) { UseShellExecute = true }))
                        return "O download oficial do UltraViewer foi aberto no navegador.";
                }
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ALMERIO", "UltraViewer-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, "UltraViewer_setup.exe");
                try {
                    using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) source.CopyTo(output);
                    Process installer;
                    // The hash is taken by reading back the written file. A mismatch throws before
                    // anything starts, and the finally then removes the file.
                    using (FileStream verify = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (SHA256 hash = SHA256.Create()) {
                        string value = BitConverter.ToString(hash.ComputeHash(verify)).Replace("-", "");
                        if (!string.Equals(value, Sha256, StringComparison.Ordinal)) throw new InvalidDataException();
                        // Requests administrator approval for the installer.
                        installer = Process.Start(new ProcessStartInfo(path) {
                            UseShellExecute = true, Verb = "runas", WorkingDirectory = directory });
                    }
                    if (installer == null) throw new InvalidOperationException();
                    using (installer) {
                        installer.WaitForExit();
                        return installer.ExitCode == 0
                            ? "Instalação do UltraViewer concluída."
                            : "O instalador do UltraViewer foi encerrado sem concluir a instalação.";
                    }
                }
                finally {
                    // IO and access errors during cleanup are swallowed so they do not replace the
                    // installer's result. Directory.Delete succeeds only once the folder is empty.
                    try { File.Delete(path); Directory.Delete(directory); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
    }
}
