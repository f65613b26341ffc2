/*
 * Starts a licence service on a fresh temp folder and checks the Free state: multi cash sessions
 * off and one warehouse. A licence with a fabricated signature is refused, and so is one without
 * the expected fields. A second service on the same file reports the same installation id and is
 * still Free, so refused imports leave the saved state unchanged.
 */
using System;
using System.IO;
using Almefen.Domain.Enums;
using Almefen.Licensing;
using Almefen.Licensing.Entitlements;
using Newtonsoft.Json;
using Xunit;

namespace Almefen.Tests;

public class LicenseTests
{
    [Fact]
    public void NewInstallationIsFreeAndAnUnverifiableLicenceIsRefused()
    {
        string root = Path.Combine(Path.GetTempPath(), "Almefen-Test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            string file = Path.Combine(root, "default.license");
            var license = new LicenseService(file, PublisherTrust.LoadDeploymentKeys(Path.Combine(root, "publisher-public-keys.json")));
            Assert.Equal(LicenseState.Free, license.Rights.State);
            Assert.False(license.IsEnabled(Feature.MultiCashSessionManagement));
            Assert.Equal(1, license.Rights.MaximumWarehouses);
            // The payload is three arbitrary bytes and the signature is 256 zero bytes, so
            // verification under key K1 is expected to fail.
            string forged = JsonConvert.SerializeObject(new SignedLicense { KeyId = "K1",
                PayloadBase64 = Convert.ToBase64String(new byte[] { 1, 2, 3 }), SignatureBase64 = Convert.ToBase64String(new byte[256]) });
            Assert.Equal("LicenseInvalid", Assert.Throws<InvalidDataException>(() => license.Import(forged)).Message);
            // A JSON object with only an unrelated property is refused with the same message as a
            // bad signature.
            Assert.Equal("LicenseInvalid", Assert.Throws<InvalidDataException>(() => license.Import("{\"ClientToken\":\"court\"}")).Message);
            var reloaded = new LicenseService(file, PublisherTrust.LoadDeploymentKeys(Path.Combine(root, "publisher-public-keys.json")));
            Assert.Equal(license.InstallationId, reloaded.InstallationId);
            Assert.Equal(LicenseState.Free, reloaded.Rights.State);
        }
        finally { Directory.Delete(root, true); }
    }
}
