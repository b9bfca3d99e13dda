using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvroMex {
    /// <summary>
    /// Keeps the executable current in two stages: while the window is open, a new release is
    /// downloaded and checked into a sibling folder. After the window closes, a copy of the running
    /// executable is started as a helper, which waits for this process to exit and then replaces
    /// the executable file.
    /// </summary>
    internal sealed class Updater {
        /// <summary>
        /// The helper's first argument; ApplyIfRequested treats its presence as the signal to run
        /// in install mode.
        /// </summary>
        private const string ApplyFlag = "--almerio-apply-update";
        private static readonly Uri BaseUri = new Uri("https://updates.example/almerio/updates/");
        private static readonly Assembly Build = Assembly.GetExecutingAssembly();
        /// <summary>
        /// Used to reject manifests for this channel and version, and later to confirm that the
        /// target on disk is still this exact version before replacing it.
        /// </summary>
        private static readonly Version Current = Build.GetName().Version;
        private readonly string target;
        private readonly string stage;
        private readonly string channel;

        private Updater(string target) {
            this.target = Path.GetFullPath(target);
            // The staging folder sits next to the executable, e.g. C:\App\almerio.exe gives
            // C:\App\almerio.exe.evromex.
            this.stage = this.target + ".evromex";
            this.channel = ResourceText("ALMERIO.UPDATE.CHANNEL");
            // Any channel text outside the three accepted values makes construction throw, so
            // neither Run nor the helper can proceed.
            if (channel != "client" && channel != "technician" && channel != "pilot") throw new InvalidDataException("Canal de atualização inválido.");
        }

        private string PendingManifest { get { return Path.Combine(stage, "manifest.json"); } }
        private string PendingPackage { get { return Path.Combine(stage, "package.exe"); } }

        internal static string ResourceText(string name) {
            using (Stream stream = Build.GetManifestResourceStream(name))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd().Trim();
        }

        /// <summary>
        /// The ready flag is set in the Shown handler's continuation and read only after the
        /// message loop ends, so installation is scheduled only when a release was staged while the
        /// window was alive.
        /// </summary>
        public static void Run(Form window, Action<string> notify) {
            Updater updater = new Updater(Build.Location);
            CancellationTokenSource cancel = new CancellationTokenSource();
            bool ready = false;
            window.Shown += async delegate {
                try {
                    Release release = await Task.Run(() => updater.PrepareAsync(BaseUri, cancel.Token));
                    // If the window closed before preparation finished, ready stays false and
                    // nothing is scheduled.
                    if (release != null && !window.IsDisposed && !window.Disposing) {
                        ready = true;
                        notify("Atualização " + release.Version.ToString(3) + " pronta. Será instalada ao fechar o ALMERIO.");
                    }
                } catch (Exception) {
                    // Atualização automática deve falhar em silêncio quando um técnico estiver sem internet.
                }
            };
            Application.Run(window);
            // Cancelling here stops a download that is still running when the window closes.
            cancel.Cancel();
            if (ready) updater.Schedule();
        }

        /// <summary>
        /// Returns null when not in install mode, so the caller continues normal startup; otherwise
        /// returns exit code 0 after installing and 1 on any rejection or exception.
        /// </summary>
        public static int? ApplyIfRequested(string[] args) {
            if (args.Length == 0 || args[0] != ApplyFlag) return null;
            int pid;
            // Expects exactly three arguments: the flag, the waiting process id and the Base64
            // text of the UTF-8 target path.
            if (args.Length != 3 || !int.TryParse(args[1], out pid) || pid <= 0) return 1;
            try {
                // The UTF-8 decoder throws on invalid bytes, and the catch below turns that into
                // exit code 1.
                Updater updater = new Updater(new UTF8Encoding(false, true).GetString(Convert.FromBase64String(args[2])));
                string current = Path.GetFileNameWithoutExtension(Build.Location);
                Guid ignored;
                // Requires an .exe target and a helper running from inside that target's staging
                // folder. Its name must be apply- plus a 32-digit Guid, as Schedule creates, and
                // the original process must be gone.
                if (Path.GetExtension(updater.target).ToLowerInvariant() != ".exe" || !string.Equals(Path.GetDirectoryName(Build.Location), updater.stage, StringComparison.OrdinalIgnoreCase) || !current.StartsWith("apply-", StringComparison.Ordinal) || !Guid.TryParseExact(current.Substring(6), "N", out ignored) || !updater.WaitForExit(pid)) return 1;
                return updater.Install() ? 0 : 1;
            } catch (Exception) { return 1; }
        }

        /// <summary>
        /// Returns the release already staged if it still verifies. Otherwise it fetches and checks
        /// the manifest, then downloads and checks the package. Returns null on a 404 or when
        /// Verify yields null, and throws on other failures.
        /// </summary>
        private async Task<Release> PrepareAsync(Uri feed, CancellationToken cancellation) {
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            using (HttpClient http = new HttpClient(handler)) {
                // Caps the whole preparation at two minutes on top of the caller's cancellation.
                linked.CancelAfter(TimeSpan.FromMinutes(2));
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // Holding the exclusive lock file keeps this from interleaving with Schedule or
                // Install; leftover helper copies are removed, ignoring those that cannot be
                // deleted.
                if (Directory.Exists(stage)) using (FileStream owner = OpenStage()) {
                    foreach (string stale in Directory.GetFiles(stage, "apply-*.exe", SearchOption.TopDirectoryOnly)) TryDelete(stale);
                    Release pending = Ready();
                    if (pending != null) return pending;
                }
                // With channel client, the manifest comes from client/manifest.json and the
                // package from client/ plus the version text, e.g. client/1.2.3.4.exe.
                Uri latest = new Uri(feed, channel + "/");
                Release release;
                using (MemoryStream manifest = new MemoryStream()) {
                    if (!await FetchAsync(http, new Uri(latest, "manifest.json"), manifest, Release.ManifestLimit, linked.Token).ConfigureAwait(false)) return null;
                    byte[] envelope = manifest.ToArray();
                    release = Release.Verify(envelope, channel, Current);
                    if (release == null) return null;
                    Directory.CreateDirectory(stage);
                    using (FileStream owner = OpenStage()) {
                        // CreateNew never overwrites an existing file; the finally deletes the
                        // temporary file, which after a successful move no longer exists.
                        string temporaryPackage = Path.Combine(stage, Guid.NewGuid().ToString("N") + ".tmp");
                        try {
                            using (FileStream package = new FileStream(temporaryPackage, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
                                if (!await FetchAsync(http, new Uri(latest, release.Version + ".exe"), package, release.Size, linked.Token).ConfigureAwait(false)) return null;
                            // The package is checked under its temporary name, so this path does
                            // not move an unverified download into package.exe.
                            release.VerifyPackage(temporaryPackage);
                            // File.Replace needs an existing destination, hence the Move branch.
                            if (File.Exists(PendingPackage)) File.Replace(temporaryPackage, PendingPackage, null);
                            else File.Move(temporaryPackage, PendingPackage);
                            // The manifest is written after the package, so Ready finds both files
                            // only once the package is in place.
                            File.WriteAllBytes(PendingManifest, envelope);
                            return release;
                        } finally { TryDelete(temporaryPackage); }
                    }
                }
            }
        }

        /// <summary>
        /// A 404 returns false and any other non-success status throws; because redirects are
        /// disabled, a 3xx also throws. The size limit is checked against Content-Length and again
        /// against the bytes actually read, since the header may be absent.
        /// </summary>
        private static async Task<bool> FetchAsync(HttpClient http, Uri uri, Stream dest, long limit, CancellationToken cancellation) {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri)) {
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false)) {
                    if (response.StatusCode == HttpStatusCode.NotFound) return false;
                    response.EnsureSuccessStatusCode();
                    long? length = response.Content.Headers.ContentLength;
                    if (length > limit) throw new InvalidDataException("Arquivo de atualização grande demais.");
                    Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    try {
                        // Disposing the body on cancellation ends a read that is blocked.
                        using (cancellation.Register(body.Dispose)) {
                            byte[] buffer = new byte[64 * 1024];
                            long total = 0;
                            for (int read; (read = await body.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) != 0;) {
                                total += read;
                                // With limit 1000, reads of 600 and 600 give 1200, which throws
                                // before the second chunk is written, so dest never exceeds the
                                // limit.
                                if (total > limit) throw new InvalidDataException("Tamanho da atualização inválido.");
                                await dest.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
                            }
                        }
                    } finally { body.Dispose(); }
                    return true;
                }
            }
        }

        private FileStream OpenStage() {
            // A staging folder that is a reparse point is refused; a second caller gets an
            // IOException while the lock file is held.
            if ((File.GetAttributes(stage) & FileAttributes.ReparsePoint) != 0) throw new IOException("Pasta de atualização inválida.");
            return new FileStream(Path.Combine(stage, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        private Release Ready() {
            try {
                // Any exception, including a failed package check, makes this return null.
                if (!File.Exists(PendingPackage) || !File.Exists(PendingManifest) || new FileInfo(PendingManifest).Length > Release.ManifestLimit) return null;
                Release release = Release.Verify(File.ReadAllBytes(PendingManifest), channel, Current);
                if (release != null) release.VerifyPackage(PendingPackage);
                return release;
            } catch (Exception) { return null; }
        }

        private void Schedule() {
            // A fresh Guid name lets several helper copies coexist and matches the pattern that
            // ApplyIfRequested checks.
            string helper = Path.Combine(stage, "apply-" + Guid.NewGuid().ToString("N") + ".exe");
            try {
                using (FileStream owner = OpenStage()) {
                    using (Process current = Process.GetCurrentProcess()) {
                        File.Copy(target, helper);
                        // Base64 keeps a target path containing spaces as one argument.
                        ProcessStartInfo startInfo = new ProcessStartInfo(helper, ApplyFlag + " " + current.Id + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(target))) {
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WorkingDirectory = stage
                        };
                        using (Process.Start(startInfo)) { }
                    }
                }
            } catch (Exception) { TryDelete(helper); }
        }

        private bool WaitForExit(int processId) {
            try {
                using (Process process = Process.GetProcessById(processId)) {
                    if (process.HasExited) return true;
                    // Rejects a reused process id that belongs to another executable; waits up to
                    // 20 s otherwise.
                    if (!string.Equals(process.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase)) return false;
                    return process.WaitForExit(20000);
                }
            } catch (ArgumentException) { return true; } catch (InvalidOperationException) { return true; }
        }

        private bool Install() {
            using (FileStream owner = OpenStage()) {
                AssemblyName targetName = AssemblyName.GetAssemblyName(target);
                // Because the helper is a copy of the target, an equal version means the target
                // has not already been replaced.
                if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0 || targetName.Name != Build.GetName().Name || targetName.Version != Current || Ready() == null) return false;
                string previous = Path.Combine(stage, "previous.exe");
                // Twelve tries 250 ms apart allow about 2.75 s for the file to be released; the
                // last IOException is rethrown, giving exit code 1.
                for (int attempt = 0; attempt < 12; attempt++) {
                    try { File.Replace(PendingPackage, target, previous); break; }
                    catch (IOException) { if (attempt == 11) throw; Thread.Sleep(250); }
                }
                // Removing the manifest makes Ready return null, so the consumed package is not
                // offered again.
                TryDelete(PendingManifest);
                return true;
            }
        }

        /// <summary>
        /// Only IO and access errors are ignored; other exceptions still propagate.
        /// </summary>
        private static void TryDelete(string file) { try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
