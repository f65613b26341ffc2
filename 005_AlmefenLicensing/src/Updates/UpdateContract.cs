/*
 * Defines the signed update manifest and the checks it must pass. Verify picks an RSA public key
 * by the envelope's KeyId, checks an RSA SHA-256 signature over the decoded payload, and only then
 * deserializes it with Read. It then checks contract number, architecture, version order, size,
 * notes and hash format before ValidateUrl restricts the package URL. Read and Write are the
 * DataContractJsonSerializer helpers also used for the installer journal. Hash gives a file's
 * SHA-256 as hex for comparison with the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Almefen.Licensing.Updates
{
    [DataContract]
    public sealed class UpdateManifest
    {
        [DataMember] public int Contract { get; set; } = 1;
        [DataMember] public string Version { get; set; }
        [DataMember] public string Architecture { get; set; }
        [DataMember] public string MinimumVersion { get; set; }
        [DataMember] public string PackageUrl { get; set; }
        [DataMember] public string Sha256 { get; set; }
        [DataMember] public long Size { get; set; }
        [DataMember] public string Notes { get; set; }
    }

    public static class UpdateContract
    {
        /// <summary>
        /// 256 MiB, i.e. 268,435,456 bytes; Verify rejects any manifest Size above this.
        /// </summary>
        public const long MaximumPackageSize = 256L * 1024 * 1024;

        public static Version NormalizeVersion(string value)
        {
            var parsed = new Version(value);
            return new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        }

        public static T Read<T>(string json)
        {
            // Input over 65,536 characters is refused before any deserialization is attempted.
            if (json == null || json.Length > 65536)
                throw new InvalidDataException("UpdateInvalid");
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static string Write<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static UpdateManifest Verify(SignedLicense envelope, IDictionary<string, RSAParameters> keys, string architecture, string currentVersion, bool requireNew = true)
        {
            RSAParameters publicKey;
            if (envelope == null || envelope.PayloadBase64 == null || envelope.PayloadBase64.Length > 65536 ||
                envelope.SignatureBase64 == null || envelope.SignatureBase64.Length > 2048 ||
                !keys.TryGetValue(envelope.KeyId ?? "", out publicKey))
                throw new InvalidDataException("UpdateInvalid");
            // Bad base64 here throws FormatException, not InvalidDataException.
            byte[] payload = Convert.FromBase64String(envelope.PayloadBase64);
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of any persisted key container.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(publicKey);
                        // The signature covers the raw payload bytes, so JSON that fails this
                        // check is never parsed.
                        if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.SignatureBase64)))
                    throw new InvalidDataException("UpdateInvalid");
            }
            UpdateManifest manifest = Read<UpdateManifest>(Encoding.UTF8.GetString(payload));
            Version manifestVersion;
            Version minimumVersion;
            if (manifest == null || manifest.Contract != 1 || manifest.Architecture != architecture ||
                !Version.TryParse(manifest.Version, out manifestVersion) || manifestVersion.Build < 0 ||
                (requireNew && (NormalizeVersion(manifest.Version) <= NormalizeVersion(currentVersion))) ||
                !Version.TryParse(manifest.MinimumVersion, out minimumVersion) ||
                (NormalizeVersion(manifest.MinimumVersion) > NormalizeVersion(manifest.Version)) ||
                (requireNew && (NormalizeVersion(currentVersion) < NormalizeVersion(manifest.MinimumVersion))) ||
                manifest.Size <= 0 || manifest.Size > MaximumPackageSize || manifest.Notes == null ||
                manifest.Notes.Length > 8000 || manifest.Sha256 == null || !Regex.IsMatch(manifest.Sha256, "\\A[0-9A-Fa-f]{64}\\z"))
                throw new InvalidDataException("UpdateInvalid");
            // Called for its exception only; the returned Uri is not used.
            ValidateUrl(manifest.PackageUrl);
            return manifest;
        }

        /// <summary>
        /// Accepts only an absolute https URL on the single host and explicit port 443 compared
        /// here, with no user info, query or fragment, and a path under the fixed packages prefix;
        /// anything else throws.
        /// </summary>
        public static Uri ValidateUrl(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "almefen.example" ||
                uri.Port != 443 || uri.UserInfo != "" || !uri.AbsolutePath.StartsWith("/api/v1/updates/packages/", StringComparison.Ordinal) ||
                uri.Query != "" || uri.Fragment != "")
                throw new InvalidDataException("UpdateInvalid");
            return uri;
        }

        /// <summary>
        /// Returns uppercase hex without dashes; Extract compares it to the manifest ignoring case,
        /// while CopyDirectory compares two results directly.
        /// </summary>
        public static string Hash(string file)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
        }
    }
}
