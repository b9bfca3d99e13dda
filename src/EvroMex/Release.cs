/*
 * Checks a signed update manifest and then the package it describes. Verify decodes a UTF-8 JSON
 * envelope holding a base64 payload and signature, and checks the RSA SHA-256 signature with a
 * public key read from an embedded resource. It then validates the payload's channel, four-part
 * version, size and digest, and returns a Release only for a newer version. VerifyPackage must
 * then be called on the downloaded file to match its length, SHA-256 digest and assembly version
 * against that Release.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace EvroMex {
    // Verification happens before the version is compared, and an older or equal
    // version is never offered as an update.
    internal sealed class Release {
        public const int ManifestLimit = 16 * 1024;
        public const int PackageLimit = 100 * 1024 * 1024;
        /// <summary>
        /// Requires exactly 64 lowercase hex characters, the same form VerifyPackage builds from a
        /// 32-byte hash.
        /// </summary>
        private static readonly Regex DigestFormat = new Regex(@"\A[0-9a-f]{64}\z");
        public readonly Version Version;
        public readonly long Size;
        private readonly string digest;
        private Release(Version version, long size, string digest) {
            Version = version; Size = size; this.digest = digest;
        }

        public static Release Verify(byte[] envelope, string channel, Version current) {
            if (envelope.Length > ManifestLimit) throw new InvalidDataException("Manifesto grande demais.");
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = ManifestLimit };
            // Throwing on invalid bytes makes malformed UTF-8 fail instead of being silently
            // replaced.
            UTF8Encoding utf8 = new UTF8Encoding(false, true);
            var wrapped = serializer.Deserialize<Dictionary<string, string>>(
                utf8.GetString(envelope));
            byte[] payload = Convert.FromBase64String(wrapped["payload"]);
            byte[] signature = Convert.FromBase64String(wrapped["signature"]);
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(
                new CspParameters(24))) {
                key.PersistKeyInCsp = false;
                key.FromXmlString(Updater.ResourceText("ALMERIO.UPDATE.KEY"));
                if (!key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new CryptographicException("Assinatura da atualização inválida.");
            }

            var notice = serializer.Deserialize<Dictionary<string, object>>(
                utf8.GetString(payload));
            string sha = notice["sha256"] as string;
            Version found; long size;
            // A Revision below zero rejects versions with fewer than four parts, so "1.2.3" fails.
            // NumberStyles.None rejects signs, spaces and separators, so "+5" or "1,000" fails.
            if (notice["channel"] as string != channel ||
                !Version.TryParse(notice["version"] as string, out found) ||
                found.Revision < 0 ||
                !long.TryParse(Convert.ToString(notice["size"],
                    CultureInfo.InvariantCulture), NumberStyles.None,
                    CultureInfo.InvariantCulture, out size) ||
                size < 1 || size > PackageLimit || !DigestFormat.IsMatch(sha ?? ""))
                throw new InvalidDataException("A atualização não corresponde a este aplicativo.");

            // An equal or older version gives null, not an exception.
            return found > current ? new Release(found, size, sha) : null;
        }

        public void VerifyPackage(string path) {
            using (FileStream stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create()) {
                // Short-circuiting skips hashing when the length differs. Hash bytes shown as
                // "AB-0F" become "ab0f".
                if (stream.Length != Size || BitConverter.ToString(
                    sha.ComputeHash(stream)).Replace("-", "")
                        .ToLowerInvariant() != digest)
                    throw new InvalidDataException(
                        "O executável baixado não confere com a atualização assinada.");
            }
            // Version equality compares all four parts against the signed version.
            if (AssemblyName.GetAssemblyName(path).Version != Version)
                throw new InvalidDataException("O executável baixado tem uma versão diferente.");
        }
    }
}
