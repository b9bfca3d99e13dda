/*
 * Exercises Updater against a copy of the test assembly in a per-test temp folder and a loopback
 * HTTP Feed. Prepare reaches the non-public constructor and PrepareAsync by reflection. The feed
 * serves a signed manifest from Envelope and a package from MakePackage, which is an emitted
 * assembly carrying version Next. Tests cover staging into target + ".evromex" and reusing it,
 * cleanup after a size or digest mismatch, the Verify rules, argument checks in ApplyIfRequested,
 * and a helper copy run under mono that swaps the target. Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvroMex;
using Xunit;

namespace Almerio.Tests {
    public class UpdaterTests : IDisposable {
        /// <summary>
        /// Version carried by the emitted package and announced in the manifests; Prepare is
        /// expected to return it.
        /// </summary>
        private static readonly Version Next = new Version(1, 0, 1, 0);
        /// <summary>
        /// The assembly containing Updater, copied both as the installed target and as the helper
        /// executable.
        /// </summary>
        private static readonly string Build = typeof(Updater).Assembly.Location;
        private static readonly byte[] Package = MakePackage();
        /// <summary>
        /// Lowercase hex SHA-256 of the package: BitConverter gives "AB-CD-…", which becomes
        /// "abcd…", the form written into the manifest's sha256 field.
        /// </summary>
        private static readonly string PackageDigest = BitConverter.ToString(SHA256.Create().ComputeHash(Package)).Replace("-", "").ToLowerInvariant();
        // The private half of the repository's update key (test data only) signs the manifests.
        private static readonly string SigningKey = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "update-key.private.xml"));
        /// <summary>
        /// A fresh name per instance keeps staged files from one test out of another.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "almerio-" + Guid.NewGuid().ToString("N"));
        private readonly string target;
        private readonly string stage;

        public UpdaterTests() {
            Directory.CreateDirectory(folder);
            target = Path.Combine(folder, "Almerio.exe");
            File.Copy(Build, target);
            // The staging directory the tests expect the updater to use beside the target; they
            // inspect package.exe, manifest.json, previous.exe and *.tmp inside it.
            stage = target + ".evromex";
        }

        public void Dispose() { Directory.Delete(folder, true); }

        // Any assembly of a higher version serves as the package.
        private static byte[] MakePackage() {
            string directory = Path.Combine(Path.GetTempPath(), "almerio-package-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Save access lets the emitted assembly be written to disk, so its bytes can be read
            // back and the scratch directory removed.
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(
                new AssemblyName("Almerio") { Version = Next }, AssemblyBuilderAccess.Save, directory);
            // Save writes the assembly manifest into the module whose file name matches, here
            // package.exe.
            builder.DefineDynamicModule("Almerio", "package.exe");
            builder.Save("package.exe");
            byte[] bytes = File.ReadAllBytes(Path.Combine(directory, "package.exe"));
            Directory.Delete(directory, true);
            return bytes;
        }

        /// <summary>
        /// Size and digest always describe Package, so a feed serving other bytes fails the checks.
        /// channel defaults to "client", the channel the tests pass to Verify. badSignature flips
        /// the lowest bit of the first signature byte, so the payload stays valid but RSA
        /// verification fails.
        /// </summary>
        private static byte[] Envelope(string version, string channel = "client", bool badSignature = false) {
            byte[] payload = Encoding.UTF8.GetBytes(string.Format("{{\"channel\":\"{0}\",\"version\":\"{1}\",\"size\":{2},\"sha256\":\"{3}\"}}",
                channel, version, Package.Length, PackageDigest));
            byte[] signature;
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider()) {
                key.FromXmlString(SigningKey);
                // The payload bytes are hashed with SHA-256 and signed with PKCS#1 v1.5 padding.
                signature = key.SignData(payload, "SHA256");
            }
            if (badSignature) signature[0] ^= 1;
            // The signature covers the exact payload bytes, which travel base64-encoded inside the
            // outer JSON.
            return Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}");
        }

        /// <summary>
        /// The task is awaited synchronously, and an exception stored in it comes out of GetResult
        /// with its own type. That lets Assert.Throws see InvalidDataException.
        /// </summary>
        private Release Prepare(Feed feed) {
            object updater = Activator.CreateInstance(typeof(Updater), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { target }, null);
            MethodInfo prepare = typeof(Updater).GetMethod("PrepareAsync", BindingFlags.NonPublic | BindingFlags.Instance);
            return ((Task<Release>)prepare.Invoke(updater, new object[] { feed.Uri, CancellationToken.None })).GetAwaiter().GetResult();
        }

        [Fact]
        public void PrepareStagesASignedReleaseAndReusesItAfterwards() {
            using (Feed feed = new Feed()) {
                // The manifest lives at channel/manifest.json and the package at
                // channel/version.exe.
                feed.Files["client/manifest.json"] = Envelope("1.0.1.0");
                feed.Files["client/1.0.1.0.exe"] = Package;
                Assert.Equal(Next, Prepare(feed).Version);
                Assert.Equal(Package, File.ReadAllBytes(Path.Combine(stage, "package.exe")));
                Assert.True(File.Exists(Path.Combine(stage, "manifest.json")));
                // The second Prepare makes no request at all, so the already staged release is
                // reused.
                int served = feed.Requests;
                Assert.Equal(Next, Prepare(feed).Version);
                Assert.Equal(served, feed.Requests);
            }
        }

        [Fact]
        public void PrepareGivesNullWhenTheFeedHasNoManifest() {
            // An empty feed answers 404 for the manifest, which must yield null rather than an
            // exception.
            using (Feed feed = new Feed()) Assert.Null(Prepare(feed));
        }

        [Fact]
        public void PackageOfTheWrongSizeOrDigestLeavesNothingStaged() {
            byte[] altered = (byte[])Package.Clone();
            altered[altered.Length - 1] ^= 1;
            // The first package has the right size but its last byte is flipped, so only the
            // digest differs. The second is one zero byte too long, so the size differs.
            foreach (byte[] served in new[] { altered, new byte[Package.Length + 1] }) {
                using (Feed feed = new Feed()) {
                    feed.Files["client/manifest.json"] = Envelope("1.0.1.0");
                    feed.Files["client/1.0.1.0.exe"] = served;
                    Assert.Throws<InvalidDataException>(() => Prepare(feed));
                }
                // Directory.GetFiles throws if stage is missing, so this also expects the stage
                // directory to remain after a refused download, holding no partial *.tmp file and
                // no package.exe.
                Assert.Empty(Directory.GetFiles(stage, "*.tmp"));
                Assert.False(File.Exists(Path.Combine(stage, "package.exe")));
            }
        }

        [Fact]
        public void VerifyRefusesWhatTheKeyOrChannelDoesNotVouchForAndOffersOnlyNewer() {
            Version current = new Version(1, 0, 0, 0);
            // Cases in order: a flipped signature byte raises CryptographicException; the wrong
            // channel, a three-part version, and a manifest padded with zero bytes past
            // ManifestLimit each raise InvalidDataException.
            Assert.Throws<CryptographicException>(() => Release.Verify(Envelope("1.0.1.0", badSignature: true), "client", current));
            Assert.Throws<InvalidDataException>(() => Release.Verify(Envelope("1.0.1.0", "technician"), "client", current));
            Assert.Throws<InvalidDataException>(() => Release.Verify(Envelope("1.0.1"), "client", current));
            byte[] padded = Envelope("1.0.1.0");
            Array.Resize(ref padded, Release.ManifestLimit + 1);
            Assert.Throws<InvalidDataException>(() => Release.Verify(padded, "client", current));
            // A version equal to current gives null, so only strictly newer releases are offered.
            Assert.Null(Release.Verify(Envelope("1.0.0.0"), "client", current));
        }

        [Fact]
        public void ApplyRefusesWhatIsNotItsOwnHelperRun() {
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(target));
            // Null means the arguments are not a helper run and the caller carries on. 1 means a
            // refused helper run.
            Assert.Null(Updater.ApplyIfRequested(new string[0]));
            Assert.Null(Updater.ApplyIfRequested(new[] { "--outro" }));
            Assert.Equal(1, Updater.ApplyIfRequested(new[] { "--almerio-apply-update", "12" }));
            Assert.Equal(1, Updater.ApplyIfRequested(new[] { "--almerio-apply-update", "0", encoded }));
            Assert.Equal(1, Updater.ApplyIfRequested(new[] { "--almerio-apply-update", "12", "não é base64" }));
            // Well-formed arguments still give 1 here, where no stage was prepared and the test
            // runner is not a helper copy in it.
            Assert.Equal(1, Updater.ApplyIfRequested(new[] { "--almerio-apply-update", "12", encoded }));
        }

        [Fact]
        public void HelperCopyInTheStageReplacesTheTargetAndKeepsThePrevious() {
            Directory.CreateDirectory(stage);
            File.WriteAllBytes(Path.Combine(stage, "package.exe"), Package);
            File.WriteAllBytes(Path.Combine(stage, "manifest.json"), Envelope("1.0.1.0"));
            string helper = Path.Combine(stage, "apply-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Build, helper);
            int exited;
            // Passes the id of a process that has already exited, so any wait on that pid in the
            // helper ends at once.
            using (Process gone = Process.Start("true")) { gone.WaitForExit(); exited = gone.Id; }
            // Same argument shape as the refusal cases: the flag, a pid, and the target path as
            // base64 UTF-8. UseShellExecute is false, so mono is started directly.
            using (Process apply = Process.Start(new ProcessStartInfo("mono", "\"" + helper + "\" --almerio-apply-update " + exited + " " +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(target))) { UseShellExecute = false })) {
                Assert.True(apply.WaitForExit(60000));
                Assert.Equal(0, apply.ExitCode);
            }
            // On success the target holds the package, previous.exe holds the old build, and the
            // staged manifest is gone.
            Assert.Equal(Package, File.ReadAllBytes(target));
            Assert.Equal(File.ReadAllBytes(Build), File.ReadAllBytes(Path.Combine(stage, "previous.exe")));
            Assert.False(File.Exists(Path.Combine(stage, "manifest.json")));
        }

        // A static feed on loopback that serves the given paths and answers 404 for the rest.
        private sealed class Feed : IDisposable {
            private readonly HttpListener listener = new HttpListener();
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public int Requests;
            public readonly Uri Uri;

            public Feed() {
                // Binding port 0 lets the OS choose a free loopback port, which is then released
                // for HttpListener to claim.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Uri = new Uri("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/");
                probe.Stop();
                // HttpListener prefixes must end in "/", which the Uri built above already has.
                listener.Prefixes.Add(Uri.ToString());
                listener.Start();
                Task.Run(Serve);
            }

            private async Task Serve() {
                while (true) {
                    HttpListenerContext context;
                    // Closing the listener in Dispose makes GetContextAsync throw, which ends the
                    // loop.
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    // "/client/manifest.json" becomes "client/manifest.json", matching the Files
                    // keys.
                    string path = context.Request.Url.AbsolutePath.TrimStart('/');
                    // Counted for every request, including 404s, so a test can assert that no
                    // traffic occurred.
                    Interlocked.Increment(ref Requests);
                    byte[] body;
                    if (Files.TryGetValue(path, out body)) {
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    } else context.Response.StatusCode = 404;
                    // Close sends the status and body and releases the context.
                    context.Response.Close();
                }
            }

            public void Dispose() { listener.Close(); }
        }
    }
}
