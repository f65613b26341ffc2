/*
 * Represents one numbered schema script with its SHA-256 fingerprint, and loads every embedded
 * .sql resource of this assembly as such a script, ordered by version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Almefen.Infrastructure.SQLite.Migrations
{
    public sealed class SqlMigration
    {
        public int Version { get; }
        public string Sql { get; }
        public string Checksum { get; }

        public SqlMigration(int version, string sql)
        {
            if (version < 1) throw new ArgumentOutOfRangeException(nameof(version));
            if (string.IsNullOrWhiteSpace(sql)) throw new ArgumentException("Migration SQL is required.", nameof(sql));
            Version = version;
            // Line endings are normalized before hashing, so the same script with CRLF or LF
            // endings yields the same checksum.
            Sql = sql.Replace("\r\n", "\n");
            using (var algorithm = SHA256.Create())
                Checksum = BitConverter.ToString(algorithm.ComputeHash(Encoding.UTF8.GetBytes(Sql))).Replace("-", string.Empty).ToLowerInvariant();
        }

        public static IReadOnlyList<SqlMigration> LoadEmbedded()
        {
            var assembly = typeof(SqlMigration).Assembly;
            var migrations = assembly.GetManifestResourceNames()
                .Where(name => name.EndsWith(".sql", StringComparison.Ordinal))
                .Select(name =>
                {
                    // The version is the digits before the first underscore in the name's last
                    // segment before .sql; for example, Ns.Migrations.0003_AddUsers.sql gives
                    // 0003_AddUsers and then 3. A name without a numeric prefix makes int.Parse
                    // throw.
                    var version = int.Parse(name.Split('.').Reverse().Skip(1).First().Split('_')[0], CultureInfo.InvariantCulture);
                    using (var stream = assembly.GetManifestResourceStream(name)!)
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        return new SqlMigration(version, reader.ReadToEnd());
                }).OrderBy(migration => migration.Version).ToList();
            return migrations.AsReadOnly();
        }
    }
}
