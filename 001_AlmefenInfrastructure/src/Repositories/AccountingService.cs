/*
 * Keeps fixed assets, yearly notes and bank data in SQLite, with each asset stored as a JSON
 * payload in BusinessRecord under Kind 'FixedAsset'. Writes hand a delegate, which receives the
 * connection and transaction, to Write along with the "ManageAccounting" right name; reads call
 * ReadRight and open their own connection. Asset steps are tied to ledger entries through Source
 * text ("AssetAcq:<id>", "AssetDep:<id>:<yyyyMMdd>:<n>", "AssetDisposal:<id>:<revision>"), and
 * later steps find earlier ones by matching these prefixes. An asset must be saved and then booked
 * before it can be depreciated or disposed of, and ReverseAssetAware updates the asset record to
 * match a reversal. Asset and notes writes check a Revision number and store the next one.
 */
using Newtonsoft.Json;
using Almefen.Application;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Infrastructure.Security;
using Almefen.Infrastructure.SQLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace Almefen.Infrastructure.Repositories
{
    public sealed partial class AccountingService : IAccountingService
    {
        private readonly SqliteConnectionFactory factory;
        /// <summary>
        /// Supplies the actor id and name written to the audit log on each asset, notes and bank
        /// change.
        /// </summary>
        private readonly SecurityService security;
        private readonly IFeatureService features;

        /// <summary>
        /// Loads every asset payload, ordered by Id, and deserializes it; callers then filter this
        /// list in memory by Id or Code.
        /// </summary>
        static List<FixedAssetRecord> AssetsCore(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t)
        {
            var result = new List<FixedAssetRecord>();
            using (var q = SqliteCommands.Create(c, "SELECT Payload FROM BusinessRecord WHERE Kind='FixedAsset' ORDER BY Id", t))
            using (var r = q.ExecuteReader()) while (r.Read()) result.Add(JsonConvert.DeserializeObject<FixedAssetRecord>(r.GetString(0)));
            return result;
        }

        public IReadOnlyList<FixedAssetRecord> Assets()
        {
            ReadRight();
            using (var c = factory.Open(true)) return AssetsCore(c, null);
        }

        /// <summary>
        /// Uses optimistic concurrency: a new asset must arrive with Revision 0, and an existing
        /// one must carry the stored Revision. For example, a stored Revision of 3 accepts only 3
        /// and writes 4.
        /// </summary>
        FixedAssetRecord StoreAsset(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t, FixedAssetRecord value)
        {
            var previous = AssetsCore(c, t).SingleOrDefault(a => a.Id == value.Id);
            if ((previous == null && value.Revision != 0) || (previous != null && previous.Revision != value.Revision)) throw new InvalidOperationException("EnterpriseConflict");
            // Works on a JSON round-trip copy, so the caller's object keeps its old Revision.
            var next = JsonConvert.DeserializeObject<FixedAssetRecord>(JsonConvert.SerializeObject(value));
            next.Revision++;
            // New rows start in State 'Draft'; the update branch leaves State unchanged.
            if (previous == null)
                CatalogSql.Execute(c, t, "INSERT INTO BusinessRecord(Kind,Id,Revision,Payload,State,UpdatedAt) VALUES('FixedAsset',@p0,@p1,@p2,'Draft',@p3)", next.Id, next.Revision, JsonConvert.SerializeObject(next), SqliteCommands.Utc(DateTime.UtcNow));
            else CatalogSql.Execute(c, t, "UPDATE BusinessRecord SET Revision=@p1,Payload=@p2,UpdatedAt=@p3 WHERE Kind='FixedAsset' AND Id=@p0", next.Id, next.Revision, JsonConvert.SerializeObject(next), SqliteCommands.Utc(DateTime.UtcNow));
            SecurityService.Log(c, t, security.ActorId, security.ActorName, "SaveFixedAsset", "FixedAsset", next.Id, null, new { next.Code, next.Revision });
            return next;
        }

        public FixedAssetRecord SaveAsset(FixedAssetRecord value)
        {
            // Only asset accounts starting with "2", other than "28" and "29", are allowed,
            // together with a depreciation account starting with "28". Disposal and cancellation
            // cannot be set here; they come only from DisposeAsset and ReverseAssetAware.
            if (value == null || !Guid.TryParseExact(value.Id, "N", out _) || string.IsNullOrWhiteSpace(value.Code) || value.Code.Length > 30 || string.IsNullOrWhiteSpace(value.Name) || value.Name.Length > 150 || value.Cost <= 0 || value.Residual < 0 || value.Residual > value.Cost || value.Years < 1 || value.Years > 100 || value.InService < value.Acquired || value.DisposedAt.HasValue || value.Cancelled || value.Account == null || value.Account.StartsWith("28") || value.Account.StartsWith("29") || !value.Account.StartsWith("2") || value.DepreciationAccount == null || !value.DepreciationAccount.StartsWith("28")) throw new ArgumentException("AccountingAssetInvalid");
            Minor(value.Cost); Minor(value.Residual); Date(value.Acquired); Date(value.InService);
            return Write(delegate(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t)
            {
                // Codes are unique without regard to case, and the asset's own row is excluded so
                // it can be re-saved under the same code.
                if (AssetsCore(c, t).Any(a => a.Id != value.Id && string.Equals(a.Code, value.Code, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("AccountingAssetDuplicate");
								// The pattern "Asset%:<id>%" matches acquisition, depreciation and
								// disposal sources alike, so once any entry exists for the asset,
								// it can no longer be edited.
								if (N(c, t, "SELECT COUNT(*) FROM AccountingEntry WHERE Source LIKE @p0", "Asset%:" + value.Id + "%") > 0) throw new InvalidOperationException("AccountingAssetUsed");
                // Each account must match exactly one posting account that is not archived.
                foreach (var code in new[] { value.Account, value.DepreciationAccount })
                    if (N(c, t, "SELECT COUNT(*) FROM AccountingAccount WHERE Code=@p0 AND Posting=1 AND Archived=0", code) != 1) throw new ArgumentException("AccountingAccountInvalid");
                return StoreAsset(c, t, value);
            }, "ManageAccounting");
        }

        /// <summary>
        /// Books the purchase as a single entry in the AC journal, dated on Acquired: debit the
        /// asset account and credit 404 for the full Cost. The entry is saved and then posted, and
        /// the posted entry's Id is returned.
        /// </summary>
        public long BookAsset(string id)
        {
            return Write(delegate(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t)
            {
                var asset = AssetsCore(c, t).SingleOrDefault(a => a.Id == id) ?? throw new ArgumentException("AccountingAssetMissing");
                // Any existing acquisition entry blocks a second one, whatever its state. A
                // reversed acquisition also leaves the asset Cancelled, so booking it again is
                // refused.
                if (asset.Cancelled || N(c, t, "SELECT COUNT(*) FROM AccountingEntry WHERE Source=@p0", "AssetAcq:" + id) > 0) throw new InvalidOperationException("AccountingAssetUsed");
                var entry = SaveCore(c, t, new AccountingEntry { Date = asset.Acquired, Journal = "AC", Reference = asset.Code, Label = "Acquisition " + asset.Name, Source = "AssetAcq:" + id, BranchId = asset.BranchId, Lines = new List<AccountingLine>
                {
                    new AccountingLine { Account = asset.Account, Debit = asset.Cost },
                    new AccountingLine { Account = "404", Credit = asset.Cost }
                } });
                return PostCore(c, t, entry.Id, entry.Revision).Id;
            }, "ManageAccounting");
        }

        /// <summary>
        /// Returns posted depreciation so far, in currency units: the credit minus debit on the
        /// depreciation account over entries whose own Source, or whose reversed original's Source,
        /// is a depreciation of this asset. Through the original, reversal entries are counted as
        /// well. The stored sum is in hundredths, hence the division by 100.
        /// </summary>
        static decimal Depreciated(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t, FixedAssetRecord asset)
        {
            return Convert.ToInt64(CatalogSql.Scalar(c, t, "SELECT COALESCE(SUM(l.Credit-l.Debit),0) FROM AccountingLine l JOIN AccountingEntry e ON e.Id=l.EntryId LEFT JOIN AccountingEntry original ON original.Id=e.ReversalOf WHERE e.State='Posted' AND l.Account=@p0 AND (e.Source LIKE @p1 OR original.Source LIKE @p1)", asset.DepreciationAccount, "AssetDep:" + asset.Id + ":%")) / 100m;
        }

        /// <summary>A posted acquisition entry that has not been reversed books the asset.</summary>
        static bool Booked(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t, FixedAssetRecord asset) => N(c, t, "SELECT COUNT(*) FROM AccountingEntry WHERE Source=@p0 AND State='Posted' AND NOT EXISTS(SELECT 1 FROM AccountingEntry r WHERE r.ReversalOf=AccountingEntry.Id)", "AssetAcq:" + asset.Id) > 0;

        /// <summary>
        /// Posts one catch-up depreciation entry covering the period from InService up to `until`,
        /// or returns null when nothing is due.
        /// </summary>
        long? DepreciateAsset(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t, FixedAssetRecord asset, DateTime until)
        {
            if (!Booked(c, t, asset)) throw new InvalidOperationException("AccountingAssetNotBooked");
            // Refuses to post when any depreciation entry for the asset is dated after `until`, so
            // that entries go forward in date order.
            if (N(c, t, "SELECT COUNT(*) FROM AccountingEntry WHERE Source LIKE @p0 AND Date>@p1", "AssetDep:" + asset.Id + ":%", Date(until)) > 0) throw new InvalidOperationException("AccountingAssetDateOrder");
            decimal amount = 0;
            // Straight-line depreciation pro rata by day within each calendar year. For example,
            // cost 12000, residual 0 and 5 years put into service on 1 July 2023 give 2400 ×
            // 184/365 ≈ 1209.86 for 2023; to the end of 2024 the total is 3609.86.
            for (var year = asset.InService.Year; year <= until.Year; year++)
            {
                var start = year == asset.InService.Year ? asset.InService.Date : new DateTime(year, 1, 1);
                var end = year == until.Year ? until.Date : new DateTime(year, 12, 31);
                // The day count includes both ends, and leap years divide by 366, so a full year
                // always comes to exactly (Cost − Residual) / Years.
                if (end >= start) amount += (asset.Cost - asset.Residual) / asset.Years * (decimal)((end - start).TotalDays + 1) / (DateTime.IsLeapYear(year) ? 366 : 365);
            }
            // The total is capped at the depreciable base and reduced by what is already posted.
            // In the example above, running it for 2024 after 2023 was posted gives 3609.86 −
            // 1209.86 = 2400.00, rounded to cents away from zero.
            var due = decimal.Round(Math.Min(asset.Cost - asset.Residual, amount) - Depreciated(c, t, asset), 2, MidpointRounding.AwayFromZero);
            if (due <= 0) return null;
            // The sequence counts earlier depreciation entries of every state, which keeps each
            // Source distinct: a second entry ends in ":2".
            var sequence = N(c, t, "SELECT COUNT(*) FROM AccountingEntry WHERE Source LIKE @p0", "AssetDep:" + asset.Id + ":%") + 1;
            var entry = SaveCore(c, t, new AccountingEntry { Date = until, Journal = "OD", Reference = asset.Code, Label = "Amortissement linéaire " + asset.Name, Source = "AssetDep:" + asset.Id + ":" + until.ToString("yyyyMMdd") + ":" + sequence, BranchId = asset.BranchId, Lines = new List<AccountingLine>
            {
                new AccountingLine { Account = "681", Debit = due },
                new AccountingLine { Account = asset.DepreciationAccount, Credit = due }
            } });
            return PostCore(c, t, entry.Id, entry.Revision).Id;
        }

        /// <summary>
        /// Brings each booked, in-service asset that is not disposed or cancelled up to 31 December
        /// of `year`, and returns how many received a new entry.
        /// </summary>
        public int Depreciate(int year)
        {
            Date(new DateTime(year, 12, 31));
            return Write(delegate(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t)
            {
                var count = 0;
                foreach (var asset in AssetsCore(c, t).Where(a => a.InService.Year <= year && !a.DisposedAt.HasValue && !a.Cancelled))
                    if (Booked(c, t, asset) && DepreciateAsset(c, t, asset, new DateTime(year, 12, 31)) != null) count++;
                return count;
            }, "ManageAccounting");
        }

        /// <summary>
        /// Brings depreciation up to the disposal date, then posts an entry that removes the asset
        /// and records the proceeds and any gain or loss.
        /// </summary>
        public long DisposeAsset(string id, int revision, DateTime date, decimal proceeds)
        {
            Minor(proceeds); Date(date);
            return Write(delegate(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t)
            {
                var asset = AssetsCore(c, t).SingleOrDefault(a => a.Id == id) ?? throw new ArgumentException("AccountingAssetMissing");
                // The caller's revision must match the stored one; the record is re-stored below
                // with the next revision.
                if (asset.Revision != revision) throw new InvalidOperationException("EnterpriseConflict");
                if (asset.Cancelled || asset.DisposedAt.HasValue || date < asset.InService) throw new InvalidOperationException("AccountingAssetNotBooked");
                // May post nothing when depreciation is already current. It also throws when the
                // asset is unbooked or has depreciation dated after `date`.
                DepreciateAsset(c, t, asset, date);
                var dep = Depreciated(c, t, asset);
                // Holds the net book value. For example, cost 1000 with 600 depreciated gives 400.
                var gain = asset.Cost - dep;
                var lines = new List<AccountingLine>
                {
                    new AccountingLine { Account = asset.Account, Credit = asset.Cost }
                };
                // The lines balance. With proceeds of 500: credit 1000 on the asset; debit 600 on
                // depreciation and 500 on 462; credit 100 on 752. With proceeds of 300, 652
                // instead takes a debit of 100.
                if (dep > 0) lines.Add(new AccountingLine { Account = asset.DepreciationAccount, Debit = dep });
                if (proceeds > 0) lines.Add(new AccountingLine { Account = "462", Debit = proceeds });
                if (proceeds > gain) lines.Add(new AccountingLine { Account = "752", Credit = proceeds - gain });
                if (proceeds < gain) lines.Add(new AccountingLine { Account = "652", Debit = gain - proceeds });
                // The Source embeds the asset revision at disposal, and the prefix lets
                // ReverseAssetAware find the asset again.
                var entry = SaveCore(c, t, new AccountingEntry { Date = date, Journal = "OD", Reference = asset.Code, Label = "Cession " + asset.Name, Source = "AssetDisposal:" + id + ":" + asset.Revision, BranchId = asset.BranchId, Lines = lines });
                var posted = PostCore(c, t, entry.Id, entry.Revision).Id;
                // Done after posting, so a posting failure leaves the asset marked as not
                // disposed.
                asset.DisposedAt = date;
                asset.Proceeds = proceeds;
                StoreAsset(c, t, asset);
                return posted;
            }, "ManageAccounting");
        }

        /// <summary>
        /// Reverses an entry and, when the entry is an asset acquisition or disposal, brings the
        /// asset record back in line with it.
        /// </summary>
        AccountingEntry ReverseAssetAware(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t, long id, DateTime date, string reason)
        {
            var original = Read(c, t, id);
            FixedAssetRecord asset = null;
            if (original.Source?.StartsWith("AssetAcq:") == true || original.Source?.StartsWith("AssetDisposal:") == true)
            {
                // Takes the 32 characters after the first colon, the length of an "N"-format Guid
                // as SaveAsset requires.
                var assetId = original.Source.Substring(original.Source.IndexOf(':') + 1).Substring(0, 32);
                asset = AssetsCore(c, t).Single(a => a.Id == assetId);
                // An acquisition cannot be reversed while any posted depreciation or disposal
                // entry for the asset is still unreversed.
                if (original.Source.StartsWith("AssetAcq:") && N(c, t, "SELECT COUNT(*) FROM AccountingEntry e WHERE e.State='Posted' AND (e.Source LIKE @p0 OR e.Source LIKE @p1) AND NOT EXISTS(SELECT 1 FROM AccountingEntry r WHERE r.ReversalOf=e.Id)", "AssetDep:" + assetId + ":%", "AssetDisposal:" + assetId + ":%") > 0) throw new InvalidOperationException("AccountingAssetUsed");
            }
            var result = ReverseCore(c, t, id, date, reason);
            if (asset != null)
            {
                // Reversing the acquisition cancels the asset; reversing the disposal clears
                // DisposedAt and Proceeds so the asset is active again. StoreAsset then bumps its
                // Revision.
                if (original.Source.StartsWith("AssetAcq:")) asset.Cancelled = true; else { asset.DisposedAt = null; asset.Proceeds = 0; }
                StoreAsset(c, t, asset);
            }
            return result;
        }

        /// <summary>
        /// A year with no stored row yields a new record with only Year set rather than null.
        /// </summary>
        public AccountingNotesRecord Notes(int year)
        {
            ReadRight(); Date(new DateTime(year, 1, 1));
            using (var c = factory.Open(true))
            {
                var value = Convert.ToString(CatalogSql.Scalar(c, null, "SELECT Payload FROM AccountingNotes WHERE Year=@p0", year));
                return string.IsNullOrEmpty(value) ? new AccountingNotesRecord { Year = year } : JsonConvert.DeserializeObject<AccountingNotesRecord>(value);
            }
        }

        public AccountingNotesRecord SaveNotes(AccountingNotesRecord value)
        {
            // All five text fields must be present, even if empty, and at most 20000 characters
            // long.
            if (value == null || new[] { value.Policies, value.Commitments, value.RelatedParties, value.Events, value.Other }.Any(s => s == null || s.Length > 20000)) throw new ArgumentException("EnterpriseInvalid");
            Date(new DateTime(value.Year, 1, 1));
            return Write(delegate(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t)
            {
                // OpenYear runs before the revision check and the write.
                OpenYear(c, t, value.Year);
                // With no row the current revision is 0, so the first save must send Revision 0
                // and stores 1.
                var current = N(c, t, "SELECT COALESCE(MAX(Revision),0) FROM AccountingNotes WHERE Year=@p0", value.Year);
                if (current != value.Revision) throw new InvalidOperationException("EnterpriseConflict");
                var next = JsonConvert.DeserializeObject<AccountingNotesRecord>(JsonConvert.SerializeObject(value));
                next.Revision++;
                // There is one row per Year, and the upsert replaces the existing row's revision
                // and payload.
                CatalogSql.Execute(c, t, "INSERT INTO AccountingNotes(Year,Revision,Payload) VALUES(@p0,@p1,@p2) ON CONFLICT(Year) DO UPDATE SET Revision=excluded.Revision,Payload=excluded.Payload", next.Year, next.Revision, JsonConvert.SerializeObject(next));
                SecurityService.Log(c, t, security.ActorId, security.ActorName, "SaveAccountingNotes", "AccountingYear", next.Year.ToString(), null, null);
                return next;
            }, "ManageAccounting");
        }

        /// <summary>
        /// Applies Minor to the magnitude and restores the sign: −12.34 becomes −Minor(12.34).
        /// </summary>
        static long SignedMinor(decimal value)
        {
            return value < 0 ? -Minor(-value) : Minor(value);
        }

        /// <summary>
        /// Rejects null, text that is too long and any control character; text that is empty or
        /// only whitespace passes unless `required` is set.
        /// </summary>
        static void BankText(string value, int size, bool required = false)
        {
            if (value == null || value.Length > size || value.Any(char.IsControl) || (required && string.IsNullOrWhiteSpace(value))) throw new ArgumentException("BankInvalid");
        }

        static List<BankAccountRecord> BanksCore(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t)
        {
            var result = new List<BankAccountRecord>();
            using (var q = SqliteCommands.Create(c, "SELECT Id,Name,Account,Rib FROM BankAccount ORDER BY Name", t))
            using (var r = q.ExecuteReader()) while (r.Read()) result.Add(new BankAccountRecord { Id = r.GetInt64(0), Name = r.GetString(1), Account = r.GetString(2), Rib = r.GetString(3) });
            return result;
        }

        public IReadOnlyList<BankAccountRecord> Banks()
        {
            ReadRight();
            using (var c = factory.Open(true)) return BanksCore(c, null);
        }

        public BankAccountRecord CreateBank(BankAccountRecord value)
        {
            // Only new records (Id 0) on an account starting with "512" are accepted.
            if (value == null || value.Id != 0 || value.Account == null || !value.Account.StartsWith("512")) throw new ArgumentException("BankInvalid");
            BankText(value.Name, 150, true); BankText(value.Rib, 40);
            return Write(delegate(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t)
            {
                if (N(c, t, "SELECT COUNT(*) FROM AccountingAccount WHERE Code=@p0 AND Posting=1 AND Archived=0", value.Account) != 1) throw new ArgumentException("AccountingAccountInvalid");
                CatalogSql.Execute(c, t, "INSERT INTO BankAccount(Name,Account,Rib) VALUES(@p0,@p1,@p2)", value.Name, value.Account, value.Rib);
                // last_insert_rowid is read on the same connection straight after the INSERT, so
                // it yields this bank's row id.
                var id = N(c, t, "SELECT last_insert_rowid()");
                SecurityService.Log(c, t, security.ActorId, security.ActorName, "CreateBank", "BankAccount", id.ToString(), null, null);
                // Re-reads the stored row so the caller gets the assigned Id.
                return BanksCore(c, t).Single(b => b.Id == id);
            }, "ManageAccounting");
        }

        /// <summary>
        /// Loads one statement header and its lines, and throws BankStatementMissing when the Id is
        /// unknown.
        /// </summary>
        static BankStatementRecord StatementCore(System.Data.SQLite.SQLiteConnection c, System.Data.SQLite.SQLiteTransaction t, long id)
        {
            BankStatementRecord result;
            using (var q = SqliteCommands.Create(c, "SELECT Id,BankId,Reference,DateFrom,DateUntil,Opening,Closing,Finalized FROM BankStatement WHERE Id=@p0", t))
            {
                SqliteCommands.Add(q, "@p0", id);
                using (var r = q.ExecuteReader())
                {
                    if (!r.Read()) throw new ArgumentException("BankStatementMissing");
                    // Dates are stored as "yyyy-MM-dd" text and amounts as whole hundredths, so
                    // 12345 reads as 123.45.
                    result = new BankStatementRecord { Id = r.GetInt64(0), BankId = r.GetInt64(1), Reference = r.GetString(2), From = DateTime.ParseExact(r.GetString(3), "yyyy-MM-dd", CultureInfo.InvariantCulture), Until = DateTime.ParseExact(r.GetString(4), "yyyy-MM-dd", CultureInfo.InvariantCulture), Opening = r.GetInt64(5) / 100m, Closing = r.GetInt64(6) / 100m, Finalized = r.GetInt32(7) == 1 };
                }
            }
            // The LEFT JOIN leaves unmatched lines with an empty Match, and lines are ordered by
            // date and then Id.
            using (var q = SqliteCommands.Create(c, "SELECT l.Id,l.Date,l.Reference,l.Label,l.Amount,COALESCE(m.MatchId,'') FROM BankStatementLine l LEFT JOIN BankMatchedLine m ON m.LineId=l.Id WHERE l.StatementId=@p0 ORDER BY l.Date,l.Id", t))
            {
                SqliteCommands.Add(q, "@p0", id);
                using (var r = q.ExecuteReader()) while (r.Read()) result.Lines.Add(new BankStatementLine { Id = r.GetInt64(0), Date = DateTime.ParseExact(r.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture), Reference = r.GetString(2), Label = r.GetString(3), Amount = r.GetInt64(4) / 100m, Match = r.GetString(5) });
            }
            return result;
        }

        /// <summary>
        /// Gathers the ids first, closing that reader, and then loads each statement, in DateFrom
        /// order, with its own two queries on the same connection.
        /// </summary>
        public IReadOnlyList<BankStatementRecord> BankStatements(long bankId)
        {
            ReadRight();
            using (var c = factory.Open(true))
            {
                var ids = new List<long>();
                using (var q = SqliteCommands.Create(c, "SELECT Id FROM BankStatement WHERE BankId=@p0 ORDER BY DateFrom", null))
                {
                    SqliteCommands.Add(q, "@p0", bankId);
                    using (var r = q.ExecuteReader()) while (r.Read()) ids.Add(r.GetInt64(0));
                }
                return ids.Select(id => StatementCore(c, null, id)).ToArray();
            }
        }
    }
}
