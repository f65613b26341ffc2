/*
 * Keeps the licensing state of one installation in a per-user, DPAPI-encrypted JSON file and
 * answers feature queries from it. The constructor loads or creates that file. Rights re-verifies
 * the stored signed license through SignedLicenseVerifier on every read and from time to time
 * advances LastSeenUtc, the trusted time floor. New licenses arrive through Import, RegisterAsync
 * or RefreshAsync; each runs Accept before storing and then writes through Save, which swaps in a
 * temporary file. After construction, reads and writes of local go through gate, and Changed is
 * raised only after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Almefen.Application.Contracts;
using Almefen.Domain.Enums;
using Almefen.Licensing.Entitlements;

namespace Almefen.Licensing
{
    [DataContract]
    public sealed class LicenseRegistration
    {
        [DataMember] public string Company { get; set; }
        [DataMember] public string Contact { get; set; }
        [DataMember] public string Email { get; set; }
        [DataMember] public string InstallationId { get; set; }
        [DataMember] public bool Consent { get; set; }
    }

    [DataContract]
    public sealed class ActivationReply
    {
        [DataMember] public SignedLicense License { get; set; }
        [DataMember] public string ClientToken { get; set; }
        [DataMember] public string CustomerId { get; set; }
    }

    /// <summary>
    /// Persisted form, with times in Unix seconds: LastSeenUtc is the trusted time floor and
    /// LastRefreshUtc is the time of the last successful server exchange.
    /// </summary>
    [DataContract]
    internal sealed class LocalLicense
    {
        [DataMember] public string InstallationId { get; set; }
        [DataMember] public string ClientToken { get; set; }
        [DataMember] public string CustomerId { get; set; }
        [DataMember] public SignedLicense License { get; set; }
        [DataMember] public long LastSeenUtc { get; set; }
        [DataMember] public long LastRefreshUtc { get; set; }
    }

    public sealed class LicenseService : IFeatureService
    {
        private readonly object gate = new object();
        private readonly string file;
        private readonly SignedLicenseVerifier verifier;
        private readonly Func<DateTimeOffset> clock;
        private LocalLicense local;
        /// <summary>
        /// Earliest time TryRefreshDueAsync may try again; it is held only in memory.
        /// </summary>
        private DateTimeOffset retryAfter;
        /// <summary>
        /// Set when the stored file could not be read or created. While it is true, Rights stops
        /// persisting LastSeenUtc, and the next Save first copies the old file aside.
        /// </summary>
        public bool StorageProblem { get; private set; }
        public bool HasPublisherKey { get; }
        public DateTimeOffset? PaidUntil
        {
            get
            {
                lock (gate)
                {
                    // Rights is read while the lock is held, which is fine because Monitor locks
                    // are re-entrant. Only a Pro edition yields a date; Free and ProLifetime give
                    // null.
                    if (local.License == null || Rights.State == LicenseState.Invalid || Rights.State == LicenseState.NotYetValid) return null;
                    var payload = Decode<LicensePayload>(Convert.FromBase64String(local.License.PayloadBase64));
                    return payload.Edition == "Pro" ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresUnixSeconds) : null;
                }
            }
        }
        public string InstallationId { get { lock (gate) return local.InstallationId; } }
        public string CustomerId { get { lock (gate) return local.CustomerId; } }
        public event EventHandler Changed;

        public LicenseService(string protectedFile, IDictionary<string, RSAParameters> publicKeys, Func<DateTimeOffset> clock = null)
        {
            file = Path.GetFullPath(protectedFile);
            verifier = new SignedLicenseVerifier(publicKeys);
            HasPublisherKey = publicKeys.Count > 0;
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
            try
            {
                if (File.Exists(file))
                {
                    // A file over 64 KiB is treated as damaged before any decryption.
                    if (new FileInfo(file).Length > 64 * 1024) throw new InvalidDataException("LicenseCacheInvalid");
                    byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
                    // The decrypted JSON is zeroed whether or not decoding succeeds.
                    try { local = Decode<LocalLicense>(plain); }
                    finally { Array.Clear(plain, 0, plain.Length); }
                    // The installation id must be 32 hex digits (Guid format N).
                    if (local == null || !Guid.TryParseExact(local.InstallationId, "N", out _) || local.LastSeenUtc < 0 || local.LastSeenUtc > 253402300799L) throw new InvalidDataException("LicenseCacheInvalid");
                }
                else { local = new LocalLicense { InstallationId = Guid.NewGuid().ToString("N") }; Save(); }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is CryptographicException || ex is SerializationException || ex is FormatException)
            {
                // A failure while loading, or during the first save, falls back to a fresh unsaved
                // installation id, so a license bound to the old id will not verify against it.
                Trace.WriteLine(ex);
                local = new LocalLicense { InstallationId = Guid.NewGuid().ToString("N") };
                StorageProblem = true;
            }
        }

        public LicenseEntitlements Rights
        {
            get
            {
                lock (gate)
                {
                    DateTimeOffset now = clock(), trusted = DateTimeOffset.FromUnixTimeSeconds(local.LastSeenUtc);
                    // With no license the answer is Free. Otherwise the license is verified afresh
                    // on each read, with LastSeenUtc as the trusted floor.
                    LicenseEntitlements result = local.License == null ? new LicenseEntitlements(LicenseState.Free) : verifier.Verify(local.License.KeyId, local.License.PayloadBase64, local.License.SignatureBase64, local.InstallationId, now, trusted);
                    // LastSeenUtc advances at most once an hour: with LastSeenUtc T, a read at
                    // T+3,000 s saves nothing, while a read at T+3,601 s stores the new time.
                    if (!StorageProblem && now.ToUnixTimeSeconds() > local.LastSeenUtc + 3600)
                    {
                        local.LastSeenUtc = now.ToUnixTimeSeconds();
                        // IO and access errors are only traced, so a failed save does not change
                        // the returned entitlement.
                        try { Save(); } catch (IOException ex) { Trace.WriteLine(ex); } catch (UnauthorizedAccessException ex) { Trace.WriteLine(ex); }
                    }
                    return result;
                }
            }
        }

        public bool IsEnabled(Feature feature) { return Rights.IsEnabled(feature); }

        public void Import(string json)
        {
            // More than 32 KiB of text is rejected before parsing.
            if (json == null || json.Length > 32 * 1024) throw new InvalidDataException("LicenseInvalid");
            var signedLicense = Decode<SignedLicense>(System.Text.Encoding.UTF8.GetBytes(json));
            lock (gate)
            {
                // Text without a KeyId is read as an ActivationReply, which must carry a
                // 64-character client token.
                if (signedLicense == null || signedLicense.KeyId == null)
                {
                    var reply = Decode<ActivationReply>(System.Text.Encoding.UTF8.GetBytes(json));
                    if (reply.ClientToken == null || reply.ClientToken.Length != 64) throw new InvalidDataException("LicenseInvalid");
                    Accept(reply.License);
                    local.License = reply.License;
                    local.ClientToken = reply.ClientToken;
                    local.CustomerId = reply.CustomerId;
                }
                else
                {
                    Accept(signedLicense);
                    local.License = signedLicense;
                }
                // CustomerId is taken from the signed payload, so it matches the license just
                // accepted.
                local.CustomerId = Decode<LicensePayload>(Convert.FromBase64String(local.License.PayloadBase64)).CustomerId;
                Save();
            }
            // Raised outside the lock so that handlers can call back into this service.
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void Accept(SignedLicense license)
        {
            if (license == null) throw new InvalidDataException("LicenseInvalid");
            LicenseEntitlements snapshot = verifier.Verify(license.KeyId, license.PayloadBase64, license.SignatureBase64, local.InstallationId, clock(), DateTimeOffset.FromUnixTimeSeconds(local.LastSeenUtc));
            // Expired and Grace licenses are still stored; only Invalid and NotYetValid are
            // refused.
            if (snapshot.State == LicenseState.Invalid || snapshot.State == LicenseState.NotYetValid) throw new InvalidDataException("LicenseInvalid");
        }

        public async System.Threading.Tasks.Task RegisterAsync(string company, string contact, string email, bool consent)
        {
            if (!consent) throw new ArgumentException("LicenseConsentRequired");
            var request = new LicenseRegistration { Company = company, Contact = contact, Email = email, Consent = consent, InstallationId = InstallationId };
            var reply = await PostAsync<ActivationReply>("register", request);
            // Registration stores the token and customer id from the reply and starts the 24-hour
            // refresh clock.
            lock (gate) { Accept(reply.License); local.License = reply.License; local.ClientToken = reply.ClientToken; local.CustomerId = reply.CustomerId; local.LastRefreshUtc = clock().ToUnixTimeSeconds(); Save(); }
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public async System.Threading.Tasks.Task RefreshAsync()
        {
            string token;
            // The token is copied under the lock, and the lock is not held across the await.
            lock (gate) token = local.ClientToken;
            if (string.IsNullOrEmpty(token)) throw new InvalidOperationException("LicenseRegistrationRequired");
            var reply = await PostAsync<ActivationReply>("refresh", new LicenseRefresh { InstallationId = InstallationId, ClientToken = token });
            // A refresh replaces only the license and the refresh time; the token and customer id
            // stay as they were.
            lock (gate) { Accept(reply.License); local.License = reply.License; local.LastRefreshUtc = clock().ToUnixTimeSeconds(); Save(); }
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public async System.Threading.Tasks.Task TryRefreshDueAsync()
        {
            lock (gate)
            {
                // Skips when the installation is unregistered, when it is within an hour of the
                // last attempt, or when it is within 86,400 s of the last successful refresh.
                if (string.IsNullOrEmpty(local.ClientToken) || clock() < retryAfter || clock().ToUnixTimeSeconds() < local.LastRefreshUtc + 86400) return;
                // Set before the request, so a refresh that fails at 10:00 is not tried again
                // before 11:00.
                retryAfter = clock().AddHours(1);
            }
            // Failures are only traced and never reach the caller.
            try { await RefreshAsync().ConfigureAwait(false); }
            catch (Exception ex) { Trace.WriteLine(ex); }
        }

        [DataContract]
        private sealed class ApiError { [DataMember(Name = "error")] public string Error { get; set; } }

        private static async System.Threading.Tasks.Task<T> PostAsync<T>(string path, object request)
        {
            // Redirects are not followed, requests time out after 15 s, and HttpClient refuses
            // response bodies over 64 KiB.
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                client.Timeout = TimeSpan.FromSeconds(15);
                client.MaxResponseContentBufferSize = 64 * 1024;
                // Because LicensingApi ends in a slash, the relative path resolves beneath it
                // instead of replacing its last segment.
                using (var body = new StringContent(System.Text.Encoding.UTF8.GetString(Encode(request)), System.Text.Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await client.PostAsync(new Uri(PublisherEndpoints.LicensingApi, path), body).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        ApiError error = null;
                        // An error body that is not valid JSON is ignored. Only a PlanUnavailable
                        // error gets its own exception; EnsureSuccessStatusCode throws for every
                        // other failure status.
                        try { error = Decode<ApiError>(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false)); }
                        catch (SerializationException) { }
                        if (error?.Error == "PlanUnavailable") throw new InvalidOperationException("LicensePlanUnavailable");
                    }
                    response.EnsureSuccessStatusCode();
                    return Decode<T>(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                }
            }
        }

        private void Save()
        {
            // After a load failure, the unreadable file is copied to a uniquely named .invalid-
            // file before it is overwritten.
            if (StorageProblem && File.Exists(file)) File.Copy(file, file + ".invalid-" + Guid.NewGuid().ToString("N"), false);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            byte[] plain = Encode(local);
            byte[] cipher;
            try { cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser); }
            finally { Array.Clear(plain, 0, plain.Length); }
            string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails instead of reusing an existing temporary file, and Flush(true)
                // pushes the ciphertext to disk before the swap.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(cipher, 0, cipher.Length); stream.Flush(true); }
                // File.Replace swaps the existing file in a single step, so an interruption leaves
                // either the old content or the new.
                if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
                StorageProblem = false;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        public static byte[] Encode(object value)
        {
            using (var output = new MemoryStream())
            {
                // Serializes by the object's runtime type, not its declared type.
                new DataContractJsonSerializer(value.GetType()).WriteObject(output, value);
                return output.ToArray();
            }
        }

        public static T Decode<T>(byte[] bytes)
        {
            using (var input = new MemoryStream(bytes, false))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(input);
        }
    }
}
