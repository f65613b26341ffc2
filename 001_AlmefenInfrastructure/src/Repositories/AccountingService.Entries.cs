/*
 * Keeps the general ledger as integer centimes in SQLite and, before any write, requires the
 * single company row to use DZD with two decimals. Writes go through Write, which checks
 * permission and the accounting feature under a shared gate, opens a transaction, checks the
 * currency, runs the delegate and commits. Reads check ViewAccounting and open their own
 * connection. Entries are saved as drafts by SaveCore, posted by PostCore after source and balance
 * checks, and ReverseCore builds a mirrored entry and posts it. Fiscal declarations are previewed,
 * archived as a PDF plus a JSON copy of the draft, listed, downloaded and receipted under the
 * "DGI-" kind prefix.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Enums;
using Almefen.Infrastructure.Security;
using Almefen.Infrastructure.SQLite;

namespace Almefen.Infrastructure.Repositories
{
    /// <summary>Service comptable (Algérie) avec montants stockés en centimes DZD.</summary>
  public sealed partial class AccountingService : IAccountingService
  {
    /// <summary>
    /// Renders the filled form without touching the database, so it needs only ExportReports and
    /// the accounting feature. ToDictionary throws if two fields share a name.
    /// </summary>
    public byte[] PreviewFiscalForm(FiscalFormDraft draft)
    {
      WriteRight("ExportReports");
      ValidateFiscalDraft(draft, false);
      return Reports.OfficialFiscalPdf.Fill(draft.Code,
        draft.Fields.ToDictionary(f => f.Name, f => f.Value ?? ""), true);
    }
    /// <summary>
    /// Needs both ManageAccounting (checked by Write) and ExportReports. Every check runs before
    /// the PDF is built, and any throw skips the commit, so nothing is archived.
    /// </summary>
    public DeclarationArchive ArchiveFiscalForm(FiscalFormDraft draft, PayrollReview review)
    {
      return Write(delegate(SQLiteConnection c, SQLiteTransaction t)
      {
        security.Demand("ExportReports");
        ValidateFiscalDraft(draft, true);
        // A single failed fiscal control is enough to refuse the archive.
        if (FiscalControls(draft).Any(v => !v.Passed)) throw new InvalidOperationException("FiscalControlsFailed");
        // Matches the year on the ISO date text, e.g. "2024-03-31" gives "2024". Any remaining
        // draft entry in that year blocks the declaration.
        if (N(c,t,"SELECT COUNT(*) FROM AccountingEntry WHERE State='Draft' AND substr(Date,1,4)=@p0", draft.Year.ToString())>0)
          throw new InvalidOperationException("FiscalDraftEntries");
        // The NIF must be 15 to 20 digits. A missing value becomes "", which fails the pattern.
        if (!Regex.IsMatch(Convert.ToString(CatalogSql.Scalar(c,t,"SELECT NIF FROM Company WHERE Id=1")) ?? "", "^[0-9]{15,20}$"))
          throw new InvalidOperationException("FiscalNifRequired");
        // The NIN must be exactly 18 digits.
        if (!Regex.IsMatch(Convert.ToString(CatalogSql.Scalar(c,t,"SELECT NIN FROM Company WHERE Id=1")) ?? "", "^[0-9]{18}$"))
          throw new InvalidOperationException("FiscalNinRequired");
        // Same fill as the preview, except the last argument is false instead of true.
        var pdf = Reports.OfficialFiscalPdf.Fill(draft.Code,
          draft.Fields.ToDictionary(f => f.Name, f => f.Value ?? ""), false);
        // Two files are archived: the PDF, named code-year (e.g. "G29-2024.pdf"), and the whole
        // draft as indented UTF-8 JSON.
        var files = new[] {
          new DeclarationFile { Name = draft.Code + "-" + draft.Year + ".pdf", Bytes = pdf },
          new DeclarationFile { Name = "champs-et-controles.json", Bytes = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(draft, Newtonsoft.Json.Formatting.Indented)) }};
        // The archive kind is "DGI-" plus the form code, and the period is stored as "yyyy-MM-dd /
        // yyyy-MM-dd".
        return DeclarationArchiveRepository.Create(c,t,security,"DGI-"+draft.Code,draft.Year,draft.PeriodFrom.ToString("yyyy-MM-dd")+" / "+draft.PeriodUntil.ToString("yyyy-MM-dd"),draft,draft.SourceDigest,files,review);
      });
    }
    /// <summary>
    /// Listing needs only ViewAccounting, not ExportReports.
    /// </summary>
    public IReadOnlyList<DeclarationArchive> FiscalDeclarations()
    { ReadRight(); using (var c = factory.Open()) return DeclarationArchiveRepository.List(c, "DGI-"); }
    /// <summary>
    /// Runs outside any transaction (null is passed) and needs ViewAccounting and ExportReports.
    /// </summary>
    public byte[] FiscalDeclarationFiles(string id)
    { ReadRight(); security.Demand("ExportReports"); using(var c=factory.Open()){
      var kind = Convert.ToString(CatalogSql.Scalar(c,null,"SELECT Kind FROM DeclarationArchive WHERE Id=@p0",id));
      // These three kinds also require ViewHR and ManagePayroll. An unknown id yields a kind
      // outside the list, so no extra check is made here.
      if (new[]{"DGI-G29","DGI-G50Ter","DGI-G12Bis"}.Contains(kind)){ security.Demand("ViewHR"); security.Demand("ManagePayroll"); }
      return DeclarationArchiveRepository.Files(c,id,"DGI-");} }
    /// <summary>
    /// Runs inside Write, so it needs ManageAccounting and the feature; the true return only fits
    /// Write's Func signature.
    /// </summary>
    public void RecordFiscalReceipt(string id, DeclarationReceipt receipt)
    { Write(delegate(SQLiteConnection c, SQLiteTransaction t){ DeclarationArchiveRepository.Receipt(c,t,security,id,"DGI-",receipt); return true;}); }
    public AccountingService(SqliteConnectionFactory factory, SecurityService security, IFeatureService features = null)
    { this.factory = factory; this.security = security; this.features = features; }
    void ReadRight() { security.Demand("ViewAccounting"); }
    /// <summary>
    /// Without an argument it checks ManageAccounting; it always also checks the accounting
    /// feature.
    /// </summary>
    void WriteRight(string permission = "ManageAccounting") { security.Demand(permission); FeaturePolicy.Demand(features, Feature.Accounting); }
    /// <summary>
    /// Converts an amount to centimes and rejects negatives, amounts above 10^12 and more than two
    /// decimals. For example, 12.34 gives 1234 while 12.345 throws. The upper bound keeps the
    /// result well inside a long.
    /// </summary>
    internal static long Minor(decimal value)
    {
      if (value < 0 || value > 1000000000000M || decimal.Round(value, 2) != value)
        throw new ArgumentException("AccountingAmountInvalid");
      return decimal.ToInt64(value * 100M);
    }
    /// <summary>
    /// Years are limited to 2000–2100. The invariant ISO format makes string order match date
    /// order, which the range query in Entries relies on.
    /// </summary>
    static string Date(DateTime date)
    {
      if (date.Year < 2000 || date.Year > 2100) throw new ArgumentException("AccountingDateInvalid");
      return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
    static long N(SQLiteConnection c, SQLiteTransaction t, string sql, params object[] args)
    {
      return Convert.ToInt64(CatalogSql.Scalar(c, t, sql, args));
    }
    /// <summary>
    /// The lock on factory.WriteGate serialises every write through this service, and the
    /// permission check happens inside it. If the action throws, Commit is never reached and
    /// disposing the transaction rolls it back.
    /// </summary>
    T Write<T>(Func<SQLiteConnection, SQLiteTransaction, T> action, string permission = "ManageAccounting")
    {
      lock (factory.WriteGate)
      {
        WriteRight(permission);
        using (SQLiteConnection c = factory.Open(false))
        using (SQLiteTransaction t = c.BeginTransaction())
        {
          // Checked inside the same transaction as the write, so a currency change cannot slip
          // between the check and the write.
          DemandDzd(c, t);
          T result = action(c, t);
          t.Commit();
          return result;
        }
      }
    }
    /// <summary>
    /// Exactly one company row (Id 1) must be DZD with two decimals. Storage in centimes depends on
    /// this.
    /// </summary>
    internal static void DemandDzd(SQLiteConnection c, SQLiteTransaction t)
    {
      if (N(c, t, "SELECT COUNT(*) FROM Company WHERE Id=1 AND Currency='DZD' AND CurrencyDecimals=2") != 1)
        throw new InvalidOperationException("AccountingDzdRequired");
    }
    /// <summary>
    /// Writes to the audit log under the AccountingEntry type, with the id as invariant text.
    /// </summary>
    void Log(SQLiteConnection c, SQLiteTransaction t, string action, long id)
    {
      SecurityService.Log(c, t, security.ActorId, security.ActorName, action, "AccountingEntry", id.ToString(CultureInfo.InvariantCulture));
    }
    public IReadOnlyList<AccountingAccount> Accounts()
    {
      ReadRight();
      using (var c = factory.Open())
      using (var cmd = SqliteCommands.Create(c, "SELECT Code,Name,Posting,Archived,Revision FROM AccountingAccount ORDER BY Code"))
      using (var r = cmd.ExecuteReader())
      {
        var result = new List<AccountingAccount>();
        while (r.Read())
          result.Add(new AccountingAccount { Code=r.GetString(0), Name=r.GetString(1), Posting=r.GetInt32(2)==1, Archived=r.GetInt32(3)==1, Revision=r.GetInt32(4) });
        return result;
      }
    }

    /// <summary>
    /// The code must be 2 to 12 digits and cannot start with 0: "411" passes, while "0411" and "4"
    /// fail. This validation runs before the write lock is taken.
    /// </summary>
    public AccountingAccount SaveAccount(AccountingAccount value)
    {
      if (value == null || !Regex.IsMatch(value.Code ?? "", "^[1-9][0-9]{1,11}$") || string.IsNullOrWhiteSpace(value.Name) || value.Name.Length > 200)
        throw new ArgumentException("AccountingAccountInvalid");
      return Write(delegate(SQLiteConnection c, SQLiteTransaction t)
      {
        if (N(c, t, "SELECT COUNT(*) FROM AccountingAccount WHERE Code=@p0", value.Code) == 0)
        {
          // A new account must arrive with Revision 0; it is stored with revision 1.
          if (value.Revision != 0) throw new InvalidOperationException("EnterpriseConflict");
          CatalogSql.Execute(c, t, "INSERT INTO AccountingAccount(Code,Name,Posting,Archived,Revision) VALUES(@p0,@p1,@p2,@p3,1)", value.Code, value.Name.Trim(), value.Posting?1:0, value.Archived?1:0);
        }
        else
        {
          // Optimistic concurrency: the caller's revision must equal the stored one, or nothing
          // changes.
          if (N(c, t, "SELECT COUNT(*) FROM AccountingAccount WHERE Code=@p0 AND Revision=@p1", value.Code, value.Revision) != 1) throw new InvalidOperationException("EnterpriseConflict");
          // When Posting is unchanged, the column is left out of the update; otherwise it is
          // rewritten too. Both paths bump Revision.
          if ((N(c, t, "SELECT Posting FROM AccountingAccount WHERE Code=@p0", value.Code)==1) == value.Posting)
            CatalogSql.Execute(c,t,"UPDATE AccountingAccount SET Name=@p1,Archived=@p2,Revision=Revision+1 WHERE Code=@p0",value.Code,value.Name.Trim(),value.Archived?1:0);
          else
            CatalogSql.Execute(c, t, "UPDATE AccountingAccount SET Name=@p1,Posting=@p2,Archived=@p3,Revision=Revision+1 WHERE Code=@p0", value.Code, value.Name.Trim(), value.Posting?1:0, value.Archived?1:0);
        }
        SecurityService.Log(c,t,security.ActorId,security.ActorName,"SaveAccount","AccountingAccount",value.Code);
        // Revision+1 matches the stored value in both paths: 0 becomes 1 on insert, and n becomes
        // n+1 on update.
        return new AccountingAccount{Code=value.Code,Name=value.Name.Trim(),Posting=value.Posting,Archived=value.Archived,Revision=value.Revision+1};
      });
    }

    /// <summary>
    /// Loads the header, then its lines in insertion (Id) order. Centimes are turned back into
    /// decimals, e.g. 1234 becomes 12.34. An unmatched line gets Match "".
    /// </summary>
    static AccountingEntry Read(SQLiteConnection c, SQLiteTransaction t, long id)
    {
      AccountingEntry value;
      using (var cmd = SqliteCommands.Create(c, "SELECT Id,Date,Journal,Reference,Label,Source,State,Revision,ReversalOf,BranchId FROM AccountingEntry WHERE Id=@id", t))
      {
        SqliteCommands.Add(cmd, "@id", id);
        using (var r = cmd.ExecuteReader())
        {
          if (!r.Read()) throw new ArgumentException("AccountingEntryMissing");
          value = new AccountingEntry { Id=r.GetInt64(0), Date=DateTime.ParseExact(r.GetString(1),"yyyy-MM-dd",CultureInfo.InvariantCulture), Journal=r.GetString(2), Reference=r.GetString(3), Label=r.GetString(4), Source=r.IsDBNull(5)?null:r.GetString(5), State=r.GetString(6), Revision=r.GetInt32(7), ReversalOf=r.IsDBNull(8)?(long?)null:r.GetInt64(8), BranchId=r.IsDBNull(9)?(long?)null:r.GetInt64(9) };
        }
      }
      using (var cmd = SqliteCommands.Create(c, "SELECT l.Id,l.Account,l.Label,l.Auxiliary,l.Debit,l.Credit,COALESCE(m.Code,'') FROM AccountingLine l LEFT JOIN AccountingMatch m ON m.LineId=l.Id WHERE EntryId=@id ORDER BY l.Id", t))
      {
        SqliteCommands.Add(cmd, "@id", id);
        using (var r = cmd.ExecuteReader())
          while (r.Read()) value.Lines.Add(new AccountingLine { Id=r.GetInt64(0), Account=r.GetString(1), Label=r.GetString(2), Auxiliary=r.GetString(3), Debit=r.GetInt64(4)/100M, Credit=r.GetInt64(5)/100M, Match=r.GetString(6) });
      }
      return value;
    }
    public AccountingEntry Get(long id) { ReadRight(); using (var c = factory.Open()) return Read(c, null, id); }
    /// <summary>
    /// Both bounds are validated and an inverted range is refused. At most 5000 entries come back,
    /// newest date first, then highest Id. Each one is then loaded by Read on the same connection.
    /// </summary>
    public IReadOnlyList<AccountingEntry> Entries(DateTime from, DateTime until)
    {
      ReadRight(); Date(from); Date(until); if (from > until) throw new ArgumentException("AccountingDateInvalid");
      using (var c = factory.Open())
      {
        var ids = new List<long>();
        using (var cmd = SqliteCommands.Create(c, "SELECT Id FROM AccountingEntry WHERE Date>=@f AND Date<=@u ORDER BY Date DESC,Id DESC LIMIT 5000"))
        {
          SqliteCommands.Add(cmd, "@f", Date(from)); SqliteCommands.Add(cmd, "@u", Date(until));
          using (var r = cmd.ExecuteReader()) while (r.Read()) ids.Add(r.GetInt64(0));
        }
        return ids.Select(id => Read(c, null, id)).ToArray();
      }
    }
    /// <summary>
    /// Inserts the year if it is absent, then refuses any year whose Closed flag is nonzero.
    /// </summary>
    static void OpenYear(SQLiteConnection c, SQLiteTransaction t, int year)
    {
      CatalogSql.Execute(c,t,"INSERT OR IGNORE INTO AccountingYear(Year) VALUES(@p0)",year);
      if (N(c,t,"SELECT Closed FROM AccountingYear WHERE Year=@p0",year)!=0) throw new InvalidOperationException("AccountingYearClosed");
    }
    /// <summary>
    /// A draft needs a known journal code and 2 to 1000 lines. Each line must carry exactly one
    /// nonzero side: Debit 100 with Credit 0 passes, while both zero or both set throws. Minor also
    /// rejects negatives here.
    /// </summary>
    static void Validate(AccountingEntry value)
    {
      if (value == null || value.State != "Draft" || !new[]{"AN","VE","AC","BQ","CA","OD","PA"}.Contains(value.Journal) || string.IsNullOrWhiteSpace(value.Label) || value.Label.Length > 250 || value.Reference == null || value.Reference.Length > 100 || value.Source?.Length > 150 || value.Lines == null || value.Lines.Count < 2 || value.Lines.Count > 1000) throw new ArgumentException("AccountingEntryInvalid");
      Date(value.Date);
      foreach (var l in value.Lines)
      {
        if (l == null || !Regex.IsMatch(l.Account ?? "", "^[1-9][0-9]{1,11}$") || l.Label == null || l.Label.Length > 250 || l.Auxiliary == null || l.Auxiliary.Length > 100 || (Minor(l.Debit) == 0) == (Minor(l.Credit) == 0)) throw new ArgumentException("AccountingLineInvalid");
      }
    }
    /// <summary>
    /// Shared by Save and ReverseCore inside their transaction. It checks the year and branch, then
    /// inserts a new header or updates a draft one, and replaces every line. Each line's account
    /// must exist, be a posting account and not be archived.
    /// </summary>
    AccountingEntry SaveCore(SQLiteConnection c, SQLiteTransaction t, AccountingEntry value)
    {
      Validate(value);
      OpenYear(c,t,value.Date.Year);
      long id = value.Id;
      if (value.BranchId!=null && N(c,t,"SELECT COUNT(*) FROM OrganizationBranch WHERE Id=@p0",value.BranchId)!=1) throw new ArgumentException("OrganizationInvalid");
      if (id == 0)
      {
        if (value.Revision != 0) throw new InvalidOperationException("EnterpriseConflict");
        CatalogSql.Execute(c,t,"INSERT INTO AccountingEntry(Date,Journal,Reference,Label,Source,ReversalOf,BranchId) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6)",Date(value.Date),value.Journal,value.Reference,value.Label.Trim(),value.Source,value.ReversalOf,value.BranchId);
        // last_insert_rowid is scoped to this connection, so it returns the header just inserted.
        id = N(c,t,"SELECT last_insert_rowid()");
      }
      else
      {
        var old = Read(c,t,id);
        if (old.Revision != value.Revision) throw new InvalidOperationException("EnterpriseConflict");
        // Posted entries cannot be edited; only drafts pass.
        if (old.State != "Draft") throw new InvalidOperationException("AccountingPostedImmutable");
        // Source and ReversalOf are fixed at creation and cannot be changed by an update.
        if (old.Source != value.Source || old.ReversalOf != value.ReversalOf) throw new InvalidOperationException("AccountingSourceImmutable");
        // The entry's current year must be open too, so a draft cannot be moved out of a closed
        // year.
        OpenYear(c,t,old.Date.Year);
        CatalogSql.Execute(c,t,"UPDATE AccountingEntry SET Date=@p1,Journal=@p2,Reference=@p3,Label=@p4,BranchId=@p5,Revision=Revision+1 WHERE Id=@p0",id,Date(value.Date),value.Journal,value.Reference,value.Label.Trim(),value.BranchId);
        // Old lines are deleted and reinserted, so line Ids change on every save.
        CatalogSql.Execute(c, t, "DELETE FROM AccountingLine WHERE EntryId=@p0", id);
      }
      foreach (var l in value.Lines)
      {
        if (N(c,t,"SELECT COUNT(*) FROM AccountingAccount WHERE Code=@p0 AND Archived=0 AND Posting=1",l.Account) != 1) throw new ArgumentException("AccountingAccountInvalid");
        CatalogSql.Execute(c, t, "INSERT INTO AccountingLine(EntryId,Account,Label,Auxiliary,Debit,Credit) VALUES(@p0,@p1,@p2,@p3,@p4,@p5)", id, l.Account, l.Label, l.Auxiliary, Minor(l.Debit), Minor(l.Credit));
      }
      Log(c,t,"SaveAccountingDraft",id);
      return Read(c, t, id);
    }
    /// <summary>
    /// Callers cannot create entries with a Source or ReversalOf; ReverseCore sets those by calling
    /// SaveCore directly. A null value skips this check and fails in Validate.
    /// </summary>
    public AccountingEntry Save(AccountingEntry value)
    {
      if (value?.Id==0 && (value.Source!=null || value.ReversalOf.HasValue)) throw new InvalidOperationException("AccountingSourceImmutable");
      return Write(delegate(SQLiteConnection c, SQLiteTransaction t) { return SaveCore(c, t, value); });
    }
    /// <summary>
    /// Re-checks revision, draft state and open year inside the transaction, then checks sources
    /// and balance before marking the entry Posted.
    /// </summary>
    AccountingEntry PostCore(SQLiteConnection c, SQLiteTransaction t, long id, int revision)
    {
      var value = Read(c,t,id);
      if (value.Revision != revision) throw new InvalidOperationException("EnterpriseConflict");
      if (value.State != "Draft") throw new InvalidOperationException("AccountingPostedImmutable");
      OpenYear(c,t,value.Date.Year);
      // A Source such as "Invoice:42" requires row 42 of the Invoice table with State 1. The table
      // name comes only from this fixed list. "Reversal:" sources match none of the four and are
      // skipped.
      if (value.Source != null)
        foreach (var type in new[] { "Invoice", "CreditNote", "SupplierInvoice", "SupplierCreditNote" })
          if (value.Source.StartsWith(type + ":"))
          {
            // long.Parse throws if the text after the prefix is not a number.
            long sourceId = long.Parse(value.Source.Substring(type.Length + 1));
            if (N(c,t,"SELECT COUNT(*) FROM " + type + " WHERE Id=@p0 AND State=1", sourceId)!=1)
              throw new InvalidOperationException("AccountingSourceCancelled");
          }
      // Balances exactly in centimes: debits of 100.10 and 50 give 15010, which equals a single
      // credit of 150.10.
      if (value.Lines.Sum(l => Minor(l.Debit)) != value.Lines.Sum(l => Minor(l.Credit))) throw new InvalidOperationException("AccountingUnbalanced");
      // The posting time is stored in UTC, and Revision is bumped so stale clients conflict.
      CatalogSql.Execute(c,t,"UPDATE AccountingEntry SET State='Posted',PostedAt=@p1,Revision=Revision+1 WHERE Id=@p0",id,SqliteCommands.Utc(DateTime.UtcNow));
      Log(c,t,"PostAccountingEntry",id);
      return Read(c,t,id);
    }
    public AccountingEntry Post(long id, int revision)
    {
      return Write(delegate(SQLiteConnection c, SQLiteTransaction t) { return PostCore(c, t, id, revision); });
    }
    /// <summary>
    /// Only a posted entry that is not itself a reversal and has no reversal yet can be reversed.
    /// The reason must be nonblank and at most 200 characters.
    /// </summary>
    AccountingEntry ReverseCore(SQLiteConnection c, SQLiteTransaction t, long id, DateTime date, string reason)
    {
      var old = Read(c,t,id);
      if (old.State!="Posted" || old.ReversalOf.HasValue || N(c,t,"SELECT COUNT(*) FROM AccountingEntry WHERE ReversalOf=@p0",id)!=0 || string.IsNullOrWhiteSpace(reason) || reason.Length>200) throw new InvalidOperationException("AccountingReverseInvalid");
      // Each line keeps its account, auxiliary and label with debit and credit swapped. The new
      // date must still pass the year range and the open-year checks in SaveCore.
      var value = new AccountingEntry { Date=date, Journal=old.Journal, Reference=old.Reference, Label="Extourne : "+reason, ReversalOf=id, BranchId=old.BranchId, Source="Reversal:"+id, Lines=old.Lines.Select(l=>new AccountingLine{Account=l.Account,Auxiliary=l.Auxiliary,Label=l.Label,Debit=l.Credit,Credit=l.Debit}).ToList() };
      // Saving and posting share one transaction, so the mirrored entry is either posted or not
      // written at all.
      var draft = SaveCore(c,t,value); return PostCore(c,t,draft.Id,draft.Revision);
    }
    /// <summary>
    /// Runs ReverseAssetAware inside the write transaction, under ManageAccounting and the
    /// accounting feature.
    /// </summary>
    public AccountingEntry Reverse(long id, DateTime date, string reason)
    {
      return Write(delegate(SQLiteConnection c, SQLiteTransaction t)
      {
        return ReverseAssetAware(c, t, id, date, reason);
      });
    }
  }
}
