/*
 * Brings the database up to the newest schema version. Initialize holds WriteGate and an exclusive
 * migration.lock file, then reads and verifies the current version from the SchemaMigration
 * history. When a schema already exists it takes a verified backup, and it switches the database
 * to WAL. It then applies each missing script in its own serializable transaction, together with
 * its history row, an integrity check and an audit entry. The script list must be contiguous from
 * version 1, because versions double as list indexes when histories are compared.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Almefen.Application.Contracts;

namespace Almefen.Infrastructure.SQLite.Migrations
{
    public sealed class DatabaseMigrator : IDatabaseInitializer
    {
        private readonly SqliteConnectionFactory factory;
        private readonly IApplicationPaths paths;
        private readonly IAppLogger logger;
        private readonly IReadOnlyList<SqlMigration> migrations;
        /// <summary>
        /// Path of the backup taken by the last Initialize that had work to do; it is null when the
        /// database started without a schema.
        /// </summary>
        public string LastBackupPath { get; private set; }

        public DatabaseMigrator(SqliteConnectionFactory factory, IApplicationPaths paths, IAppLogger logger, IReadOnlyList<SqlMigration>? migrations = null)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
            this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.migrations = migrations ?? SqlMigration.LoadEmbedded();
            // Each version must equal its index plus one; for example, 1,2,4 fails at index 2,
            // where 4 is not 3.
            if (this.migrations.Count == 0 || this.migrations.Where((value, index) => value.Version != index + 1).Any())
                throw new ArgumentException("Migrations must be ordered, contiguous and start at version 1.", nameof(migrations));
        }

        public int Initialize(string applicationVersion)
        {
            if (string.IsNullOrWhiteSpace(applicationVersion)) throw new ArgumentException("An application version is required.", nameof(applicationVersion));
            lock (factory.WriteGate)
            {
                Directory.CreateDirectory(paths.DataDirectory);
                // Opening migration.lock with FileShare.None stops a second process from migrating
                // at the same time; the handle is held until the method returns.
                using (new FileStream(Path.Combine(paths.DataDirectory, "migration.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    // Throws rather than returning when the file is unrecognized, damaged or
                    // newer, so nothing below runs on such a database.
                    int current = InspectCurrentVersion();
                    int latest = migrations.Last().Version;
                    if (current == latest) return current;
                    // Reset so that a failure message below reflects this run; it stays null when
                    // there was no schema to back up.
                    LastBackupPath = null!;
                    if (current > 0)
                    {
                        LastBackupPath = new Almefen.Infrastructure.Backup.VerifiedWorkspaceBackup(paths, factory).Create(current, applicationVersion, null);
                        logger.Information("Verified pre-migration backup: " + LastBackupPath);
                    }

                    using (var connection = factory.Open(allowCreate: true))
                    {
                        using (var command = SqliteCommands.Create(connection, "PRAGMA journal_mode=WAL;"))
                            if (!string.Equals(Convert.ToString(command.ExecuteScalar()), "wal", StringComparison.OrdinalIgnoreCase))
                                throw new DatabaseException("SQLite WAL could not be enabled.");

                        // Each pending script commits on its own, so if step 3 of 1..5 fails,
                        // steps 1 and 2 stay applied and the next Initialize resumes at 3.
                        foreach (var migration in migrations.Where(value => value.Version > current))
                        {
                            using (var transaction = connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
                            {
                                try
                                {
                                    // The script and its history row share one transaction, so the
                                    // history row exists only if the script ran.
                                    using (var command = SqliteCommands.Create(connection, migration.Sql, transaction)) command.ExecuteNonQuery();
                                    using (var command = SqliteCommands.Create(connection,
                                        "INSERT INTO SchemaMigration(Version,Checksum,ApplicationVersion,AppliedAt) VALUES(@version,@checksum,@app,@date);", transaction))
                                    {
                                        SqliteCommands.Add(command, "@version", migration.Version);
                                        SqliteCommands.Add(command, "@checksum", migration.Checksum);
                                        SqliteCommands.Add(command, "@app", applicationVersion);
                                        SqliteCommands.Add(command, "@date", SqliteCommands.Utc(DateTime.UtcNow));
                                        command.ExecuteNonQuery();
                                    }
                                    // Checks integrity and foreign keys inside the uncommitted
                                    // transaction, so a script that leaves violations is rolled
                                    // back.
                                    DatabaseIntegrity.Verify(connection, transaction);
                                    using (var command = SqliteCommands.Create(connection,
                                        "INSERT INTO AuditLog(OccurredAt,Actor,Action,EntityName,EntityId,NewValue,Workstation) VALUES(@now,'System','SchemaMigration','SchemaMigration',@id,@checksum,@station);", transaction))
                                    {
                                        SqliteCommands.Add(command, "@now", SqliteCommands.Utc(DateTime.UtcNow));
                                        SqliteCommands.Add(command, "@id", migration.Version.ToString(CultureInfo.InvariantCulture));
                                        SqliteCommands.Add(command, "@checksum", migration.Checksum);
                                        SqliteCommands.Add(command, "@station", Environment.MachineName);
                                        command.ExecuteNonQuery();
                                    }
                                    transaction.Commit();
                                }
                                catch (Exception exception)
                                {
                                    logger.Error("Migration failed: " + migration.Version.ToString(CultureInfo.InvariantCulture), exception);
                                    // Leaving the using block without Commit rolls the transaction
                                    // back; the message depends on whether a pre-migration backup
                                    // was taken.
                                    throw new DatabaseException(LastBackupPath == null
                                        ? "Initial schema creation failed; no existing data was reset."
                                        : "The migration failed. The previous schema and verified recovery backup are preserved.", exception);
                                }
                            }
                            logger.Information("Applied schema migration " + migration.Version.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    return latest;
                }
            }
        }

        /// <summary>
        /// Returns 0 for a missing file or an empty database. Otherwise it returns the highest
        /// version of a history that is contiguous, matches the embedded checksums and is backed by
        /// existing schema objects; anything else throws.
        /// </summary>
        private int InspectCurrentVersion()
        {
            if (!File.Exists(factory.DatabasePath)) return 0;
            // The connection is read-only, so inspection cannot change the file.
            using (var connection = factory.Open(readOnly: true))
            {
                DatabaseIntegrity.Verify(connection);
                using (var objectCommand = SqliteCommands.Create(connection,
                    "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaMigration';"))
                    if (Convert.ToInt32(objectCommand.ExecuteScalar()) == 0)
                    {
                        objectCommand.CommandText =
                            "SELECT COUNT(*) FROM sqlite_master WHERE name NOT LIKE 'sqlite_%';";
                        // Any table, index, view or trigger without a history table means an
                        // unrelated database.
                        if (Convert.ToInt32(objectCommand.ExecuteScalar()) != 0)
                            throw new DatabaseException("This database is not a recognized Almefen schema; it will not be modified.");
                        return 0;
                    }
                int expected = 0;
                using (var command = SqliteCommands.Create(connection, "SELECT Version,Checksum FROM SchemaMigration ORDER BY Version;"))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        int version = reader.GetInt32(0);
                        if (version > migrations.Last().Version) throw new DatabaseException("This database requires a newer Almefen version.");
                        // Rows must run 1,2,3 with no gaps; a history of 1,3 fails at 3 because
                        // expected plus one is 2. Each stored checksum must match the embedded
                        // script of the same version.
                        if (version != expected + 1 || !string.Equals(reader.GetString(1), migrations[version - 1].Checksum, StringComparison.Ordinal))
                            throw new DatabaseException("Migration history has changed or is incomplete; the database will not be modified.");
                        expected = version;
                    }
                // A SchemaMigration table with no rows is refused rather than treated as empty.
                if (expected == 0) throw new DatabaseException("Migration history is missing.");
                VerifyRequiredSchemaObjects(connection, expected);
                return expected;
            }
        }

        /// <summary>
        /// Pulls each CREATE TABLE, INDEX, TRIGGER or VIEW name from the applied scripts and
        /// requires exactly one sqlite_master entry of that type and name. For example, CREATE
        /// UNIQUE INDEX IX_User_Name ON yields type index and name IX_User_Name.
        /// </summary>
        private void VerifyRequiredSchemaObjects(System.Data.SQLite.SQLiteConnection connection, int current)
        {
            foreach (var migration in migrations.Where(value => value.Version <= current))
                foreach (Match match in Regex.Matches(migration.Sql,
                    "CREATE\\s+(?:UNIQUE\\s+)?(?<type>TABLE|INDEX|TRIGGER|VIEW)\\s+(?:IF\\s+NOT\\s+EXISTS\\s+)?\"?(?<name>[A-Za-z_][A-Za-z0-9_]*)\"?\\s",
                    RegexOptions.IgnoreCase))
                {
                    // An object that a later applied script drops or renames is no longer required.
                    if (RemovedLater(migrations.Where(value => value.Version > migration.Version && value.Version <= current),
                        match.Groups["type"].Value.ToLowerInvariant(), match.Groups["name"].Value))
                        continue;
                    using (var command = SqliteCommands.Create(connection,
                        "SELECT COUNT(*) FROM sqlite_master WHERE type=@type AND name=@name;"))
                    {
                        // sqlite_master stores the type in lower case, hence the conversion; the
                        // name is compared exactly as written.
                        SqliteCommands.Add(command, "@type", match.Groups["type"].Value.ToLowerInvariant());
                        SqliteCommands.Add(command, "@name", match.Groups["name"].Value);
                        if (Convert.ToInt32(command.ExecuteScalar()) != 1)
                            throw new DatabaseException("A required database object is missing; the database will not be modified.");
                    }
                }
        }

        private static bool RemovedLater(IEnumerable<SqlMigration> later, string type, string name)
        {
            string quoted = "\"?" + Regex.Escape(name) + "\"?";
            return later.Any(value =>
                Regex.IsMatch(value.Sql, "DROP\\s+" + type + "\\s+(?:IF\\s+EXISTS\\s+)?" + quoted + "(?![A-Za-z0-9_])", RegexOptions.IgnoreCase)
                || (type == "table" && Regex.IsMatch(value.Sql, "ALTER\\s+TABLE\\s+" + quoted + "\\s+RENAME\\s+TO\\s", RegexOptions.IgnoreCase)));
        }
    }
}
