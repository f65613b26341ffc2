/*
 * Installs a verified update package while keeping a journal so an interrupted or unwanted update
 * can be rolled back. Prepare extracts and checks the zip into a new sibling folder beside the
 * target, carries over the publisher key file, copies the workspace folder to a backup, and saves
 * the journal beside the target. Install swaps the target aside and the staged folder into its
 * place, then records AwaitingHealth; Commit records success. Recover reads the journal and,
 * unless it is final, puts the previous install back and restores the workspace from its backup.
 * Save writes every journal state through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

namespace Almefen.Licensing.Updates
{
    /// <summary>
    /// Holds the absolute paths for one update; State takes Prepared, AwaitingHealth, Committed,
    /// RollingBack or RolledBack in this code.
    /// </summary>
    [DataContract]
    public sealed class UpdateJournal
    {
        [DataMember] public string Target { get; set; }
        [DataMember] public string Workspace { get; set; }
        [DataMember] public string Stage { get; set; }
        [DataMember] public string Old { get; set; }
        [DataMember] public string Backup { get; set; }
        [DataMember] public string Failed { get; set; }
        [DataMember] public string State { get; set; }
    }

    public static class UpdateInstaller
    {
        /// <summary>
        /// Recursive copy that refuses reparse points at the source and at every file and
        /// subfolder, so links are never followed. File.Copy without overwrite fails if a
        /// destination file exists, and each copy is re-hashed and compared to its source.
        /// </summary>
        public static void CopyDirectory(string source, string destination)
        {
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("UpdateInvalid");
            Directory.CreateDirectory(destination);
            foreach (string file in Directory.GetFiles(source))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("UpdateInvalid");
                string copy = Path.Combine(destination, Path.GetFileName(file));
                File.Copy(file, copy, false);
                if (UpdateContract.Hash(file) != UpdateContract.Hash(copy))
                    throw new InvalidDataException("UpdateCopyFailed");
            }
            foreach (string directory in Directory.GetDirectories(source))
            {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("UpdateInvalid");
                CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
            }
        }

        /// <summary>
        /// The zip's size and hash are checked against the manifest before it is opened, and every
        /// entry is validated before anything is written.
        /// </summary>
        public static void Extract(string zipPath, string destination, UpdateManifest manifest)
        {
            if (new FileInfo(zipPath).Length != manifest.Size ||
                !string.Equals(UpdateContract.Hash(zipPath), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("UpdateInvalid");
            Version expectedVersion;
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Caps the archive at 10,000 entries and 1 GiB of declared uncompressed length.
                if (archive.Entries.Count > 10000 || archive.Entries.Sum(e => e.Length) > 1024L * 1024 * 1024)
                    throw new InvalidDataException("UpdateInvalid");
                foreach (ZipArchiveEntry packageEntry in archive.Entries)
                {
                    string entry = packageEntry.FullName;
                    // Entries must use forward slashes only and be relative. No "." or ".."
                    // segments or colons, no duplicates ignoring case, and no segment ending in a
                    // space or dot, which Windows would trim into a colliding name. 0x400 is the
                    // FileAttributes.ReparsePoint bit.
                    if (entry.Contains("\\") || entry.StartsWith("/", StringComparison.Ordinal) || entry.Split('/').Any(p => p == ".." || p == "." || p.Contains(":")) ||
                        !names.Add(entry) || entry.Split('/').Any(p => p.TrimEnd(' ', '.') != p) || (packageEntry.ExternalAttributes & 0x400) != 0)
                        throw new InvalidDataException("UpdateInvalid");
                    // E.g. destination C:\App.update-x with entry "lib/a.dll" resolves to
                    // C:\App.update-x\lib\a.dll, which starts with the root plus a separator and
                    // passes.
                    string full = Path.GetFullPath(Path.Combine(destination, entry));
                    string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
                    if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("UpdateInvalid");
                }
                // Both executables must sit at the archive root; the check ignores case because
                // names does.
                if (!names.Contains("Almefen.Desktop.exe") || !names.Contains("Almefen.Updater.exe"))
                    throw new InvalidDataException("UpdateInvalid");
                Directory.CreateDirectory(destination);
                foreach (ZipArchiveEntry packageEntry in archive.Entries)
                {
                    string full = Path.Combine(destination, packageEntry.FullName);
                    // Entry names ending in "/" are directory entries.
                    if (packageEntry.FullName.EndsWith("/", StringComparison.Ordinal))
                        Directory.CreateDirectory(full);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(full));
                        packageEntry.ExtractToFile(full);
                    }
                }
                string desktop = Path.Combine(destination, "Almefen.Desktop.exe");
                expectedVersion = new Version(manifest.Version);
                expectedVersion = new Version(expectedVersion.Major, expectedVersion.Minor, expectedVersion.Build,
                    Math.Max(0, expectedVersion.Revision));
                if (FileVersionInfo.GetVersionInfo(desktop).FileVersion != expectedVersion.ToString(4))
                    throw new InvalidDataException("UpdateVersionMismatch");
            }
            string executable = Path.Combine(destination, "Almefen.Desktop.exe");
            using (FileStream source = File.OpenRead(executable))
            using (var reader = new BinaryReader(source))
            {
                // Standard PE layout: the DOS header starts with "MZ", and offset 0x3C holds the
                // position of the PE signature.
                if (reader.ReadUInt16() != 0x5A4D)
                    throw new InvalidDataException("UpdateInvalid");
                source.Position = 0x3C;
                int offset = reader.ReadInt32();
                // The offset must lie past the 0x40-byte DOS header and leave room for the 4-byte
                // signature and the 2-byte machine field.
                if (offset < 0x40 || offset > source.Length - 6)
                    throw new InvalidDataException("UpdateInvalid");
                source.Position = offset;
                if (reader.ReadUInt32() != 0x00004550)
                    throw new InvalidDataException("UpdateInvalid");
                ushort machine = reader.ReadUInt16();
                // 0x8664 is the PE machine code for x64; any other manifest architecture is
                // expected to carry 0x014c, the x86 code.
                if (machine != (manifest.Architecture == "x64" ? 0x8664 : 0x014c))
                    throw new InvalidDataException("UpdateArchitectureMismatch");
            }
        }

        /// <summary>
        /// Flush(true) pushes the bytes to disk before File.Replace or File.Move swaps the file in,
        /// so the journal holds either the old or the new content. FileMode.Create overwrites a
        /// leftover .tmp file.
        /// </summary>
        public static void Save(string file, UpdateJournal journal)
        {
            string temp = file + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(UpdateContract.Write(journal));
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(file))
                File.Replace(temp, file, null);
            else
                File.Move(temp, file);
        }

        /// <summary>
        /// Paths are made absolute and stripped of trailing separators so target + ".update-" + id
        /// names a sibling folder. The target and workspace must both exist, differ, and not
        /// contain each other. The journal is saved last, so Recover finds nothing to roll back
        /// until Prepare completes.
        /// </summary>
        public static UpdateJournal Prepare(string target, string workspace, string zip, UpdateManifest manifest)
        {
            target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
            workspace = Path.GetFullPath(workspace).TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(target) || !Directory.Exists(workspace) ||
                workspace.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                target.StartsWith(workspace + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || target == workspace)
                throw new InvalidDataException("UpdateInvalid");
            // A fresh id per update keeps the sibling names unique, e.g. C:\App gives
            // C:\App.update-<id> and C:\App.previous-<id>.
            string id = Guid.NewGuid().ToString("N");
            var journal = new UpdateJournal
            {
                Target = target,
                Workspace = workspace,
                Stage = target + ".update-" + id,
                Old = target + ".previous-" + id,
                Failed = target + ".failed-" + id,
                Backup = workspace + ".update-backup-" + id,
                State = "Prepared"
            };
            Extract(zip, journal.Stage, manifest);
            // The key file of the current install replaces any copy shipped in the package.
            string keys = Path.Combine(target, "publisher-public-keys.json");
            if (File.Exists(keys))
                File.Copy(keys, System.IO.Path.Combine(journal.Stage, "publisher-public-keys.json"), true);
            CopyDirectory(workspace, journal.Backup);
            Save(target + ".update-journal.json", journal);
            return journal;
        }

        /// <summary>
        /// If the process stops between the two moves, Old exists and Target does not; Recover then
        /// moves Old back. The journal still says Prepared during the moves.
        /// </summary>
        public static void Install(UpdateJournal journal)
        {
            MoveDirectory(journal.Target, journal.Old);
            MoveDirectory(journal.Stage, journal.Target);
            journal.State = "AwaitingHealth";
            Save(journal.Target + ".update-journal.json", journal);
        }

        /// <summary>
        /// Retries after IOException or UnauthorizedAccessException: attempts 0 to 49 sleep 100 ms
        /// and retry, and a failure on attempt 50 propagates, giving 51 tries over about 5 seconds.
        /// </summary>
        static void MoveDirectory(string source, string destination)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Directory.Move(source, destination);
                    return;
                }
                catch (Exception ex) when (attempt < 50 && (ex is IOException || ex is UnauthorizedAccessException))
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Makes Recover return false from now on; the previous-install and backup folders are not
        /// removed here.
        /// </summary>
        public static void Commit(UpdateJournal journal)
        {
            journal.State = "Committed";
            Save(journal.Target + ".update-journal.json", journal);
        }

        /// <summary>
        /// Returns false when there is no journal or it is already Committed or RolledBack, and
        /// true after rolling back. An invalid journal or a different workspace throws before any
        /// folder is touched.
        /// </summary>
        public static bool Recover(string target, string expectedWorkspace = null)
        {
            string journalFile = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + ".update-journal.json";
            if (!File.Exists(journalFile))
                return false;
            UpdateJournal journal = UpdateContract.Read<UpdateJournal>(File.ReadAllText(journalFile));
            ValidateJournal(journal, target);
            if (expectedWorkspace != null &&
                journal.Workspace != Path.GetFullPath(expectedWorkspace).TrimEnd(Path.DirectorySeparatorChar))
                throw new InvalidDataException("UpdateInvalid");
            if (journal.State == "Committed" || journal.State == "RolledBack")
                return false;
            // If neither Old nor Failed exists, Install never moved anything, so the journal is
            // only marked RolledBack and the stage and backup folders stay in place.
            if (Directory.Exists(journal.Old) || Directory.Exists(journal.Failed))
            {
                // RollingBack is saved first, and each step checks which folders exist, so a
                // rollback cut short can be rerun and skips work already done.
                journal.State = "RollingBack";
                Save(journalFile, journal);
                // The new install moves to Failed only once; on a rerun Failed already exists.
                if (Directory.Exists(journal.Old) && Directory.Exists(journal.Target) && !Directory.Exists(journal.Failed))
                    MoveDirectory(journal.Target, journal.Failed);
                if (!Directory.Exists(journal.Target) && Directory.Exists(journal.Old))
                    MoveDirectory(journal.Old, journal.Target);
                // The current workspace is moved aside to ".failed-data". The backup is then
                // copied to a uniquely named folder and moved into place, so the backup itself
                // stays intact and a half-finished copy never sits at the workspace path.
                if (Directory.Exists(journal.Backup))
                {
                    string failed = journal.Backup + ".failed-data";
                    if (Directory.Exists(journal.Workspace) && !Directory.Exists(failed))
                        MoveDirectory(journal.Workspace, failed);
                    if (!Directory.Exists(journal.Workspace))
                    {
                        string restore = journal.Backup + ".restore-stage-" + Guid.NewGuid().ToString("N");
                        CopyDirectory(journal.Backup, restore);
                        MoveDirectory(restore, journal.Workspace);
                    }
                }
            }
            journal.State = "RolledBack";
            Save(journalFile, journal);
            return true;
        }

        /// <summary>
        /// Checks the journal read from disk before Recover acts on it. Target must equal the
        /// normalized target, and Stage, Old and Failed must carry their prefixes and share the
        /// target's parent. Backup must carry its prefix and share the workspace's parent.
        /// Workspace may not equal or nest with target, and no existing folder involved may be a
        /// reparse point. The prefix checks are case-sensitive.
        /// </summary>
        static void ValidateJournal(UpdateJournal journal, string target)
        {
            target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
            if (journal == null || journal.Target != target || !Path.IsPathRooted(journal.Workspace) ||
                journal.Stage == null || !journal.Stage.StartsWith(target + ".update-", StringComparison.Ordinal) ||
                journal.Old == null || !journal.Old.StartsWith(target + ".previous-", StringComparison.Ordinal) ||
                journal.Failed == null || !journal.Failed.StartsWith(target + ".failed-", StringComparison.Ordinal) ||
                journal.Backup == null || !journal.Backup.StartsWith(journal.Workspace + ".update-backup-", StringComparison.Ordinal))
                throw new InvalidDataException("UpdateInvalid");
            var values = new List<string> { journal.Stage, journal.Old, journal.Failed, journal.Backup };
            foreach (string item in values)
            {
                // GetFullPath must return the string unchanged, which rejects relative or
                // non-canonical forms such as paths with forward slashes or "..\" segments.
                if (Path.GetFullPath(item) != item || item.Contains(".."))
                    throw new InvalidDataException("UpdateInvalid");
            }
            var siblings = new List<string> { journal.Stage, journal.Old, journal.Failed };
            foreach (string item in siblings)
            {
                if (Path.GetDirectoryName(item) != Path.GetDirectoryName(target) ||
                    (Directory.Exists(item) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0))
                    throw new InvalidDataException("UpdateInvalid");
            }
            if (Path.GetDirectoryName(journal.Backup) != Path.GetDirectoryName(journal.Workspace) ||
                journal.Workspace == target || journal.Workspace.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                target.StartsWith(journal.Workspace + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("UpdateInvalid");
            foreach (string item in new[] { target, journal.Workspace, journal.Backup })
            {
                if (Directory.Exists(item) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("UpdateInvalid");
            }
        }
    }
}
