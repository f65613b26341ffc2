/*
 * Exercises backup creation, inspection and restore in a folder beside the workspace, which the
 * finally block deletes. An encrypted archive must record a successful history entry and open only
 * with its passphrase. Decrypting onto an existing file must fail without touching that file. An
 * unencrypted archive restores into a new workspace folder, and one flipped byte makes inspection
 * fail.
 */
using System;
using System.IO;
using System.Linq;
using Almefen.Infrastructure.Backup;
using Xunit;

namespace Almefen.Tests;

public class BackupTests
{
    [Fact]
    public void EncryptedBackupIsVerifiedRecordedAndRestoredOnlyWithItsPassword()
    {
        using var w = new Workspace();
        var backup = new BackupService(w.Paths, w.Sqlite, w.Logger, "1.0.0", w.Security) { Features = w.Features };
        // The archive folder sits next to the workspace root rather than under it, and its name is
        // derived from the root's folder name.
        string archives = Path.Combine(w.Root, "..", Path.GetFileName(w.Root) + "-archives");
        Directory.CreateDirectory(archives);
        try
        {
            var created = backup.Create(archives, "Une phrase de passe");
            Assert.True(created.Encrypted && File.Exists(created.Path));
            Assert.Equal("Success", backup.History().Single().Status);
            var inspection = backup.Inspect(created.Path, "Une phrase de passe");
            Assert.Equal("Société TEST", inspection.Company);
            Assert.ThrowsAny<Exception>(() => backup.Inspect(created.Path, "mauvais"));
            string existing = Path.Combine(archives, "existing.zip");
            File.WriteAllText(existing, "garder");
            // Decrypt must refuse a target that already exists; the next assertion checks that the
            // file still holds its old content.
            Assert.ThrowsAny<IOException>(() => BackupEncryption.Decrypt(created.Path, existing, "Une phrase de passe"));
            Assert.Equal("garder", File.ReadAllText(existing));

            var plain = backup.Create(archives, null);
            string restored = Path.Combine(archives, "restored");
            VerifiedWorkspaceBackup.RestoreToNewWorkspace(plain.Path, restored);
            Assert.True(File.Exists(Path.Combine(restored, "Data", "almefen.db")));

            byte[] bytes = File.ReadAllBytes(plain.Path);
            // XOR with 0xFF flips every bit of the middle byte, which corrupts the archive body
            // without changing its length.
            bytes[bytes.Length / 2] ^= 0xFF;
            string tampered = Path.Combine(archives, "tampered.zip");
            File.WriteAllBytes(tampered, bytes);
            Assert.ThrowsAny<Exception>(() => backup.Inspect(tampered, null));
        }
        finally { Directory.Delete(archives, true); }
    }
}
