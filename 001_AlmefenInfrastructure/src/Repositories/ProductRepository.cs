/*
 * Persists catalogue items in SQLite, turning each Product into a row and back. Create validates
 * the item, then hands one delegate to the unit of work, which supplies the connection and
 * transaction shared by the product insert, the base-variant insert and the audit insert. Get and
 * Search open their own connections from the factory and map each row through Read. Read and its
 * helpers decode the integer money and quantity columns with the same six-place scale that Create
 * uses to encode them, so values round-trip.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.BusinessRules;
using Almefen.Domain.Entities;
using Almefen.Domain.ValueObjects;
using Almefen.Infrastructure.SQLite;

namespace Almefen.Infrastructure.Repositories
{
    public sealed class ProductRepository : IProductRepository
    {
        private readonly SqliteConnectionFactory factory;
        /// <summary>
        /// Built from the same factory as the reads; Create is its only user here.
        /// </summary>
        private readonly SqliteUnitOfWork unitOfWork;

        public ProductRepository(SqliteConnectionFactory factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
            unitOfWork = new SqliteUnitOfWork(factory);
        }

        public long Create(Product product, long userId)
        {
            // Validation and the user id check both run before any database work, so bad input
            // never opens a connection.
            ProductRules.ValidateNew(product);
            if (userId < 1) throw new ArgumentOutOfRangeException(nameof(userId));
            return unitOfWork.Execute(delegate(SQLiteConnection connection, SQLiteTransaction transaction)
            {
                // One timestamp is captured once and reused for the product, the variant and the
                // audit row so that all three carry the same instant.
                string now = SqliteCommands.Utc(DateTime.UtcNow);
                long id;
                // The trailing last_insert_rowid() runs in the same command, so ExecuteScalar
                // returns the new product's Id, which the variant and audit inserts need next.
                using (SQLiteCommand insert = SqliteCommands.Create(connection, "INSERT INTO Product(Reference,Designation,Description,CategoryId,BrandId,MainSupplierId,UnitId,PurchasePriceMicros,SalePriceMicros,TaxRateMicros,MinimumStockMicros,MaximumStockMicros,Location,Notes,TracksLots,TracksSerialNumbers,TracksExpiration,IsArchived,CreatedAt,UpdatedAt) VALUES(@reference,@name,@description,@category,@brand,@supplier,@unit,@purchase,@sale,@tax,@min,@max,@location,@notes,@lots,@serials,@expiry,0,@now,@now); SELECT last_insert_rowid();", transaction))
                {
                    SqliteCommands.Add(insert, "@reference", product.Reference.Trim());
                    SqliteCommands.Add(insert, "@name", product.Designation.Trim());
                    SqliteCommands.Add(insert, "@description", product.Description);
                    SqliteCommands.Add(insert, "@category", product.CategoryId);
                    SqliteCommands.Add(insert, "@brand", product.BrandId);
                    SqliteCommands.Add(insert, "@supplier", product.MainSupplierId);
                    SqliteCommands.Add(insert, "@unit", product.UnitId);
                    // The scale of 6 here must match the 6 passed to FixedPoint.Decode in Number,
                    // or stored values would read back at the wrong magnitude.
                    SqliteCommands.Add(insert, "@purchase", FixedPoint.EncodeExact(product.PurchasePrice, FixedPoint.PriceDecimals));
                    SqliteCommands.Add(insert, "@sale", FixedPoint.EncodeExact(product.SalePrice, FixedPoint.PriceDecimals));
                    SqliteCommands.Add(insert, "@tax", FixedPoint.EncodeExact(product.TaxRate, FixedPoint.RateDecimals));
                    SqliteCommands.Add(insert, "@min", FixedPoint.EncodeExact(product.MinimumStock, FixedPoint.QuantityDecimals));
                    // The cast to object gives the conditional a common type; an absent maximum is
                    // bound as null so the column stays NULL, which Read checks before decoding.
                    SqliteCommands.Add(insert, "@max", product.MaximumStock.HasValue ? (object)FixedPoint.EncodeExact(product.MaximumStock.Value, FixedPoint.QuantityDecimals) : null);
                    SqliteCommands.Add(insert, "@location", product.Location);
                    SqliteCommands.Add(insert, "@notes", product.Notes);
                    // Flags are stored as 0 or 1; Read treats only the value 1 as true.
                    SqliteCommands.Add(insert, "@lots", product.TracksLots ? 1 : 0);
                    SqliteCommands.Add(insert, "@serials", product.TracksSerialNumbers ? 1 : 0);
                    SqliteCommands.Add(insert, "@expiry", product.TracksExpiration ? 1 : 0);
                    SqliteCommands.Add(insert, "@now", now);
                    id = Convert.ToInt64(insert.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                // The base variant reuses the trimmed reference and designation of the product,
                // with IsBase set to 1.
                using (SQLiteCommand variant = SqliteCommands.Create(connection, "INSERT INTO ProductVariant(ProductId,Reference,Designation,IsBase,CreatedAt,UpdatedAt) VALUES(@id,@reference,@name,1,@now,@now);", transaction))
                {
                    SqliteCommands.Add(variant, "@id", id);
                    SqliteCommands.Add(variant, "@reference", product.Reference.Trim());
                    SqliteCommands.Add(variant, "@name", product.Designation.Trim());
                    SqliteCommands.Add(variant, "@now", now);
                    variant.ExecuteNonQuery();
                }
                using (SQLiteCommand audit = SqliteCommands.Create(connection, "INSERT INTO AuditLog(OccurredAt,UserId,Actor,Action,EntityName,EntityId,NewValue,Workstation) VALUES(@now,@user,'User','Create','Product',@id,@reference,@station);", transaction))
                {
                    SqliteCommands.Add(audit, "@now", now);
                    SqliteCommands.Add(audit, "@user", userId);
                    // EntityId is bound as text, formatted with the invariant culture so the
                    // digits do not depend on the thread's culture.
                    SqliteCommands.Add(audit, "@id", id.ToString(CultureInfo.InvariantCulture));
                    SqliteCommands.Add(audit, "@reference", product.Reference.Trim());
                    // Records the name of the machine running this process, not the client's name.
                    SqliteCommands.Add(audit, "@station", Environment.MachineName);
                    audit.ExecuteNonQuery();
                }
                return id;
            });
        }

        public Product Get(long id)
        {
            if (id < 1) throw new ArgumentOutOfRangeException(nameof(id));
            using (SQLiteConnection connection = factory.Open(true, false))
            using (SQLiteCommand command = SqliteCommands.Create(connection, "SELECT * FROM Product WHERE Id=@id;", null))
            {
                SqliteCommands.Add(command, "@id", id);
                // Returns null when no row matches; otherwise the single row is mapped by Read.
                using (SQLiteDataReader reader = command.ExecuteReader()) return reader.Read() ? Read(reader) : null;
            }
        }

        public Page<Product> Search(string prefix, PageRequest page)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            // The 256-character cap is applied before trimming, so surrounding spaces count toward
            // it.
            if (prefix != null && prefix.Length > 256) throw new ArgumentException("Search text is too long.", nameof(prefix));
            // Backslash is escaped first so the escapes added for % and _ are not doubled; for
            // example "A_1" becomes "A\_1%". A null or blank prefix yields "%", which matches
            // every active item.
            string pattern = (prefix ?? string.Empty).Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            // Count and page query run inside one transaction, so the total and the page items are
            // read together.
            using (SQLiteConnection connection = factory.Open(true, false))
            using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            using (SQLiteCommand count = SqliteCommands.Create(connection, "SELECT COUNT(*) FROM Product WHERE IsArchived=0 AND (Reference LIKE @prefix ESCAPE '\\' OR Designation LIKE @prefix ESCAPE '\\')", transaction))
            {
                SqliteCommands.Add(count, "@prefix", pattern);
                long total = Convert.ToInt64(count.ExecuteScalar(), CultureInfo.InvariantCulture);
                // The count command is reused, so the @prefix parameter stays bound and only the
                // size and offset are added. Ordering by Id after the case-insensitive Reference
                // keeps the order stable when references tie, so pages do not overlap.
                count.CommandText = "SELECT * FROM Product WHERE IsArchived=0 AND (Reference LIKE @prefix ESCAPE '\\' OR Designation LIKE @prefix ESCAPE '\\') ORDER BY Reference COLLATE NOCASE,Id LIMIT @size OFFSET @offset;";
                SqliteCommands.Add(count, "@size", page.Size);
                SqliteCommands.Add(count, "@offset", page.Offset);
                List<Product> items = new List<Product>();
                using (SQLiteDataReader reader = count.ExecuteReader()) while (reader.Read()) items.Add(Read(reader));
                // Commit happens only after the reader is disposed and every row has been mapped.
                transaction.Commit();
                return new Page<Product>(items.AsReadOnly(), total);
            }
        }

        /// <summary>
        /// Reads columns by name, so it depends on the SELECT * result containing every column
        /// listed here, including Revision and the two timestamps.
        /// </summary>
        private static Product Read(SQLiteDataReader reader)
        {
            Product p = new Product
            {
                Id = reader.GetInt64(reader.GetOrdinal("Id")),
                Reference = String(reader, "Reference"),
                Designation = String(reader, "Designation"),
                Description = String(reader, "Description"),
                CategoryId = OptionalId(reader, "CategoryId"),
                BrandId = OptionalId(reader, "BrandId"),
                MainSupplierId = OptionalId(reader, "MainSupplierId"),
                UnitId = reader.GetInt64(reader.GetOrdinal("UnitId")),
                PurchasePrice = Number(reader, "PurchasePriceMicros"),
                SalePrice = Number(reader, "SalePriceMicros"),
                TaxRate = Number(reader, "TaxRateMicros"),
                MinimumStock = Number(reader, "MinimumStockMicros"),
                MaximumStock = reader.IsDBNull(reader.GetOrdinal("MaximumStockMicros")) ? (decimal?)null : Number(reader, "MaximumStockMicros"),
                Location = String(reader, "Location"),
                Notes = String(reader, "Notes"),
                TracksLots = reader.GetInt64(reader.GetOrdinal("TracksLots")) == 1,
                TracksSerialNumbers = reader.GetInt64(reader.GetOrdinal("TracksSerialNumbers")) == 1,
                TracksExpiration = reader.GetInt64(reader.GetOrdinal("TracksExpiration")) == 1,
                IsArchived = reader.GetInt64(reader.GetOrdinal("IsArchived")) == 1
            };
            p.Revision = reader.GetInt64(reader.GetOrdinal("Revision"));
            // ReadUtc parses text written by SqliteCommands.Utc, the same format Create stores in
            // CreatedAt and UpdatedAt.
            p.CreatedAt = SqliteCommands.ReadUtc(String(reader, "CreatedAt"));
            p.UpdatedAt = SqliteCommands.ReadUtc(String(reader, "UpdatedAt"));
            return p;
        }

        private static string String(SQLiteDataReader reader, string name)
        {
            // Maps a NULL column to a null string instead of letting GetString throw.
            return reader.IsDBNull(reader.GetOrdinal(name)) ? null : reader.GetString(reader.GetOrdinal(name));
        }

        private static long? OptionalId(SQLiteDataReader reader, string name)
        {
            // Used for the optional category, brand and supplier links; NULL becomes a null long?
            // instead of zero.
            return reader.IsDBNull(reader.GetOrdinal(name)) ? (long?)null : reader.GetInt64(reader.GetOrdinal(name));
        }

        private static decimal Number(SQLiteDataReader reader, string name)
        {
            // GetInt64 throws on a NULL column, so callers must check nullable columns first, as
            // Read does for MaximumStockMicros.
            return FixedPoint.Decode(reader.GetInt64(reader.GetOrdinal(name)), 6);
        }
    }
}
