/*
 * Provides the finance data layer over SQLite. It reads pages of invoice balances, party
 * statements and balances, payments, cash sessions and movements, expenses and lookups. It writes
 * payments, allocations, reversals, cash sessions and movements, expenses and lookups. Every write
 * except SaveLookup goes through Operation, which hashes the request, replays the stored result
 * for a repeated key, and otherwise runs the body in one unit of work and records the key. Write
 * bodies validate with the shared helpers, persist through FinanceSql or CatalogSql, post any cash
 * effect through Cash and finish with an AuditLog row. Amounts are kept as minor units and decoded
 * with each row's currency decimals; reversals add rows linked by ReversalOfId instead of changing
 * the original.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Entities;
using Almefen.Domain.Enums;
using Almefen.Domain.ValueObjects;
using Almefen.Infrastructure.SQLite;
namespace Almefen.Infrastructure.Repositories;
/// <summary>Règlements, caisse, dépenses et pages de gestion.</summary>
public sealed class FinanceRepository:IFinanceRepository
{
 /// <summary>
 /// Attachment extensions are matched in lower case, both when a file is imported and when a stored
 /// path is served back.
 /// </summary>
 readonly SqliteConnectionFactory factory;readonly IApplicationPaths paths;static readonly string[] AttachmentExtensions={".pdf",".png",".jpg",".jpeg",".txt",".docx",".xlsx"};
 /// <summary>
 /// Optional; when left null, OpenSession stores the notes exactly as given.
 /// </summary>
 public IFeatureService Features{get;set;}
 public FinanceRepository(SqliteConnectionFactory factory,IApplicationPaths paths){this.factory=factory??throw new ArgumentNullException("factory");this.paths=paths??throw new ArgumentNullException("paths");}
 /// <summary>
 /// Parses a stored civil date that must be exactly yyyy-MM-dd under the invariant culture; any
 /// other text throws a FormatException.
 /// </summary>
 static DateTime Civil(object value)=>DateTime.ParseExact(Convert.ToString(value),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture);
 /// <summary>
 /// Maps one row of a balance view; each minor amount is decoded with the row's own
 /// CurrencyDecimals. IsOverdue needs a positive remaining amount and a due date strictly before
 /// the company's today: remaining 1000 due yesterday is overdue, due today is not.
 /// </summary>
 static InvoiceBalance BalanceReader(SQLiteDataReader r,FinanceSide side,DateTime today){int decimals=Convert.ToInt32(r["CurrencyDecimals"]);DateTime? due=r["DueDate"]==DBNull.Value?null:(DateTime?)Civil(r["DueDate"]);return new InvoiceBalance{Side=side,Id=Convert.ToInt64(r["Id"]),PartyId=r["PartyId"]==DBNull.Value?null:(long?)Convert.ToInt64(r["PartyId"]),Number=Convert.ToString(r["Number"]),Party=Name(Convert.ToString(r["PartySnapshot"])),IsPartyArchived=Convert.ToInt64(r["IsPartyArchived"])!=0,Date=Civil(r["DocumentDate"]),DueDate=due,Currency=Convert.ToString(r["Currency"]),CurrencyDecimals=decimals,Total=FixedPoint.Decode(Convert.ToInt64(r["TotalMinor"]),decimals),Credits=FixedPoint.Decode(Convert.ToInt64(r["CreditMinor"]),decimals),Paid=FixedPoint.Decode(Convert.ToInt64(r["PaidMinor"]),decimals),IsOverdue=Convert.ToInt64(r["RemainingMinor"])>0&&due.HasValue&&due.Value<today};}
 /// <summary>
 /// Reads one invoice from the side's balance view (CustomerInvoiceBalance or
 /// SupplierInvoiceBalance) inside the caller's transaction; a missing id throws
 /// FinanceInvoiceInvalid. Today comes from the company time zone so IsOverdue matches the Invoices
 /// page.
 /// </summary>
 static InvoiceBalance InvoiceInside(SQLiteConnection c,SQLiteTransaction t,FinanceSide side,long id){string table=Side(side)+"InvoiceBalance";DateTime today=Company(c,t).Today;using(var q=SqliteCommands.Create(c,"SELECT * FROM "+table+" WHERE Id=@id",t)){SqliteCommands.Add(q,"@id",id);using(var r=q.ExecuteReader()){if(!r.Read())throw new ArgumentException("FinanceInvoiceInvalid");return BalanceReader(r,side,today);}}}
 /// <summary>
 /// Standalone read of a single invoice balance in its own read-committed transaction.
 /// </summary>
 public InvoiceBalance Invoice(FinanceSide side,long id){using(var c=factory.Open(true)){using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted)){var value=InvoiceInside(c,t,side,id);t.Commit();return value;}}}
 public Page<InvoiceBalance> Invoices(FinanceSide side,FinanceFilter filter,PageRequest page){Filter(filter,page);string table=Side(side)+"InvoiceBalance";string where="WHERE (Number LIKE @p0 ESCAPE '\\' OR PartySnapshot LIKE @p0 ESCAPE '\\') AND (@p1 IS NULL OR PartyId=@p1) AND (@p2 IS NULL OR DocumentDate>=@p2) AND (@p3 IS NULL OR DocumentDate<=@p3) AND (@p4=0 OR RemainingMinor<>0) AND (@p5=0 OR (RemainingMinor>0 AND DueDate<@p6))";object[] args={Pattern(filter.Query),filter.PartyId,filter.From?.ToString("yyyy-MM-dd"),filter.Until?.ToString("yyyy-MM-dd"),filter.OnlyOpen?1:0,filter.OnlyOverdue?1:0,null,page.Size,page.Offset};using(var c=factory.Open(true)){using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted)){var today=Company(c,t).Today;args[6]=today.ToString("yyyy-MM-dd");long total=N(c,t,"SELECT COUNT(*) FROM "+table+" "+where,args);var rows=new List<InvoiceBalance>();using(var q=SqliteCommands.Create(c,"SELECT * FROM "+table+" "+where+" ORDER BY CASE WHEN RemainingMinor>0 AND DueDate<@p6 THEN 0 ELSE 1 END,DocumentDate DESC,Id DESC LIMIT @p7 OFFSET @p8",t)){for(int i=0;i<args.Length;i++)SqliteCommands.Add(q,"@p"+i,args[i]);using(var r=q.ExecuteReader())while(r.Read())rows.Add(BalanceReader(r,side,today));}t.Commit();return new Page<InvoiceBalance>(rows,total);}}}
 /// <summary>
 /// Customer credit notes live in CreditNote; any other side uses its name as prefix, e.g.
 /// SupplierCreditNote.
 /// </summary>
 static string CreditTable(FinanceSide side)=>side==FinanceSide.Customer?"CreditNote":Side(side)+"CreditNote";
 /// <summary>
 /// Builds the party ledger as a UNION ALL signed so that a positive total means the party owes:
 /// invoices add, credit notes subtract, payments subtract and payment reversals add back.
 /// </summary>
 static string LedgerSql(FinanceSide side)
 {
  // partyKey is the foreign key column shared by all three tables, e.g. CustomerId on the customer
  // side.
  string invoices=InvoiceTable(side),credits=CreditTable(side),payments=PaymentTable(side),partyKey=Side(side)+"Id";
  // Only invoices and credit notes with State=1 and IsDiscarded=0 count, while every payment row
  // counts. Type holds the source table name, or the payment table name plus Reversal, and it also
  // acts as a sort key in Statement. The @party parameter must be bound by every query that embeds
  // this SQL.
  return "SELECT Id,'"+invoices+"' AS Type,Number AS Reference,DocumentDate,TotalMinor AS AmountMinor,Currency,CurrencyDecimals FROM [" + invoices + "] WHERE [" + partyKey + "]=@party AND State=1 AND IsDiscarded=0 UNION ALL SELECT Id,'" + credits + "' AS Type,Number AS Reference,DocumentDate,-TotalMinor AS AmountMinor,Currency,CurrencyDecimals FROM [" + credits + "] WHERE [" + partyKey + "]=@party AND State=1 AND IsDiscarded=0 UNION ALL SELECT Id,CASE WHEN ReversalOfId IS NULL THEN '" + payments + "' ELSE '" + payments + "Reversal' END AS Type,COALESCE(Reference,'') AS Reference,DocumentDate,CASE WHEN ReversalOfId IS NULL THEN -AmountMinor ELSE AmountMinor END AS AmountMinor,Currency,CurrencyDecimals FROM [" + payments + "] WHERE [" + partyKey + "]=@party";
 }
 /// <summary>
 /// Produces a statement for one party with opening and closing balances plus a page of ledger
 /// entries that carry a running balance.
 /// </summary>
 public PartyStatement Statement(FinanceSide side,long partyId,FinanceFilter filter,PageRequest page)
 {
  // Filter and page are checked before any query; party ids below 1 are rejected up front.
  Filter(filter,page);if(partyId<1)throw new ArgumentException("FinancePartyInvalid");string party=Side(side),ledger=LedgerSql(side);
  using(var c=factory.Open(true)){using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted)){
   // An unknown id and a party with an empty name both end in FinancePartyInvalid.
   string name=Convert.ToString(CatalogSql.Scalar(c,t,"SELECT Name FROM ["+party+"] WHERE Id=@p0",partyId));if(string.IsNullOrEmpty(name))throw new ArgumentException("FinancePartyInvalid");
   // Counts distinct currency and decimals pairs across the whole ledger, because a single running
   // balance cannot mix currencies.
   var company=Company(c,t);int currencies;using(var q=SqliteCommands.Create(c,"SELECT COUNT(DISTINCT Currency||':'||CurrencyDecimals) FROM ("+ledger+")",t)){SqliteCommands.Add(q,"@party",partyId);currencies=Convert.ToInt32(q.ExecuteScalar());}
   if(currencies>1)throw new ArgumentException("FinanceCurrencyConflict");
   // Company currency is only the default for a party with no ledger rows; otherwise the first
   // ledger row supplies currency and decimals.
   string currency=company.Currency;int decimals=company.CurrencyDecimals;
   using(var q=SqliteCommands.Create(c,"SELECT Currency,CurrencyDecimals FROM ("+ledger+") LIMIT 1",t)){SqliteCommands.Add(q,"@party",partyId);using(var r=q.ExecuteReader())if(r.Read()){currency=Convert.ToString(r[0]);decimals=Convert.ToInt32(r[1]);}}
   // Sums the signed ledger under an extra SQL condition. All three parameters are bound even when
   // the condition does not use them.
   Func<string,long> balance=delegate(string filterSql){using(var q=SqliteCommands.Create(c,"SELECT COALESCE(SUM(AmountMinor),0) FROM ("+ledger+") WHERE "+filterSql,t)){SqliteCommands.Add(q,"@party",partyId);SqliteCommands.Add(q,"@from",filter.From?.ToString("yyyy-MM-dd"));SqliteCommands.Add(q,"@until",filter.Until?.ToString("yyyy-MM-dd"));return Convert.ToInt64(q.ExecuteScalar());}};
   // Opening is everything dated before From, or zero when there is no From. Closing is everything
   // up to Until, or the whole ledger. Example: an invoice of 100 on the 5th and a payment of 40
   // on the 20th, with From on the 10th, give opening 100 and closing 60.
   var output=new PartyStatement{Name=name,Currency=currency,CurrencyDecimals=decimals,OpeningBalance=filter.From.HasValue?FixedPoint.Decode(balance("DocumentDate<@from"),decimals):0m,ClosingBalance=FixedPoint.Decode(balance("@until IS NULL OR DocumentDate<=@until"),decimals)};
   // The text query is matched only against Reference; payments without a reference are compared
   // as an empty string.
   string where="WHERE (@from IS NULL OR DocumentDate>=@from) AND (@until IS NULL OR DocumentDate<=@until) AND Reference LIKE @query ESCAPE '\\'";var rows=new List<StatementEntry>();long total;
   using(var q=SqliteCommands.Create(c,"SELECT COUNT(*) FROM ("+ledger+") "+where,t)){SqliteCommands.Add(q,"@party",partyId);SqliteCommands.Add(q,"@from",filter.From?.ToString("yyyy-MM-dd"));SqliteCommands.Add(q,"@until",filter.Until?.ToString("yyyy-MM-dd"));SqliteCommands.Add(q,"@query",Pattern(filter.Query));total=Convert.ToInt64(q.ExecuteScalar());}
   // The running balance is computed over the whole ledger before the date and text filters apply,
   // so each row's Balance includes earlier and hidden entries. In the example above the payment
   // row shows -40 and a balance of 60. Ties on date are ordered by Type and then Id.
   using(var q=SqliteCommands.Create(c,"SELECT * FROM (SELECT *,SUM(AmountMinor) OVER(ORDER BY DocumentDate,Type,Id ROWS UNBOUNDED PRECEDING) AS BalanceMinor FROM ("+ledger+")) "+where+" ORDER BY DocumentDate,Type,Id LIMIT @size OFFSET @offset",t)){SqliteCommands.Add(q,"@party",partyId);SqliteCommands.Add(q,"@from",filter.From?.ToString("yyyy-MM-dd"));SqliteCommands.Add(q,"@until",filter.Until?.ToString("yyyy-MM-dd"));SqliteCommands.Add(q,"@query",Pattern(filter.Query));SqliteCommands.Add(q,"@size",page.Size);SqliteCommands.Add(q,"@offset",page.Offset);using(var r=q.ExecuteReader())while(r.Read())rows.Add(new StatementEntry{Id=Convert.ToInt64(r["Id"]),Type=Convert.ToString(r["Type"]),Reference=Convert.ToString(r["Reference"]),Date=Civil(r["DocumentDate"]),Amount=FixedPoint.Decode(Convert.ToInt64(r["AmountMinor"]),decimals),Balance=FixedPoint.Decode(Convert.ToInt64(r["BalanceMinor"]),decimals)});}
   output.Entries=new Page<StatementEntry>(rows,total);t.Commit();return output;}}
 }
 /// <summary>
 /// Lists parties whose code or name matches, with invoiced, credited, paid and advance totals in
 /// the company currency only.
 /// </summary>
 public Page<PartyBalance> Balances(FinanceSide side,FinanceFilter filter,PageRequest page)
 {
  Filter(filter,page);string party=Side(side),invoices=InvoiceTable(side),credits=CreditTable(side),payments=PaymentTable(side),allocations=AllocationTable(side);
  using(var c=factory.Open(true)){using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted)){
   // Rows in any other currency or decimals are ignored by every sum below, because each subquery
   // is bound to @p1 and @p2.
   var company=Company(c,t);string ledgerCurrency=company.Currency;int ledgerDecimals=company.CurrencyDecimals;
   // Format slots: {0} invoices, {1} party table and key prefix, {2} credit notes, {3} payments,
   // {4} allocations. PaidMinor counts payments positive and reversals negative. AdvanceMinor is
   // the unallocated part of payments that are neither reversals nor reversed, e.g. a payment of
   // 200 with 150 allocated adds 50.
   const string cte="SELECT p.Id,p.Name,p.IsArchived,@p1 AS Currency,@p2 AS CurrencyDecimals,COALESCE((SELECT SUM(TotalMinor) FROM [{0}] h WHERE h.[{1}Id]=p.Id AND h.State=1 AND h.Currency=@p1 AND h.CurrencyDecimals=@p2),0) AS InvoicedMinor,COALESCE((SELECT SUM(TotalMinor) FROM [{2}] h WHERE h.[{1}Id]=p.Id AND h.State=1 AND h.Currency=@p1 AND h.CurrencyDecimals=@p2),0) AS CreditMinor,COALESCE((SELECT SUM(CASE WHEN h.ReversalOfId IS NULL THEN h.AmountMinor ELSE -h.AmountMinor END) FROM [{3}] h WHERE h.[{1}Id]=p.Id AND h.Currency=@p1 AND h.CurrencyDecimals=@p2),0) AS PaidMinor,COALESCE((SELECT SUM(h.AmountMinor-(SELECT COALESCE(SUM(a.AmountMinor),0) FROM [{4}] a WHERE a.[{3}Id]=h.Id)) FROM [{3}] h WHERE h.[{1}Id]=p.Id AND h.ReversalOfId IS NULL AND h.Currency=@p1 AND h.CurrencyDecimals=@p2 AND NOT EXISTS(SELECT 1 FROM [{3}] r WHERE r.ReversalOfId=h.Id)),0) AS AdvanceMinor FROM [{1}] p WHERE (p.Code LIKE @p0 ESCAPE '\\' OR p.Name LIKE @p0 ESCAPE '\\') AND (@p3 IS NULL OR p.Id=@p3)";
   string source=string.Format(cte,invoices,party,credits,payments,allocations);
   // Index order fixes the names @p0..@p5 used in the SQL: query, currency, decimals, party
   // filter, page size, offset.
   object[] args={Pattern(filter.Query),ledgerCurrency,ledgerDecimals,filter.PartyId,page.Size,page.Offset};
   // OnlyOpen keeps parties whose invoiced minus credits minus paid is non-zero: 500 invoiced, 50
   // credited and 300 paid leaves 150 and stays listed. The same filter drives both the count and
   // the page.
   string open=filter.OnlyOpen?" WHERE InvoicedMinor-CreditMinor-PaidMinor<>0":"";long total=N(c,t,"SELECT COUNT(*) FROM ("+source+")"+open,args);
   var rows=new List<PartyBalance>();using(var q=SqliteCommands.Create(c,"SELECT * FROM ("+source+")"+open+" ORDER BY Name COLLATE NOCASE,Id LIMIT @p4 OFFSET @p5",t)){for(int i=0;i<args.Length;i++)SqliteCommands.Add(q,"@p"+i,args[i]);using(var r=q.ExecuteReader())while(r.Read())rows.Add(new PartyBalance{Id=Convert.ToInt64(r["Id"]),Name=Convert.ToString(r["Name"]),IsArchived=Convert.ToInt64(r["IsArchived"])!=0,Currency=ledgerCurrency,CurrencyDecimals=ledgerDecimals,Invoiced=FixedPoint.Decode(Convert.ToInt64(r["InvoicedMinor"]),ledgerDecimals),Credits=FixedPoint.Decode(Convert.ToInt64(r["CreditMinor"]),ledgerDecimals),Paid=FixedPoint.Decode(Convert.ToInt64(r["PaidMinor"]),ledgerDecimals),Advance=FixedPoint.Decode(Convert.ToInt64(r["AdvanceMinor"]),ledgerDecimals)});}
   t.Commit();return new Page<PartyBalance>(rows,total);}}
 }

 /// <summary>
 /// Cash sessions are looked up by Id; a missing session throws FinanceSessionRequired.
 /// </summary>
 static CashSession LoadSession(SQLiteConnection c,SQLiteTransaction t,long id)=>FinanceSql.Read<CashSession>(c,t,2,"WHERE Id=@p0",id).SingleOrDefault()??throw new ArgumentException("FinanceSessionRequired");
 /// <summary>
 /// Theoretical balance is the opening balance plus the signed sum of every movement in the
 /// session, decoded with the session's decimals. Example: 100.00 opening, +25.50 and -10.00 give
 /// 115.50.
 /// </summary>
 static decimal CashBalance(SQLiteConnection c,SQLiteTransaction t,CashSession s){return s.OpeningBalance+FixedPoint.Decode(N(c,t,"SELECT COALESCE(SUM(AmountMinor),0) FROM CashMovement WHERE CashSessionId=@p0",s.Id),s.CurrencyDecimals);}
 /// <summary>
 /// The register name comes from the JSON snapshot taken at opening, falling back to the register's
 /// current name. A closed session reports its stored expected balance, while an open one is
 /// recomputed live.
 /// </summary>
 static CashSessionRecord Session(SQLiteConnection c,SQLiteTransaction t,CashSession s)=>new CashSessionRecord{Session=s,Register=Name(s.RegisterSnapshot,Convert.ToString(CatalogSql.Scalar(c,t,"SELECT Name FROM CashRegister WHERE Id=@p0",s.CashRegisterId))),Theoretical=s.ExpectedClosingBalance??CashBalance(c,t,s)};
 public Page<CashSessionRecord> Sessions(PageRequest page)
 {
  // Sessions are listed newest first. Each row triggers its own name and balance queries.
  if(page==null)throw new ArgumentNullException("page");using(var c=factory.Open(true)){using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted)){var total=N(c,t,"SELECT COUNT(*) FROM CashSession");var rows=FinanceSql.Read<CashSession>(c,t,2,"ORDER BY Id DESC LIMIT @p0 OFFSET @p1",page.Size,page.Offset).Select(s=>Session(c,t,s)).ToList();t.Commit();return new Page<CashSessionRecord>(rows,total);}}
 }
 /// <summary>
 /// Requires an active user, notes of at most 2000 characters, an opening amount of zero or more
 /// and an unarchived register, and at most one open session per register. Currency and decimals
 /// are fixed from the company at opening. When a feature service reports SimpleCash disabled, the
 /// stored notes gain a prefix marker.
 /// </summary>
 public long OpenSession(string key,long registerId,long userId,decimal opening,string notes){return Operation(key,"OpenSession","CashSession",new{registerId,userId,opening,notes},delegate(SQLiteConnection c,SQLiteTransaction t){User(c,t,userId);TextValue(notes,2000,"FinanceReasonInvalid");var co=Company(c,t);Money(opening,co.CurrencyDecimals,true);var register=FinanceSql.Read<CashRegister>(c,t,2,"WHERE Id=@p0 AND IsArchived=0",registerId).SingleOrDefault();if(register==null)throw new ArgumentException("FinanceRegisterRequired");if(N(c,t,"SELECT COUNT(*) FROM CashSession WHERE CashRegisterId=@p0 AND ClosedAt IS NULL",registerId)>0)throw new InvalidOperationException("FinanceSessionAlreadyOpen");var entity=new CashSession{CashRegisterId=registerId,UserId=userId,OpenedAt=DateTime.UtcNow,OpeningBalance=opening,Currency=co.Currency,CurrencyDecimals=co.CurrencyDecimals,RegisterSnapshot=JsonConvert.SerializeObject(register),Notes=notes};if(Features!=null&&!Features.IsEnabled(Feature.SimpleCash))entity.Notes="Almefen:SimpleCash · "+notes;CatalogSql.Stamp(entity,null);FinanceSql.Write(c,t,entity,entity.CurrencyDecimals,false);Audit(c,t,"CashSession",entity.Id,"OpenSession",userId,null,entity);return entity.Id;});}
 /// <summary>
 /// The revision must match and the session must still be open, otherwise FinanceConflict is
 /// thrown. The counted amount may be zero. A reason is optional unless counted differs from the
 /// theoretical balance: expected 115.50 with 115.00 counted requires one. The expected value is
 /// frozen on the row so later reads stop recomputing it.
 /// </summary>
 public long CloseSession(string key,long id,long revision,long userId,decimal counted,string reason){return Operation(key,"CloseSession","CashSession",new{id,revision,userId,counted,reason},delegate(SQLiteConnection c,SQLiteTransaction t){User(c,t,userId);var current=LoadSession(c,t,id);if(current.ClosedAt.HasValue||current.Revision!=revision)throw new InvalidOperationException("FinanceConflict");Money(counted,current.CurrencyDecimals,true);TextValue(reason,2000,"FinanceReasonInvalid");var original=Clone(current);decimal expected=CashBalance(c,t,current);if(expected!=counted)TextValue(reason,2000,"FinanceDifferenceReason",true);current.ExpectedClosingBalance=expected;current.CountedClosingBalance=counted;current.ClosingNotes=reason;current.ClosedAt=DateTime.UtcNow;CatalogSql.Stamp(current,original);FinanceSql.Write(c,t,current,current.CurrencyDecimals,true);Audit(c,t,"CashSession",id,"CloseSession",userId,original,current);return id;});}
 /// <summary>
 /// Posts one signed cash movement for a source operation. The optional ids link the movement to
 /// its customer payment, supplier payment or expense, or to the movement it reverses.
 /// </summary>
 static void Cash(SQLiteConnection c,SQLiteTransaction t,long? sessionId,long user,PaymentMethod method,decimal amount,string currency,int decimals,string key,string reason,long? customer=null,long? supplier=null,long? expense=null,long? reversal=null)
 {
  // Methods that do not touch the register must come without a session and post nothing; this is
  // how non-cash payments and expenses skip the drawer.
  if(!method.AffectsCashRegister){if(sessionId.HasValue)throw new ArgumentException("FinanceNonCashSession");return;}
  // The session must be open and in the same currency and decimals. The amount may be negative but
  // not zero. A balance of 30 with an amount of -50 gives -20 and throws FinanceCashInsufficient.
  // The method is stored as a JSON snapshot so later edits to it do not change history.
  if(!sessionId.HasValue)throw new ArgumentException("FinanceSessionRequired");var session=LoadSession(c,t,sessionId.Value);if(session.ClosedAt.HasValue)throw new InvalidOperationException("FinanceSessionClosed");if(session.Currency!=currency||session.CurrencyDecimals!=decimals)throw new ArgumentException("FinanceCurrencyConflict");Money(amount,decimals,false,true);decimal candidate=CashBalance(c,t,session)+amount;if(candidate<0)throw new InvalidOperationException("FinanceCashInsufficient");Money(candidate,decimals,true);var movement=new CashMovement{CashSessionId=session.Id,UserId=user,PaymentMethodId=method.Id,PaymentMethodSnapshot=JsonConvert.SerializeObject(method),OccurredAt=DateTime.UtcNow,Amount=amount,CustomerPaymentId=customer,SupplierPaymentId=supplier,ExpenseId=expense,ReversalOfId=reversal,OperationKey=key,Reason=reason};CatalogSql.Stamp(movement,null);FinanceSql.Write(c,t,movement,decimals,false);
 }
 /// <summary>
 /// Finds the movement a source produced when it was first posted; the result is null when that
 /// source never touched the register.
 /// </summary>
 static CashMovement OriginalCash(SQLiteConnection c,SQLiteTransaction t,string source,long id,int decimals){return FinanceSql.Read<CashMovement>(c,t,decimals,"WHERE ["+source+"]=@p0 AND ReversalOfId IS NULL",id).SingleOrDefault();}
 /// <summary>
 /// Undoes a source's cash effect. With no original movement, the reversal must not name a session.
 /// Otherwise it must name an open session on the same register as the original, which need not be
 /// the same session. The method is loaded even if archived, and the amount is posted negated, so
 /// the usual open-session and non-negative balance checks still apply.
 /// </summary>
 static void ReverseSourceCash(SQLiteConnection c,SQLiteTransaction t,CashMovement original,FinanceReversal r,int decimals,string currency,long? customer=null,long? supplier=null,long? expense=null)
 {if(original==null){if(r.CashSessionId.HasValue)throw new ArgumentException("FinanceNonCashSession");return;}if(!r.CashSessionId.HasValue)throw new ArgumentException("FinanceSessionRequired");var source=LoadSession(c,t,original.CashSessionId);var session=LoadSession(c,t,r.CashSessionId.Value);if(source.CashRegisterId!=session.CashRegisterId)throw new ArgumentException("FinanceSameRegisterRequired");Cash(c,t,session.Id,r.UserId,Method(c,t,original.PaymentMethodId,true),-original.Amount,currency,decimals,r.OperationKey+"-cash",r.Reason,customer,supplier,expense,original.Id);}
 /// <summary>
 /// Manual cash movement; a reason is required and the method must affect the register. The new id
 /// is read with last_insert_rowid, which depends on Cash's write being the last insert of the
 /// body.
 /// </summary>
 public long MoveCash(CashRequest request){if(request==null)throw new ArgumentNullException("request");var r=Clone(request);return Operation(r.OperationKey,"MoveCash","CashMovement",r,delegate(SQLiteConnection c,SQLiteTransaction t){User(c,t,r.UserId);TextValue(r.Reason,2000,"FinanceReasonInvalid",true);var session=LoadSession(c,t,r.CashSessionId);var method=Method(c,t,r.PaymentMethodId);if(!method.AffectsCashRegister)throw new ArgumentException("FinanceCashMethodRequired");Cash(c,t,session.Id,r.UserId,method,r.Amount,session.Currency,session.CurrencyDecimals,r.OperationKey+"-cash",r.Reason);long id=N(c,t,"SELECT last_insert_rowid()");Audit(c,t,"CashMovement",id,"MoveCash",r.UserId,null,r);return id;});}
 /// <summary>
 /// Only manual movements can be reversed here, meaning they are not linked to a payment, an
 /// expense or another movement. Each can be reversed once. Movements created by payments or
 /// expenses are undone through their own reversal methods.
 /// </summary>
 public long ReverseCash(FinanceReversal request){if(request==null)throw new ArgumentNullException("request");var r=Clone(request);return Operation(r.OperationKey,"ReverseCash","CashMovement",r,delegate(SQLiteConnection c,SQLiteTransaction t){User(c,t,r.UserId);TextValue(r.Reason,2000,"FinanceReasonInvalid",true);Date(r.Date);long sourceSession=N(c,t,"SELECT CashSessionId FROM CashMovement WHERE Id=@p0",r.Id);var session=LoadSession(c,t,sourceSession);var original=FinanceSql.Read<CashMovement>(c,t,session.CurrencyDecimals,"WHERE Id=@p0",r.Id).SingleOrDefault();if(original==null||original.ReversalOfId!=null||original.CustomerPaymentId!=null||original.SupplierPaymentId!=null||original.ExpenseId!=null)throw new ArgumentException("FinanceCashSourceReverse");if(N(c,t,"SELECT COUNT(*) FROM CashMovement WHERE ReversalOfId=@p0",r.Id)>0)throw new InvalidOperationException("FinanceAlreadyReversed");ReverseSourceCash(c,t,original,r,session.CurrencyDecimals,session.Currency);long id=N(c,t,"SELECT last_insert_rowid()");Audit(c,t,"CashMovement",id,"ReverseCash",r.UserId,original,r);return id;});}
 public Page<CashRecord> CashMovements(long sessionId,FinanceFilter filter,PageRequest page)
 {
  // Date bounds compare the first ten characters of the stored OccurredAt text with yyyy-MM-dd.
  // The text query matches Reason. Each listed movement runs one extra query to tell whether it
  // has been reversed.
  Filter(filter,page);using(var c=factory.Open(true)){using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted)){var session=LoadSession(c,t,sessionId);string where="WHERE CashSessionId=@p0 AND Reason LIKE @p1 ESCAPE '\\' AND (@p2 IS NULL OR substr(OccurredAt,1,10)>=@p2) AND (@p3 IS NULL OR substr(OccurredAt,1,10)<=@p3)";object[] args={sessionId,Pattern(filter.Query),filter.From?.ToString("yyyy-MM-dd"),filter.Until?.ToString("yyyy-MM-dd"),page.Size,page.Offset};long total=N(c,t,"SELECT COUNT(*) FROM CashMovement "+where,args);var rows=FinanceSql.Read<CashMovement>(c,t,session.CurrencyDecimals,where+" ORDER BY Id DESC LIMIT @p4 OFFSET @p5",args).Select(m=>new CashRecord{Movement=m,Method=Name(m.PaymentMethodSnapshot),Currency=session.Currency,CurrencyDecimals=session.CurrencyDecimals,IsReversed=N(c,t,"SELECT COUNT(*) FROM CashMovement WHERE ReversalOfId=@p0",m.Id)>0}).ToList();t.Commit();return new Page<CashRecord>(rows,total);}}
 }

 /// <summary>
 /// Copies an uploaded file into the workspace and describes it. The created path is reported
 /// through the out parameter so the caller can delete the copy if later work fails.
 /// </summary>
 Attachment ImportAttachment(string source,out string created)
 {
  // Extensions outside the allowed list are rejected before anything is created. A fresh GUID file
  // name under Assets/expenses keeps stored names apart from the original name.
  created=null;string extension=Path.GetExtension(source).ToLowerInvariant();if(!AttachmentExtensions.Contains(extension))throw new ArgumentException("FinanceAttachmentFormat");string relative="Assets/expenses/"+Guid.NewGuid().ToString("N")+extension;string destination=Path.Combine(paths.WorkspaceDirectory,relative.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(destination));
  // Accepts 1 byte up to 20971520 bytes, which is 20 MiB. CreateNew refuses to overwrite an
  // existing file. If the copy fails, the partial file is deleted and the error is rethrown.
  using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read)){if(input.Length<1||input.Length>20971520)throw new ArgumentException("FinanceAttachmentSize");try{using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None)){created=destination;input.CopyTo(output);output.Flush(true);}}catch{if(created!=null)File.Delete(created);created=null;throw;}}
  // The SHA-256 is taken from the copied file as a lower-case hex string; AttachmentPath later
  // checks the file against it.
  string hash;using(var file=File.OpenRead(destination))using(var sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant();
  return new Attachment{RelativePath=relative,OriginalName=Path.GetFileName(source),Sha256=hash,Size=new FileInfo(destination).Length};
 }
 /// <summary>
 /// Returns the absolute path of an attachment that is linked to an expense, after checking the
 /// stored path, its extension, its location, its size and its hash.
 /// </summary>
 public string AttachmentPath(long attachmentId)
 {
  // The relative path must start with Assets/expenses/ and have an allowed extension. Its full
  // resolved path must fall under the assets directory, and the file's size and SHA-256 must equal
  // the stored values. Any failed check gives the same FinanceAttachmentInvalid.
  using(var c=factory.Open(true)){var row=FinanceSql.Read<Attachment>(c,null,2,"WHERE Id=@p0 AND Id IN(SELECT AttachmentId FROM ExpenseAttachment)",attachmentId).SingleOrDefault();if(row==null||!(row.RelativePath??"").StartsWith("Assets/expenses/",StringComparison.Ordinal)||!AttachmentExtensions.Contains(Path.GetExtension(row.RelativePath).ToLowerInvariant()))throw new ArgumentException("FinanceAttachmentInvalid");string root=Path.GetFullPath(paths.AssetsDirectory)+Path.DirectorySeparatorChar;string absolute=Path.GetFullPath(Path.Combine(paths.WorkspaceDirectory,row.RelativePath.Replace('/',Path.DirectorySeparatorChar)));if(!absolute.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!File.Exists(absolute)||new FileInfo(absolute).Length!=row.Size)throw new ArgumentException("FinanceAttachmentInvalid");using(var file=File.OpenRead(absolute))using(var sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant()!=row.Sha256)throw new ArgumentException("FinanceAttachmentInvalid");return absolute;}
 }
 public long Spend(ExpenseRequest request)
 {
  // Needs an active user, a valid date, a description, an optional reference of up to 100
  // characters, a strictly positive amount, an active method and an unarchived category. The
  // category name and the method are snapshotted on the expense. Description and reference are
  // stored trimmed.
  if(request==null)throw new ArgumentNullException("request");var r=Clone(request);string created=null;try{return Operation(r.OperationKey,"Spend","Expense",r,delegate(SQLiteConnection c,SQLiteTransaction t){User(c,t,r.UserId);Date(r.Date);TextValue(r.Description,2000,"FinanceExpenseDescription",true);TextValue(r.Reference,100,"PurchaseReferenceInvalid");var co=Company(c,t);Money(r.Amount,co.CurrencyDecimals);var method=Method(c,t,r.MethodId);var category=FinanceSql.Read<ExpenseCategory>(c,t,2,"WHERE Id=@p0 AND IsArchived=0",r.CategoryId).SingleOrDefault();if(category==null)throw new ArgumentException("FinanceCategoryRequired");var expense=new Expense{ExpenseCategoryId=category.Id,CategorySnapshot=category.Name,UserId=r.UserId,PaymentMethodId=method.Id,PaymentMethodSnapshot=JsonConvert.SerializeObject(method),DocumentDate=r.Date,Amount=r.Amount,Currency=co.Currency,CurrencyDecimals=co.CurrencyDecimals,Description=r.Description.Trim(),Reference=(r.Reference??"").Trim(),OperationKey=r.OperationKey+"-expense"};CatalogSql.Stamp(expense,null);FinanceSql.Write(c,t,expense,co.CurrencyDecimals,false);
  // The attachment file is copied inside the transaction body and its row is linked to the expense
  // through ExpenseAttachment.
  if(!string.IsNullOrWhiteSpace(r.AttachmentPath)){var imported=ImportAttachment(r.AttachmentPath,out created);CatalogSql.Stamp(imported,null);FinanceSql.Write(c,t,imported,2,false);var link=new ExpenseAttachment{ExpenseId=expense.Id,AttachmentId=imported.Id};CatalogSql.Stamp(link,null);FinanceSql.Write(c,t,link,2,false);}
  // An expense takes money out, so a cash method posts a negative movement. A balance too low for
  // the expense fails the whole operation. The outer catch deletes any copied file whenever the
  // operation throws.
  Cash(c,t,r.CashSessionId,r.UserId,method,-r.Amount,co.Currency,co.CurrencyDecimals,r.OperationKey+"-cash",expense.Description,null,null,expense.Id,null);Audit(c,t,"Expense",expense.Id,"Spend",r.UserId,null,expense);return expense.Id;});}catch{if(created!=null)File.Delete(created);throw;}
 }
 /// <summary>
 /// Adds a reversal expense that copies the original's category, method, amount and currency, with
 /// the reason as its description. An expense that is itself a reversal, or is already reversed, is
 /// refused. Any cash effect is undone through ReverseSourceCash and linked to the new reversal
 /// row.
 /// </summary>
 public long ReverseExpense(FinanceReversal request){if(request==null)throw new ArgumentNullException("request");var r=Clone(request);return Operation(r.OperationKey,"ReverseExpense","Expense",r,delegate(SQLiteConnection c,SQLiteTransaction t){User(c,t,r.UserId);Date(r.Date);TextValue(r.Reason,2000,"FinanceReasonInvalid",true);var expense=FinanceSql.Read<Expense>(c,t,2,"WHERE Id=@p0",r.Id).SingleOrDefault();if(expense==null)throw new ArgumentException("FinanceExpenseInvalid");if(expense.ReversalOfId!=null||N(c,t,"SELECT COUNT(*) FROM Expense WHERE ReversalOfId=@p0",r.Id)>0)throw new InvalidOperationException("FinanceAlreadyReversed");var reverse=Clone(expense);reverse.Id=0;reverse.UserId=r.UserId;reverse.DocumentDate=r.Date;reverse.Description=r.Reason.Trim();reverse.ReversalOfId=r.Id;reverse.OperationKey=r.OperationKey+"-expense";CatalogSql.Stamp(reverse,null);FinanceSql.Write(c,t,reverse,reverse.CurrencyDecimals,false);ReverseSourceCash(c,t,OriginalCash(c,t,"ExpenseId",r.Id,expense.CurrencyDecimals),r,expense.CurrencyDecimals,expense.Currency,expense:reverse.Id);Audit(c,t,"Expense",reverse.Id,"ReverseExpense",r.UserId,expense,reverse);return reverse.Id;});}
 public Page<ExpenseRecord> Expenses(FinanceFilter filter,PageRequest page)
 {
  // A reversal row has no attachment of its own, so the original's first attachment by Id is shown
  // for it. AffectsCashRegister reflects whether a movement is linked to this exact row, and each
  // listed row runs its own lookup queries.
  Filter(filter,page);using(var c=factory.Open(true)){using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted)){string where="WHERE (Description LIKE @p0 ESCAPE '\\' OR COALESCE(Reference,'') LIKE @p0 ESCAPE '\\' OR CategorySnapshot LIKE @p0 ESCAPE '\\') AND (@p1 IS NULL OR DocumentDate>=@p1) AND (@p2 IS NULL OR DocumentDate<=@p2)";object[] args={Pattern(filter.Query),filter.From?.ToString("yyyy-MM-dd"),filter.Until?.ToString("yyyy-MM-dd"),page.Size,page.Offset};long total=N(c,t,"SELECT COUNT(*) FROM Expense "+where,args);var rows=new List<ExpenseRecord>();foreach(var e in FinanceSql.Read<Expense>(c,t,2,where+" ORDER BY DocumentDate DESC,Id DESC LIMIT @p3 OFFSET @p4",args)){var attachment=FinanceSql.Read<Attachment>(c,t,2,"WHERE Id IN(SELECT AttachmentId FROM ExpenseAttachment WHERE ExpenseId=@p0) ORDER BY Id LIMIT 1",e.ReversalOfId.HasValue?e.ReversalOfId.Value:e.Id).SingleOrDefault();rows.Add(new ExpenseRecord{Expense=e,AffectsCashRegister=N(c,t,"SELECT COUNT(*) FROM CashMovement WHERE ExpenseId=@p0",e.Id)>0,Category=e.CategorySnapshot,Method=Name(e.PaymentMethodSnapshot),IsReversed=N(c,t,"SELECT COUNT(*) FROM Expense WHERE ReversalOfId=@p0",e.Id)>0,AttachmentId=attachment==null?(long?)null:attachment.Id,AttachmentName=attachment==null?null:attachment.OriginalName});}t.Commit();return new Page<ExpenseRecord>(rows,total);}}
 }

 /// <summary>
 /// Reads a property by name through reflection so the customer and supplier payment types can
 /// share code. A misspelled name fails at run time with a null reference, and a wrong T fails the
 /// cast.
 /// </summary>
 static T Field<T>(Entity value,string name)=>(T)value.GetType().GetProperty(name).GetValue(value);
 /// <summary>
 /// Sets a property by name through reflection; the value's type must match the property type.
 /// </summary>
 static void Field(Entity value,string name,object content)=>value.GetType().GetProperty(name).SetValue(value,content);
 /// <summary>
 /// Loads the typed payment row for the side; an unknown id throws FinancePaymentInvalid.
 /// </summary>
 static Entity PaymentEntity(SQLiteConnection c,SQLiteTransaction t,FinanceSide side,long id){Entity row=side==FinanceSide.Customer?(Entity)FinanceSql.Read<CustomerPayment>(c,t,2,"WHERE Id=@p0",id).SingleOrDefault():FinanceSql.Read<SupplierPayment>(c,t,2,"WHERE Id=@p0",id).SingleOrDefault();if(row==null)throw new ArgumentException("FinancePaymentInvalid");return row;}
 /// <summary>
 /// CustomerId is nullable because customer payments may be walk-in, while SupplierId is always
 /// present. Allocated sums every allocation row, including negative reversal rows.
 /// AffectsCashRegister and IsReversed come from existence queries.
 /// </summary>
 static PaymentRecord PaymentInside(SQLiteConnection c,SQLiteTransaction t,FinanceSide side,long id)
 {var row=PaymentEntity(c,t,side,id);int decimals=Field<int>(row,"CurrencyDecimals");string allocationTable=AllocationTable(side),paymentTable=PaymentTable(side);return new PaymentRecord{Side=side,Id=row.Id,PartyId=side==FinanceSide.Customer?Field<long?>(row,"CustomerId"):(long?)Field<long>(row,"SupplierId"),UserId=Field<long>(row,"UserId"),MethodId=Field<long>(row,"PaymentMethodId"),Party=Name(Field<string>(row,"PartySnapshot")),Method=Name(Field<string>(row,"PaymentMethodSnapshot")),Date=Field<DateTime>(row,"DocumentDate"),Reference=Field<string>(row,"Reference"),Notes=Field<string>(row,"Notes"),Currency=Field<string>(row,"Currency"),CurrencyDecimals=decimals,Amount=Field<decimal>(row,"Amount"),ReversalOfId=Field<long?>(row,"ReversalOfId"),Allocated=FixedPoint.Decode(N(c,t,"SELECT COALESCE(SUM(AmountMinor),0) FROM ["+allocationTable+"] WHERE ["+paymentTable+"Id]=@p0",id),decimals),AffectsCashRegister=N(c,t,"SELECT COUNT(*) FROM CashMovement WHERE ["+paymentTable+"Id]=@p0",id)>0,IsReversed=N(c,t,"SELECT COUNT(*) FROM ["+paymentTable+"] WHERE ReversalOfId=@p0",id)>0};}
 /// <summary>
 /// Side is called first so an undefined side fails before a connection is opened.
 /// </summary>
 public PaymentRecord Payment(FinanceSide side,long id){Side(side);using(var c=factory.Open(true)){using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted)){var value=PaymentInside(c,t,side,id);t.Commit();return value;}}}
 /// <summary>
 /// The party filter column is the side name plus Id. Ids for the page are collected first and then
 /// each payment is loaded in full, which costs several queries per row.
 /// </summary>
 public Page<PaymentRecord> Payments(FinanceSide side,FinanceFilter filter,PageRequest page)
 {Filter(filter,page);string paymentTable=PaymentTable(side);using(var c=factory.Open(true)){using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted)){string where="WHERE (COALESCE(Reference,'') LIKE @p0 ESCAPE '\\' OR PartySnapshot LIKE @p0 ESCAPE '\\') AND (@p1 IS NULL OR "+Side(side)+"Id=@p1) AND (@p2 IS NULL OR DocumentDate>=@p2) AND (@p3 IS NULL OR DocumentDate<=@p3)";object[] args={Pattern(filter.Query),filter.PartyId,filter.From?.ToString("yyyy-MM-dd"),filter.Until?.ToString("yyyy-MM-dd"),page.Size,page.Offset};long total=N(c,t,"SELECT COUNT(*) FROM ["+paymentTable+"] "+where,args);var ids=new List<long>();using(var q=SqliteCommands.Create(c,"SELECT Id FROM ["+paymentTable+"] "+where+" ORDER BY DocumentDate DESC,Id DESC LIMIT @p4 OFFSET @p5",t)){for(int i=0;i<args.Length;i++)SqliteCommands.Add(q,"@p"+i,args[i]);using(var r=q.ExecuteReader())while(r.Read())ids.Add(Convert.ToInt64(r[0]));}var rows=ids.Select(id=>PaymentInside(c,t,side,id)).ToList();t.Commit();return new Page<PaymentRecord>(rows,total);}}
 }
 /// <summary>
 /// Validates every part before writing any row, so a failing allocation leaves nothing behind.
 /// </summary>
 static void AllocateInside(SQLiteConnection c,SQLiteTransaction t,PaymentRecord payment,List<PaymentPart> parts,string key)
 {
  // Neither a reversal nor an already reversed payment can receive allocations.
  if(payment.ReversalOfId.HasValue||payment.IsReversed)throw new InvalidOperationException("FinanceAlreadyReversed");
  // Rejects a null list, more than 1000 parts, null parts and repeated invoice ids. An empty list
  // passes and writes nothing, which leaves the whole payment as an advance.
  if(parts==null||parts.Count>1000||parts.Any(p=>p==null)||parts.GroupBy(p=>p.InvoiceId).Any(g=>g.Count()>1))throw new ArgumentException("FinanceAllocationInvalid");
  // Each part must be strictly positive and must not exceed its invoice's remaining amount. The
  // invoice must share the payment's party and currency. The party comparison is on nullable
  // values, so a walk-in payment with a null party only matches invoices whose PartyId is also
  // null.
  decimal demand=0;foreach(var part in parts){Money(part.Amount,payment.CurrencyDecimals);demand+=part.Amount;var invoice=InvoiceInside(c,t,payment.Side,part.InvoiceId);if(invoice.PartyId!=payment.PartyId||invoice.Currency!=payment.Currency||invoice.CurrencyDecimals!=payment.CurrencyDecimals)throw new ArgumentException("FinanceAllocationParty");if(part.Amount>invoice.Remaining)throw new InvalidOperationException("FinanceAllocationExceeded");}
  // Parts are checked against the payment's unallocated amount as a whole: 60 plus 50 against 100
  // unallocated throws FinanceAllocationExceeded.
  if(demand>payment.Unallocated)throw new InvalidOperationException("FinanceAllocationExceeded");
  // Each allocation row gets its own key suffix, -alloc- followed by its position in the list.
  for(int i=0;i<parts.Count;i++){var part=parts[i];Entity row;if(payment.Side==FinanceSide.Customer)row=new PaymentAllocation{CustomerPaymentId=payment.Id,InvoiceId=part.InvoiceId,Amount=part.Amount,OperationKey=key+"-alloc-"+i};else row=new SupplierPaymentAllocation{SupplierPaymentId=payment.Id,SupplierInvoiceId=part.InvoiceId,Amount=part.Amount,OperationKey=key+"-alloc-"+i};CatalogSql.Stamp(row,null);FinanceSql.Write(c,t,row,payment.CurrencyDecimals,false);}
 }
 public long Pay(PaymentRequest request)
 {
  // A named party must be active and its full row is snapshotted as JSON. Without a party, only a
  // customer payment with exactly one allocation equal to the whole amount is allowed. The payment
  // is written first and then re-read so AllocateInside sees its unallocated amount. Cash goes in
  // for customers and out for suppliers.
  if(request==null)throw new ArgumentNullException("request");var r=Clone(request);string table=PaymentTable(r.Side);return Operation(r.OperationKey,"Pay",table,r,delegate(SQLiteConnection c,SQLiteTransaction t){User(c,t,r.UserId);Date(r.Date);TextValue(r.Reference,100,"PurchaseReferenceInvalid");TextValue(r.Notes,2000,"FinanceReasonInvalid");var co=Company(c,t);Money(r.Amount,co.CurrencyDecimals);var method=Method(c,t,r.PaymentMethodId);string partySnapshot;if(r.PartyId!=null)partySnapshot=Snapshot(c,t,Side(r.Side),r.PartyId.Value,true);else{if(r.Side!=FinanceSide.Customer||r.Allocations==null||r.Allocations.Count!=1||r.Allocations[0]==null||r.Allocations[0].Amount!=r.Amount)throw new ArgumentException("FinanceWalkInAllocation");partySnapshot=JsonConvert.SerializeObject(new{Name="Client de passage"});}Entity row;if(r.Side==FinanceSide.Customer){var customerPayment=new CustomerPayment();customerPayment.CustomerId=r.PartyId;row=customerPayment;}else{var supplierPayment=new SupplierPayment();supplierPayment.SupplierId=r.PartyId.Value;row=supplierPayment;}Field(row,"UserId",r.UserId);Field(row,"PaymentMethodId",method.Id);Field(row,"PaidAt",DateTime.UtcNow);Field(row,"DocumentDate",r.Date);Field(row,"Amount",r.Amount);Field(row,"Currency",co.Currency);Field(row,"CurrencyDecimals",co.CurrencyDecimals);Field(row,"Reference",(r.Reference??"").Trim());Field(row,"Notes",r.Notes);Field(row,"OperationKey",r.OperationKey+"-payment");Field(row,"PartySnapshot",partySnapshot);Field(row,"PaymentMethodSnapshot",JsonConvert.SerializeObject(method));CatalogSql.Stamp(row,null);FinanceSql.Write(c,t,row,co.CurrencyDecimals,false);AllocateInside(c,t,PaymentInside(c,t,r.Side,row.Id),r.Allocations,r.OperationKey);Cash(c,t,r.CashSessionId,r.UserId,method,r.Side==FinanceSide.Customer?r.Amount:-r.Amount,co.Currency,co.CurrencyDecimals,r.OperationKey+"-cash","Règlement "+row.Id,r.Side==FinanceSide.Customer?(long?)row.Id:null,r.Side==FinanceSide.Supplier?(long?)row.Id:null);Audit(c,t,table,row.Id,"Pay",r.UserId,null,new{payment=row,allocations=r.Allocations});return row.Id;});
 }
 /// <summary>
 /// Allocates an existing payment's advance. At least one part is required, and walk-in payments
 /// are refused because their single allocation was fixed at creation. The audit records the
 /// payment as it was before the new allocations.
 /// </summary>
 public long Allocate(PaymentAllocationRequest request)
 {if(request==null)throw new ArgumentNullException("request");var r=Clone(request);string table=PaymentTable(r.Side);return Operation(r.OperationKey,"Allocate",table,r,delegate(SQLiteConnection c,SQLiteTransaction t){User(c,t,r.UserId);if(r.Allocations==null||r.Allocations.Count<1)throw new ArgumentException("FinanceAllocationInvalid");var payment=PaymentInside(c,t,r.Side,r.PaymentId);if(payment.PartyId==null)throw new ArgumentException("FinanceWalkInAllocation");AllocateInside(c,t,payment,r.Allocations,r.OperationKey);Audit(c,t,table,r.PaymentId,"AllocateAdvance",r.UserId,payment,r);return r.PaymentId;});}
 /// <summary>
 /// Reverses a payment by adding a mirror payment, releasing its live allocations and undoing its
 /// cash effect.
 /// </summary>
 public long ReversePayment(FinanceSide side,FinanceReversal request)
 {
  if(request==null)throw new ArgumentNullException("request");var r=Clone(request);string table=PaymentTable(side);return Operation(r.OperationKey,"ReversePayment",table,r,delegate(SQLiteConnection c,SQLiteTransaction t){
   // A payment that is itself a reversal, or already reversed, is refused.
   User(c,t,r.UserId);Date(r.Date);TextValue(r.Reason,2000,"FinanceReasonInvalid",true);var original=PaymentInside(c,t,side,r.Id);if(original.ReversalOfId.HasValue||original.IsReversed)throw new InvalidOperationException("FinanceAlreadyReversed");
   // The JSON round trip with the runtime type gives a detached copy of the typed row. Id 0 makes
   // it a new row, and user, dates, key and notes are replaced while amount, party and method stay
   // the same.
   var source=PaymentEntity(c,t,side,r.Id);var reverse=(Entity)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(source),source.GetType());reverse.Id=0;Field(reverse,"UserId",r.UserId);Field(reverse,"PaidAt",DateTime.UtcNow);Field(reverse,"DocumentDate",r.Date);Field(reverse,"ReversalOfId",r.Id);Field(reverse,"OperationKey",r.OperationKey+"-payment");Field(reverse,"Notes",r.Reason);CatalogSql.Stamp(reverse,null);
   // Only live allocations are collected: rows that are not reversals and have not yet been
   // reversed. Each tuple holds the allocation id, the invoice id and the minor amount.
   string allocationTable=AllocationTable(side),invoiceTable=InvoiceTable(side);var rows=new List<Tuple<long,long,long>>();using(var q=SqliteCommands.Create(c,"SELECT a.Id,a.["+invoiceTable+"Id],a.AmountMinor FROM ["+allocationTable+"] a WHERE a.["+table+"Id]=@id AND a.ReversalOfId IS NULL AND NOT EXISTS(SELECT 1 FROM ["+allocationTable+"] x WHERE x.ReversalOfId=a.Id) ORDER BY a.Id",t)){SqliteCommands.Add(q,"@id",r.Id);using(var row=q.ExecuteReader())while(row.Read())rows.Add(Tuple.Create(Convert.ToInt64(row[0]),Convert.ToInt64(row[1]),Convert.ToInt64(row[2])));}
   // Each release is a negative row attached to the original payment, pointing back through
   // ReversalOfId to the allocation it cancels. This brings the original's allocated total and the
   // invoices' paid amounts back by those sums.
   foreach(var part in rows)CatalogSql.Execute(c,t,"INSERT INTO ["+allocationTable+"](["+table+"Id],["+invoiceTable+"Id],AmountMinor,ReversalOfId,OperationKey,CreatedAt,UpdatedAt) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p5)",r.Id,part.Item2,-part.Item3,part.Item1,r.OperationKey+"-alloc-"+part.Item1,SqliteCommands.Utc(DateTime.UtcNow));
   // The cash reversal is linked to the new reversal payment on the matching side column.
   FinanceSql.Write(c,t,reverse,original.CurrencyDecimals,false);var movement=OriginalCash(c,t,side==FinanceSide.Customer?"CustomerPaymentId":"SupplierPaymentId",r.Id,original.CurrencyDecimals);ReverseSourceCash(c,t,movement,r,original.CurrencyDecimals,original.Currency,side==FinanceSide.Customer?reverse.Id:(long?)null,side==FinanceSide.Supplier?reverse.Id:(long?)null);
   Audit(c,t,table,reverse.Id,"ReversePayment",r.UserId,source,new{reversal=reverse,reason=r.Reason});return reverse.Id;});
 }
 /// <summary>
 /// Deep copy by JSON round trip; the body works on the same copy whose JSON Operation hashes, so
 /// later changes by the caller cannot reach it.
 /// </summary>
 static T Clone<T>(T value)=>JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
 /// <summary>
 /// Runs a scalar query and converts the result to long using the invariant culture.
 /// </summary>
 static long N(SQLiteConnection c,SQLiteTransaction t,string sql,params object[] args)=>Convert.ToInt64(CatalogSql.Scalar(c,t,sql,args),System.Globalization.CultureInfo.InvariantCulture);
 /// <summary>
 /// Rejects undefined enum values and returns the side name used as a table and column prefix, e.g.
 /// Customer.
 /// </summary>
 static string Side(FinanceSide side){if(!Enum.IsDefined(typeof(FinanceSide),side))throw new ArgumentException("FinanceKindInvalid");return side.ToString();}
 static string PaymentTable(FinanceSide side)=>Side(side)+"Payment";
 /// <summary>
 /// Customer invoices live in Invoice; other sides use their prefix, e.g. SupplierInvoice.
 /// </summary>
 static string InvoiceTable(FinanceSide side)=>side==FinanceSide.Customer?"Invoice":Side(side)+"Invoice";
 /// <summary>
 /// Customer allocations live in PaymentAllocation; other sides use their prefix, e.g.
 /// SupplierPaymentAllocation.
 /// </summary>
 static string AllocationTable(FinanceSide side)=>side==FinanceSide.Customer?"PaymentAllocation":Side(side)+"PaymentAllocation";
 /// <summary>
 /// Exactly one active user row with that id must exist.
 /// </summary>
 static void User(SQLiteConnection c,SQLiteTransaction t,long id){if(N(c,t,"SELECT COUNT(*) FROM User WHERE Id=@p0 AND IsActive=1",id)!=1)throw new ArgumentException("StockUserRequired");}
 /// <summary>
 /// A null value counts as empty; the maximum applies to untrimmed length. When required,
 /// whitespace-only text is also rejected.
 /// </summary>
 static void TextValue(string value,int maximum,string error,bool required=false){if((value??"").Length>maximum||(required&&string.IsNullOrWhiteSpace(value)))throw new ArgumentException(error);}
 /// <summary>
 /// The default form needs a value above zero. With zero allowed, values of zero or more pass. With
 /// signed, any non-zero value passes. Every form caps the magnitude at one trillion. Every caller
 /// in this class discards the encoded result, so the call serves as a check.
 /// </summary>
 static long Money(decimal value,int decimals,bool zero=false,bool signed=false)
 {if((!signed&&(zero?value<0:value<=0))||(signed&&value==0)||Math.Abs(value)>1000000000000m)throw new ArgumentException("FinanceAmountInvalid");return FixedPoint.EncodeExact(value,decimals);}
 /// <summary>
 /// Dates must carry no time of day and fall in years 2000 to 9998.
 /// </summary>
 static void Date(DateTime value){if(value.TimeOfDay!=TimeSpan.Zero||value.Year<2000||value.Year>9998)throw new ArgumentException("SalesDateInvalid");}
 /// <summary>
 /// Serialises the whole row as a column-to-value JSON object, keeping nulls. When active is set,
 /// archived rows are treated as missing and throw FinancePartyInvalid.
 /// </summary>
 static string Snapshot(SQLiteConnection c,SQLiteTransaction t,string table,long id,bool active)
 {using(var q=SqliteCommands.Create(c,"SELECT * FROM ["+table+"] WHERE Id=@id"+(active?" AND "+(table=="Customer"||table=="Supplier"?"IsArchived=0":"IsArchived=0"):""),t)){SqliteCommands.Add(q,"@id",id);using(var r=q.ExecuteReader()){if(!r.Read())throw new ArgumentException("FinancePartyInvalid");var dictionary=Enumerable.Range(0,r.FieldCount).ToDictionary(i=>r.GetName(i),i=>r.IsDBNull(i)?null:(object)r.GetValue(i));return JsonConvert.SerializeObject(dictionary);}}}
 /// <summary>
 /// Reads Name from a JSON snapshot. A null snapshot, a missing name or text that fails to parse
 /// all yield the fallback.
 /// </summary>
 static string Name(string snapshot,string fallback="")
 {try{return JObject.Parse(snapshot??"{}").Value<string>("Name")??fallback;}catch(JsonException){return fallback;}}
 /// <summary>
 /// Writes one audit row. Actor and user come from the S2Actor() and S2User() SQL functions when
 /// these return a value, else from LocalFinance and the given user. Before and after are stored as
 /// JSON, or null when absent.
 /// </summary>
 static void Audit(SQLiteConnection c,SQLiteTransaction t,string kind,long id,string action,long user,object before,object after){CatalogSql.Execute(c,t,"INSERT INTO AuditLog(OccurredAt,Actor,UserId,Action,EntityName,EntityId,OldValue,NewValue,Workstation) VALUES(@p0,COALESCE(S2Actor(),'LocalFinance'),COALESCE(S2User(),@p1),@p2,@p3,@p4,@p5,@p6,@p7)",SqliteCommands.Utc(DateTime.UtcNow),user,action,kind,id.ToString(System.Globalization.CultureInfo.InvariantCulture),before==null?null:JsonConvert.SerializeObject(before),after==null?null:JsonConvert.SerializeObject(after),Environment.MachineName);}
 /// <summary>
 /// Runs a write body once per operation key and replays the recorded result for the same request.
 /// </summary>
 long Operation(string key,string action,string kind,object payload,Func<SQLiteConnection,SQLiteTransaction,long> body)
 {
  // Keys must be 1 to 100 characters of letters, digits, underscore or hyphen. The request is
  // identified by a lower-case hex SHA-256 of its JSON form.
  if(string.IsNullOrWhiteSpace(key)||key.Length>100||!Regex.IsMatch(key,"^[A-Za-z0-9_-]+$"))throw new ArgumentException("StockOperationInvalid");string hash;using(var sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)))).Replace("-","").ToLowerInvariant();
  // A known key must match the stored hash, action and result kind, otherwise
  // StockOperationConflict is thrown; on a match the stored id is returned and the body does not
  // run. The FinanceOperation row is written after the body with the same connection and
  // transaction.
  return new SqliteUnitOfWork(factory).Execute(delegate(SQLiteConnection c,SQLiteTransaction t){using(var q=SqliteCommands.Create(c,"SELECT * FROM FinanceOperation WHERE OperationKey=@key",t)){SqliteCommands.Add(q,"@key",key);using(var r=q.ExecuteReader())if(r.Read()){if(Convert.ToString(r["RequestHash"])!=hash||Convert.ToString(r["Action"])!=action||Convert.ToString(r["ResultKind"])!=kind)throw new InvalidOperationException("StockOperationConflict");return Convert.ToInt64(r["ResultId"]);}}long id=body(c,t);CatalogSql.Execute(c,t,"INSERT INTO FinanceOperation VALUES(@p0,@p1,@p2,@p3,@p4,@p5)",key,hash,action,kind,id,SqliteCommands.Utc(DateTime.UtcNow));return id;});
 }
 /// <summary>
 /// Company settings live in the row with Id 1. Today is the current date in the company's time
 /// zone, so 23:30 UTC becomes the next day in a zone at UTC+2.
 /// </summary>
 static FinanceOptions Company(SQLiteConnection c,SQLiteTransaction t){using(var q=SqliteCommands.Create(c,"SELECT Currency,CurrencyDecimals,TimeZoneId FROM Company WHERE Id=1",t))using(var r=q.ExecuteReader()){if(!r.Read())throw new ArgumentException("CompanyRequired");return new FinanceOptions{Currency=Convert.ToString(r["Currency"]),CurrencyDecimals=Convert.ToInt32(r["CurrencyDecimals"]),Today=TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,TimeZoneInfo.FindSystemTimeZoneById(Convert.ToString(r["TimeZoneId"]))).Date};}}
 /// <summary>
 /// Archived methods are excluded unless asked for; reversals ask for them so an old method can
 /// still be used.
 /// </summary>
 static PaymentMethod Method(SQLiteConnection c,SQLiteTransaction t,long id,bool archived=false)=>FinanceSql.Read<PaymentMethod>(c,t,2,"WHERE Id=@p0"+(archived?"":" AND IsArchived=0"),id).SingleOrDefault()??throw new ArgumentException("FinanceMethodRequired");
 /// <summary>
 /// Gathers everything the finance forms need in one transaction: company settings, active users,
 /// unarchived customers and suppliers, unarchived lookups and the open cash sessions.
 /// </summary>
 public FinanceOptions Options()
 {
  using(var c=factory.Open(true)){using(var t=c.BeginTransaction(IsolationLevel.ReadCommitted)){var o=Company(c,t);using(var q=SqliteCommands.Create(c,"SELECT Id,DisplayName FROM User WHERE IsActive=1 ORDER BY DisplayName,Id",t))using(var r=q.ExecuteReader()){var users=new List<StockChoice>();while(r.Read())users.Add(new StockChoice{Id=Convert.ToInt64(r["Id"]),Name=Convert.ToString(r["DisplayName"])});o.Users=users;}o.Customers=Parties(c,t,"Customer");o.Suppliers=Parties(c,t,"Supplier");o.Methods=Lookup(c,t,FinanceLookupKind.PaymentMethod).Where(l=>!l.IsArchived).ToList();o.Registers=Lookup(c,t,FinanceLookupKind.CashRegister).Where(l=>!l.IsArchived).ToList();o.Categories=Lookup(c,t,FinanceLookupKind.ExpenseCategory).Where(l=>!l.IsArchived).ToList();o.OpenSessions=FinanceSql.Read<CashSession>(c,t,2,"WHERE ClosedAt IS NULL ORDER BY Id").Select(s=>Session(c,t,s)).ToList();t.Commit();return o;}}
 }
 /// <summary>
 /// Party choices are labelled as the code and name joined by a middle dot, sorted by name without
 /// regard to case.
 /// </summary>
 static IReadOnlyList<SalesChoice> Parties(SQLiteConnection c,SQLiteTransaction t,string table){var rows=new List<SalesChoice>();using(var q=SqliteCommands.Create(c,"SELECT Id,Code,Name,PaymentTermDays FROM "+table+" WHERE IsArchived=0 ORDER BY Name COLLATE NOCASE,Id",t))using(var r=q.ExecuteReader())while(r.Read())rows.Add(new SalesChoice{Id=Convert.ToInt64(r["Id"]),Name=Convert.ToString(r["Code"])+" · "+Convert.ToString(r["Name"]),PaymentTermDays=Convert.ToInt32(r["PaymentTermDays"])});return rows;}
 /// <summary>
 /// Maps each lookup kind to FinanceLookup rows, archived rows included; callers filter those out
 /// as needed.
 /// </summary>
 static List<FinanceLookup> Lookup(SQLiteConnection c,SQLiteTransaction t,FinanceLookupKind kind)
 {
  if(!Enum.IsDefined(typeof(FinanceLookupKind),kind))throw new ArgumentException("FinanceKindInvalid");
  // Methods carry the AffectsCashRegister flag and are ordered by Id.
  if(kind==FinanceLookupKind.PaymentMethod)return FinanceSql.Read<PaymentMethod>(c,t,2,"ORDER BY Id").Select(v=>new FinanceLookup{Id=v.Id,Revision=v.Revision,Code=v.Code,Name=v.Name,AffectsCashRegister=v.AffectsCashRegister,IsArchived=v.IsArchived}).ToList();
  if(kind==FinanceLookupKind.CashRegister)return FinanceSql.Read<CashRegister>(c,t,2,"ORDER BY Id").Select(v=>new FinanceLookup{Id=v.Id,Revision=v.Revision,Code=v.Code,Name=v.Name,IsArchived=v.IsArchived}).ToList();
  // Any other defined kind is an expense category, which has no code and is sorted by name without
  // regard to case.
  return FinanceSql.Read<ExpenseCategory>(c,t,2,"ORDER BY Name COLLATE NOCASE,Id").Select(v=>new FinanceLookup{Id=v.Id,Revision=v.Revision,Name=v.Name,IsArchived=v.IsArchived}).ToList();
 }
 /// <summary>
 /// Reads without a transaction, with a null transaction passed through.
 /// </summary>
 public IReadOnlyList<FinanceLookup> Lookups(FinanceLookupKind kind){using(var c=factory.Open(true))return Lookup(c,null,kind);}
 /// <summary>
 /// The name is trimmed and required, at most 100 characters. Methods and registers also need a
 /// trimmed code of 1 to 30 letters, digits, underscore or hyphen; expense categories ignore the
 /// code.
 /// </summary>
 public FinanceLookup SaveLookup(FinanceLookupKind kind,FinanceLookup value,long userId){if(value==null)throw new ArgumentNullException("value");var r=Clone(value);if(!Enum.IsDefined(typeof(FinanceLookupKind),kind))throw new ArgumentException("FinanceKindInvalid");r.Name=(r.Name??"").Trim();r.Code=(r.Code??"").Trim();TextValue(r.Name,100,"FinanceLookupInvalid",true);if(kind!=FinanceLookupKind.ExpenseCategory&&!Regex.IsMatch(r.Code,"^[A-Za-z0-9_-]{1,30}$"))throw new ArgumentException("FinanceLookupInvalid");
  // Id 0 inserts a new row, while any other id must exist with a matching revision. The name for
  // categories, or the code otherwise, must be unique without regard to case. Once any payment,
  // expense or movement uses a method, its cash flag cannot change.
  return new SqliteUnitOfWork(factory).Execute(delegate(SQLiteConnection c,SQLiteTransaction t){User(c,t,userId);var old=Lookup(c,t,kind).SingleOrDefault(l=>l.Id==r.Id);if(r.Id!=0&&(old==null||old.Revision!=r.Revision))throw new InvalidOperationException("FinanceConflict");string table=kind.ToString();string uniqueColumn=kind==FinanceLookupKind.ExpenseCategory?"Name":"Code";string uniqueValue=kind==FinanceLookupKind.ExpenseCategory?r.Name:r.Code;if(N(c,t,"SELECT COUNT(*) FROM ["+table+"] WHERE ["+uniqueColumn+"]=@p0 COLLATE NOCASE AND Id<>@p1",uniqueValue,r.Id)>0)throw new ArgumentException("FinanceLookupDuplicate");Entity row;if(kind==FinanceLookupKind.PaymentMethod){if(old!=null&&old.AffectsCashRegister!=r.AffectsCashRegister&&new[]{"CustomerPayment","SupplierPayment","Expense","CashMovement"}.Any(k=>N(c,t,"SELECT COUNT(*) FROM "+k+" WHERE PaymentMethodId=@p0",r.Id)>0))throw new InvalidOperationException("FinanceMethodFrozen");row=new PaymentMethod{Id=r.Id,Code=r.Code,Name=r.Name,AffectsCashRegister=r.AffectsCashRegister,IsArchived=r.IsArchived};}
  else if(kind==FinanceLookupKind.CashRegister){if(r.IsArchived&&N(c,t,"SELECT COUNT(*) FROM CashSession WHERE CashRegisterId=@p0 AND ClosedAt IS NULL",r.Id)>0)throw new InvalidOperationException("FinanceRegisterOpen");row=new CashRegister{Id=r.Id,Code=r.Code,Name=r.Name,IsArchived=r.IsArchived};}
  else row=new ExpenseCategory{Id=r.Id,Name=r.Name,IsArchived=r.IsArchived};Entity before=old==null?null:(kind==FinanceLookupKind.PaymentMethod?(Entity)FinanceSql.Read<PaymentMethod>(c,t,2,"WHERE Id=@p0",r.Id).Single():kind==FinanceLookupKind.CashRegister?(Entity)FinanceSql.Read<CashRegister>(c,t,2,"WHERE Id=@p0",r.Id).Single():(Entity)FinanceSql.Read<ExpenseCategory>(c,t,2,"WHERE Id=@p0",r.Id).Single());CatalogSql.Stamp(row,before);FinanceSql.Write(c,t,row,2,old!=null);r.Id=row.Id;r.Revision=row.Revision;Audit(c,t,table,r.Id,"SaveLookup",userId,old,r);return r;});
 }
 /// <summary>
 /// Rejects a null filter or page, a query over 256 characters, From after Until and a party id
 /// that is not positive, then applies the date rules to each bound.
 /// </summary>
 static void Filter(FinanceFilter filter,PageRequest page){if(filter==null||page==null||(filter.Query??"").Length>256||(filter.From.HasValue&&filter.Until.HasValue&&filter.From.Value>filter.Until.Value)||(filter.PartyId!=null&&filter.PartyId<=0))throw new ArgumentException("SalesFilterInvalid");if(filter.From.HasValue)Date(filter.From.Value);if(filter.Until.HasValue)Date(filter.Until.Value);}
 /// <summary>
 /// Builds a contains pattern for LIKE with a backslash as escape character. The value is trimmed
 /// and backslash, percent and underscore are escaped, so 10%_a becomes %10\%\_a%. A null or blank
 /// query matches any non-null text.
 /// </summary>
 static string Pattern(string value)=>"%"+(value??"").Trim().Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_")+"%";
}
