/*
 * Checks a connection's database for corruption and for foreign-key violations, throwing
 * DatabaseException on either; passing a transaction lets the check see uncommitted changes.
 */
using System;
using System.Data.SQLite;

namespace Almefen.Infrastructure.SQLite
{
    public static class DatabaseIntegrity
    {
        public static void Verify(SQLiteConnection connection, SQLiteTransaction? transaction = null)
        {
            using (var command = SqliteCommands.Create(connection, "PRAGMA integrity_check;", transaction))
            using (var reader = command.ExecuteReader())
            {
                // A healthy database yields exactly one row reading ok; no row, any other text, or
                // a second row counts as failure.
                if (!reader.Read() || !string.Equals(reader.GetString(0), "ok", StringComparison.OrdinalIgnoreCase) || reader.Read())
                    throw new DatabaseException("SQLite integrity verification failed.");
            }
            using (var command = SqliteCommands.Create(connection, "PRAGMA foreign_key_check;", transaction))
            using (var reader = command.ExecuteReader())
                if (reader.Read()) throw new DatabaseException("SQLite foreign-key verification failed.");
        }
    }
}
