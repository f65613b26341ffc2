/*
 * Imports bank statements, matches their lines against posted ledger lines of the bank's account,
 * finalizes reconciled statements and closes a financial year. Import validates the statement on
 * its own, then inside the write transaction requires it to continue the bank's latest statement,
 * or for a first statement to agree with the book balance. MatchBank, FinalizeBank and the public
 * ReconcileBank all rebuild their view through ReconciliationCore, so matching and finalizing rely
 * on the same book lines and match visibility the user sees. CloseCore relies on Carry twice:
 * first to clear class 6 and 7 balances into 120 or 129, then, after those entries are posted, to
 * carry every remaining balance into next year's opening entries.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Enums;
using Almefen.Infrastructure.Security;
using Almefen.Infrastructure.SQLite;

namespace Almefen.Infrastructure.Repositories
{
    public sealed partial class AccountingService : IAccountingService
    {
        public BankStatementRecord ImportBankStatement(BankStatementRecord value)
        {
            // A statement must be new, unfinalized, have From on or before Until, start in 2001 or
            // later and hold at most 20000 lines.
            if (value == null || value.Id != 0 || value.Finalized || value.From > value.Until || value.From.Year < 2001 || value.Lines == null || value.Lines.Count > 20000)
                throw new ArgumentException("BankInvalid");
            Date(value.From); Date(value.Until); BankText(value.Reference, 100, true);
            SignedMinor(value.Opening); SignedMinor(value.Closing);
            foreach (BankStatementLine l in value.Lines)
            {
                // Each line must be new, nonzero and dated inside the statement's From..Until
                // range, compared by day only.
                if (l == null || l.Id != 0 || l.Date.Date < value.From.Date || l.Date.Date > value.Until.Date || l.Amount == 0)
                    throw new ArgumentException("BankInvalid");
                SignedMinor(l.Amount); BankText(l.Reference, 100, false); BankText(l.Label, 250, false);
            }
            // Lines must bridge the balances exactly, e.g. opening 1000 with lines +250 and -100
            // requires closing 1150.
            if (value.Opening + value.Lines.Sum(l => l.Amount) != value.Closing)
                throw new InvalidOperationException("BankStatementUnbalanced");
            return Write(delegate (SQLiteConnection c, SQLiteTransaction t)
            {
                BankAccountRecord bank = BanksCore(c, t).SingleOrDefault(b => b.Id == value.BankId) ?? throw new ArgumentException("BankInvalid");
                // COALESCE turns "no statement yet" into 0, which selects the first-statement
                // branch below.
                long last = N(c, t, "SELECT COALESCE(MAX(Id),0) FROM BankStatement WHERE BankId=@p0", bank.Id);
                if (last > 0)
                {
                    BankStatementRecord prev = StatementCore(c, t, last);
                    // A follow-on statement must start the day after the previous one's Until and
                    // open at the previous closing balance, so no gap or overlap is possible.
                    if (value.From.Date != prev.Until.Date.AddDays(1) || value.Opening != prev.Closing)
                        throw new InvalidOperationException("BankStatementSequence");
                }
                else
                {
                    if (!value.ConfirmPriorCleared)
                        throw new InvalidOperationException("BankOpeningConfirmation");
                    // For a first statement, the ledger balance of the bank account from January 1
                    // of the day-before year up to the day before From must equal Opening; a
                    // statement starting on January 1 therefore checks against the whole previous
                    // year.
                    decimal prior = BalanceCore(c, t, new DateTime(value.From.AddDays(-1).Year, 1, 1), value.From.AddDays(-1), null).Where(b => b.Code == bank.Account).Sum(b => b.Balance);
                    if (prior != value.Opening) throw new InvalidOperationException("BankOpeningMismatch");
                }
                CatalogSql.Execute(c, t, "INSERT INTO BankStatement(BankId,Reference,DateFrom,DateUntil,Opening,Closing) VALUES(@p0,@p1,@p2,@p3,@p4,@p5)", bank.Id, value.Reference, Date(value.From), Date(value.Until), SignedMinor(value.Opening), SignedMinor(value.Closing));
                // The new statement id is taken in the same transaction so the lines and the audit
                // entry attach to it.
                long id = N(c, t, "SELECT last_insert_rowid()");
                foreach (BankStatementLine l in value.Lines)
                    CatalogSql.Execute(c, t, "INSERT INTO BankStatementLine(StatementId,Date,Reference,Label,Amount) VALUES(@p0,@p1,@p2,@p3,@p4)", id, Date(l.Date), l.Reference, l.Label, SignedMinor(l.Amount));
                SecurityService.Log(c, t, security.ActorId, security.ActorName, "ImportBankStatement", "BankStatement", id.ToString(CultureInfo.InvariantCulture), null, new { value.ConfirmPriorCleared, count = value.Lines.Count });
                return StatementCore(c, t, id);
            }, "ManageAccounting");
        }
        private static BankReconciliation ReconciliationCore(SQLiteConnection c, SQLiteTransaction t, long id)
        {
            BankStatementRecord statement = StatementCore(c, t, id);
            BankAccountRecord bank = BanksCore(c, t).Single(b => b.Id == statement.BankId);
            // Book lines are gathered from the bank's earliest statement start, so items left
            // unmatched by earlier statements stay visible.
            string from = Convert.ToString(CatalogSql.Scalar(c, t, "SELECT MIN(DateFrom) FROM BankStatement WHERE BankId=@p0", bank.Id));
            List<LedgerRow> rows = new List<LedgerRow>();
            // A book line counts as matched only if its match belongs to a statement ending on or
            // before this one; a match made on a later statement shows as empty here. Opening
            // entries are left out because they only restate balances.
            using (SQLiteCommand cmd = SqliteCommands.Create(c, "SELECT l.Id,e.Id,e.Date,e.Reference,l.Label,l.Debit,l.Credit,CASE WHEN ms.DateUntil<=@p2 THEN COALESCE(m.MatchId,'') ELSE '' END FROM AccountingLine l JOIN AccountingEntry e ON e.Id=l.EntryId LEFT JOIN BankMatchedBook m ON m.LineId=l.Id LEFT JOIN BankMatch bm ON bm.Id=m.MatchId LEFT JOIN BankStatement ms ON ms.Id=bm.StatementId WHERE l.Account=@p0 AND e.State='Posted' AND e.Date>=@p1 AND e.Date<=@p2 AND COALESCE(e.Source,'') NOT LIKE 'Opening:%' ORDER BY e.Date,l.Id", t))
            {
                SqliteCommands.Add(cmd, "@p0", bank.Account);
                SqliteCommands.Add(cmd, "@p1", from);
                SqliteCommands.Add(cmd, "@p2", Date(statement.Until));
                using (SQLiteDataReader r = cmd.ExecuteReader())
                    while (r.Read()) rows.Add(new LedgerRow { Id = r.GetInt64(0), EntryId = r.GetInt64(1), Date = DateTime.ParseExact(r.GetString(2), "yyyy-MM-dd", CultureInfo.InvariantCulture), Reference = r.GetString(3), Label = r.GetString(4), Debit = r.GetInt64(5) / 100.0m, Credit = r.GetInt64(6) / 100.0m, Match = r.GetString(7), Account = bank.Account });
            }
            // Book balance is taken from January 1 of the Until year, not from the first
            // statement.
            decimal bookBalance = BalanceCore(c, t, new DateTime(statement.Until.Year, 1, 1), statement.Until, null).Where(b => b.Code == bank.Account).Sum(b => b.Balance);
            // Unmatched bank lines are summed across all of this bank's statements up to Until,
            // not only the requested one.
            decimal unmatchedBank = N(c, t, "SELECT COALESCE(SUM(l.Amount),0) FROM BankStatementLine l JOIN BankStatement s ON s.Id=l.StatementId LEFT JOIN BankMatchedLine m ON m.LineId=l.Id WHERE s.BankId=@p0 AND s.DateUntil<=@p1 AND m.LineId IS NULL", bank.Id, Date(statement.Until)) / 100.0m;
            return new BankReconciliation { Statement = statement, BookLines = rows, BookBalance = bookBalance, OutstandingBook = rows.Where(l => l.Match == "").Sum(l => l.Debit - l.Credit), UnmatchedBank = unmatchedBank };
        }
        public BankReconciliation ReconcileBank(long id)
        {
            // Integer columns are divided by 100 on read, so ledger amounts come back as decimal
            // units with two places.
            ReadRight();
            using (SQLiteConnection c = factory.Open(true))
            using (SQLiteTransaction t = c.BeginTransaction())
            {
                // The read runs in a transaction so all queries in ReconciliationCore see one
                // consistent state.
                BankReconciliation r = ReconciliationCore(c, t, id);
                t.Commit();
                return r;
            }
        }
        public void MatchBank(long id, IReadOnlyList<long> bankLines, IReadOnlyList<long> bookLines)
        {
            // Both sides must be nonempty, at most 1000 ids each, with no repeated id; the
            // no-duplicate rule lets the count checks below detect missing or already matched ids.
            if (bankLines == null || bookLines == null || bankLines.Count == 0 || bookLines.Count == 0 || bankLines.Count > 1000 || bookLines.Count > 1000 || bankLines.Distinct().Count() != bankLines.Count || bookLines.Distinct().Count() != bookLines.Count)
                throw new ArgumentException("BankMatchInvalid");
            Write(delegate (SQLiteConnection c, SQLiteTransaction t)
            {
                BankReconciliation r = ReconciliationCore(c, t, id);
                if (r.Statement.Finalized) throw new InvalidOperationException("BankStatementFinalized");
                // Only lines of this statement that are still unmatched are selected; any other id
                // makes the count differ.
                BankStatementLine[] selectedBank = r.Statement.Lines.Where(l => bankLines.Contains(l.Id) && l.Match == "").ToArray();
                LedgerRow[] selectedBook = r.BookLines.Where(l => bookLines.Contains(l.Id) && l.Match == "").ToArray();
                // A book line matched on any statement, including a later one, cannot be matched again.
                if (bookLines.Any(x => N(c, t, "SELECT COUNT(*) FROM BankMatchedBook WHERE LineId=@p0", x) > 0)) throw new ArgumentException("BankMatchInvalid");
                // Bank amounts must equal the book debit minus credit, e.g. bank lines +300 and
                // -50 match one book line with debit 250.
                if (selectedBank.Length != bankLines.Count || selectedBook.Length != bookLines.Count || selectedBank.Sum(l => l.Amount) != selectedBook.Sum(l => l.Debit - l.Credit)) throw new ArgumentException("BankMatchInvalid");
                // The "N" format gives 32 hex digits without hyphens; the same id links the match
                // header to both sets of lines.
                string match = Guid.NewGuid().ToString("N");
                CatalogSql.Execute(c, t, "INSERT INTO BankMatch(Id,StatementId,CreatedAt,UserId) VALUES(@p0,@p1,@p2,@p3)", match, id, SqliteCommands.Utc(DateTime.UtcNow), security.ActorId);
                foreach (long x in bankLines) CatalogSql.Execute(c, t, "INSERT INTO BankMatchedLine(LineId,MatchId) VALUES(@p0,@p1)", x, match);
                foreach (long x in bookLines) CatalogSql.Execute(c, t, "INSERT INTO BankMatchedBook(LineId,MatchId) VALUES(@p0,@p1)", x, match);
                SecurityService.Log(c, t, security.ActorId, security.ActorName, "MatchBank", "BankStatement", id.ToString(CultureInfo.InvariantCulture), null, new { match });
                return true;
            }, "ManageAccounting");
        }
        public void UnmatchBank(string match)
        {
            Write(delegate (SQLiteConnection c, SQLiteTransaction t)
            {
                // An unknown match id yields 0 and is rejected with the same error as a finalized
                // statement.
                long id = N(c, t, "SELECT COALESCE(MAX(StatementId),0) FROM BankMatch WHERE Id=@p0", match);
                if (id == 0 || StatementCore(c, t, id).Finalized) throw new InvalidOperationException("BankStatementFinalized");
                // Both link tables are cleared before the header row they refer to.
                CatalogSql.Execute(c, t, "DELETE FROM BankMatchedLine WHERE MatchId=@p0", match);
                CatalogSql.Execute(c, t, "DELETE FROM BankMatchedBook WHERE MatchId=@p0", match);
                CatalogSql.Execute(c, t, "DELETE FROM BankMatch WHERE Id=@p0", match);
                SecurityService.Log(c, t, security.ActorId, security.ActorName, "UnmatchBank", "BankStatement", id.ToString(CultureInfo.InvariantCulture), null, new { match });
                return true;
            }, "ManageAccounting");
        }
        public void FinalizeBank(long id)
        {
            Write(delegate (SQLiteConnection c, SQLiteTransaction t)
            {
                BankReconciliation r = ReconciliationCore(c, t, id);
                if (r.Statement.Finalized) throw new InvalidOperationException("BankStatementFinalized");
                // Finalizing needs a zero Difference and every line of this statement matched.
                if (r.Difference != 0 || r.Statement.Lines.Any(l => l.Match == "")) throw new InvalidOperationException("BankReconciliationIncomplete");
                // Statements of the same bank must be finalized in order; any earlier unfinalized
                // one blocks this one.
                if (N(c, t, "SELECT COUNT(*) FROM BankStatement WHERE BankId=@p0 AND DateUntil<@p1 AND Finalized=0", r.Statement.BankId, Date(r.Statement.Until)) > 0) throw new InvalidOperationException("BankStatementSequence");
                CatalogSql.Execute(c, t, "UPDATE BankStatement SET Finalized=1 WHERE Id=@p0", id);
                SecurityService.Log(c, t, security.ActorId, security.ActorName, "FinalizeBank", "BankStatement", id.ToString(CultureInfo.InvariantCulture), null, null);
                return true;
            }, "ManageAccounting");
        }
        private static List<CarryRow> Carry(SQLiteConnection c, SQLiteTransaction t, int year)
        {
            List<CarryRow> rows = new List<CarryRow>();
            // If the year already has posted opening entries, balances start at January 1 of that
            // year; otherwise the whole history from 2000-01-01 is summed.
            string from = N(c, t, "SELECT COUNT(*) FROM AccountingEntry WHERE State='Posted' AND Source LIKE @p0", "Opening:" + year.ToString(CultureInfo.InvariantCulture) + "%") > 0 ? Date(new DateTime(year, 1, 1)) : "2000-01-01";
            // Rows are net debit minus credit per branch, account and auxiliary, with zero nets
            // dropped; a positive Amount is a net debit.
            using (SQLiteCommand cmd = SqliteCommands.Create(c, "SELECT e.BranchId,l.Account,l.Auxiliary,SUM(l.Debit-l.Credit) FROM AccountingLine l JOIN AccountingEntry e ON e.Id=l.EntryId WHERE e.State='Posted' AND e.Date>=@f AND e.Date<=@u GROUP BY e.BranchId,l.Account,l.Auxiliary HAVING SUM(l.Debit-l.Credit)<>0", t))
            {
                SqliteCommands.Add(cmd, "@f", from); SqliteCommands.Add(cmd, "@u", Date(new DateTime(year, 12, 31)));
                using (SQLiteDataReader r = cmd.ExecuteReader()) while (r.Read()) rows.Add(new CarryRow { Branch = r.IsDBNull(0) ? (long?)null : r.GetInt64(0), Account = r.GetString(1), Auxiliary = r.GetString(2), Amount = r.GetInt64(3) / 100.0m });
            }
            return rows;
        }
        private void CloseCore(SQLiteConnection c, SQLiteTransaction t, int year)
        {
            OpenYear(c, t, year);
            // Draft entries dated in the year block the close.
            if (N(c, t, "SELECT COUNT(*) FROM AccountingEntry WHERE substr(Date,1,4)=@p0 AND State='Draft'", year.ToString(CultureInfo.InvariantCulture)) > 0) throw new InvalidOperationException("AccountingDraftsRemain");
            // Any entry dated after the year, in any state, blocks the close, so opening entries
            // are only created into an empty next year.
            if (N(c, t, "SELECT COUNT(*) FROM AccountingEntry WHERE Date>@p0", Date(new DateTime(year, 12, 31))) > 0) throw new InvalidOperationException("AccountingNextYearExists");
            foreach (string type in new[] { "Invoice", "CreditNote", "SupplierInvoice", "SupplierCreditNote", "CustomerPayment", "SupplierPayment", "Expense" })
            {
                string predicate = type.EndsWith("Invoice") || type.EndsWith("CreditNote") ? " AND d.State=1" : "";
                // Documents of the year in DZD with two decimals (invoices and credit notes only
                // when State is 1) must each have a posted entry whose Source is the type name, a
                // colon and the document id.
                if (N(c, t, "SELECT COUNT(*) FROM " + type + " d WHERE substr(d.DocumentDate,1,4)=@p0 AND d.Currency='DZD' AND d.CurrencyDecimals=2" + predicate + " AND NOT EXISTS(SELECT 1 FROM AccountingEntry e WHERE e.Source=@p1||d.Id AND e.State='Posted')", year.ToString(CultureInfo.InvariantCulture), type + ":") > 0) throw new InvalidOperationException("AccountingCommercialNotPosted");
            }
            foreach (IGrouping<long?, CarryRow> group in Carry(c, t, year).Where(b => b.Account.StartsWith("6") || b.Account.StartsWith("7")).GroupBy(b => b.Branch))
            {
                // Each class 6 or 7 balance is reversed to zero it, e.g. a net debit of 800
                // becomes a credit of 800.
                List<AccountingLine> lines = group.Select(b => new AccountingLine { Account = b.Account, Auxiliary = b.Auxiliary, Debit = b.Amount < 0 ? -b.Amount : 0, Credit = b.Amount > 0 ? b.Amount : 0 }).ToList();
                // result is the negated net, so net income goes to 120 as a credit and net loss to
                // 129 as a debit; with charges 800 and income 1000, result is 200, credited to
                // 120, and the entry balances at 1000 each side.
                decimal result = -group.Sum(b => b.Amount); if (result != 0) lines.Add(new AccountingLine { Account = result > 0 ? "120" : "129", Debit = result < 0 ? -result : 0, Credit = result > 0 ? result : 0 });
                AccountingEntry e = SaveCore(c, t, new AccountingEntry { Date = new DateTime(year, 12, 31), Label = "Clôture du résultat " + year, Source = "Close:" + year + ":" + (group.Key.HasValue ? group.Key.Value.ToString(CultureInfo.InvariantCulture) : "GLOBAL"), BranchId = group.Key, Journal = "OD", Lines = lines });
                // Posting here matters because the second Carry only reads posted entries and must
                // see the 120 or 129 result.
                PostCore(c, t, e.Id, e.Revision);
            }
            // Carry is recomputed after the closing entries, so balance-sheet rows now include the
            // result account.
            foreach (IGrouping<long?, CarryRow> group in Carry(c, t, year).Where(b => !b.Account.StartsWith("6") && !b.Account.StartsWith("7")).GroupBy(b => b.Branch))
            {
                // Opening entries keep each balance's own side and are dated January 1 of the next
                // year; their "Opening:" source is what Carry and ReconciliationCore look for.
                AccountingEntry e = SaveCore(c, t, new AccountingEntry { Date = new DateTime(year + 1, 1, 1), Label = "À-nouveaux " + (year + 1), Source = "Opening:" + (year + 1) + ":" + (group.Key.HasValue ? group.Key.Value.ToString(CultureInfo.InvariantCulture) : "GLOBAL"), BranchId = group.Key, Journal = "AN", Lines = group.Select(b => new AccountingLine { Account = b.Account, Auxiliary = b.Auxiliary, Debit = b.Amount > 0 ? b.Amount : 0, Credit = b.Amount < 0 ? -b.Amount : 0 }).ToList() });
                PostCore(c, t, e.Id, e.Revision);
            }
            // The year is flagged closed only after all closing and opening entries are posted in
            // the same transaction.
            CatalogSql.Execute(c, t, "UPDATE AccountingYear SET Closed=1 WHERE Year=@p0", year);
            SecurityService.Log(c, t, security.ActorId, security.ActorName, "CloseAccountingYear", "AccountingYear", year.ToString(CultureInfo.InvariantCulture), null, null);
        }

    }
}
