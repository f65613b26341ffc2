/*
 * Small helpers for commands with a three-second timeout, parameters that map null to DBNull, and
 * a fixed UTC text format for timestamps.
 */
using System;
using System.Data.SQLite;
using System.Globalization;

namespace Almefen.Infrastructure.SQLite
{
    public static class SqliteCommands
    {
        public static SQLiteCommand Create(SQLiteConnection connection, string sql, SQLiteTransaction? transaction = null) =>
            new SQLiteCommand(sql, connection, transaction) { CommandTimeout = 3 };

        public static void Add(SQLiteCommand command, string name, object? value) =>
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);

        /// <summary>
        /// Local and Unspecified kinds are rejected; seven fractional digits keep full tick
        /// precision, and the fixed width makes text order match time order.
        /// </summary>
        public static string Utc(DateTime value) =>
            value.Kind == DateTimeKind.Utc ? value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture) : throw new ArgumentException("A UTC timestamp is required.", nameof(value));

        /// <summary>
        /// AdjustToUniversal gives the result a Utc kind rather than Local.
        /// </summary>
        public static DateTime ReadUtc(string value) =>
            DateTime.ParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }
}
