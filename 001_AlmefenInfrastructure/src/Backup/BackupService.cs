/*
 * Creates, inspects and stages restores of backup archives for the live workspace. Every public
 * operation holds operationGate, and database snapshots and writes also take factory.WriteGate,
 * always in that order. A backup is snapshotted into a zip under the workspace Recovery folder and
 * verified. It is optionally encrypted to a staged .tmp file, verified again and then moved to its
 * final name. After that the code records history and an audit entry, updates LastSuccessUtc in
 * backup.json and rotates old archives. PrepareRestore extracts and migrates an archive into a
 * stage folder, takes a pre-restore safety copy and writes a restore journal. It then sets
 * MaintenancePending, which stops further automatic runs.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Enums;
using Almefen.Infrastructure.Logging;
using Almefen.Infrastructure.Security;
using Almefen.Infrastructure.SQLite;
using Almefen.Infrastructure.SQLite.Migrations;

namespace Almefen.Infrastructure.Backup
{
    public sealed class BackupService : IBackupService
    {
        private readonly IApplicationPaths paths;
        private readonly SqliteConnectionFactory factory;
        private readonly ISecurityService security;
        private readonly string version;
        private readonly IAppLogger logger;
        /// <summary>
        /// When left null, RunAutomatic does not check the feature and CreateCore always rotates.
        /// </summary>
        public IFeatureService Features { get; set; }
        /// <summary>
        /// Called with "SnapshotReady" once the snapshot zip has passed verification and before any
        /// encryption starts.
        /// </summary>
        private readonly Action<string> checkpoint;
        private string SettingsPath { get { return Path.Combine(paths.SettingsDirectory, "backup.json"); } }
        /// <summary>
        /// A sibling of the workspace folder rather than a file inside it: a workspace at
        /// C:\Data\Ws gives C:\Data\Ws.backup-secret.
        /// </summary>
        private string SecretPath { get { return paths.WorkspaceDirectory + ".backup-secret"; } }
        private readonly object operationGate = new object();
        /// <summary>
        /// Set 15 minutes ahead after an automatic failure so scheduled attempts are skipped until
        /// then. Reset by a successful automatic run or by SaveSettings.
        /// </summary>
        private DateTime retryAfter = DateTime.MinValue;
        public BackupService(IApplicationPaths paths, SqliteConnectionFactory factory, IAppLogger logger, string version, ISecurityService security = null, Action<string> checkpoint = null)
        {
            this.checkpoint = checkpoint; this.paths = paths; this.factory = factory; this.security = security;
            this.logger = logger; this.version = version;
        }
        /// <summary>
        /// With no security service configured, nothing is checked.
        /// </summary>
        private void Demand() { if (security != null) security.Demand("RestoreBackup"); }
        /// <summary>
        /// The first-run path is accepted only while the Company table is empty. Once any company
        /// exists, firstRun=true throws SecurityDenied instead of skipping the permission check.
        /// </summary>
        private void DemandOrFirstRun(bool firstRun)
        {
            if (!firstRun) { Demand(); return; }
            using (var c = factory.Open(true, false))
            using (var cmd = SqliteCommands.Create(c, "SELECT COUNT(*) FROM Company;"))
                if (Convert.ToInt32(cmd.ExecuteScalar()) != 0)
                    throw new UnauthorizedAccessException("SecurityDenied");
        }
        /// <summary>
        /// Without backup.json, only Directory is filled, from the proposed directory in
        /// CompanySetting. A missing row gives an empty string through Convert.ToString, and the
        /// other fields keep their defaults.
        /// </summary>
        private BackupSettings ReadSettings()
        {
            if (!File.Exists(SettingsPath))
            {
                using (var c = factory.Open(true, false))
                using (var cmd = SqliteCommands.Create(c, "SELECT Value FROM CompanySetting WHERE CompanyId=1 AND Key='Backup.ProposedDirectory';"))
                    return new BackupSettings { Directory = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) };
            }
            // The size is checked before reading so an oversized file is never loaded into memory.
            if (new FileInfo(SettingsPath).Length > 64 * 1024)
                throw new InvalidDataException("BackupSettingsInvalid");
            string json = File.ReadAllText(SettingsPath);
            // TypeNameHandling.None stops type names in the JSON from choosing which classes are
            // built, and MaxDepth limits nesting.
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 8 };
            // A file holding only the JSON literal null yields default settings.
            return JsonConvert.DeserializeObject<BackupSettings>(json, settings) ?? new BackupSettings();
        }
        public BackupSettings Settings()
        {
            lock (operationGate)
            {
                Demand();
                return ReadSettings();
            }
        }
        /// <summary>
        /// Needs both the RestoreBackup and EditSettings permissions. An empty or null password
        /// with Encrypted set keeps the stored secret, provided it can still be unprotected.
        /// </summary>
        public void SaveSettings(BackupSettings settings, string encryptionPassword)
        {
            lock (operationGate)
            {
                Demand();
                if (security != null) security.Demand("EditSettings");
                // Both bounds are inclusive: IntervalDays 0 or 366, or RetainCount 0 or 1001, is
                // rejected.
                if (settings == null || settings.IntervalDays < 1 || settings.IntervalDays > 365 ||
                    settings.RetainCount < 1 || settings.RetainCount > 1000)
                    throw new ArgumentException("BackupSettingsInvalid");
                // A JSON round trip gives a separate copy, so the caller's object is not changed
                // by the edits below.
                BackupSettings s = JsonConvert.DeserializeObject<BackupSettings>(JsonConvert.SerializeObject(settings));
                s.Directory = ValidateDestination(s.Directory);
                // The last success time always comes from the stored settings, so callers cannot
                // move the schedule.
                s.LastSuccessUtc = ReadSettings().LastSuccessUtc;
                // Turning on either scheduled or on-close backups needs the automatic-backup
                // feature.
                if (s.Automatic || s.OnClose) FeaturePolicy.Demand(Features, Feature.BackupAutomatic);
                if (s.Encrypted)
                {
                    if (!string.IsNullOrEmpty(encryptionPassword))
                    {
                        BackupEncryption.ValidatePassword(encryptionPassword);
                        byte[] plain = Encoding.UTF8.GetBytes(encryptionPassword);
                        try
                        {
                            // DPAPI with CurrentUser scope: only the same Windows user can
                            // unprotect the secret later.
                            byte[] protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                            AtomicBytes(SecretPath, protectedBytes);
                        }
                        finally { Array.Clear(plain, 0, plain.Length); }
                    }
                    else if (ReadSecret() == null)
                        throw new ArgumentException("BackupPasswordRequired");
                }
                // The settings are written before the secret is deleted. If that delete fails, the
                // new settings are already saved.
                RestoreCoordinator.AtomicJson(SettingsPath, s);
                // Switching encryption off removes the stored password.
                if (!s.Encrypted && File.Exists(SecretPath)) File.Delete(SecretPath);
                // A new configuration gets an immediate chance to run instead of waiting out an
                // earlier failure's delay.
                retryAfter = DateTime.MinValue;
                Audit("BackupSettings", "Configuration");
            }
        }
        /// <summary>
        /// Writes a uniquely named temp file in the target's folder and flushes it to disk, then
        /// replaces or moves it over the target. Readers see either the old or the new complete
        /// file. The finally block removes the temp file if the swap did not happen.
        /// </summary>
        private static void AtomicBytes(string file, byte[] bytes)
        {
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Returns null when no secret exists or when DPAPI cannot unprotect it, for example for
        /// another Windows user. Callers turn that null into BackupPasswordRequired.
        /// </summary>
        private string ReadSecret()
        {
            if (!File.Exists(SecretPath)) return null;
            if (new FileInfo(SecretPath).Length > 8192) throw new InvalidDataException("BackupPasswordRequired");
            try
            {
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(SecretPath), null, DataProtectionScope.CurrentUser);
                // The decrypted byte buffer is zeroed, although the returned string still holds
                // the password.
                try { return Encoding.UTF8.GetString(plain); }
                finally { Array.Clear(plain, 0, plain.Length); }
            }
            catch (CryptographicException) { return null; }
        }
        /// <summary>
        /// Requires a rooted path, normalizes it and trims trailing separators. It rejects the
        /// workspace itself and any folder inside it. With workspace C:\Data\Ws, C:\Data\Ws\Backups
        /// is rejected, while C:\Data\Ws2 passes because the prefix test appends a separator.
        /// </summary>
        private string ValidateDestination(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory))
                throw new ArgumentException("BackupDestinationInvalid");
            directory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string active = Path.GetFullPath(paths.WorkspaceDirectory).TrimEnd(Path.DirectorySeparatorChar);
            if (directory.Equals(active, StringComparison.OrdinalIgnoreCase) ||
                directory.StartsWith(active + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("BackupDestinationInvalid");
            return directory;
        }
        /// <summary>
        /// An empty password means use the stored secret, null means an unencrypted archive, and
        /// any other value is used as given.
        /// </summary>
        public BackupResult Create(string destination, string password)
        {
            lock (operationGate)
            {
                Demand();
                if (password == "")
                {
                    password = ReadSecret();
                    if (password == null) throw new ArgumentException("BackupPasswordRequired");
                }
                return CreateCore(destination, password, false);
            }
        }
        /// <summary>
        /// The name combines a UTC timestamp in yyyy-MM-dd_HH-mm-ss form with a 32-hex-digit id.
        /// This keeps names unique and makes them sort by time, and Rotate relies on the
        /// Almefen_Backup_ prefix.
        /// </summary>
        private BackupResult CreateCore(string destination, string password, bool automatic)
        {
            destination = ValidateDestination(destination);
            if (password != null) BackupEncryption.ValidatePassword(password);
            string id = Guid.NewGuid().ToString("N");
            string final = Path.Combine(destination, "Almefen_Backup_" + DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + "_" + id + ".s2backup");
            // The raw snapshot sits inside the workspace Recovery folder. The finally block
            // deletes it whether the backup succeeds or fails.
            string zip = Path.Combine(paths.WorkspaceDirectory, "Recovery", id + ".zip");
            // The staged file is created next to the final name, so the last step is a rename
            // inside the destination folder.
            string staged = final + ".tmp";
            // Read before the try block, so a failure here writes no Failed history row.
            int schema = Schema();
            try
            {
                if (!Directory.Exists(destination))
                    throw new DirectoryNotFoundException("BackupDestinationUnavailable");
                // WriteGate is held only while the snapshot is taken, keeping database writes out
                // of the copy. Verification and encryption happen after it is released.
                lock (factory.WriteGate)
                {
                    // The permission is checked again once the gate is acquired. Automatic runs
                    // skip the check because no user is acting.
                    if (!automatic) Demand();
                    new VerifiedWorkspaceBackup(paths, factory).Create(schema, version, zip);
                }
                BackupManifest manifest = VerifiedWorkspaceBackup.Verify(zip);
                if (checkpoint != null) checkpoint("SnapshotReady");
                if (password != null)
                {
                    // The encrypted output is decrypted back to a temp file and fully verified
                    // before it gets its final name, so a published encrypted archive is known to
                    // open with this password.
                    BackupEncryption.Encrypt(zip, staged, password);
                    using (OpenedArchive verified = OpenArchive(staged, password))
                        VerifiedWorkspaceBackup.Verify(verified.Path);
                    File.Move(staged, final);
                }
                else
                {
                    // Unencrypted snapshots are moved rather than copied and then verified again
                    // at the destination before the final rename.
                    File.Move(zip, staged);
                    VerifiedWorkspaceBackup.Verify(staged);
                    File.Move(staged, final);
                }
                // DateUtc is taken after the final move, so it can be slightly later than the
                // timestamp in the file name.
                var result = new BackupResult { Id = manifest.BackupId, Path = final, DateUtc = DateTime.UtcNow, Encrypted = password != null };
                // Record hashes the final file. Rotate later compares against this checksum before
                // deleting anything.
                Record(result.Id, final, schema, "Success", null);
                Audit(automatic ? "AutomaticBackup" : "CreateBackup", result.Id);
                // Settings are re-read so only LastSuccessUtc changes and the other stored fields
                // are kept.
                var settings = ReadSettings();
                settings.LastSuccessUtc = result.DateUtc;
                RestoreCoordinator.AtomicJson(SettingsPath, settings);
                // A rotation failure is logged but does not turn a verified backup into a failure.
                try { if (Features == null || Features.IsEnabled(Feature.BackupAutomatic)) Rotate(destination, settings.RetainCount); }
                catch (IOException error) { logger.Error("Backup rotation failed; verified archives are retained.", error); }
                catch (UnauthorizedAccessException error) { logger.Error("Backup rotation failed; verified archives are retained.", error); }
                return result;
            }
            catch (Exception error)
            {
                // The failure code is derived from the exception type and written to history, and
                // the original exception is rethrown.
                Record(id, final, schema, "Failed", FailureCode(error));
                throw;
            }
            finally { if (File.Exists(zip)) File.Delete(zip); if (File.Exists(staged)) File.Delete(staged); }
        }
        /// <summary>
        /// Returns the highest applied migration version, which is stored in each archive and
        /// history row.
        /// </summary>
        private int Schema()
        {
            using (var c = factory.Open(true, false))
            using (var cmd = SqliteCommands.Create(c, "SELECT MAX(Version) FROM SchemaMigration;"))
                return Convert.ToInt32(cmd.ExecuteScalar());
        }
        /// <summary>
        /// Opens the archive, decrypting it when needed, and verifies it. It rejects archives whose
        /// schema is newer than the last embedded migration. The source file is read-locked until
        /// the using block ends.
        /// </summary>
        public BackupInspection Inspect(string archive, string password, bool firstRun = false)
        {
            lock (operationGate)
            {
                DemandOrFirstRun(firstRun);
                using (OpenedArchive opened = OpenArchive(archive, password))
                {
                    BackupManifest m = VerifiedWorkspaceBackup.Verify(opened.Path);
                    // Example: an archive at schema 12 while the newest embedded migration is 10
                    // throws BackupNewerVersion.
                    if (m.SchemaVersion > SqlMigration.LoadEmbedded().Last().Version)
                        throw new InvalidDataException("BackupNewerVersion");
                    return Inspection(m, opened.Encrypted);
                }
            }
        }
        private static BackupInspection Inspection(BackupManifest m, bool encrypted)
        {
            return new BackupInspection
            {
                Id = m.BackupId, Company = m.Company, ApplicationVersion = m.ApplicationVersion,
                SchemaVersion = m.SchemaVersion, DateUtc = m.CreatedAt, Files = m.Files.Count, Encrypted = encrypted
            };
        }
        public RestorePreparation PrepareRestore(string archive, string password, bool firstRun = false)
        {
            lock (operationGate)
            {
            DemandOrFirstRun(firstRun);
            // An existing journal means a restore is already staged and waiting for restart, so a
            // second one is refused.
            if (File.Exists(RestoreCoordinator.JournalPath(paths.WorkspaceDirectory)))
                throw new InvalidDataException("BackupRestartRequired");
            string id = Guid.NewGuid().ToString("N");
            string stage = RestoreCoordinator.StagePath(paths.WorkspaceDirectory, id);
            // Becomes true only after the journal is written. Until then, the finally block
            // deletes the stage folder.
            bool startupRequired = false;
            try
            {
                using (OpenedArchive opened = OpenArchive(archive, password))
                {
                    BackupManifest manifest = VerifiedWorkspaceBackup.Verify(opened.Path);
                    if (manifest.SchemaVersion > SqlMigration.LoadEmbedded().Last().Version)
                        throw new InvalidDataException("BackupNewerVersion");
                    VerifiedWorkspaceBackup.RestoreToNewWorkspace(opened.Path, stage);
                    var restorePaths = new RestorePaths(stage);
                    var restoreFactory = new SqliteConnectionFactory(restorePaths);
                    // The restored database gets its own factory and logger so migrating it to the
                    // current version never touches the live workspace.
                    new DatabaseMigrator(restoreFactory, restorePaths, new FileAppLogger(restorePaths.LogsDirectory)).Initialize(version);
                    // TRUNCATE checkpoints the write-ahead log into the main database file and
                    // empties the log, so the hashes taken next cover the whole database.
                    using (var c = restoreFactory.Open(false, false))
                    using (var cmd = SqliteCommands.Create(c, "PRAGMA wal_checkpoint(TRUNCATE);"))
                        cmd.ExecuteNonQuery();
                    // Sizes and hashes are recomputed from the staged files because migration
                    // changes them. Manifest paths use '/' and are mapped to the platform
                    // separator.
                    var files = manifest.Files.Select(f => new BackupFile
                    {
                        Path = f.Path,
                        Size = new FileInfo(Path.Combine(stage, f.Path.Replace('/', Path.DirectorySeparatorChar))).Length,
                        Sha256 = RestoreCoordinator.HashFile(Path.Combine(stage, f.Path.Replace('/', Path.DirectorySeparatorChar)))
                    }).ToList();
                    RestoreCoordinator.VerifyFiles(stage, files);
                    // The safety copy is taken under WriteGate so no write lands mid-snapshot, and
                    // the permission is re-checked at that point.
                    lock (factory.WriteGate)
                    {
                        DemandOrFirstRun(firstRun);
                        // The safety copy goes in a ".recovery" folder beside the workspace, not
                        // inside it.
                        string safety = new VerifiedWorkspaceBackup(paths, factory)
                            .Create(Schema(), version, Path.Combine(paths.WorkspaceDirectory + ".recovery", "PreRestore_" + id + ".s2backup"));
                        Audit("PrepareRestore", manifest.BackupId);
                        // The journal in phase Ready carries the expected file list. Its presence
                        // blocks further PrepareRestore calls.
                        RestoreCoordinator.Write(paths.WorkspaceDirectory, new RestoreJournal
                        {
                            Id = id, Phase = "Ready", Actor = security?.Current?.Username ?? "System", Files = files
                        });
                        startupRequired = true;
                        // Makes RunAutomatic return early from now on.
                        factory.MaintenancePending = true;
                        return new RestorePreparation { Backup = Inspection(manifest, opened.Encrypted), SafetyBackup = safety };
                    }
                }
            }
            finally
            {
                if (!startupRequired && Directory.Exists(stage)) Directory.Delete(stage, true);
            }
            }
        }
        /// <summary>
        /// Returns at most the 100 newest rows by insertion Id. A null Error column maps to null.
        /// </summary>
        public IReadOnlyList<BackupHistoryRecord> History()
        {
            lock (operationGate)
            {
                Demand();
                var rows = new List<BackupHistoryRecord>();
                using (var c = factory.Open(true, false))
                using (var cmd = SqliteCommands.Create(c, "SELECT BackupId,Path,OccurredAt,Status,Error FROM BackupHistory ORDER BY Id DESC LIMIT 100;"))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) rows.Add(new BackupHistoryRecord { Id = r.GetString(0), Path = r.GetString(1), DateUtc = r.GetString(2), Status = r.GetString(3), Error = r.IsDBNull(4) ? null : r.GetString(4) });
                return rows;
            }
        }
        /// <summary>
        /// Returns null when skipped or successful and "BackupAutomaticFailed" when an attempt
        /// fails.
        /// </summary>
        public string RunAutomatic(bool closing = false)
        {
            lock (operationGate)
            {
            // Skipped while a restore is pending, during the retry delay, or when the automatic
            // feature is off.
            if (factory.MaintenancePending || DateTime.UtcNow < retryAfter || (Features != null && !Features.IsEnabled(Feature.BackupAutomatic))) return null;
            BackupSettings s = null;
            bool archiveAttempted = false;
            try
            {
                s = ReadSettings();
                // Closing runs need only OnClose and ignore the interval. Scheduled runs wait for
                // the interval: with IntervalDays 7, a run within 7 days of LastSuccessUtc returns
                // null.
                if (!(closing ? s.OnClose : s.Automatic) || (!closing && s.LastSuccessUtc.HasValue && DateTime.UtcNow < s.LastSuccessUtc.Value.AddDays(s.IntervalDays))) return null;
                string pass = s.Encrypted ? ReadSecret() : null;
                if (s.Encrypted && pass == null) throw new ArgumentException("BackupPasswordRequired");
                // From here on, CreateCore writes its own Failed history row, so the catch block
                // below must not add a second one.
                archiveAttempted = true;
                CreateCore(s.Directory, pass, true);
                retryAfter = DateTime.MinValue;
                return null;
            }
            catch (Exception error)
            {
                // Any failure, including missing settings or password, starts the 15-minute delay.
                retryAfter = DateTime.UtcNow.AddMinutes(15);
                try { logger.Error("Automatic backup failed.", error); } catch (Exception logError) { System.Diagnostics.Trace.WriteLine(logError); }
                if (!archiveAttempted)
                {
                    // The path is "Unconfigured" when the settings could not be read or have no
                    // directory. Errors while recording are only traced.
                    try { Record(Guid.NewGuid().ToString("N"), string.IsNullOrWhiteSpace(s == null ? null : s.Directory) ? "Unconfigured" : s.Directory, Schema(), "Failed", "BackupAutomaticFailed"); }
                    catch (Exception recordError) { System.Diagnostics.Trace.WriteLine(recordError); }
                }
                return "BackupAutomaticFailed";
            }
            }
        }
        /// <summary>
        /// The hash is computed before taking WriteGate. A missing file, such as after a failed
        /// backup, is stored as "Unavailable".
        /// </summary>
        private void Record(string id, string path, int schema, string status, string error)
        {
            string hash = File.Exists(path) ? RestoreCoordinator.HashFile(path) : "Unavailable";
            lock (factory.WriteGate)
            using (var c = factory.Open(false, false))
            using (var cmd = SqliteCommands.Create(c, "INSERT INTO BackupHistory(BackupId,Path,OccurredAt,SchemaVersion,ApplicationVersion,Checksum,Status,Error,CreatedAt,UpdatedAt) VALUES(@id,@path,@date,@schema,@version,@hash,@status,@error,@date,@date);"))
            {
                SqliteCommands.Add(cmd, "@id", id); SqliteCommands.Add(cmd, "@path", path); SqliteCommands.Add(cmd, "@date", SqliteCommands.Utc(DateTime.UtcNow));
                SqliteCommands.Add(cmd, "@schema", schema); SqliteCommands.Add(cmd, "@version", version); SqliteCommands.Add(cmd, "@hash", hash);
                SqliteCommands.Add(cmd, "@status", status); SqliteCommands.Add(cmd, "@error", error); cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// The user and actor come from the S2User and S2Actor SQL functions, with the actor
        /// falling back to 'System'.
        /// </summary>
        private void Audit(string action, string id)
        {
            lock (factory.WriteGate)
            using (var c = factory.Open(false, false))
            using (var cmd = SqliteCommands.Create(c, "INSERT INTO AuditLog(OccurredAt,UserId,Actor,Action,EntityName,EntityId,Workstation) VALUES(@date,S2User(),COALESCE(S2Actor(),'System'),@action,'Backup',@id,@station);"))
            {
                SqliteCommands.Add(cmd, "@date", SqliteCommands.Utc(DateTime.UtcNow)); SqliteCommands.Add(cmd, "@action", action); SqliteCommands.Add(cmd, "@id", id); SqliteCommands.Add(cmd, "@station", Environment.MachineName); cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Only Success history rows are considered, newest first. A file qualifies only if it sits
        /// directly in the destination, exists, has the managed prefix and still matches its
        /// recorded checksum, so altered or foreign files are kept. With retain 3 and five matches,
        /// the two oldest are deleted.
        /// </summary>
        private void Rotate(string destination, int retain)
        {
            if (retain < 1 || retain > 1000) return;
            var files = new List<string>();
            using (var c = factory.Open(true, false))
            using (var cmd = SqliteCommands.Create(c, "SELECT Path,Checksum FROM BackupHistory WHERE Status='Success' ORDER BY Id DESC;"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    string p = r.GetString(0);
                    if (string.Equals(Path.GetDirectoryName(p), destination, StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(p) && Path.GetFileName(p).StartsWith("Almefen_Backup_", StringComparison.Ordinal) &&
                        RestoreCoordinator.HashFile(p) == r.GetString(1)) files.Add(p);
                }
            foreach (string f in files.Skip(retain))
                try { File.Delete(f); }
                catch (IOException error) { logger.Error("Backup rotation could not remove an old managed archive.", error); }
                catch (UnauthorizedAccessException error) { logger.Error("Backup rotation could not remove an old managed archive.", error); }
        }
        /// <summary>
        /// UnauthorizedAccessException is tested first. Any IOException, including
        /// DirectoryNotFoundException, maps to BackupDestinationUnavailable.
        /// </summary>
        private static string FailureCode(Exception error)
        {
            if (error is UnauthorizedAccessException) return "BackupAccessDenied";
            if (error is IOException) return "BackupDestinationUnavailable";
            return "BackupFailed";
        }
        /// <summary>
        /// Ties a usable archive path to its cleanup: disposing releases the source read lock and
        /// deletes the decrypted temp copy, if any.
        /// </summary>
        private sealed class OpenedArchive : IDisposable
        {
            public string Path;
            public bool Encrypted;
            public FileStream Lock;
            public bool Temporary;
            public void Dispose()
            {
                if (Lock != null) Lock.Dispose();
                if (Temporary && File.Exists(Path)) File.Delete(Path);
            }
        }
        private static OpenedArchive OpenArchive(string archive, string password)
        {
            var opened = new OpenedArchive { Path = Path.GetFullPath(archive) };
            try
            {
                // FileShare.Read lets others read the source but blocks writes and deletes while
                // the archive is open.
                opened.Lock = new FileStream(opened.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                opened.Encrypted = BackupEncryption.IsEncrypted(opened.Path);
                if (opened.Encrypted)
                {
                    string source = opened.Path;
                    // Decrypted data goes to a uniquely named zip in the user's temp folder,
                    // marked Temporary so Dispose removes it.
                    opened.Path = Path.Combine(Path.GetTempPath(), "Almefen-decrypt-" + Guid.NewGuid().ToString("N") + ".zip");
                    opened.Temporary = true;
                    BackupEncryption.Decrypt(source, opened.Path, password);
                }
                return opened;
            }
            catch { opened.Dispose(); throw; }
        }
    }
    /// <summary>
    /// Restore state written by PrepareRestore with phase Ready, the acting username or System, and
    /// the staged files with their sizes and hashes.
    /// </summary>
    public sealed class RestoreJournal
    {
        public string Id { get; set; }
        public string Phase { get; set; }
        public string Actor { get; set; }
        public List<BackupFile> Files { get; set; }
    }
}
