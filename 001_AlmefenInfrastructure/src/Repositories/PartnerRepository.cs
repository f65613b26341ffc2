/*
 * Maps customer and supplier rows to TradingPartner objects by reflection over one shared property
 * list, which both reading and saving use. Reads run inside a read-committed transaction and first
 * load the company's currency decimals, because money is stored as integer minor units. Save works
 * on a JSON copy of the input. It trims, validates, checks the revision and code uniqueness, then
 * inserts or updates and writes an audit row, all in one unit of work. History unions the kind's
 * document tables for one partner and pages them newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Entities;
using Almefen.Domain.ValueObjects;
using Almefen.Domain.Validation;
using Almefen.Infrastructure.SQLite;

namespace Almefen.Infrastructure.Repositories
{
    /// <summary>Persistence for customers and suppliers, each kind in its own table.</summary>
    public sealed class PartnerRepository : IPartnerRepository
    {
        private readonly SqliteConnectionFactory factory;
        /// <summary>
        /// Kind is excluded because it picks the table rather than naming a column; every other
        /// property must exist as a column (through Column) in both tables, since Read and Save
        /// touch each one.
        /// </summary>
        private static readonly PropertyInfo[] Fields = typeof(TradingPartner).GetProperties().Where(p => p.Name != nameof(TradingPartner.Kind)).ToArray();
        public PartnerRepository(SqliteConnectionFactory factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        private static string Table(PartnerKind kind)
        {
            // The returned name is concatenated into SQL, so casted out-of-range values are
            // rejected and only these two literals reach the SQL text.
            if (!Enum.IsDefined(typeof(PartnerKind), kind)) throw new ArgumentException("PartnerInvalid");
            return kind == PartnerKind.Customer ? "Customer" : "Supplier";
        }

        private static int Decimals(SQLiteConnection c, SQLiteTransaction t)
        {
            // Row Id 1 of Company holds the decimals for every money column; a missing row or a
            // null value stops reads and saves with PartnerCompanyRequired.
            object value = CatalogSql.Scalar(c, t, "SELECT CurrencyDecimals FROM Company WHERE Id=1;");
            if (value == null || value == DBNull.Value) throw new InvalidOperationException("PartnerCompanyRequired");
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// CreditLimit is stored as the integer column CreditLimitMinor; every other property uses
        /// its own name as the column.
        /// </summary>
        private static string Column(PropertyInfo p) { return p.Name == "CreditLimit" ? "CreditLimitMinor" : p.Name; }
        private static List<TradingPartner> Read(SQLiteConnection c, SQLiteTransaction t, PartnerKind kind, string suffix, params object[] parameters)
        {
            int decimals = Decimals(c, t);
            var result = new List<TradingPartner>();
            using (SQLiteCommand cmd = SqliteCommands.Create(c, "SELECT * FROM " + Table(kind) + " " + suffix, t))
            {
                for (int i = 0; i < parameters.Length; i++) SqliteCommands.Add(cmd, "@p" + i, parameters[i]);
                using (SQLiteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var item = new TradingPartner { Kind = kind };
                        foreach (PropertyInfo p in Fields)
                        {
                            object raw = r[Column(p)];
                            if (raw == DBNull.Value) { p.SetValue(item, null, null); continue; }
                            // Decimals come from minor units scaled by the company decimals,
                            // booleans from integers where any nonzero value is true, DateTime
                            // from stored text via ReadUtc, and anything else through
                            // invariant-culture ChangeType.
                            object value = p.PropertyType == typeof(decimal) ? FixedPoint.Decode(Convert.ToInt64(raw), decimals)
                                : p.PropertyType == typeof(bool) ? Convert.ToInt64(raw) != 0
                                : p.PropertyType == typeof(DateTime) ? SqliteCommands.ReadUtc(Convert.ToString(raw))
                                : Convert.ChangeType(raw, p.PropertyType, CultureInfo.InvariantCulture);
                            p.SetValue(item, value, null);
                        }
                        result.Add(item);
                    }
            }
            return result;
        }

        public TradingPartner Get(PartnerKind kind, long id)
        {
            // Ids start at 1, so zero and negatives are rejected before a connection is opened.
            if (id < 1) throw new ArgumentOutOfRangeException(nameof(id));
            using (SQLiteConnection c = factory.Open(true))
            using (SQLiteTransaction t = c.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                // Yields null when no row has this id.
                TradingPartner value = Read(c, t, kind, "WHERE Id=@p0", id).SingleOrDefault();
                t.Commit();
                return value;
            }
        }

        public Page<TradingPartner> Search(PartnerKind kind, PartnerFilter filter, PageRequest page)
        {
            string table = Table(kind);
            // Table runs first, so an undefined kind fails before the filter check; queries longer
            // than 256 characters are rejected.
            if (filter == null || page == null || filter.Query?.Length > 256) throw new ArgumentException("PartnerFilterInvalid");
            // Backslash is escaped before % and _ so the added escapes aren't doubled; "50%"
            // becomes "%50\%%". A null or blank query gives "%%", which matches any row where one
            // of the searched columns is non-null.
            string query = "%" + (filter.Query ?? "").Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            using (SQLiteConnection c = factory.Open(true))
            using (SQLiteTransaction t = c.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                // Setting @p0 to 1 turns off the archive filter; the same text feeds both the
                // count and the page, so total agrees with the items.
                string filterSql = "WHERE (@p0=1 OR IsArchived=0) AND (Code LIKE @p1 ESCAPE '\\' OR Name LIKE @p1 ESCAPE '\\' OR Phone LIKE @p1 ESCAPE '\\' OR SecondaryPhone LIKE @p1 ESCAPE '\\' OR NIF LIKE @p1 ESCAPE '\\')";
                long total = Convert.ToInt64(CatalogSql.Scalar(c, t, "SELECT COUNT(*) FROM " + table + " " + filterSql, filter.IncludeArchived ? 1 : 0, query));
                // Id breaks ties between codes that are equal apart from case, so consecutive
                // pages neither skip nor repeat rows.
                List<TradingPartner> items = Read(c, t, kind, filterSql + " ORDER BY Code COLLATE NOCASE,Id LIMIT @p2 OFFSET @p3", filter.IncludeArchived ? 1 : 0, query, page.Size, page.Offset);
                t.Commit();
                return new Page<TradingPartner>(items.AsReadOnly(), total);
            }
        }

        public TradingPartner Save(TradingPartner value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // The round trip gives a separate copy, so trimming, stamping and the new Id never
            // change the caller's object; the copy is what gets returned.
            TradingPartner draft = JsonConvert.DeserializeObject<TradingPartner>(JsonConvert.SerializeObject(value));
            string table = Table(draft.Kind);
            // Null strings stay null.
            foreach (PropertyInfo p in Fields.Where(p => p.PropertyType == typeof(string))) p.SetValue(draft, ((string)p.GetValue(draft))?.Trim(), null);
            return new SqliteUnitOfWork(factory).Execute((c, t) =>
            {
                int decimals = Decimals(c, t);
                PartnerRules.Validate(draft, decimals);
                // Id 0 marks a new record; any other id must already exist.
                TradingPartner current = draft.Id == 0 ? null : Read(c, t, draft.Kind, "WHERE Id=@p0", draft.Id).SingleOrDefault();
                // A stale Revision, or an id that is no longer stored, means someone else changed
                // or removed the row.
                if ((draft.Id != 0 && current == null) || (current != null && current.Revision != draft.Revision)) throw new InvalidOperationException("PartnerConflict");
                // Codes must be unique per table regardless of case; excluding its own Id lets an
                // update keep its code.
                if (Convert.ToInt64(CatalogSql.Scalar(c, t, "SELECT COUNT(*) FROM " + table + " WHERE Code=@p0 COLLATE NOCASE AND Id<>@p1", draft.Code, draft.Id)) != 0) throw new ArgumentException("PartnerDuplicateCode");
                // Runs before the column values are read, so whatever it sets on draft is
                // persisted.
                CatalogSql.Stamp(draft, current);
                // Id is never written: SQLite assigns it on insert, and the update matches on it
                // through @id.
                PropertyInfo[] write = Fields.Where(p => p.Name != nameof(TradingPartner.Id)).ToArray();
                string sql = current == null
                    ? "INSERT INTO " + table + "(" + string.Join(",", write.Select(Column)) + ") VALUES(" + string.Join(",", write.Select(p => "@" + p.Name)) + "); SELECT last_insert_rowid();"
                    : "UPDATE " + table + " SET " + string.Join(",", write.Select(p => Column(p) + "=@" + p.Name)) + " WHERE Id=@id AND Revision=@revision";
                using (SQLiteCommand cmd = SqliteCommands.Create(c, sql, t))
                {
                    foreach (PropertyInfo p in write)
                    {
                        object value2 = p.GetValue(draft, null);
                        // Converts back to the stored forms Read expects: exact minor units, 1/0,
                        // and UTC text.
                        if (p.PropertyType == typeof(decimal)) value2 = FixedPoint.EncodeExact((decimal)value2, decimals);
                        else if (p.PropertyType == typeof(bool)) value2 = (bool)value2 ? 1 : 0;
                        else if (p.PropertyType == typeof(DateTime)) value2 = SqliteCommands.Utc((DateTime)value2);
                        SqliteCommands.Add(cmd, "@" + p.Name, value2);
                    }
                    // The trailing SELECT last_insert_rowid() returns the new Id.
                    if (current == null) draft.Id = Convert.ToInt64(cmd.ExecuteScalar());
                    else
                    {
                        SqliteCommands.Add(cmd, "@id", draft.Id);
                        SqliteCommands.Add(cmd, "@revision", current.Revision);
                        // Zero rows means the revision changed between the read above and this
                        // write.
                        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("PartnerConflict");
                    }
                }
                // Written on the same transaction, so the audit row exists only if the save
                // commits; OldValue is null on Create, and the actor falls back to 'LocalPartners'
                // when S2Actor() is null.
                CatalogSql.Execute(c, t, "INSERT INTO AuditLog(OccurredAt,UserId,Actor,Action,EntityName,EntityId,OldValue,NewValue,Workstation) VALUES(@p0,S2User(),COALESCE(S2Actor(),'LocalPartners'),@p1,@p2,@p3,@p4,@p5,@p6)",
                    SqliteCommands.Utc(DateTime.UtcNow), current == null ? "Create" : "Update", table, draft.Id.ToString(CultureInfo.InvariantCulture),
                    current == null ? null : JsonConvert.SerializeObject(current), JsonConvert.SerializeObject(draft), Environment.MachineName);
                return draft;
            });
        }

        public Page<PartnerHistoryEntry> History(PartnerKind kind, long id, string documentType, PageRequest page)
        {
            string party = Table(kind);
            if (id < 1 || page == null) throw new ArgumentException("PartnerInvalid");
            string[] allTables = kind == PartnerKind.Customer
                ? new[] { "Quote", "SalesOrder", "DeliveryNote", "Invoice", "CreditNote", "SalesReturn", "CustomerPayment" }
                : new[] { "PurchaseOrder", "GoodsReceipt", "SupplierInvoice", "SupplierCreditNote", "PurchaseReturn", "SupplierPayment" };
            // The document type must exactly match, with case, one of this kind's table names,
            // because it becomes a table name in the SQL.
            if (!string.IsNullOrEmpty(documentType) && !allTables.Contains(documentType)) throw new ArgumentException("PartnerFilterInvalid");
            string[] tables = string.IsNullOrEmpty(documentType) ? allTables : new[] { documentType };
            string union = string.Join(" UNION ALL ", tables.Select(table =>
            {
                // Payments have no Number or State: Reference (or empty) stands in for the number,
                // and the state is 'Reversal' when ReversalOfId is set, otherwise 'Payment'.
                bool payment = table.EndsWith("Payment", StringComparison.Ordinal);
                // The link column is the party table plus "Id", such as CustomerId or SupplierId.
                return "SELECT Id,'" + table + "' AS DocumentType," + (payment ? "COALESCE(Reference,'')" : "Number") + " AS Number,DocumentDate,"
                    + (payment ? "CASE WHEN ReversalOfId IS NULL THEN 'Payment' ELSE 'Reversal' END" : "CAST(State AS TEXT)") + " AS State,"
                    + (payment ? "AmountMinor" : "TotalMinor") + " AS AmountMinor,Currency,CurrencyDecimals FROM " + table + " WHERE " + party + "Id=@p0";
            }));
            using (SQLiteConnection c = factory.Open(true))
            using (SQLiteTransaction t = c.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                // Separates an unknown partner, which throws PartnerNotFound, from one that simply
                // has no documents.
                if (Convert.ToInt64(CatalogSql.Scalar(c, t, "SELECT COUNT(*) FROM " + party + " WHERE Id=@p0", id)) != 1) throw new ArgumentException("PartnerNotFound");
                long total = Convert.ToInt64(CatalogSql.Scalar(c, t, "SELECT COUNT(*) FROM (" + union + ")", id));
                var items = new List<PartnerHistoryEntry>();
                // Newest date first; same-day rows are ordered by type name, then by the higher Id
                // first.
                using (SQLiteCommand cmd = SqliteCommands.Create(c, "SELECT * FROM (" + union + ") ORDER BY DocumentDate DESC,DocumentType,Id DESC LIMIT @limit OFFSET @offset", t))
                {
                    SqliteCommands.Add(cmd, "@p0", id); SqliteCommands.Add(cmd, "@limit", page.Size); SqliteCommands.Add(cmd, "@offset", page.Offset);
                    // Each amount is decoded with the decimals stored on its own row, not the
                    // company setting; DocumentDate must be yyyy-MM-dd text, or ParseExact throws.
                    using (SQLiteDataReader r = cmd.ExecuteReader())
                        while (r.Read()) items.Add(new PartnerHistoryEntry { Id = Convert.ToInt64(r["Id"]), DocumentType = Convert.ToString(r["DocumentType"]), Number = Convert.ToString(r["Number"]), Date = DateTime.ParseExact(Convert.ToString(r["DocumentDate"]), "yyyy-MM-dd", CultureInfo.InvariantCulture), State = Convert.ToString(r["State"]), Amount = FixedPoint.Decode(Convert.ToInt64(r["AmountMinor"]), Convert.ToInt32(r["CurrencyDecimals"])), Currency = Convert.ToString(r["Currency"]) });
                }
                t.Commit();
                return new Page<PartnerHistoryEntry>(items.AsReadOnly(), total);
            }
        }
    }
}
