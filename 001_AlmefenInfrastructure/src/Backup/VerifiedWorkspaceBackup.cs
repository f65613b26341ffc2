/*
 * Creates, checks and restores zip backups holding a SQLite snapshot of the database plus the
 * Assets, Templates and Settings folders. A manifest in each backup lists every file's path, size
 * and SHA-256. Create snapshots the database under the factory's write gate, archives the files
 * and writes the manifest last. It then runs Verify on the finished temp archive before moving it
 * to its final name. RestoreToNewWorkspace verifies first, then extracts only the listed files
 * into a fresh folder that is renamed into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Infrastructure.SQLite;
using System.Data.SQLite;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Almefen.Infrastructure.Backup
{
    public sealed class VerifiedWorkspaceBackup
    {
        private readonly IApplicationPaths paths;
        private readonly SqliteConnectionFactory factory;
        public VerifiedWorkspaceBackup(IApplicationPaths paths, SqliteConnectionFactory factory)
        {
            this.paths = paths ?? throw new ArgumentNullException("paths");
            this.factory = factory ?? throw new ArgumentNullException("factory");
        }
        /// <summary>
        /// Returns the full path of the written backup. By default the backup goes in the
        /// workspace's Recovery folder, which is never archived because only three folders are
        /// copied. File.Move throws if the destination already exists, and the finally removes the
        /// snapshot and any leftover temp archive.
        /// </summary>
        public string Create(int schemaVersion, string applicationVersion, string destination = null)
        {
            // Holding the write gate for the whole run keeps writers that take the same gate out
            // until the archive is done.
            lock (factory.WriteGate)
            {
                var recovery = Path.Combine(paths.WorkspaceDirectory, "Recovery");
                Directory.CreateDirectory(recovery);
                var id = Guid.NewGuid().ToString("N");
                if (destination == null) destination = Path.Combine(recovery, "PreMigration_" + DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture) + "_" + id + ".s2backup");
                destination = Path.GetFullPath(destination);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                var temporary = destination + ".tmp";
                var snapshot = Path.Combine(recovery, id + ".db");
                try
                {
                    var company = CreateSnapshot(snapshot);
                    var manifest = new BackupManifest { FormatVersion = 1, BackupId = id, CreatedAt = SqliteCommands.Utc(DateTime.UtcNow), ApplicationVersion = applicationVersion, SchemaVersion = schemaVersion, Company = company, Files = new List<BackupFile>() };
                    using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                    {
                        AddFile(archive, manifest, snapshot, "Data/almefen.db");
                        foreach (var folder in new[] { "Assets", "Templates", "Settings" })
                        {
                            var directory = Path.Combine(paths.WorkspaceDirectory, folder);
                            if (!Directory.Exists(directory)) continue;
                            // For example, ...\Assets\img\a.png under the folder ...\Assets
                            // becomes Assets/img/a.png; the +1 drops the separator.
                            foreach (var file in EnumerateSafeFiles(directory)) AddFile(archive, manifest, file, folder + "/" + file.Substring(directory.Length + 1).Replace('\\', '/'));
                        }
                        // The manifest goes last so its list is complete. It does not list itself,
                        // which is why Verify expects exactly one entry more than the list.
                        using (var writer = new StreamWriter(archive.CreateEntry("manifest.json", CompressionLevel.Optimal).Open(), new UTF8Encoding(false))) writer.Write(JsonConvert.SerializeObject(manifest, Formatting.Indented));
                    }
                    // Verifying the temp archive applies the total-size and schema checks, which
                    // AddFile does not, before anything exists under the final name.
                    Verify(temporary);
                    File.Move(temporary, destination);
                    return destination;
                }
                finally { if (File.Exists(snapshot)) File.Delete(snapshot); if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        /// <summary>
        /// Copies the live database with SQLite's online backup, 128 pages per step with a 20 ms
        /// retry sleep. The callback returns false once 30 seconds pass, which stops the copy, and
        /// the flag tells that stop apart from completion. The method returns the company's legal
        /// name read from the checked copy.
        /// </summary>
        private string CreateSnapshot(string destination)
        {
            using (var source = factory.Open(true, false))
            {
                var builder = new SQLiteConnectionStringBuilder { DataSource = destination, Version = 3, Pooling = false };
                using (var target = new SQLiteConnection(builder.ConnectionString))
                {
                    target.Open();
                    var timer = System.Diagnostics.Stopwatch.StartNew();
                    var expired = false;
                    source.BackupDatabase(target, "main", "main", 128, (c, s, d, ds, p, r, ps, retry) => { expired = timer.Elapsed > TimeSpan.FromSeconds(30); return !expired; }, 20);
                    if (expired) throw new DatabaseException("SQLite snapshot timed out.");
                    DatabaseIntegrity.Verify(target);
                    using (var command = SqliteCommands.Create(target, "SELECT LegalName FROM Company WHERE Id=1;")) return Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }
        /// <summary>
        /// The walk is lazy, so a reparse point throws partway through archiving, inside Create's
        /// try, and the partial temp archive is removed. Each subfolder is checked at the start of
        /// its own recursive call.
        /// </summary>
        private static IEnumerable<string> EnumerateSafeFiles(string directory)
        {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new DatabaseException("Backup source contains a reparse point.");
            foreach (var file in Directory.GetFiles(directory)) { if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new DatabaseException("Backup source contains a reparse point."); yield return file; }
            foreach (var child in Directory.GetDirectories(directory)) foreach (var file in EnumerateSafeFiles(child)) yield return file;
        }
        /// <summary>
        /// The limits are 4 GiB per file and 20 GiB in total.
        /// </summary>
        private const long MaximumFileBytes = 4L * 1024 * 1024 * 1024, MaximumTotalBytes = 20L * 1024 * 1024 * 1024;
        /// <summary>
        /// The file is copied, rewound and hashed through one handle that shares read access only,
        /// so the manifest describes the bytes that were archived. The count check runs before each
        /// add, which caps a backup at 100000 files.
        /// </summary>
        private static void AddFile(ZipArchive archive, BackupManifest manifest, string file, string relative)
        {
            ValidatePath(relative);
            using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (source.Length > MaximumFileBytes || manifest.Files.Count >= 100000) throw new DatabaseException("Backup exceeds configured limits.");
                using (var target = archive.CreateEntry(relative, CompressionLevel.Optimal).Open()) source.CopyTo(target);
                source.Position = 0; manifest.Files.Add(new BackupFile { Path = relative, Size = source.Length, Sha256 = Hash(source) });
            }
        }
        /// <summary>
        /// Checks run from cheap to costly: manifest shape, then each path, duplicates ignoring
        /// case, a checked running total, entry length, and finally a hash read capped at the
        /// declared size. The database is copied to a temp file and opened read-only. Its highest
        /// SchemaMigration version, or 0 when the table is empty, must equal the manifest's, so an
        /// empty table always fails.
        /// </summary>
        public static BackupManifest Verify(string backupPath)
        {
            var snapshot = Path.Combine(Path.GetTempPath(), "Almefen-verify-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                using (var archive = ZipFile.OpenRead(backupPath))
                {
                    var manifest = ReadManifest(archive); long total = 0; var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var file in manifest.Files)
                    {
                        if (file == null || file.Path == null) throw new DatabaseException("Invalid file manifest.");
                        ValidatePath(file.Path); if (!names.Add(file.Path) || file.Size < 0 || file.Size > MaximumFileBytes) throw new DatabaseException("Invalid or duplicate backup file."); total = checked(total + file.Size); if (total > MaximumTotalBytes) throw new DatabaseException("Backup exceeds configured limits.");
                        var entry = archive.GetEntry(file.Path); if (entry == null || entry.Length != file.Size) throw new DatabaseException("Backup entry size does not match its manifest.");
                        using (var stream = entry.Open()) if (!string.Equals(Hash(stream, file.Size), file.Sha256, StringComparison.Ordinal)) throw new DatabaseException("Backup checksum verification failed.");
                    }
                    // Every listed path was found and ValidatePath rejects manifest.json as a
                    // listed path, so equal counts leave no room for an unlisted entry.
                    if (!names.Contains("Data/almefen.db") || archive.Entries.Count != names.Count + 1) throw new DatabaseException("Backup contains missing or unlisted files.");
                    using (var source = archive.GetEntry("Data/almefen.db").Open()) using (var target = new FileStream(snapshot, FileMode.CreateNew, FileAccess.Write)) source.CopyTo(target);
                    var builder = new SQLiteConnectionStringBuilder { DataSource = snapshot, Version = 3, ReadOnly = true, FailIfMissing = true, Pooling = false };
                    using (var connection = new SQLiteConnection(builder.ConnectionString))
                    {
                        connection.Open();
                        DatabaseIntegrity.Verify(connection);
                        using (var command = SqliteCommands.Create(connection, "SELECT COALESCE(MAX(Version),0) FROM SchemaMigration;"))
                            if (Convert.ToInt32(command.ExecuteScalar()) != manifest.SchemaVersion) throw new DatabaseException("Backup schema version does not match its manifest.");
                    }
                    return manifest;
                }
            }
            finally { if (File.Exists(snapshot)) File.Delete(snapshot); }
        }
        private static BackupManifest ReadManifest(ZipArchive archive)
        {
            // The value 100001 allows the maximum of 100000 files plus the manifest; the 16 MiB
            // cap uses the entry's declared uncompressed length.
            if (archive.Entries.Count > 100001) throw new DatabaseException("Backup has too many entries.");
            var entry = archive.GetEntry("manifest.json"); if (entry == null || entry.Length > 16 * 1024 * 1024) throw new DatabaseException("Backup manifest is missing or too large.");
            BackupManifest manifest; using (var reader = new StreamReader(entry.Open(), Encoding.UTF8)) manifest = JsonConvert.DeserializeObject<BackupManifest>(reader.ReadToEnd(), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 16 });
            if (manifest == null || manifest.FormatVersion != 1 || manifest.SchemaVersion < 1 || manifest.Files == null || manifest.Files.Count == 0 || manifest.Files.Count > 100000 || string.IsNullOrWhiteSpace(manifest.BackupId) || string.IsNullOrWhiteSpace(manifest.ApplicationVersion)) throw new DatabaseException("Unsupported or invalid backup manifest.");
            return manifest;
        }
        /// <summary>
        /// Any existing file or folder at the destination is refused. Extraction goes into a
        /// dot-prefixed sibling in the same parent, so the final step is a rename on one volume,
        /// and on failure the finally removes the partial folder.
        /// </summary>
        public static void RestoreToNewWorkspace(string backupPath, string destination)
        {
            destination = Path.GetFullPath(destination);
            if (Directory.Exists(destination) || File.Exists(destination)) throw new DatabaseException("Technical restore only accepts a new workspace; existing data is never overwritten.");
            var parent = Path.GetDirectoryName(destination); Directory.CreateDirectory(parent); var temporary = Path.Combine(parent, ".almefen-restore-" + Guid.NewGuid().ToString("N"));
            // The backup stays open with read-only sharing from verification through extraction,
            // so it cannot be rewritten in between; the archive below leaves this stream open.
            using (var input = new FileStream(backupPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var manifest = Verify(backupPath);
                try
                {
                    Directory.CreateDirectory(temporary);
                    using (var archive = new ZipArchive(input, ZipArchiveMode.Read, true))
                    {
                        foreach (var file in manifest.Files)
                        {
                            var output = Path.GetFullPath(Path.Combine(temporary, file.Path.Replace('/', Path.DirectorySeparatorChar))); if (!output.StartsWith(temporary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new DatabaseException("Backup path escapes its destination."); Directory.CreateDirectory(Path.GetDirectoryName(output));
                            using (var source = archive.GetEntry(file.Path).Open()) using (var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write)) source.CopyTo(target);
                        }
                    }
                    Directory.Move(temporary, destination);
                }
                finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
            }
        }
        /// <summary>
        /// Accepts only slash-separated relative paths that are exactly the database path or start
        /// with Assets/, Templates/ or Settings/, matched case-sensitively. Each segment must be
        /// non-blank, not . or .., not a device name, free of invalid characters, and must not end
        /// in a dot or space. For example, Assets/img/a.png passes, while Assets/../x,
        /// Assets/aux.txt, assets/x and Logs/a.txt fail.
        /// </summary>
        private static void ValidatePath(string path)
        {
            var segments = path.Split('/');
            if (path.Contains("\\") || path.Contains(":") || path.StartsWith("/", StringComparison.Ordinal) || segments.Any(segment => string.IsNullOrWhiteSpace(segment) || segment == "." || segment == ".." || IsDeviceName(segment) || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || segment.EndsWith(".", StringComparison.Ordinal) || segment.EndsWith(" ", StringComparison.Ordinal)) || (path != "Data/almefen.db" && !path.StartsWith("Assets/", StringComparison.Ordinal) && !path.StartsWith("Templates/", StringComparison.Ordinal) && !path.StartsWith("Settings/", StringComparison.Ordinal))) throw new DatabaseException("Unsafe or unsupported backup path.");
        }
        /// <summary>
        /// Uses the part before the first dot, uppercased: com1.txt gives COM1 and matches, while
        /// COM0 and CON1 do not.
        /// </summary>
        private static bool IsDeviceName(string segment) { var name = segment.Split('.')[0].ToUpperInvariant(); return name == "CON" || name == "PRN" || name == "AUX" || name == "NUL" || (name.Length == 4 && (name.StartsWith("COM", StringComparison.Ordinal) || name.StartsWith("LPT", StringComparison.Ordinal)) && name[3] >= '1' && name[3] <= '9'); }
        /// <summary>
        /// Without an expected size, reading is capped at MaximumFileBytes. With one, it throws as
        /// soon as more bytes arrive than declared, or after the loop if fewer arrived: a declared
        /// 10 with 12 present throws on the first read, and with 8 present it throws at the end.
        /// </summary>
        private static string Hash(Stream stream, long? expectedSize = null)
        {
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[81920]; long read = 0; int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { checked { read += count; } if (read > (expectedSize ?? MaximumFileBytes)) throw new DatabaseException("Decompressed file exceeds its declared size."); sha.TransformBlock(buffer, 0, count, buffer, 0); }
                if (expectedSize != null && read != expectedSize.Value) throw new DatabaseException("Decompressed file size does not match its manifest.");
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
