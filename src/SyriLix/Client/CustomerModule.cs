/*
 * Validates a host[:port] address typed by the user and launches an embedded executable after
 * extracting it and checking its hash. Open calls Prepare. If a copy already extracted to a fixed
 * folder under LocalApplicationData matches the SHA-256, Prepare reuses it. Otherwise it writes
 * the resource to a temporary file, verifies it and moves or replaces it into place. Open then
 * hashes the file again under a read lock that it holds while starting the process.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace SyriLix.Client {
    internal static class CustomerModule {
        private const string Payload = "REDIRECTOR.CUSTOMER";
        private const string Sha256 = "70A57D334C6E757B89625A857FA330EC43B074B4F1B9990CC491D6E967C954DF";
        public static bool TryAddress(string input, out string address) {
            // Only the first colon splits host from port, so an IPv6 literal gives an invalid host
            // and is rejected. For example, " srv:080 " is trimmed and ends up as srv:80.
            address = null; string value = (input ?? "").Trim(); int separator = value.IndexOf(':'); string host = separator < 0 ? value : value.Substring(0, separator);
            var type = Uri.CheckHostName(host); if (type != UriHostNameType.Dns && type != UriHostNameType.IPv4) return false;
            // NumberStyles.None rejects signs and spaces, and an empty port after the colon fails
            // to parse. The port is formatted again, which drops leading zeros.
            if (separator >= 0) { int port; if (!int.TryParse(value.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535) return false; value = host + ":" + port.ToString(CultureInfo.InvariantCulture); }
            address = value; return true;
        }
        public static Process Open() {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MI USBFIX Cliente", "1.9.7"); string path = Prepare(directory);
            // The FileShare.Read handle stays open while Process.Start runs, so nobody can rewrite
            // the checked file between the check and the launch.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (!MatchesPayload(file)) throw new InvalidDataException("A verificação do módulo USB falhou."); Process process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = directory }); if (process == null) throw new InvalidOperationException("O módulo USB não pôde ser aberto."); return process; }
        }
        private static string Prepare(string directory) {
            Directory.CreateDirectory(directory); string destination = Path.Combine(directory, "USB Redirector - Cliente.exe");
            // An existing copy that matches is returned without extracting again. A copy that does
            // not match is overwritten below.
            if (File.Exists(destination)) using (FileStream existing = File.OpenRead(destination)) if (MatchesPayload(existing)) return destination;
            string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            // The temporary file is opened ReadWrite so it can be rewound and hashed before its
            // handle closes.
            try { using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream(Payload)) { if (payload == null) throw new InvalidDataException("O módulo USB está ausente deste pacote."); using (FileStream file = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) { payload.CopyTo(file); file.Position = 0; if (!MatchesPayload(file)) throw new InvalidDataException("O módulo USB incluso está corrompido."); } }
                // File.Replace swaps in place of an existing destination, and Move is used
                // otherwise. The finally deletes the temporary file only if it was never moved.
                if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination); return destination; }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// The digest is written as upper-case hex with no dashes, so an ordinal compare against
        /// the constant matches.
        /// </summary>
        private static bool MatchesPayload(Stream stream) { using (SHA256 hash = SHA256.Create()) { string value = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", ""); return string.Equals(value, Sha256, StringComparison.Ordinal); } }
    }
}
