/*
 * Reports and journal postings for an accounting service built from partial class files. Amounts
 * are stored as integer minor units and divided by 100 when read, and only entries in state Posted
 * count toward balances and ledgers. Public reads call ReadRight and open their own connection.
 * Writes run their body through Write with a named right. The Core helpers take the caller's
 * connection and optional transaction, so snapshots and postings can run inside an outer
 * transaction. Commercial documents and payroll become entries through SaveCore, each tagged with
 * a Source key such as table:id or Payroll:id.
 */
using Almefen.Application.Contracts;using Almefen.Application.DTO;using Almefen.Infrastructure.Security;using Almefen.Infrastructure.SQLite;
using System;using System.Collections.Generic;using System.Data.SQLite;using System.Globalization;using System.IO;using System.IO.Compression;using System.Linq;using System.Security.Cryptography;using System.Text.RegularExpressions;using System.Runtime.InteropServices;using System.Xml;using System.Xml.Linq;
namespace Almefen.Infrastructure.Repositories
{
 public sealed partial class AccountingService:IAccountingService{
 /// <summary>
 /// Gives per account the net debit minus credit before from (Opening) and the debit and credit
 /// totals from from to until. The lower date bound is January 1 of from's year when a posted entry
 /// with a Source like "Opening:&lt;year&gt;%" exists, and "2000-01-01" otherwise. For example,
 /// with an opening entry for the year and from set to March 1, January and February lines go into
 /// Opening. Accounts with no lines in the window are left out because of the inner joins.
 /// </summary>
 static List<BalanceRow> BalanceCore(SQLiteConnection c,SQLiteTransaction t,DateTime from,DateTime until,long? branch){var o=new List<BalanceRow>();using(var cmd=SqliteCommands.Create(c,"SELECT a.Code,a.Name,COALESCE(SUM(CASE WHEN e.Date<@f THEN l.Debit-l.Credit ELSE 0 END),0),COALESCE(SUM(CASE WHEN e.Date>=@f THEN l.Debit ELSE 0 END),0),COALESCE(SUM(CASE WHEN e.Date>=@f THEN l.Credit ELSE 0 END),0) FROM AccountingAccount a JOIN AccountingLine l ON l.Account=a.Code JOIN AccountingEntry e ON e.Id=l.EntryId WHERE e.State='Posted' AND e.Date<=@u AND e.Date>=@base AND (@b IS NULL OR e.BranchId=@b) GROUP BY a.Code,a.Name ORDER BY a.Code",t)){SqliteCommands.Add(cmd,"@f",Date(from));SqliteCommands.Add(cmd,"@u",Date(until));SqliteCommands.Add(cmd,"@b",branch);SqliteCommands.Add(cmd,"@base",N(c,t,"SELECT COUNT(*) FROM AccountingEntry WHERE Source LIKE @p0 AND State='Posted'","Opening:"+from.Year+"%")>0?Date(new DateTime(from.Year,1,1)):"2000-01-01");using(var r=cmd.ExecuteReader())while(r.Read())o.Add(new BalanceRow{Code=r.GetString(0),Name=r.GetString(1),Opening=r.GetInt64(2)/100m,Debit=r.GetInt64(3)/100m,Credit=r.GetInt64(4)/100m});}return o;}
 /// <summary>
 /// Rejects a reversed date range before opening a connection, and runs without a transaction.
 /// </summary>
 public IReadOnlyList<BalanceRow> Balance(DateTime from,DateTime until,long? branch=null)
 {ReadRight();if(from>until)throw new ArgumentException("AccountingDateInvalid");using(var c=factory.Open())return BalanceCore(c,null,from,until,branch);}
 public IReadOnlyList<LedgerRow> Ledger(DateTime from,DateTime until,string account=null,long? branch=null)
 {ReadRight();if(from>until)throw new ArgumentException("AccountingDateInvalid");using(var c=factory.Open())return LedgerCore(c,null,from,until,account,branch);}
 /// <summary>
 /// A blank or whitespace account means all accounts. Rows come ordered by date, entry and line.
 /// Unmatched lines get an empty Match and entries without a source get an empty Source.
 /// </summary>
 static List<LedgerRow> LedgerCore(SQLiteConnection c,SQLiteTransaction t,DateTime from,DateTime until,string account=null,long? branch=null){using(var cmd=SqliteCommands.Create(c,"SELECT l.Id,e.Id,e.Date,e.Journal,e.Reference,l.Account,l.Auxiliary,l.Label,l.Debit,l.Credit,COALESCE(m.Code,''),COALESCE(e.Source,'') FROM AccountingLine l JOIN AccountingEntry e ON e.Id=l.EntryId LEFT JOIN AccountingMatch m ON m.LineId=l.Id WHERE e.State='Posted' AND e.Date>=@f AND e.Date<=@u AND (@a IS NULL OR l.Account=@a) AND (@b IS NULL OR e.BranchId=@b) ORDER BY e.Date,e.Id,l.Id",t)){SqliteCommands.Add(cmd,"@f",Date(from));SqliteCommands.Add(cmd,"@u",Date(until));SqliteCommands.Add(cmd,"@a",string.IsNullOrWhiteSpace(account)?null:account);SqliteCommands.Add(cmd,"@b",branch);var o=new List<LedgerRow>();using(var r=cmd.ExecuteReader())while(r.Read())o.Add(new LedgerRow{Id=r.GetInt64(0),EntryId=r.GetInt64(1),Date=DateTime.ParseExact(r.GetString(2),"yyyy-MM-dd",CultureInfo.InvariantCulture),Journal=r.GetString(3),Reference=r.GetString(4),Account=r.GetString(5),Auxiliary=r.GetString(6),Label=r.GetString(7),Debit=r.GetInt64(8)/100m,Credit=r.GetInt64(9)/100m,Match=r.GetString(10),Source=r.GetString(11)});return o;}}
 /// <summary>
 /// Runs inside the caller's transaction. It captures the current and previous calendar years over
 /// all branches, plus one ledger spanning both years. The company name always comes from Company
 /// row 1, whatever companyId is passed.
 /// </summary>
 internal CompanyFinancialSnapshot FinancialSnapshot(SQLiteConnection c,SQLiteTransaction t,string companyId,int year)
 {ReadRight();DemandDzd(c,t);return new CompanyFinancialSnapshot{Id=Guid.NewGuid().ToString("N"),CompanyId=companyId,CompanyName=Convert.ToString(CatalogSql.Scalar(c,t,"SELECT LegalName FROM Company WHERE Id=1")),
 Currency="DZD",Year=year,CapturedAt=DateTime.UtcNow,Current=BalanceCore(c,t,new DateTime(year,1,1),new DateTime(year,12,31),null),Previous=BalanceCore(c,t,new DateTime(year-1,1,1),new DateTime(year-1,12,31),null),Ledger=LedgerCore(c,t,new DateTime(year-1,1,1),new DateTime(year,12,31))};}
 /// <summary>
 /// Closed is true only when the stored value is exactly 1. Years come newest first.
 /// </summary>
 public IReadOnlyList<AccountingYear> Years(){ReadRight();using(var c=factory.Open()){using(var cmd=SqliteCommands.Create(c,"SELECT Year,Closed FROM AccountingYear ORDER BY Year DESC"))using(var r=cmd.ExecuteReader()){var o=new List<AccountingYear>();while(r.Read())o.Add(new AccountingYear{Year=r.GetInt32(0),Closed=r.GetInt32(1)==1});return o;}}}
 /// <summary>
 /// Building the date first makes a year outside DateTime's range throw before Write runs.
 /// </summary>
 public void CloseYear(int year){Date(new DateTime(year,1,1));Write((c,t)=>{CloseCore(c,t,year);return true;},"CloseAccounting");}
 /// <summary>
 /// Needs between 2 and 1000 distinct line ids and a code of 1 to 40 letters, digits, underscores
 /// or hyphens.
 /// </summary>
 public void Match(IReadOnlyList<long> lines,string code)
 {if(lines==null||lines.Count<2||lines.Count>1000||lines.Distinct().Count()!=lines.Count||!Regex.IsMatch(code??"","^[a-zA-Z0-9_-]{1,40}$"))throw new ArgumentException("AccountingMatchInvalid");
  // Each line must belong to a posted entry and must not already be matched, otherwise the whole
  // match is rejected. Its signed amount (debit minus credit) is kept for the balance check.
  Write((c,t)=>{var bal=new List<Tuple<string,string,long>>();foreach(var l in lines){using(var cmd=SqliteCommands.Create(c,"SELECT l.Account,l.Auxiliary,l.Debit-l.Credit FROM AccountingLine l JOIN AccountingEntry e ON e.Id=l.EntryId WHERE l.Id=@id AND e.State='Posted' AND NOT EXISTS(SELECT 1 FROM AccountingMatch WHERE LineId=l.Id)",t)){SqliteCommands.Add(cmd,"@id",l);using(var r=cmd.ExecuteReader()){if(!r.Read())throw new ArgumentException("AccountingMatchInvalid");bal.Add(Tuple.Create(r.GetString(0),r.GetString(1),r.GetInt64(2)));}}}
   // All lines must share one account and auxiliary pair, the account must start with 4, and the
   // signed amounts must sum to exactly zero. For example, a 411 debit of 50000 and a 411 credit
   // of 50000 pass. The code must also be unused. Every check runs before any row is inserted.
   if(bal.Select(r=>r.Item1+":"+r.Item2).Distinct().Count()!=1||!bal[0].Item1.StartsWith("4")||bal.Sum(r=>r.Item3)!=0||N(c,t,"SELECT COUNT(*) FROM AccountingMatch WHERE Code=@p0",code)>0)throw new ArgumentException("AccountingMatchInvalid");
   foreach(var l in lines)CatalogSql.Execute(c,t,"INSERT INTO AccountingMatch(LineId,Code) VALUES(@p0,@p1)",l,code);SecurityService.Log(c,t,security.ActorId,security.ActorName,"MatchAccountingLines","AccountingMatch",code,null,new{count=lines.Count});return true;},"ManageAccounting");}
 /// <summary>
 /// Returns null both when the document has no branch row and when the stored branch is null.
 /// </summary>
 static long? ReadBranch(SQLiteConnection c,SQLiteTransaction t,string table,long id){var v=CatalogSql.Scalar(c,t,"SELECT BranchId FROM DocumentBranch WHERE Entity=@p0 AND DocumentId=@p1",table,id);return v==null||v==DBNull.Value?(long?)null:Convert.ToInt64(v);}
 /// <summary>
 /// The three view rights are demanded inside Write, before any document is read.
 /// </summary>
 public int ImportCommercial(DateTime from,DateTime until)
 {if(from>until)throw new ArgumentException("AccountingDateInvalid");return Write((c,t)=>{security.Demand("ViewSales");security.Demand("ViewPurchases");security.Demand("ViewPurchasePrice");int n=0;
  // Only DZD documents with two decimals, in state 1 or 2, dated within the range are picked up.
  // The rows are buffered so the reader is closed before more commands run on the connection.
  foreach(var kind in new[]{SalesKind.Invoice,SalesKind.CreditNote,SalesKind.SupplierInvoice,SalesKind.SupplierCreditNote}){string table=SalesSql.Table(kind);var rows=new List<Tuple<long,string,string,long,long,int>>();using(var cmd=SqliteCommands.Create(c,"SELECT Id,Number,DocumentDate,TotalMinor,TaxMinor,State FROM "+table+" WHERE State IN(1,2) AND DocumentDate>=@f AND DocumentDate<=@u AND Currency='DZD' AND CurrencyDecimals=2",t)){SqliteCommands.Add(cmd,"@f",Date(from));SqliteCommands.Add(cmd,"@u",Date(until));using(var r=cmd.ExecuteReader())while(r.Read())rows.Add(Tuple.Create(r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetInt64(3),r.GetInt64(4),r.GetInt32(5)));}
   // existing is the newest entry for this document whatever its state, so a document that was
   // imported once is never imported again, even after its entry was reversed or voided.
   foreach(var d in rows){string source=table+":"+d.Item1;long existing=N(c,t,"SELECT COALESCE(MAX(Id),0) FROM AccountingEntry WHERE Source=@p0",source);
    // For a cancelled document, a posted entry is reversed on until's date, but only if nothing
    // reverses it yet. A draft entry is instead marked Void and its revision is bumped. n counts
    // each reversal or void.
    if(d.Item6==(int)Domain.Enums.DocumentState.Cancelled){if(existing>0){var old=Read(c,t,existing);if(old.State=="Posted"&&N(c,t,"SELECT COUNT(*) FROM AccountingEntry WHERE ReversalOf=@p0",existing)==0){ReverseCore(c,t,existing,until,"Annulation "+d.Item2);n++;}else if(old.State=="Draft"){CatalogSql.Execute(c,t,"UPDATE AccountingEntry SET State='Void',Revision=Revision+1 WHERE Id=@p0",existing);Log(c,t,"VoidCancelledCommercialDraft",existing);n++;}}continue;}
    // Documents with a zero total are skipped. add drops amounts that are not positive. On 401 and
    // 411 the auxiliary is F or C plus the party id, or COMPTANT when the document has no party.
    if(existing>0||d.Item4==0)continue;bool purchase=DocumentKinds.IsPurchase(kind),credit=kind==SalesKind.CreditNote||kind==SalesKind.SupplierCreditNote;var partyValue=CatalogSql.Scalar(c,t,"SELECT "+(purchase?"SupplierId":"CustomerId")+" FROM "+table+" WHERE Id=@p0",d.Item1);long? party=partyValue==null||partyValue==DBNull.Value?(long?)null:Convert.ToInt64(partyValue);var lines=new List<AccountingLine>();Action<string,decimal,bool> add=(account,amount,debit)=>{if(amount>0)lines.Add(new AccountingLine{Account=account,Auxiliary=(account=="401"||account=="411")?(purchase?"F":"C")+(party?.ToString()??"COMPTANT"):"",Debit=debit?amount:0,Credit=debit?0:amount});};
    // For a sale with total 11900 and tax 1900, the lines are 411 debit 119.00, 700 credit 100.00
    // and 4457 credit 19.00. A purchase uses 401, 600 and 4456 with the sides reversed.
    add(purchase?"401":"411",d.Item4/100m,!purchase);add(purchase?"600":"700",(d.Item4-d.Item5)/100m,purchase);add(purchase?"4456":"4457",d.Item5/100m,purchase);
    // Credit notes swap debit and credit on every line, which undoes the original document's
    // posting.
    if(credit)foreach(var l in lines){var x=l.Debit;l.Debit=l.Credit;l.Credit=x;}
    SaveCore(c,t,new AccountingEntry{Date=DateTime.ParseExact(d.Item3,"yyyy-MM-dd",CultureInfo.InvariantCulture),Journal=purchase?"AC":"VE",Reference=d.Item2,Label=(purchase?"Achat ":"Vente ")+d.Item2,Source=source,BranchId=ReadBranch(c,t,table,d.Item1),Lines=lines});n++;}}
  // Finance movements in the same range are imported in the same transaction, and their count is
  // added to n.
  n+=ImportFinance(c,t,from,until);return n;},"ManageAccounting");}
 /// <summary>
 /// Lines with a zero or negative amount are dropped. Every line carries the employee code as its
 /// auxiliary.
 /// </summary>
 internal long PostPayroll(SQLiteConnection c,SQLiteTransaction t,PayrollRecord payroll)
 {var lines=new List<AccountingLine>();Action<string,decimal,bool> add=(code,amount,debit)=>{if(amount>0)lines.Add(new AccountingLine{Account=code,Auxiliary=payroll.Employee.Code,Label="Paie "+payroll.Employee.Name,Debit=debit?amount:0,Credit=debit?0:amount});};
  // Fund 431 takes both the employee and employer contributions. The additional employer
  // contribution is posted as a debit and a credit of the same amount on the rule's two accounts.
  add("631",payroll.Gross,true);add("635",payroll.EmployerContribution,true);add(payroll.Rule.AdditionalEmployerAccount,payroll.AdditionalEmployerContribution,true);add(payroll.Rule.AdditionalLiabilityAccount,payroll.AdditionalEmployerContribution,false);add("431",payroll.EmployeeContribution+payroll.EmployerContribution,false);add("442",payroll.Irg,false);add("421",payroll.Net,false);add("425",payroll.Input.Advance,false);add("427",payroll.Input.OtherDeduction,false);
  // The entry is dated on the last day of the payroll month, so month 2 of a leap year gives day
  // 29.
  var e=SaveCore(c,t,new AccountingEntry{Date=new DateTime(payroll.Input.Year,payroll.Input.Month,DateTime.DaysInMonth(payroll.Input.Year,payroll.Input.Month)),Journal="PA",Reference=payroll.Employee.Code+"-"+payroll.Input.Year+"-"+payroll.Input.Month,Source="Payroll:"+payroll.Id,Label="Paie "+payroll.Employee.Name,BranchId=payroll.Employee.BranchId,Lines=lines});
  // Posts the saved entry using the revision returned by SaveCore, and returns the posted entry's
  // id.
  return PostCore(c,t,e.Id,e.Revision).Id;}
 /// <summary>
 /// The reversal is dated on the server's current day, not in the payroll month.
 /// </summary>
 internal long ReversePayrollEntry(SQLiteConnection c,SQLiteTransaction t,long id)=>ReverseCore(c,t,id,DateTime.Today,"Annulation du bulletin de paie").Id;
 static bool Prefix(string account,params string[] prefixes)=>prefixes.Any(account.StartsWith);
 /// <summary>
 /// Calls the public Ledger, so it checks read rights and opens its own connection. Year-end
 /// closing entries and AN journal lines are excluded, so the result is measured before closing
 /// clears classes 6 and 7. Revenue credits of 1000 and expense debits of 600 give minus 400,
 /// negated to 400.
 /// </summary>
 decimal Result(int year)=>-Ledger(new DateTime(year,1,1),new DateTime(year,12,31)).Where(l=>Prefix(l.Account,"6","7")&&!l.Source.StartsWith("Close:")&&l.Journal!="AN").Sum(l=>l.Debit-l.Credit);
 public IReadOnlyList<StatementRow> Statements(int year,string kind){return StatementsCore(year,kind,null);}
 /// <summary>
 /// Accepts only balance or income, and uses the consolidation's own year.
 /// </summary>
 internal IReadOnlyList<StatementRow> ConsolidatedStatements(ConsolidationReport data,string kind)
 {if(kind!="balance"&&kind!="income")throw new ArgumentException("AccountingStatementInvalid");return StatementsCore(data.Year,kind,data);}
}
}
