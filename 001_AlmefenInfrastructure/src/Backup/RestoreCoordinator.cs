/*
 * Finishes or rolls back a restore that swaps a staged folder in for the live workspace, steered
 * by a JSON journal stored beside the workspace. The journal holds an id, a phase and the expected
 * size and SHA-256 of each file. The stage, previous and journal paths are all derived from the
 * workspace path and that id. Recover checks the stage, moves the old workspace aside, installs
 * the stage, rechecks it, writes one audit row and deletes the journal. It rewrites the phase
 * between steps so that a rerun after a crash resumes from what is on disk.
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

namespace Almefen.Infrastructure.Backup
{
    public static class RestoreCoordinator
    {
        /// <summary>
        /// The journal is a sibling file rather than part of the workspace, so it stays put while
        /// the workspace folder is moved; for example, Work gives Work.restore.json.
        /// </summary>
        public static string JournalPath(string workspace) { return Path.GetFullPath(workspace) + ".restore.json"; }
        /// <summary>
        /// CheckedId accepts only 32 hex digits, so the appended id cannot add separators or dots.
        /// </summary>
        public static string StagePath(string workspace, string id) { return Path.GetFullPath(workspace) + ".restore-" + CheckedId(id); }
        public static string PreviousPath(string workspace, string id) { return Path.GetFullPath(workspace) + ".previous-" + CheckedId(id); }
        private static string CheckedId(string id) { Guid value; if (!Guid.TryParseExact(id, "N", out value)) throw new InvalidDataException("BackupInvalid"); return id; }
        public static void Write(string workspace, RestoreJournal journal) { AtomicJson(JournalPath(workspace), journal); }
        /// <summary>
        /// Writes a uniquely named temp file, flushes it to disk, then swaps it over the target, so
        /// the target is only ever replaced by a fully written file. After a successful swap the
        /// temp is gone, so the finally deletes it only when something failed.
        /// </summary>
        internal static void AtomicJson(string file, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream)) { writer.Write(JsonConvert.SerializeObject(value)); writer.Flush(); stream.Flush(true); }
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Returns true only after the installed workspace passed its checks and the audit row was
        /// written. Returns false when there is no journal or after rolling back to the previous
        /// workspace, and throws when neither outcome is reachable.
        /// </summary>
        public static bool Recover(string workspace, Action<string> checkpoint = null)
        {
            // The path is normalised first because every derived path and the VerifyFiles parent
            // walk compare against this exact string.
            workspace = Path.GetFullPath(workspace); var journalPath = JournalPath(workspace); if (!File.Exists(journalPath)) return false; if (new FileInfo(journalPath).Length > 16 * 1024 * 1024) throw new InvalidDataException("BackupInvalid");
            var journal = JsonConvert.DeserializeObject<RestoreJournal>(File.ReadAllText(journalPath), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 16 }); if (journal == null || journal.Files == null || journal.Files.Count == 0 || journal.Files.Count > 100000 || !new[] { "Ready", "OldMoved", "Installed", "Validated" }.Contains(journal.Phase)) throw new InvalidDataException("BackupInvalid");
            var stage = StagePath(workspace, journal.Id); var previous = PreviousPath(workspace, journal.Id);
            // A stage that still exists means it was never installed, whatever phase the journal
            // records.
            if (Directory.Exists(stage))
            {
                try { VerifyFiles(stage, journal.Files); }
                catch (InvalidDataException)
                {
                    // If the old workspace was already moved aside, it is moved back. If the
                    // workspace stands and nothing was moved aside, the journal is dropped and the
                    // stage is left in place.
                    if (!Directory.Exists(workspace) && Directory.Exists(previous)) Directory.Move(previous, workspace);
                    if (Directory.Exists(workspace) && !Directory.Exists(previous)) { File.Delete(journalPath); return false; }
                    throw;
                }
                if (Directory.Exists(workspace))
                {
                    if (Directory.Exists(previous)) throw new InvalidDataException("BackupRecoveryConflict");
                    Directory.Move(workspace, previous);
                    if (checkpoint != null) checkpoint("OldMoved");
                }
                // OldMoved is recorded before the stage moves in, so a crash between the two moves
                // leaves a journal that the else branch can resolve.
                journal.Phase = "OldMoved"; Write(workspace, journal); Directory.Move(stage, workspace);
                if (checkpoint != null) checkpoint("Installed");
                journal.Phase = "Installed"; Write(workspace, journal);
            }
            else
            {
                if (!Directory.Exists(workspace)) { if (Directory.Exists(previous)) { Directory.Move(previous, workspace); File.Delete(journalPath); return false; } throw new InvalidDataException("BackupRecoveryConflict"); }
                // Ready means no step was recorded, yet the stage is gone; with no previous folder
                // to fall back on, this state is refused.
                if (journal.Phase == "Ready" && !Directory.Exists(previous)) throw new InvalidDataException("BackupRecoveryConflict");
            }
            // In the Validated phase the database is skipped, because the audit insert below may
            // have changed it since its hash was checked.
            try { VerifyFiles(workspace, journal.Phase == "Validated" ? journal.Files.Where(f => f.Path != "Data/almefen.db") : journal.Files);
            }
            catch (InvalidDataException) {
                if (!Directory.Exists(previous)) throw;
                // The rejected workspace is kept as a .failed- sibling instead of being deleted,
                // and the previous workspace is moved back.
                var failed = workspace + ".failed-" + CheckedId(journal.Id); if (Directory.Exists(failed)) throw new InvalidDataException("BackupRecoveryConflict");
                Directory.Move(workspace, failed); Directory.Move(previous, workspace); File.Delete(journalPath); return false;
            }
            journal.Phase = "Validated"; Write(workspace, journal); if (checkpoint != null) checkpoint("Validated");
            // The NOT EXISTS guard stops a rerun after a crash past the insert from logging the
            // same restore id twice.
            using (var conn = new SqliteConnectionFactory(new RestorePaths(workspace)).Open(false, false)) { DatabaseIntegrity.Verify(conn); using (var cmd = SqliteCommands.Create(conn, "INSERT INTO AuditLog(OccurredAt,Actor,Action,EntityName,EntityId,NewValue,Workstation) SELECT @date,@actor,'RestoreBackup','Backup',@id,@value,@station WHERE NOT EXISTS(SELECT 1 FROM AuditLog WHERE Action='RestoreBackup' AND EntityId=@id);")) { SqliteCommands.Add(cmd, "@date", SqliteCommands.Utc(DateTime.UtcNow)); SqliteCommands.Add(cmd, "@actor", journal.Actor ?? "System"); SqliteCommands.Add(cmd, "@id", journal.Id); SqliteCommands.Add(cmd, "@value", "Verified workspace restored"); SqliteCommands.Add(cmd, "@station", Environment.MachineName); cmd.ExecuteNonQuery(); } }
            if (checkpoint != null) checkpoint("Audited");
            File.Delete(journalPath); return true;
        }
        /// <summary>
        /// The workspace must be a full path without a trailing separator, because the prefix test
        /// and the parent walk compare against it as is. Each file must resolve inside it, exist,
        /// and match its size and hash, and neither the file nor any folder up to the workspace may
        /// be a reparse point. For example, Assets/logo.png resolves to Assets\logo.png under the
        /// workspace.
        /// </summary>
        public static void VerifyFiles(string workspace, IEnumerable<BackupFile> files)
        {
            if ((File.GetAttributes(workspace) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("BackupInvalid");
            foreach (var file in files)
            {
                if (file == null || string.IsNullOrWhiteSpace(file.Path)) throw new InvalidDataException("BackupInvalid");
                var path = Path.GetFullPath(Path.Combine(workspace, file.Path.Replace('/', Path.DirectorySeparatorChar)));
                if (!path.StartsWith(workspace + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(path) || new FileInfo(path).Length != file.Size || HashFile(path) != file.Sha256) throw new InvalidDataException("BackupInvalid");
                for (var parent = Path.GetDirectoryName(path); parent != workspace; parent = Path.GetDirectoryName(parent)) if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("BackupInvalid");
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("BackupInvalid");
            }
        }
        /// <summary>
        /// Produces 64 lowercase hex digits without dashes, the form the journal's Sha256 values
        /// are compared against.
        /// </summary>
        public static string HashFile(string file) { using (var stream = File.OpenRead(file)) using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant(); }
    }
    /// <summary>
    /// Lets the connection factory be built for any folder, so Recover can open the installed
    /// database; InstallationDirectory is the workspace's parent.
    /// </summary>
    internal sealed class RestorePaths : IApplicationPaths { public RestorePaths(string directory) { WorkspaceDirectory = directory; } public string WorkspaceDirectory { get; } public string DataDirectory { get { return Path.Combine(WorkspaceDirectory, "Data"); } } public string AssetsDirectory { get { return Path.Combine(WorkspaceDirectory, "Assets"); } } public string TemplatesDirectory { get { return Path.Combine(WorkspaceDirectory, "Templates"); } } public string SettingsDirectory { get { return Path.Combine(WorkspaceDirectory, "Settings"); } } public string LogsDirectory { get { return Path.Combine(WorkspaceDirectory, "Logs"); } } public string InstallationDirectory { get { return Path.GetDirectoryName(WorkspaceDirectory); } } public void EnsureDirectories() { foreach (var directory in new[] { DataDirectory, AssetsDirectory, TemplatesDirectory, SettingsDirectory, LogsDirectory }) Directory.CreateDirectory(directory); } }
}
