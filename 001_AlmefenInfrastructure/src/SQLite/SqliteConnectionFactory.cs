/*
 * Opens SQLite connections to one database file that must sit on a local drive, with each
 * connection set up the same way. Each connection is unpooled, has a short timeout, enforces and
 * verifies foreign keys, and uses full sync when writable. Two audit functions are bound to
 * caller-supplied delegates. Other classes share WriteGate to serialize their writes, and setting
 * MaintenancePending makes every later Open fail.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Almefen.Application.Contracts;

namespace Almefen.Infrastructure.SQLite
{
    public sealed class DatabaseException : Exception
    {
        public DatabaseException(string message) : base(message) { }
        public DatabaseException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class SqliteConnectionFactory
    {
        public string DatabasePath { get; }
        /// <summary>
        /// Lock object that SqliteUnitOfWork and DatabaseMigrator hold around their writes; it
        /// serializes callers within this process only.
        /// </summary>
        internal object WriteGate { get; } = new object();
        internal bool MaintenancePending { get; set; }
        public Func<long?>? AuditUser { get; set; }
        public Func<string>? AuditActor { get; set; }

        public SqliteConnectionFactory(IApplicationPaths paths)
        {
            if (paths == null) throw new ArgumentNullException(nameof(paths));
            DatabasePath = Path.GetFullPath(Path.Combine(paths.DataDirectory, "almefen.db"));
            // UNC paths are caught by their leading double backslash, and mapped network drives by
            // the drive type of the path root.
            if (DatabasePath.StartsWith(@"\\", StringComparison.Ordinal) ||
                new DriveInfo(Path.GetPathRoot(DatabasePath)!).DriveType == DriveType.Network)
                throw new DatabaseException("An active database must reside on a local drive.");
        }

        public SQLiteConnection Open(bool readOnly = false, bool allowCreate = false)
        {
            if (MaintenancePending) throw new DatabaseException("BackupRestartRequired");
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = DatabasePath,
                Version = 3,
                ReadOnly = readOnly,
                FailIfMissing = !allowCreate,
                Pooling = false,
                DefaultTimeout = 3
            };
            var connection = new SQLiteConnection(builder.ConnectionString);
            try
            {
                connection.Open();
                // SQL on this connection can call S2User() and S2Actor() to read the current
                // delegates; an unset delegate or a null result becomes SQL NULL.
                connection.BindFunction(new SQLiteFunctionAttribute { Name = "S2User", Arguments = 0, FuncType = FunctionType.Scalar }, new AuditFunction(() => (object?)AuditUser?.Invoke() ?? DBNull.Value));
                connection.BindFunction(new SQLiteFunctionAttribute { Name = "S2Actor", Arguments = 0, FuncType = FunctionType.Scalar }, new AuditFunction(() => (object?)AuditActor?.Invoke() ?? DBNull.Value));
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=3000;" + (readOnly ? "" : " PRAGMA synchronous=FULL;");
                    command.ExecuteNonQuery();
                    command.CommandText = "PRAGMA foreign_keys;";
                    // Reads the setting back and fails unless it is on, so no connection is
                    // returned without enforcement.
                    if (Convert.ToInt32(command.ExecuteScalar()) != 1) throw new DatabaseException("SQLite foreign-key enforcement is unavailable.");
                }
                return connection;
            }
            catch
            {
                // Disposes on any failure so a half-configured connection never reaches the
                // caller.
                connection.Dispose();
                throw;
            }
        }

        private sealed class AuditFunction : SQLiteFunction
        {
            private readonly Func<object> value;
            public AuditFunction(Func<object> value) : base() { this.value = value; }
            public override object? Invoke(object?[]? args) => value();
        }
    }
}
