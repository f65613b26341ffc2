/*
 * Finds and downloads signed update packages for the running process architecture. CheckAsync
 * fetches a size-capped manifest envelope and checks it with UpdateContract against the keys
 * stored beside the installation. It returns the manifest and its raw JSON only when the signed
 * version is newer than CurrentVersion. DownloadAsync verifies that JSON again and uses the
 * result. It streams the package into a fresh directory and requires the exact signed size and
 * SHA-256 hash before returning the package path.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Almefen.Licensing;

namespace Almefen.Licensing.Updates
{
    public sealed class UpdateClient
    {
        private readonly string installation;
        public string Architecture => Environment.Is64BitProcess ? "x64" : "x86";
        public string CurrentVersion { get; }
        public UpdateClient(string installation, string version)
        {
            this.installation = Path.GetFullPath(installation).TrimEnd(Path.DirectorySeparatorChar);
            CurrentVersion = version;
        }
        public async Task<Tuple<UpdateManifest, string>> CheckAsync()
        {
            // The token and the client timeout are both 15 s, and redirects are not followed.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var client = new HttpClient(handler))
            {
                client.Timeout = TimeSpan.FromSeconds(15);
                using (HttpResponseMessage response = await client.GetAsync("https://almefen.example/api/v1/updates/manifest/" + Architecture, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                {
                    // 204 No Content means no update is offered.
                    if (response.StatusCode == HttpStatusCode.NoContent) return null;
                    response.EnsureSuccessStatusCode();
                    var json = await ReadBounded(response, 65536, timeout.Token);
                    var envelope = UpdateContract.Read<SignedLicense>(json);
                    var keys = PublisherTrust.LoadDeploymentKeys(Path.Combine(installation, "publisher-public-keys.json"));
                    // The envelope is first checked with false as the last argument to read its
                    // version. Only a strictly newer normalized version goes on to the check with
                    // true.
                    if (UpdateContract.NormalizeVersion(UpdateContract.Verify(envelope, keys, Architecture, CurrentVersion, false).Version) <= UpdateContract.NormalizeVersion(CurrentVersion)) return null;
                    // The raw JSON is returned so that DownloadAsync can verify the same signed
                    // text again.
                    return Tuple.Create(UpdateContract.Verify(envelope, keys, Architecture, CurrentVersion, true), json);
                }
            }
        }

        private static async Task<string> ReadBounded(HttpResponseMessage response, int maximum, CancellationToken cancellation)
        {
            // A declared length over the maximum fails before reading. The loop below still
            // enforces the limit when the header is missing or wrong.
            if (response.Content.Headers.ContentLength > maximum) throw new InvalidDataException("UpdateInvalid");
            using (var stream = await response.Content.ReadAsStreamAsync())
            using (var body = new MemoryStream())
            {
                var buffer = new byte[4096]; int n; while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, cancellation)) > 0)
                {
                    // With a maximum of 65,536, sixteen 4,096-byte reads fill the buffer exactly,
                    // and one more byte throws.
                    if (body.Length + n > maximum) throw new InvalidDataException("UpdateInvalid");
                    body.Write(buffer, 0, n);
                }
                return System.Text.Encoding.UTF8.GetString(body.ToArray());
            }
        }
        public async Task<string> DownloadAsync(UpdateManifest manifest, string signedJson)
        {
            var envelope = UpdateContract.Read<SignedLicense>(signedJson);
            var verified = UpdateContract.Verify(envelope, PublisherTrust.LoadDeploymentKeys(Path.Combine(installation, "publisher-public-keys.json")), Architecture, CurrentVersion, true);
            // Each download gets its own GUID-named directory, and CreateNew below will not
            // overwrite an existing package.
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Almefen", "Updates", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory); string file = Path.Combine(directory, "package.zip");
            using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var client = new HttpClient(handler))
            {
                client.Timeout = TimeSpan.FromMinutes(10);
                using (HttpResponseMessage response = await client.GetAsync(UpdateContract.ValidateUrl(verified.PackageUrl), HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                {
                    response.EnsureSuccessStatusCode();
                    // A Content-Length that differs from the signed size aborts before any bytes
                    // are written.
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != verified.Size) throw new InvalidDataException("UpdateInvalid");
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // Counting bytes as they arrive stops a body larger than the signed size
                        // part-way through. The check after the loop catches a body that ends
                        // short.
                        var buffer = new byte[81920]; long size = 0; int n; while ((n = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
                        { size += n; if (size > verified.Size) throw new InvalidDataException("UpdateInvalid"); await output.WriteAsync(buffer, 0, n, timeout.Token); }
                        output.Flush(true);
                        if (size != verified.Size) throw new InvalidDataException("UpdateInvalid");
                    }
                }
            }
            // The digest is compared ignoring case, so upper-case and lower-case hex both match.
            if (!string.Equals(UpdateContract.Hash(file), verified.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("UpdateInvalid");
            // The signed manifest is kept beside the package.
            File.WriteAllText(Path.Combine(directory, "manifest.json"), signedJson);
            return file;
        }
    }
}
