/*
 * Checks a signed license before trusting any of its contents. SignedLicenseVerifier keeps copies
 * of the public RSA keys it is given and picks one by key id. It verifies the SHA-256 signature
 * over the raw payload bytes, and only then deserializes those bytes into LicensePayload and works
 * out a LicenseState from the edition, the dates and the installation binding. Malformed Base64,
 * JSON or signatures come back as an Invalid entitlement, not as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Xml;
using Almefen.Licensing.Entitlements;

namespace Almefen.Licensing
{
    /// <summary>
    /// Every member is IsRequired, so DataContractJsonSerializer rejects a payload that lacks any
    /// of them with a SerializationException, which Verify turns into Invalid.
    /// </summary>
    [DataContract]
    public sealed class LicensePayload
    {
        [DataMember(IsRequired = true)] public int Version { get; set; }
        [DataMember(IsRequired = true)] public string LicenseId { get; set; }
        [DataMember(IsRequired = true)] public string InstallationId { get; set; }
        [DataMember(IsRequired = true)] public string CustomerId { get; set; }
        [DataMember(IsRequired = true)] public string Edition { get; set; }
        [DataMember(IsRequired = true)] public long NotBeforeUnixSeconds { get; set; }
        [DataMember(IsRequired = true)] public long ExpiresUnixSeconds { get; set; }
        [DataMember(IsRequired = true)] public int GraceDays { get; set; }
    }

    public sealed class SignedLicenseVerifier
    {
        /// <summary>
        /// Ordinal lookup, so key ids must match case exactly.
        /// </summary>
        private readonly Dictionary<string, RSAParameters> trustedKeys = new Dictionary<string, RSAParameters>(StringComparer.Ordinal);

        public SignedLicenseVerifier(IDictionary<string, RSAParameters> keys)
        {
            if (keys == null) throw new ArgumentNullException("keys");
            foreach (KeyValuePair<string, RSAParameters> key in keys)
            {
                // A modulus of 256 bytes is 2048 bits. Only Modulus and Exponent are copied, so
                // any private parts in the input are dropped, and cloning keeps later changes to
                // the caller's arrays out. A repeated key id makes Dictionary.Add throw.
                if (key.Value.Modulus == null || key.Value.Modulus.Length < 256 || key.Value.Exponent == null) throw new ArgumentException("A public RSA key of at least 2048 bits is required.", "keys");
                trustedKeys.Add(key.Key, new RSAParameters
                {
                    Modulus = (byte[])key.Value.Modulus.Clone(),
                    Exponent = (byte[])key.Value.Exponent.Clone()
                });
            }
        }

        public LicenseEntitlements Verify(string keyId, string payloadBase64, string signatureBase64, string installationId, DateTimeOffset now, DateTimeOffset lastTrustedTime)
        {
            RSAParameters key;
            // The cheap checks run before any decoding: an unknown key id, a blank installation
            // id, or Base64 over 16 KiB (payload) or 2 KiB (signature) is rejected here.
            if (keyId == null || !trustedKeys.TryGetValue(keyId, out key) || string.IsNullOrWhiteSpace(installationId)
                || payloadBase64 == null || payloadBase64.Length > 16 * 1024 || signatureBase64 == null || signatureBase64.Length > 2048)
                return Result(LicenseState.Invalid);
            try
            {
                byte[] payload = Convert.FromBase64String(payloadBase64), signature = Convert.FromBase64String(signatureBase64);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(key);
                    if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) return Result(LicenseState.Invalid);
                }
                LicensePayload p;
                using (var stream = new MemoryStream(payload, false))
                    p = (LicensePayload)new DataContractJsonSerializer(typeof(LicensePayload)).ReadObject(stream);
                // The license must name this exact installation (ordinal comparison) and allow at
                // most 15 grace days.
                if (p == null || p.Version != 1 || String.IsNullOrWhiteSpace(p.LicenseId) || String.IsNullOrWhiteSpace(p.CustomerId)
                    || p.InstallationId != installationId || p.GraceDays < 0 || p.GraceDays > 15 || p.NotBeforeUnixSeconds < 0)
                    return Result(LicenseState.Invalid);
                // Taking the later of now and lastTrustedTime means that winding the clock back
                // cannot revive a license: with now 1,000, lastTrustedTime 2,000 and expiry 1,500,
                // the expiry still counts as passed.
                long trusted = (now > lastTrustedTime ? now : lastTrustedTime).ToUnixTimeSeconds();
                if (trusted < p.NotBeforeUnixSeconds) return Result(LicenseState.NotYetValid);
                // Free and ProLifetime must carry no expiry and no grace; anything else under
                // those names is Invalid.
                if (p.Edition == "Free") return Result(p.ExpiresUnixSeconds == 0 && p.GraceDays == 0 ? LicenseState.Free : LicenseState.Invalid);
                if (p.Edition == "ProLifetime") return Result(p.ExpiresUnixSeconds == 0 && p.GraceDays == 0 ? LicenseState.Pro : LicenseState.Invalid);
                // Only Pro reaches this line with a real expiry, and any other or null edition is
                // Invalid. The ceiling sits 1,296,000 s (15 days) below the LastSeenUtc limit in
                // LicenseService, so adding the largest grace still stays within that limit.
                if (p.Edition != "Pro" || p.ExpiresUnixSeconds <= p.NotBeforeUnixSeconds || p.ExpiresUnixSeconds > 253401004799L) return Result(LicenseState.Invalid);
                if (trusted < p.ExpiresUnixSeconds) return Result(LicenseState.Pro);
                // With GraceDays 7 and expiry E, a trusted time of E+3 days falls before E+604,800
                // s, giving Grace; from E+7 days on the result is Expired.
                if (trusted < p.ExpiresUnixSeconds + (long)p.GraceDays * 86400L) return Result(LicenseState.Grace);
                return Result(LicenseState.Expired);
            }
            catch (FormatException) { return Result(LicenseState.Invalid); }
            catch (CryptographicException) { return Result(LicenseState.Invalid); }
            catch (SerializationException) { return Result(LicenseState.Invalid); }
            catch (XmlException) { return Result(LicenseState.Invalid); }
        }

        private static LicenseEntitlements Result(LicenseState state)
        {
            return new LicenseEntitlements(state);
        }
    }
}
