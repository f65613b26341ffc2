/*
 * Reads the publisher's public RSA keys from a JSON array file into the form SignedLicenseVerifier
 * takes. A missing file yields no keys. A damaged file or entry is traced, the whole set is
 * discarded and an empty dictionary is returned, so no license can verify.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Almefen.Licensing.Entitlements;

namespace Almefen.Licensing
{
    [DataContract]
    public sealed class PublisherPublicKey
    {
        [DataMember] public string KeyId { get; set; }
        [DataMember] public string Modulus { get; set; }
        [DataMember] public string Exponent { get; set; }
    }

    public static class PublisherTrust
    {
        public static IDictionary<string, RSAParameters> LoadDeploymentKeys(string file)
        {
            var result = new Dictionary<string, RSAParameters>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(file)) return result;
                if (new FileInfo(file).Length > 64 * 1024) throw new InvalidDataException("LicenseTrustInvalid");
                var entries = LicenseService.Decode<PublisherPublicKey[]>(File.ReadAllBytes(file));
                // At most 32 keys are allowed, and a null array is rejected.
                if (entries == null || entries.Length > 32) throw new InvalidDataException("LicenseTrustInvalid");
                foreach (PublisherPublicKey entry in entries)
                {
                    if (entry == null) throw new InvalidDataException("LicenseTrustInvalid");
                    var modulus = Convert.FromBase64String(entry.Modulus);
                    // Moduli under 256 bytes (2048 bits) are refused here as well as in
                    // SignedLicenseVerifier.
                    if (modulus.Length < 256) throw new InvalidDataException("LicenseTrustInvalid");
                    // A null or repeated KeyId throws an ArgumentException, which is caught below
                    // like the other failures.
                    result.Add(entry.KeyId, new RSAParameters { Modulus = modulus, Exponent = Convert.FromBase64String(entry.Exponent) });
                }
                return result;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is SerializationException || ex is FormatException || ex is ArgumentException)
            {
                Trace.WriteLine(ex);
                return new Dictionary<string, RSAParameters>(StringComparer.Ordinal);
            }
        }
    }
}
