/*
 * Reads and writes sales and purchase documents and their lines by reflection. A per-kind property
 * list decides which columns exist, and the same list drives both the SELECT mapping and the
 * INSERT or UPDATE text. Decimal properties are scaled by the document's CurrencyDecimals when
 * they are money, or by 6 otherwise. A document must be read before its lines, because line
 * decoding reuses the document's CurrencyDecimals. Document updates run only when the stored
 * Revision is one less than the in-memory one.
 */
using Almefen.Application.DTO;
using Almefen.Infrastructure.SQLite;
using Almefen.Domain.ValueObjects;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Almefen.Infrastructure.Repositories
{
    internal static class SalesSql
    {
        public static string Table(SalesKind kind)
        {
            // The kind's name is put directly into bracketed table identifiers. An undefined value
            // would format as digits and name a table that does not exist, so it is rejected here.
            if (!Enum.IsDefined(typeof(SalesKind), kind)) throw new ArgumentException("SalesKindInvalid");
            return kind.ToString();
        }
        /// <summary>
        /// Money decimals use the currency's decimals and get the suffix "Minor", so Total is
        /// stored in TotalMinor. Other decimals use a fixed 6 decimals and get "Micros".
        /// </summary>
        private static bool Money(string name)
        { return new[] { "Subtotal", "Discount", "Tax", "Total", "FreightSubtotal", "FreightTax", "AllocatedFreight", "AllocatedFreightTax" }.Contains(name); }
        /// <summary>
        /// Properties whose names end in "At" hold full UTC timestamps. Every other DateTime is
        /// stored as a yyyy-MM-dd date, dropping the time of day.
        /// </summary>
        private static bool Utc(string name) { return name.EndsWith("At", StringComparison.Ordinal); }
        private static PropertyInfo[] Properties(bool line, SalesKind kind)
        { return (line ? typeof(SalesLine) : typeof(SalesDocument)).GetProperties().Where(p => p.Name != "Kind" && p.Name != "Lines" && Included(p.Name, kind)).ToArray(); }
        /// <summary>
        /// CustomerId appears only for sales kinds, and the supplier and freight fields appear only
        /// for purchase kinds. ImplicitReceiptId is limited to PurchaseInvoice and
        /// IsImplicitReceipt to PurchaseReturn. Every other property is included for every kind.
        /// </summary>
        private static bool Included(string name, SalesKind kind)
        {
            bool purchase = DocumentKinds.IsPurchase(kind);
            if (name == "CustomerId") return !purchase;
            if (new[] { "SupplierId", "SupplierReference", "FreightSubtotal", "FreightTaxRate", "FreightTax", "AllocatedFreight", "AllocatedFreightTax" }.Contains(name)) return purchase;
            if (name == "ImplicitReceiptId") return kind == SalesKind.SupplierInvoice;
            return name != "IsImplicitReceipt" || kind == SalesKind.PurchaseReturn;
        }
        private static string Column(PropertyInfo p)
        { return p.PropertyType == typeof(decimal) ? p.Name + (Money(p.Name) ? "Minor" : "Micros") : p.Name; }
        private static object Encode(PropertyInfo p, object value, int decimals)
        {
            // A null value becomes a null parameter, so the column is stored as NULL.
            if (value == null) return null;
            Type t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            if (t == typeof(decimal)) return FixedPoint.EncodeExact((decimal)value, Money(p.Name) ? decimals : 6);
            if (t == typeof(DateTime)) return Utc(p.Name) ? SqliteCommands.Utc((DateTime)value) : ((DateTime)value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (t == typeof(bool)) return ((bool)value) ? 1 : 0;
            // Enums are stored as their Int32 value, and other types pass through unchanged.
            return t.IsEnum ? Convert.ToInt32(value) : value;
        }
        public static List<SalesDocument> Read(SQLiteConnection c, SQLiteTransaction t, SalesKind kind, string where, params object[] args)
        {
            var list = new List<SalesDocument>();
            using (var cmd = SqliteCommands.Create(c, "SELECT * FROM [" + Table(kind) + "] " + where, t))
            {
                for (int i = 0; i < args.Length; i++) SqliteCommands.Add(cmd, "@p" + i, args[i]);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var d = new SalesDocument { Kind = kind };
                        // CurrencyDecimals is read from the row first, so money columns are
                        // decoded at that row's own scale.
                        Populate(r, d, Properties(false, kind), Convert.ToInt32(r["CurrencyDecimals"]));
                        list.Add(d);
                    }
            }
            return list;
        }
        public static List<SalesLine> Lines(SQLiteConnection c, SQLiteTransaction t, SalesDocument document)
        {
            // Lines live in the kind's name plus "Line" and point back through the kind's name
            // plus "Id". For example, PurchaseInvoice uses PurchaseInvoiceLine.PurchaseInvoiceId.
            string prefix = Table(document.Kind);
            var lines = new List<SalesLine>();
            using (var cmd = SqliteCommands.Create(c, "SELECT * FROM [" + prefix + "Line] WHERE [" + prefix + "Id]=@id ORDER BY Position,Id", t))
            {
                SqliteCommands.Add(cmd, "@id", document.Id);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var l = new SalesLine();
                        Populate(r, l, Properties(true, document.Kind), document.CurrencyDecimals);
                        lines.Add(l);
                    }
            }
            return lines;
        }
        private static void Populate(System.Data.SQLite.SQLiteDataReader r, object item, PropertyInfo[] properties, int decimals)
        {
            foreach (var p in properties)
            {
                object raw = r[Column(p)];
                // A NULL column is written to the property as null and skips all conversion.
                if (raw == DBNull.Value) { p.SetValue(item, null); continue; }
                Type nullable = p.PropertyType;
                Type t = Nullable.GetUnderlyingType(nullable) ?? nullable;
                object v;
                if (t == typeof(decimal)) v = FixedPoint.Decode(Convert.ToInt64(raw), Money(p.Name) ? decimals : 6);
                else if (t == typeof(DateTime)) v = Utc(p.Name) ? SqliteCommands.ReadUtc(Convert.ToString(raw)) : DateTime.ParseExact(Convert.ToString(raw), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                else if (t == typeof(bool)) v = Convert.ToInt64(raw) != 0;
                else if (t.IsEnum) v = Enum.ToObject(t, raw);
                else v = Convert.ChangeType(raw, t, CultureInfo.InvariantCulture);
                p.SetValue(item, v);
            }
        }
        public static void Write(SQLiteConnection c, SQLiteTransaction t, SalesDocument document, bool update)
        {
            // The expected revision is Revision - 1, so the caller must raise Revision before an
            // update. For example, with stored revision 3 the caller sets 4; the UPDATE writes 4
            // and matches only a row still at 3.
            Write(c, t, Table(document.Kind), document, Properties(false, document.Kind), document.CurrencyDecimals, update, null, document.Id, document.Revision - 1);
        }
        public static void WriteLine(SQLiteConnection c, SQLiteTransaction t, SalesDocument document, SalesLine line)
        {
            // Lines are always inserted, never updated, and are bound to the document's Id through
            // the parent column.
            Write(c, t, Table(document.Kind) + "Line", line, Properties(true, document.Kind), document.CurrencyDecimals, false, Table(document.Kind) + "Id", document.Id, 0);
        }
        private static void Write(SQLiteConnection c, SQLiteTransaction t, string table, object item, PropertyInfo[] all, int decimals, bool update, string parent, long id, int revision)
        {
            // Id is never written. An insert takes it from last_insert_rowid, and an update uses
            // it only in the WHERE clause.
            var fields = all.Where(p => p.Name != "Id").ToArray();
            var cols = fields.Select(p => "[" + Column(p) + "]").ToList();
            var vals = fields.Select(p => "@" + p.Name).ToList();
            cols.Add("UpdatedAt"); vals.Add("@now");
            // Only line rows receive the parent key, a CreatedAt equal to UpdatedAt, and a literal
            // Revision of 0.
            if (parent != null) { cols.Add("[" + parent + "]"); vals.Add("@parent"); cols.Add("CreatedAt"); vals.Add("@now"); cols.Add("Revision"); vals.Add("0"); }
            string sql = update
                ? "UPDATE [" + table + "] SET " + String.Join(",", cols.Zip(vals, (a, b) => a + "=" + b)) + " WHERE Id=@id AND Revision=@expected"
                : "INSERT INTO [" + table + "](" + String.Join(",", cols) + ") VALUES(" + String.Join(",", vals) + "); SELECT last_insert_rowid();";
            using (var cmd = SqliteCommands.Create(c, sql, t))
            {
                foreach (var p in fields) SqliteCommands.Add(cmd, "@" + p.Name, Encode(p, p.GetValue(item), decimals));
                SqliteCommands.Add(cmd, "@now", SqliteCommands.Utc(DateTime.UtcNow));
                if (parent != null) SqliteCommands.Add(cmd, "@parent", id);
                // If the UPDATE affects no row, the Id is missing or the Revision has changed
                // since it was read, and the InvalidOperationException reports the conflict. For
                // an insert, ExecuteScalar returns the rowid from the second statement, which is
                // then stored in Id.
                if (update) { SqliteCommands.Add(cmd, "@id", id); SqliteCommands.Add(cmd, "@expected", revision); if (cmd.ExecuteNonQuery() != 1) throw new System.InvalidOperationException("SalesConflict"); }
                else item.GetType().GetProperty("Id").SetValue(item, Convert.ToInt64(cmd.ExecuteScalar()));
            }
        }
    }
}
