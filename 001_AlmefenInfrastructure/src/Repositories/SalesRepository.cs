/*
 * Persists sales and purchase documents in SQLite and enforces their lifecycle: drafts are saved
 * and re-saved, validated to receive a yearly number and post stock, converted into follow-up
 * documents through line-link tables, and cancelled with stock compensation. Every write entry
 * point runs inside Operation, which replays an earlier result for a repeated key and otherwise
 * runs the body in one transaction. Prepare recomputes lines, amounts and snapshots from the
 * catalog and company rows, and ValidateInside then numbers the document and appends stock
 * movements. Link tables record how much base quantity each follow-up line took from its source
 * line. Used, Remaining and HasDescendants read those tables to limit later conversions and block
 * cancellation. Read methods open their own connection and, where they query more than once, a
 * read-committed transaction.
 */
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.BusinessRules;
using Almefen.Domain.Entities;
using Almefen.Domain.Enums;
using Almefen.Domain.Validation;
using Almefen.Domain.ValueObjects;
using Almefen.Infrastructure.SQLite;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System;using System.Collections.Generic;using System.Linq;using Newtonsoft.Json;using Newtonsoft.Json.Linq;using System.Data;using System.Data.SQLite;
namespace Almefen.Infrastructure.Repositories
{public sealed class SalesRepository:ISalesRepository{
 /// <summary>
 /// Every method that touches the database opens its connection or unit of work from this factory,
 /// and the constructor rejects null.
 /// </summary>
 private readonly SqliteConnectionFactory factory;
 /// <summary>
 /// Spreads the header freight over the lines in proportion to each line's net amount (subtotal
 /// minus discount), then turns each line's net amount into a six-decimal unit cost. Each
 /// allocation is the rounded cumulative share minus what was already assigned, so the parts always
 /// add up to the rounded freight. With freight 10.00 over three equal lines, the cumulative values
 /// are 3.33, 6.67 and 10.00, giving 3.33, 3.34 and 3.33. If every net amount is zero, each line
 /// counts as 1, so the freight is split evenly by line count.
 /// </summary>
 private static void PurchaseAmounts(SalesDocument doc,bool taxed){
  decimal fs=doc.FreightSubtotal;FixedPoint.EncodeExact(fs,doc.CurrencyDecimals);SalesCalculator.Rate(doc.FreightTaxRate);
  // Freight must fit the currency's decimals and lie between 0 and one billion.
  if(fs<0m||fs>1000000000m)throw new ArgumentException("PurchaseFreightInvalid");
  // When the company has tax disabled, the freight rate is zeroed before freight tax is derived,
  // so the freight tax comes out as zero.
  if(!taxed)doc.FreightTaxRate=0m;
  decimal ft=doc.FreightTax=SalesCalculator.Round(fs*doc.FreightTaxRate/100m,doc.CurrencyDecimals);
  decimal net=doc.Lines.Sum(l=>l.Subtotal-l.Discount),used=0m,assigned=0m,assignedTax=0m;
  foreach(SalesLine line in doc.Lines){
   used+=net==0m?1m:line.Subtotal-line.Discount;decimal share=used/(net==0m?doc.Lines.Count:net);
   decimal cumulativeFreight=SalesCalculator.Round(fs*share,doc.CurrencyDecimals),cumulativeTax=SalesCalculator.Round(ft*share,doc.CurrencyDecimals);
   line.AllocatedFreight=cumulativeFreight-assigned;line.AllocatedFreightTax=cumulativeTax-assignedTax;assigned=cumulativeFreight;assignedTax=cumulativeTax;
   line.Subtotal+=line.AllocatedFreight;line.Tax+=line.AllocatedFreightTax;line.Total=line.Subtotal-line.Discount+line.Tax;
   // Freight is folded into Subtotal first, so the unit cost includes this line's freight share.
   line.UnitCost=SalesCalculator.Round((line.Subtotal-line.Discount)/line.BaseQuantity,6);
   // The tolerance is one minor currency unit, for example 0.01 with two decimals. It bounds how
   // far unit cost times base quantity may drift from the net amount after rounding the cost to
   // six places.
   decimal tolerance=1m;for(int i=0;i<doc.CurrencyDecimals;i++)tolerance/=10m;
   if(line.UnitCost>1000000000m||Math.Abs(line.UnitCost*line.BaseQuantity-(line.Subtotal-line.Discount))>tolerance)throw new ArgumentException("PurchaseCostPrecision");
  }
 }
 /// <summary>
 /// Runs while a supplier invoice is being validated, before it is numbered. It requires a supplier
 /// reference and rejects one already used on another validated invoice (State 1) of the same
 /// supplier, ignoring case. Unless the invoice was converted from a goods receipt, it creates and
 /// validates a hidden goods receipt so that the stock still enters the warehouse. The invoice's
 /// lines must already have database ids, because the link rows below point at them.
 /// </summary>
 private static void PrepareSupplierInvoice(SQLiteConnection c,SQLiteTransaction t,SalesDocument doc,string key){
  doc.SupplierReference=(doc.SupplierReference??"").Trim();
  if(doc.SupplierReference.Length<1||doc.SupplierReference.Length>100)throw new ArgumentException("PurchaseReferenceRequired");
  if(N(c,t,"SELECT COUNT(*) FROM SupplierInvoice WHERE SupplierId=@p0 AND SupplierReference=@p1 COLLATE NOCASE AND State=1 AND Id<>@p2",doc.SupplierId,doc.SupplierReference,doc.Id)>0)throw new InvalidOperationException("PurchaseReferenceDuplicate");
  // Link rows from goods receipt lines exist only when the invoice came through Convert from a
  // receipt. In that case the stock was already received, so no implicit receipt is made.
  if(N(c,t,"SELECT COUNT(*) FROM GoodsReceiptSupplierInvoiceLineLink l JOIN SupplierInvoiceLine d ON d.Id=l.TargetLineId WHERE d.SupplierInvoiceId=@p0",doc.Id)>0)return;
  // The receipt is a JSON copy of the invoice, with the same lines, warehouse and supplier. It
  // gets a temporary number, and ValidateInside replaces that number with a real GoodsReceipt
  // sequence number.
  SalesDocument r=Clone(doc);r.Id=0;r.Revision=0;r.Kind=SalesKind.GoodsReceipt;r.Number="BRO-"+key+"-receipt";
  // Line ids are reset so that WriteLine inserts new receipt lines instead of touching the
  // invoice's lines.
  r.IsImplicitReceipt=true;r.ImplicitReceiptId=null;SalesSql.Write(c,t,r,false);foreach(SalesLine l in r.Lines){l.Id=0;SalesSql.WriteLine(c,t,r,l);}
  // Validating the receipt under the key suffixed with -receipt posts positive Purchase stock
  // movements and keeps their operation keys apart from the invoice's own.
  ValidateInside(c,t,r,key+"-receipt");
  // Receipt and invoice lines are paired by index, which holds because the clone keeps line order.
  // Each link carries the full base quantity, so HasDescendants then treats the receipt as having
  // a follow-up.
  for(int i=0;i<r.Lines.Count;i++)CatalogSql.Execute(c,t,"INSERT INTO GoodsReceiptSupplierInvoiceLineLink(SourceLineId,TargetLineId,QuantityMicros,CreatedAt,UpdatedAt) VALUES(@p0,@p1,@p2,@p3,@p3)",r.Lines[i].Id,doc.Lines[i].Id,FixedPoint.EncodeExact(doc.Lines[i].BaseQuantity,FixedPoint.QuantityDecimals),SqliteCommands.Utc(DateTime.UtcNow));
  doc.ImplicitReceiptId=r.Id;Audit(c,t,r,"ImplicitReceipt",null,r,doc.UserId);
 }
 /// <summary>
 /// Reverses the hidden goods receipt of a supplier invoice that is being cancelled. Cancel writes
 /// the invoice as State 2 first. That state is filtered out by HasDescendants, so the link to that
 /// invoice no longer blocks the receipt. A receipt that is not implicit, not validated, or that
 /// has another active follow-up such as a purchase return makes this throw, which aborts the whole
 /// cancellation.
 /// </summary>
 private static void CancelImplicitReceipt(SQLiteConnection c,SQLiteTransaction t,long id,string key,long user,string reason){
  SalesDocument r=Load(c,t,SalesKind.GoodsReceipt,id);if(!r.IsImplicitReceipt||r.State!=DocumentState.Validated||HasDescendants(c,t,r))throw new InvalidOperationException("SalesHasDescendants");
  SalesDocument before=Clone(r);
  // Only movements that have not been reversed are compensated, in id order. Each one gets its own
  // derived operation key, built from the cancel key and the movement id.
  foreach(StockMovement m in CatalogSql.Read<StockMovement>(c,t,"WHERE GoodsReceiptLineId IN(SELECT Id FROM GoodsReceiptLine WHERE GoodsReceiptId=@p0) AND ReversalOfId IS NULL ORDER BY Id",id))
   StockRepository.Compensate(c,t,m,key+"-reverse-"+m.Id,user,reason);
  r.State=DocumentState.Cancelled;r.CancelledAt=DateTime.UtcNow;r.Revision++;SalesSql.Write(c,t,r,true);
  Audit(c,t,r,"CancelImplicitReceipt",before,new{document=r,reason},user);
 }
 /// <summary>
 /// Lists the non-archived suppliers for selection, labelled as code and name and sorted by name
 /// without regard to case, then by id.
 /// </summary>
 public IReadOnlyList<SalesChoice> Suppliers(){using SQLiteConnection c=factory.Open();using SQLiteCommand m=SqliteCommands.Create(c,"SELECT Id,Code,Name,PaymentTermDays FROM Supplier WHERE IsArchived=0 ORDER BY Name COLLATE NOCASE,Id");List<SalesChoice> l=new();using SQLiteDataReader r=m.ExecuteReader();while(r.Read())l.Add(new SalesChoice{Id=System.Convert.ToInt64(r["Id"]),Name=System.Convert.ToString(r["Code"])+" · "+System.Convert.ToString(r["Name"]),PaymentTermDays=System.Convert.ToInt32(r["PaymentTermDays"])});return l;}
 /// <summary>
 /// Pages through the purchase price history recorded at supplier-invoice validation. The query
 /// text is matched against line reference, supplier snapshot and invoice number, and the optional
 /// dates bound DocumentDate inclusively. Rows of cancelled invoices stay in the result and are
 /// flagged through IsCancelled.
 /// </summary>
 public Page<PurchasePriceRecord> PurchasePrices(SalesFilter filter,PageRequest page){
  if(filter==null||page==null||(filter.Query??"").Length>256||(filter.From.HasValue&&filter.Until.HasValue&&filter.From>filter.Until))throw new ArgumentException("SalesFilterInvalid");
  // Backslash is escaped before % and _, so the escapes added for those characters are not
  // doubled, and the user's text matches literally under ESCAPE '\'.
  string like="%"+(filter.Query??"").Trim().Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_")+"%",from=" FROM PurchasePriceHistory p JOIN SupplierInvoiceLine l ON l.Id=p.SupplierInvoiceLineId JOIN SupplierInvoice h ON h.Id=l.SupplierInvoiceId JOIN Unit u ON u.Id=l.UnitId WHERE (l.ReferenceSnapshot LIKE @p0 ESCAPE '\\' OR h.PartySnapshot LIKE @p0 ESCAPE '\\' OR h.Number LIKE @p0 ESCAPE '\\') AND (@p1 IS NULL OR h.DocumentDate>=@p1) AND (@p2 IS NULL OR h.DocumentDate<=@p2)";
  // Dates are passed as yyyy-MM-dd text because DocumentDate is compared as a string. The same
  // argument array feeds both the count and the page query, and only the page query uses @p3 and
  // @p4.
  object[] args={like,filter.From?.ToString("yyyy-MM-dd"),filter.Until?.ToString("yyyy-MM-dd"),page.Size,page.Offset};
  using SQLiteConnection c=factory.Open();using SQLiteTransaction t=c.BeginTransaction(IsolationLevel.ReadCommitted);long total=N(c,t,"SELECT COUNT(*)"+from,args);
  List<PurchasePriceRecord> rows=new();using SQLiteCommand m=SqliteCommands.Create(c,"SELECT h.Id,h.Number,h.PartySnapshot,h.DocumentDate,h.Currency,h.State,l.ReferenceSnapshot,l.UnitPriceMicros,l.UnitCostMicros,u.Code"+from+" ORDER BY h.DocumentDate DESC,h.Id DESC,l.Position LIMIT @p3 OFFSET @p4",t);
  // The supplier name comes from the Name property of the JSON party snapshot taken by Prepare, so
  // it shows the supplier as it was when the invoice was saved. State 2 is reported as cancelled.
  for(int i=0;i<args.Length;i++)SqliteCommands.Add(m,"@p"+i,args[i]);using SQLiteDataReader r=m.ExecuteReader();while(r.Read())rows.Add(new PurchasePriceRecord{InvoiceId=System.Convert.ToInt64(r["Id"]),Number=System.Convert.ToString(r["Number"]),Supplier=(string)JObject.Parse(System.Convert.ToString(r["PartySnapshot"])).GetValue("Name"),Reference=System.Convert.ToString(r["ReferenceSnapshot"]),Unit=System.Convert.ToString(r["Code"]),Date=DateTime.ParseExact(System.Convert.ToString(r["DocumentDate"]),"yyyy-MM-dd",CultureInfo.InvariantCulture),Currency=System.Convert.ToString(r["Currency"]),UnitPrice=FixedPoint.Decode(System.Convert.ToInt64(r["UnitPriceMicros"]),FixedPoint.PriceDecimals),UnitCost=FixedPoint.Decode(System.Convert.ToInt64(r["UnitCostMicros"]),FixedPoint.PriceDecimals),IsCancelled=System.Convert.ToInt32(r["State"])==2});
  t.Commit();return new Page<PurchasePriceRecord>(rows,total);}
 /// <summary>
 /// Returns the link table for a permitted conversion, for example DeliveryNote to Invoice gives
 /// DeliveryNoteInvoiceLineLink. Any other pair of kinds throws SalesConversionInvalid. Callers
 /// splice the returned name into SQL, so only these fixed pairs ever reach a query.
 /// </summary>
 private static string Link(SalesKind source,SalesKind target){SalesSql.Table(source);SalesSql.Table(target);if(source==SalesKind.Quote&&target==SalesKind.SalesOrder||source==SalesKind.SalesOrder&&target==SalesKind.DeliveryNote||source==SalesKind.DeliveryNote&&target==SalesKind.Invoice||source==SalesKind.Invoice&&(target==SalesKind.CreditNote||target==SalesKind.SalesReturn))return source.ToString()+target+"LineLink";if(source==SalesKind.PurchaseOrder&&target==SalesKind.GoodsReceipt||source==SalesKind.GoodsReceipt&&(target==SalesKind.SupplierInvoice||target==SalesKind.PurchaseReturn)||source==SalesKind.SupplierInvoice&&target==SalesKind.SupplierCreditNote)return source.ToString()+target+"LineLink";throw new ArgumentException("SalesConversionInvalid");}
 /// <summary>
 /// Base quantity of a source line already taken by follow-up documents of the target kind,
 /// counting only those that are not State 2 and not discarded. Link quantities are stored as
 /// micro-units and decoded at six decimals. Table and id column names are taken from the enum
 /// name, such as [Invoice] and [InvoiceId].
 /// </summary>
 private static decimal Used(SQLiteConnection c,SQLiteTransaction t,SalesKind source,SalesKind target,long line)=>FixedPoint.Decode(N(c,t,"SELECT COALESCE(SUM(l.QuantityMicros),0) FROM ["+Link(source,target)+"] l JOIN ["+target+"Line] d ON d.Id=l.TargetLineId JOIN ["+target+"] h ON h.Id=d.["+target+"Id] WHERE l.SourceLineId=@p0 AND h.State<>2 AND h.IsDiscarded=0",line),6);
 /// <summary>
 /// Same filter as Used, but sums an amount column of the target lines, such as SubtotalMinor or
 /// TaxMinor, decoded with the given currency decimals. Convert uses it to prorate only what is
 /// still unclaimed.
 /// </summary>
 private static decimal UsedAmount(SQLiteConnection c,SQLiteTransaction t,SalesKind source,SalesKind target,long line,string column,int decimals)=>FixedPoint.Decode(N(c,t,"SELECT COALESCE(SUM(d.["+column+"Minor]),0) FROM ["+Link(source,target)+"] l JOIN ["+target+"Line] d ON d.Id=l.TargetLineId JOIN ["+target+"] h ON h.Id=d.["+target+"Id] WHERE l.SourceLineId=@p0 AND h.State<>2 AND h.IsDiscarded=0",line),decimals);
 /// <summary>
 /// Remaining quantity per source line id, expressed in the line's own unit. For example, a line of
 /// 2 boxes equal to 24 base units, with 12 already used, gives (24-12)*2/24 = 1 box.
 /// </summary>
 public IReadOnlyDictionary<long,decimal> Remaining(SalesKind source,long id,SalesKind target){Link(source,target);using SQLiteConnection c=factory.Open();using SQLiteTransaction t=c.BeginTransaction(IsolationLevel.ReadCommitted);var d=Load(c,t,source,id).Lines.ToDictionary(l=>l.Id,l=>(l.BaseQuantity-Used(c,t,source,target,l.Id))*l.Quantity/l.BaseQuantity);t.Commit();return d;}
 /// <summary>
 /// Creates a follow-up document from chosen lines of a validated source and validates it in the
 /// same transaction, with no draft stage. The source revision must match what the caller saw, and
 /// each source line may appear at most once. The target copies party, currency, snapshots and
 /// discount rate from the source, and it takes the requested warehouse only when it moves stock
 /// (DeliveryNote or GoodsReceipt). This is the only path that produces credit notes, returns and
 /// debit notes, because Prepare rejects those kinds.
 /// </summary>
 public long Convert(SalesConversion request){if(request==null)throw new ArgumentNullException("request");var draft=Clone(request);string link=Link(draft.SourceKind,draft.TargetKind);return Operation(draft.OperationKey,"Convert",draft.TargetKind,draft,(c,t)=>{ User(c,t,draft.UserId);Dates(draft.DocumentDate,draft.DueDate);if((draft.Notes??"").Length>2000)throw new ArgumentException("SalesNotesInvalid");var s=Load(c,t,draft.SourceKind,draft.SourceId);if(draft.TargetKind==SalesKind.SalesOrder&&s.CustomerId==null)throw new ArgumentException("SalesCustomerRequired");if(s.State!=DocumentState.Validated||s.Revision!=draft.SourceRevision||s.IsDiscarded)throw new InvalidOperationException("SalesConflict");if(draft.Lines==null||draft.Lines.Count<1||draft.Lines.Count>1000||draft.Lines.Any(l=>l==null)||draft.Lines.GroupBy(l=>l.SourceLineId).Any(g=>g.Count()>1))throw new ArgumentException("SalesLinesRequired");var t2=new SalesDocument{Kind=draft.TargetKind,Number="BRO-"+draft.OperationKey,CustomerId=s.CustomerId,SupplierId=s.SupplierId,SupplierReference=draft.SupplierReference,FreightTaxRate=s.FreightTaxRate,UserId=draft.UserId,WarehouseId=draft.TargetKind==SalesKind.DeliveryNote||draft.TargetKind==SalesKind.GoodsReceipt?draft.WarehouseId:s.WarehouseId,DocumentDate=draft.DocumentDate,DueDate=draft.DueDate,Currency=s.Currency,CurrencyDecimals=s.CurrencyDecimals,RoundingPolicy=s.RoundingPolicy,PartySnapshot=s.PartySnapshot,CompanySnapshot=s.CompanySnapshot,GlobalDiscountRate=s.GlobalDiscountRate,Notes=draft.Notes,CreatedAt=DateTime.UtcNow};
 // Each requested quantity is turned into base units with the source line's ratio and checked
 // against the unused base quantity. Remaining is then positive, so the division is defined.
 // Amounts are prorated from what is still unclaimed on the source, so the final conversion takes
 // the exact leftover. For example, 100.00 over 3 units converted 1, 1 and 1 at a time gives
 // 33.33, then 66.67*1/2 = 33.34, then 33.33. The discount is capped at the line subtotal, and
 // freight shares are prorated only for purchase targets.
 foreach(var input in draft.Lines){SalesLine source=s.Lines.SingleOrDefault(l=>l.Id==input.SourceLineId)??throw new ArgumentException("SalesConversionInvalid");Unit unit=CatalogSql.Read<Unit>(c,t,"WHERE Id=@p0",source.UnitId).Single();StockRules.Quantity(input.Quantity,unit.QuantityDecimals,false);if(input.Quantity<=0m)throw new ArgumentException("SalesLineInvalid");decimal baseQuantity=input.Quantity*source.BaseQuantity/source.Quantity;FixedPoint.EncodeExact(baseQuantity,FixedPoint.QuantityDecimals);decimal remaining=source.BaseQuantity-Used(c,t,s.Kind,t2.Kind,source.Id);if(baseQuantity>remaining)throw new InvalidOperationException("SalesConversionExceeded");SalesLine line=Clone(source);line.Id=0;line.Position=t2.Lines.Count+1;line.Quantity=input.Quantity;line.BaseQuantity=baseQuantity;if(t2.Kind==SalesKind.DeliveryNote||t2.Kind==SalesKind.GoodsReceipt){line.LotId=input.LotId??source.LotId;line.SerialNumberId=input.SerialNumberId??source.SerialNumberId;}decimal sourceSubtotal=source.Subtotal-UsedAmount(c,t,s.Kind,t2.Kind,source.Id,"Subtotal",t2.CurrencyDecimals),sourceDiscount=source.Discount-UsedAmount(c,t,s.Kind,t2.Kind,source.Id,"Discount",t2.CurrencyDecimals),sourceTax=source.Tax-UsedAmount(c,t,s.Kind,t2.Kind,source.Id,"Tax",t2.CurrencyDecimals);line.Subtotal=SalesCalculator.Round(sourceSubtotal*baseQuantity/remaining,t2.CurrencyDecimals);line.Discount=Math.Min(line.Subtotal,SalesCalculator.Round(sourceDiscount*baseQuantity/remaining,t2.CurrencyDecimals));line.Tax=SalesCalculator.Round(sourceTax*baseQuantity/remaining,t2.CurrencyDecimals);line.Total=line.Subtotal-line.Discount+line.Tax;if(DocumentKinds.IsPurchase(t2.Kind)){line.AllocatedFreight=SalesCalculator.Round((source.AllocatedFreight-UsedAmount(c,t,s.Kind,t2.Kind,source.Id,"AllocatedFreight",t2.CurrencyDecimals))*baseQuantity/remaining,t2.CurrencyDecimals);line.AllocatedFreightTax=SalesCalculator.Round((source.AllocatedFreightTax-UsedAmount(c,t,s.Kind,t2.Kind,source.Id,"AllocatedFreightTax",t2.CurrencyDecimals))*baseQuantity/remaining,t2.CurrencyDecimals);}t2.Lines.Add(line);}
 // Header freight is rebuilt from the line shares rather than copied, so partial conversions carry
 // only their part.
 t2.FreightSubtotal=t2.Lines.Sum(l=>l.AllocatedFreight);t2.FreightTax=t2.Lines.Sum(l=>l.AllocatedFreightTax);Totals(t2);SalesSql.Write(c,t,t2,false);
 // Lines are written first so they have ids for the link rows. draft.Lines[i] and t2.Lines[i]
 // match because each input line adds exactly one target line, in order.
 for(int i=0;i<t2.Lines.Count;i++){SalesLine l=t2.Lines[i];SalesSql.WriteLine(c,t,t2,l);string now=SqliteCommands.Utc(DateTime.UtcNow);CatalogSql.Execute(c,t,"INSERT INTO ["+link+"](SourceLineId,TargetLineId,QuantityMicros,CreatedAt,UpdatedAt) VALUES(@p0,@p1,@p2,@p3,@p3)",draft.Lines[i].SourceLineId,l.Id,FixedPoint.EncodeExact(l.BaseQuantity,FixedPoint.QuantityDecimals),now);}
 // ValidateInside sees these links. An invoice from a delivery note posts no stock, and a supplier
 // invoice from a goods receipt gets no implicit receipt.
 ValidateInside(c,t,t2,draft.OperationKey);Audit(c,t,t2,"Convert",new{s.Kind,s.Id,s.Number},t2,draft.UserId);return t2.Id;});}
 /// <summary>
 /// True when any line of the document is linked into an active follow-up of a kind it may convert
 /// into, meaning one that is not State 2 and not discarded. Kinds with no follow-up kind, such as
 /// credit notes and returns, always give false.
 /// </summary>
 private static bool HasDescendants(SQLiteConnection c,SQLiteTransaction t,SalesDocument doc)=>((doc.Kind==SalesKind.Quote?new[]{SalesKind.SalesOrder}:doc.Kind==SalesKind.SalesOrder?new[]{SalesKind.DeliveryNote}:doc.Kind==SalesKind.DeliveryNote?new[]{SalesKind.Invoice}:doc.Kind==SalesKind.Invoice?new[]{SalesKind.CreditNote,SalesKind.SalesReturn}:doc.Kind==SalesKind.PurchaseOrder?new[]{SalesKind.GoodsReceipt}:doc.Kind==SalesKind.GoodsReceipt?new[]{SalesKind.SupplierInvoice,SalesKind.PurchaseReturn}:doc.Kind==SalesKind.SupplierInvoice?new[]{SalesKind.SupplierCreditNote}:new SalesKind[0]).Any(target=>N(c,t,"SELECT COUNT(*) FROM ["+Link(doc.Kind,target)+"] l JOIN ["+doc.Kind+"Line] s ON s.Id=l.SourceLineId JOIN ["+target+"Line] d ON d.Id=l.TargetLineId JOIN ["+target+"] h ON h.Id=d.["+target+"Id] WHERE s.["+doc.Kind+"Id]=@p0 AND h.State<>2 AND h.IsDiscarded=0",doc.Id)>0));
 /// <summary>
 /// Cancels a document under an idempotent operation key. A draft is only marked discarded. A
 /// validated document first has its unreversed stock movements compensated and is then set to
 /// Cancelled. Both require a matching revision and no active follow-up, and invoices also require
 /// that the sum of their payment allocations is zero.
 /// </summary>
 public long Cancel(string operationKey,SalesKind kind,long id,int revision,long userId,string reason)
 {return Operation(operationKey,"Cancel",kind,new{id,revision,userId,reason},(c,t)=>{User(c,t,userId);StockRules.Reason(reason);var doc=Load(c,t,kind,id);if(doc.Revision!=revision||doc.State==DocumentState.Cancelled||doc.IsDiscarded)throw new InvalidOperationException("SalesConflict");if(HasDescendants(c,t,doc))throw new InvalidOperationException("SalesHasDescendants");if(kind==SalesKind.Invoice && N(c,t,"SELECT COALESCE(SUM(AmountMinor),0) FROM PaymentAllocation WHERE InvoiceId=@p0",id)!=0)throw new InvalidOperationException("SalesHasPayments");if(kind==SalesKind.SupplierInvoice && N(c,t,"SELECT COALESCE(SUM(AmountMinor),0) FROM SupplierPaymentAllocation WHERE SupplierInvoiceId=@p0",id)!=0)throw new InvalidOperationException("SalesHasPayments");var before=Clone(doc);
 // Draft cancellation is a discard and does not reverse an unposted stock effect.
 if(doc.State==DocumentState.Draft){doc.IsDiscarded=true;doc.Revision++;SalesSql.Write(c,t,doc,true);}
 else{string col=kind==SalesKind.DeliveryNote?"DeliveryNoteLineId":kind==SalesKind.Invoice?"DirectInvoiceLineId":kind==SalesKind.SalesReturn?"SalesReturnLineId":kind==SalesKind.GoodsReceipt?"GoodsReceiptLineId":kind==SalesKind.PurchaseReturn?"PurchaseReturnLineId":null;if(col!=null)foreach(StockMovement m in CatalogSql.Read<StockMovement>(c,t,"WHERE ["+col+"] IN(SELECT Id FROM ["+kind+"Line] WHERE ["+kind+"Id]=@p0) AND ReversalOfId IS NULL ORDER BY Id",id))StockRepository.Compensate(c,t,m,operationKey+"-reverse-"+m.Id,userId,reason);
 // The supplier invoice is saved as cancelled before its implicit receipt is cancelled.
 // HasDescendants on that receipt ignores State 2 documents, so the invoice's own link no longer
 // counts.
 doc.State=DocumentState.Cancelled;doc.CancelledAt=DateTime.UtcNow;doc.Revision++;SalesSql.Write(c,t,doc,true);if(doc.Kind==SalesKind.SupplierInvoice && doc.ImplicitReceiptId.HasValue)CancelImplicitReceipt(c,t,doc.ImplicitReceiptId.Value,operationKey,userId,reason);}
 // The audit action is chosen from the state before the change, so a discarded draft is logged as
 // DiscardDraft and never as Cancel.
 Audit(c,t,doc,before.State==DocumentState.Draft?"DiscardDraft":"Cancel",before,new{document=doc,reason},userId);return id;});
 }
 /// <summary>
 /// Lists the documents linked to this one in either direction, with one row per other document and
 /// product, summing the linked base quantities. A kind that is both a target and a source, such as
 /// Invoice, collects its sources and its follow-ups in the same list. IsSource marks rows where
 /// the other document is the source. Units come from the product's base unit, because link
 /// quantities are stored in base units.
 /// </summary>
 public IReadOnlyList<SalesLinkRecord> Related(SalesKind kind,long id){SalesSql.Table(kind);var rows=new List<SalesLinkRecord>();using SQLiteConnection c=factory.Open();using SQLiteTransaction t=c.BeginTransaction(IsolationLevel.ReadCommitted);foreach(var p in new[]{new[]{SalesKind.Quote,SalesKind.SalesOrder},new[]{SalesKind.SalesOrder,SalesKind.DeliveryNote},new[]{SalesKind.DeliveryNote,SalesKind.Invoice},new[]{SalesKind.Invoice,SalesKind.CreditNote},new[]{SalesKind.Invoice,SalesKind.SalesReturn},new[]{SalesKind.PurchaseOrder,SalesKind.GoodsReceipt},new[]{SalesKind.GoodsReceipt,SalesKind.SupplierInvoice},new[]{SalesKind.SupplierInvoice,SalesKind.SupplierCreditNote},new[]{SalesKind.GoodsReceipt,SalesKind.PurchaseReturn}}){var source=p[0];var target=p[1];if(kind!=source&&kind!=target)continue;bool down=kind==target;var other=down?source:target;string sql="SELECT o.Id,o.Number,s.ReferenceSnapshot,u.Code,SUM(l.QuantityMicros) AS QuantityMicros FROM ["+Link(source,target)+"] l JOIN ["+source+"Line] s ON s.Id=l.SourceLineId JOIN ["+target+"Line] d ON d.Id=l.TargetLineId JOIN ["+other+"] o ON o.Id="+(down?"s.["+source+"Id]":"d.["+target+"Id]")+" JOIN ProductVariant v ON v.Id=s.ProductVariantId JOIN Product p ON p.Id=v.ProductId JOIN Unit u ON u.Id=p.UnitId WHERE "+(down?"d.["+target+"Id]":"s.["+source+"Id]")+"=@id GROUP BY o.Id,o.Number,s.ProductVariantId,s.ReferenceSnapshot,u.Code ORDER BY o.Id,s.ReferenceSnapshot";using SQLiteCommand m=SqliteCommands.Create(c,sql,t);SqliteCommands.Add(m,"@id",id);using SQLiteDataReader r=m.ExecuteReader();while(r.Read())rows.Add(new SalesLinkRecord{Kind=other,Id=System.Convert.ToInt64(r["Id"]),Number=System.Convert.ToString(r["Number"]),IsSource=down,Reference=System.Convert.ToString(r["ReferenceSnapshot"]),Unit=System.Convert.ToString(r["Code"]),BaseQuantity=FixedPoint.Decode(System.Convert.ToInt64(r["QuantityMicros"]),FixedPoint.QuantityDecimals)});}t.Commit();return rows;}
 /// <summary>
 /// Builds an unsaved document carrying the company currency and decimals. Its date is today in the
 /// company time zone, with the time part dropped so that Dates accepts it.
 /// </summary>
 public SalesDocument NewDraft(SalesKind kind){SalesSql.Table(kind);using SQLiteConnection c=factory.Open();string currency=System.Convert.ToString(CatalogSql.Scalar(c,null,"SELECT Currency FROM Company WHERE Id=1"))!;string zone=System.Convert.ToString(CatalogSql.Scalar(c,null,"SELECT TimeZoneId FROM Company WHERE Id=1"))!;return new SalesDocument{Kind=kind,Currency=currency,CurrencyDecimals=(int)N(c,null,"SELECT CurrencyDecimals FROM Company WHERE Id=1"),DocumentDate=TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,TimeZoneInfo.FindSystemTimeZoneById(zone)).Date};}
 public Page<SalesDocument> Search(SalesKind kind,SalesFilter filter,PageRequest page){if(filter==null||page==null||(filter.Query??"").Length>256||(filter.From.HasValue&&filter.Until.HasValue&&filter.From>filter.Until)||(filter.State.HasValue&&!Enum.IsDefined(typeof(DocumentState),filter.State.Value)))throw new ArgumentException("SalesFilterInvalid");string table=SalesSql.Table(kind),like="%"+(filter.Query??"").Trim().Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_")+"%",where="WHERE (Number LIKE @p0 ESCAPE '\\' OR PartySnapshot LIKE @p0 ESCAPE '\\') AND (@p1 IS NULL OR State=@p1) AND (@p2 IS NULL OR DocumentDate>=@p2) AND (@p3 IS NULL OR DocumentDate<=@p3) AND (@p6=0 OR IsDiscarded=0)";object[] args={like,filter.State.HasValue?(int)filter.State.Value:null,filter.From?.ToString("yyyy-MM-dd"),filter.Until?.ToString("yyyy-MM-dd"),page.Size,page.Offset,filter.HideDiscarded?1:0};using SQLiteConnection c=factory.Open();using SQLiteTransaction t=c.BeginTransaction(IsolationLevel.ReadCommitted);long total=N(c,t,"SELECT COUNT(*) FROM ["+table+"] "+where,args);var rows=SalesSql.Read(c,t,kind,where+" ORDER BY DocumentDate DESC,Id DESC LIMIT @p4 OFFSET @p5",args);t.Commit();return new Page<SalesDocument>(rows,total);}
 /// <summary>
 /// Same listing as Suppliers, for non-archived customers.
 /// </summary>
 public IReadOnlyList<SalesChoice> Customers(){using SQLiteConnection c=factory.Open();using SQLiteCommand m=SqliteCommands.Create(c,"SELECT Id,Code,Name,PaymentTermDays FROM Customer WHERE IsArchived=0 ORDER BY Name COLLATE NOCASE,Id");List<SalesChoice> l=new();using SQLiteDataReader r=m.ExecuteReader();while(r.Read())l.Add(new SalesChoice{Id=System.Convert.ToInt64(r["Id"]),Name=System.Convert.ToString(r["Code"])+" · "+System.Convert.ToString(r["Name"]),PaymentTermDays=System.Convert.ToInt32(r["PaymentTermDays"])});return l;}
 /// <summary>
 /// Resolves a price and tax rate for a variant in a given unit. Purchase kinds start from the
 /// product purchase price and others from the sale price. Archived variants, products or units
 /// throw.
 /// </summary>
 public SalesProduct Product(long variantId,long unitId,SalesKind kind=SalesKind.Invoice){using SQLiteConnection c=factory.Open();var v=CatalogSql.Read<ProductVariant>(c,null,"WHERE Id=@p0 AND IsArchived=0",variantId).SingleOrDefault()??throw new ArgumentException("StockVariantRequired");var p=CatalogSql.Read<Product>(c,null,"WHERE Id=@p0 AND IsArchived=0",v.ProductId).SingleOrDefault()??throw new ArgumentException("StockVariantRequired");if(CatalogSql.Read<Unit>(c,null,"WHERE Id=@p0 AND IsArchived=0",unitId).SingleOrDefault()==null)throw new ArgumentException("StockUnitInvalid");
  // A price for a non-base unit is converted through the product's conversion to its base unit and
  // must fit six decimals. For example, 2.00 per piece with a box-to-piece conversion of 12/1
  // gives 24.00 per box.
  decimal price=DocumentKinds.IsPurchase(kind)?p.PurchasePrice:p.SalePrice;decimal instance=price;if(unitId!=p.UnitId){var conv=CatalogSql.Read<UnitConversion>(c,null,"WHERE ProductId=@p0 AND FromUnitId=@p1 AND ToUnitId=@p2",p.Id,unitId,p.UnitId).SingleOrDefault()??throw new ArgumentException("StockUnitInvalid");instance=price*conv.Numerator/conv.Denominator;FixedPoint.EncodeExact(instance,FixedPoint.PriceDecimals);}
  // A dated price entry for this variant and unit, valid on the company's local date, overrides
  // the derived price. The latest ValidFrom wins, and ties go to the highest id.
  string zone=System.Convert.ToString(CatalogSql.Scalar(c,null,"SELECT TimeZoneId FROM Company WHERE Id=1"))!;DateTime today=TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,TimeZoneInfo.FindSystemTimeZoneById(zone));string businessDate=today.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);var range=CatalogSql.Read<ProductPrice>(c,null,"WHERE ProductVariantId=@p0 AND UnitId=@p1 AND PriceLevel IN ("+(DocumentKinds.IsPurchase(kind)?"'Purchase','Achat'":"'Retail','Vente'")+") AND ValidFrom<=@p2 AND (ValidUntil IS NULL OR ValidUntil>=@p2) ORDER BY ValidFrom DESC,Id DESC LIMIT 1",variantId,unitId,businessDate).SingleOrDefault();if(range!=null)instance=range.Price;
  // With tax disabled at company level the rate is 0. The image query prefers the main image, and
  // the image path is null when the product has none.
  bool tax=N(c,null,"SELECT TaxEnabled FROM Company WHERE Id=1")==1;return new SalesProduct{VariantId=variantId,UnitId=unitId,Reference=v.Reference,Designation=v.Designation,ImagePath=System.Convert.ToString(CatalogSql.Scalar(c,null,"SELECT RelativePath FROM ProductImage WHERE ProductId=@p0 ORDER BY IsMain DESC,Id LIMIT 1",p.Id)),Price=instance,TaxRate=tax?p.TaxRate:0m};}
 /// <summary>
 /// An exact barcode match, ignoring case, returns that single product in the barcode's unit.
 /// Otherwise up to 25 active variants whose reference or designation contains the text are priced
 /// in their product's base unit. Null or overlong queries give an empty list.
 /// </summary>
 public IReadOnlyList<SalesProduct> FindProducts(string query,SalesKind kind=SalesKind.Invoice){if(query==null||query.Length>256)return new List<SalesProduct>();query=query.Trim();using SQLiteConnection c=factory.Open();var list=new List<SalesProduct>();var barcode=CatalogSql.Read<Barcode>(c,null,"WHERE Value=@p0 COLLATE NOCASE LIMIT 1",query).SingleOrDefault();if(barcode!=null){list.Add(Product(barcode.ProductVariantId,barcode.UnitId,kind));return list;}string like="%"+query.Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_")+"%";foreach(ProductVariant v in CatalogSql.Read<ProductVariant>(c,null,"WHERE IsArchived=0 AND ProductId IN(SELECT Id FROM Product WHERE IsArchived=0) AND (Reference LIKE @p0 ESCAPE '\\' OR Designation LIKE @p0 ESCAPE '\\') ORDER BY Reference COLLATE NOCASE,Id LIMIT 25",like))list.Add(Product(v.Id,N(c,null,"SELECT UnitId FROM Product WHERE Id=@p0",v.ProductId),kind));return list;}
 /// <summary>
 /// Reports prefix and padding for every kind. A missing or empty setting falls back to the default
 /// prefix, and a missing or non-numeric padding falls back to 5.
 /// </summary>
 public IReadOnlyList<SalesNumbering> Numbering(){using SQLiteConnection c=factory.Open();return Enum.GetValues(typeof(SalesKind)).Cast<SalesKind>().Select(k=>new SalesNumbering{Kind=k,Prefix=System.Convert.ToString(CatalogSql.Scalar(c,null,"SELECT Value FROM CompanySetting WHERE CompanyId=1 AND Key=@p0","Sales.Numbering."+k+".Prefix"))is string p&&p.Length>0?p:DefaultPrefix(k),Padding=int.TryParse(System.Convert.ToString(CatalogSql.Scalar(c,null,"SELECT Value FROM CompanySetting WHERE CompanyId=1 AND Key=@p0","Sales.Numbering."+k+".Padding")),out int n)?n:5}).ToList();}
 /// <summary>
 /// Stores a prefix of 1 to 16 letters, digits, _ or - and a padding of 1 to 12 digits. It also
 /// updates every existing sequence row for the kind, whatever its year, so numbers issued after
 /// this, even in years that already have numbers, use the new format. The audit entry uses a blank
 /// document of that kind only to name the table.
 /// </summary>
 public void SaveNumbering(SalesNumbering setting,long userId){if(setting==null)throw new ArgumentNullException("setting");var value=Clone(setting);SalesSql.Table(value.Kind);if(string.IsNullOrWhiteSpace(value.Prefix)||!Regex.IsMatch(value.Prefix,"^[A-Za-z0-9_-]{1,16}$")||value.Padding<1||value.Padding>12)throw new ArgumentException("SalesNumberingInvalid");new SqliteUnitOfWork(factory).Execute(delegate(SQLiteConnection c,SQLiteTransaction t){User(c,t,userId);string now=SqliteCommands.Utc(DateTime.UtcNow);foreach(var item in new[]{new{Key="Prefix",Value=value.Prefix.Trim()},new{Key="Padding",Value=value.Padding.ToString(CultureInfo.InvariantCulture)}})CatalogSql.Execute(c,t,"INSERT INTO CompanySetting(CompanyId,Key,Value,CreatedAt,UpdatedAt) VALUES(1,@p0,@p1,@p2,@p2) ON CONFLICT(CompanyId,Key) DO UPDATE SET Value=excluded.Value,UpdatedAt=excluded.UpdatedAt,Revision=CompanySetting.Revision+1","Sales.Numbering."+value.Kind+"."+item.Key,item.Value,now);CatalogSql.Execute(c,t,"UPDATE DocumentSequence SET Prefix=@p1,Padding=@p2,Revision=Revision+1,UpdatedAt=@p3 WHERE DocumentType=@p0",value.Kind.ToString(),value.Prefix.Trim(),value.Padding,now);Audit(c,t,new SalesDocument{Kind=value.Kind},"Numbering",null,value,userId);return 0;});}
 public SalesRepository(SqliteConnectionFactory factory){this.factory=factory??throw new ArgumentNullException("factory");}
 /// <summary>
 /// Deep copy through a JSON round trip. Callers use it to detach caller-owned objects and to take
 /// before-images for the audit log.
 /// </summary>
 private static T Clone<T>(T value)=>JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
 /// <summary>
 /// Reads a single scalar as a long using invariant culture. Counts, sums and flags across the
 /// repository go through this.
 /// </summary>
 private static long N(SQLiteConnection c,SQLiteTransaction t,string sql,params object[] args)=>System.Convert.ToInt64(CatalogSql.Scalar(c,t,sql,args),CultureInfo.InvariantCulture);
 /// <summary>
 /// The acting user must exist and be active. Any other case throws StockUserRequired before the
 /// operation changes anything.
 /// </summary>
 private static void User(SQLiteConnection c,SQLiteTransaction t,long id){if(N(c,t,"SELECT COUNT(*) FROM User WHERE Id=@p0 AND IsActive=1",id)!=1)throw new ArgumentException("StockUserRequired");}
 /// <summary>
 /// Writes one audit row with JSON before and after images. Actor and user come from the S2Actor
 /// and S2User SQL functions when they return a value. Otherwise the given user id and
 /// LocalPurchases or LocalSales are used.
 /// </summary>
 private static void Audit(SQLiteConnection c,SQLiteTransaction t,SalesDocument doc,string action,object before,object after,long user)=>CatalogSql.Execute(c,t,"INSERT INTO AuditLog(OccurredAt,Actor,UserId,Action,EntityName,EntityId,OldValue,NewValue,Workstation) VALUES(@p0,COALESCE(S2Actor(),@p8),COALESCE(S2User(),@p1),@p2,@p3,@p4,@p5,@p6,@p7)",SqliteCommands.Utc(DateTime.UtcNow),user,action,SalesSql.Table(doc.Kind),doc.Id.ToString(CultureInfo.InvariantCulture),before==null?null:JsonConvert.SerializeObject(before),after==null?null:JsonConvert.SerializeObject(after),Environment.MachineName,DocumentKinds.IsPurchase(doc.Kind)?"LocalPurchases":"LocalSales");
 /// <summary>
 /// Runs a write as an idempotent operation. The key must be 1 to 100 characters from
 /// [A-Za-z0-9_-], and the request is identified by the SHA-256 of its JSON payload, hashed before
 /// the body changes it. For sales kinds, purchase-only fields are stripped from the payload first,
 /// so their values do not change the hash.
 /// </summary>
 private long Operation(string key,string action,SalesKind kind,object payload,Func<SQLiteConnection,SQLiteTransaction,long> body)
 {SalesSql.Table(kind);if(string.IsNullOrWhiteSpace(key)||key.Length>100||!System.Text.RegularExpressions.Regex.IsMatch(key,"^[A-Za-z0-9_-]+$"))throw new ArgumentException("StockOperationInvalid");var payloadJson=JsonConvert.SerializeObject(payload);if(!DocumentKinds.IsPurchase(kind)){var token=JToken.FromObject(payload);RemovePurchaseFields(token);payloadJson=token.ToString(Formatting.None);}string hash;using(SHA256 sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(payloadJson))).Replace("-","").ToLowerInvariant();
 // A key already recorded with the same action, result kind and hash returns the stored result
 // without running the body again. The same key used for a different request throws
 // StockOperationConflict.
 return new SqliteUnitOfWork(factory).Execute(delegate(SQLiteConnection c,SQLiteTransaction t){using(SQLiteCommand m=SqliteCommands.Create(c,"SELECT * FROM SalesOperation WHERE OperationKey=@k",t)){SqliteCommands.Add(m,"@k",key);using(SQLiteDataReader r=m.ExecuteReader())if(r.Read()){if(System.Convert.ToString(r["Kind"])!=action||System.Convert.ToString(r["ResultKind"])!=kind.ToString()||System.Convert.ToString(r["RequestHash"])!=hash)throw new InvalidOperationException("StockOperationConflict");return System.Convert.ToInt64(r["ResultId"]);}}
 // The operation record is written in the same transaction as the body's changes, so a retry
 // either finds it or finds no effect of the earlier attempt.
 long result=body(c,t);CatalogSql.Execute(c,t,"INSERT INTO SalesOperation VALUES(@p0,@p1,@p2,@p3,@p4,@p5)",key,hash,action,kind.ToString(),result,SqliteCommands.Utc(DateTime.UtcNow));return result;});}
 /// <summary>
 /// Removes the purchase field names at every depth, so line objects nested inside the payload are
 /// stripped too.
 /// </summary>
 private static void RemovePurchaseFields(JToken token){var o=token as JObject;if(o!=null)foreach(string name in new[]{"SupplierId","SupplierReference","FreightSubtotal","FreightTaxRate","FreightTax","ImplicitReceiptId","IsImplicitReceipt","AllocatedFreight","AllocatedFreightTax"})o.Remove(name);foreach(JToken child in token.Children().ToList())RemovePurchaseFields(child);}
 /// <summary>
 /// Loads a header by id with its lines, and throws SalesNotFound when no row matches.
 /// </summary>
 private static SalesDocument Load(SQLiteConnection c,SQLiteTransaction t,SalesKind kind,long id){var doc=SalesSql.Read(c,t,kind,"WHERE Id=@p0",id).SingleOrDefault()??throw new ArgumentException("SalesNotFound");doc.Lines=SalesSql.Lines(c,t,doc);return doc;}
 public SalesDocument Get(SalesKind kind,long id){using SQLiteConnection c=factory.Open();using SQLiteTransaction t=c.BeginTransaction(IsolationLevel.ReadCommitted);var doc=Load(c,t,kind,id);t.Commit();return doc;}
 /// <summary>
 /// The revision is checked first, so a stale caller gets SalesConflict even when the document has
 /// meanwhile been validated. Only non-discarded drafts may change.
 /// </summary>
 private static void Editable(SalesDocument doc,int revision){if(doc.Revision!=revision)throw new InvalidOperationException("SalesConflict");if(doc.State!=DocumentState.Draft||doc.IsDiscarded)throw new InvalidOperationException("SalesFrozen");}
 /// <summary>
 /// Dates must be at midnight with a year between 2000 and 9998. A due date is optional, and when
 /// present it must also be at midnight and not earlier than the document date.
 /// </summary>
 private static void Dates(DateTime date,DateTime? due){if(date.TimeOfDay!=TimeSpan.Zero||date.Year<2000||date.Year>9998||(due!=null&&(due.Value.TimeOfDay!=TimeSpan.Zero||due.Value<date)))throw new ArgumentException("SalesDateInvalid");}
 /// <summary>
 /// Rebuilds a document from current data before it is saved or validated. It checks user, dates
 /// and notes, and copies currency, decimals and a full snapshot of company row 1, replacing any
 /// values the caller sent. It then validates party and lines, recomputes amounts and allocates
 /// freight.
 /// </summary>
 private static void Prepare(SQLiteConnection c,SQLiteTransaction t,SalesDocument doc)
 {User(c,t,doc.UserId);Dates(doc.DocumentDate,doc.DueDate);if((doc.Notes??"").Length>2000)throw new ArgumentException("SalesNotesInvalid");using(var m=SqliteCommands.Create(c,"SELECT * FROM Company WHERE Id=1",t))using(var r=m.ExecuteReader()){if(!r.Read())throw new ArgumentException("CompanyRequired");doc.Currency=System.Convert.ToString(r["Currency"]);doc.CurrencyDecimals=System.Convert.ToInt32(r["CurrencyDecimals"]);var snap=Enumerable.Range(0,r.FieldCount).ToDictionary(i=>r.GetName(i),i=>r.IsDBNull(i)?null:r.GetValue(i));doc.CompanySnapshot=JsonConvert.SerializeObject(snap);}
 // Purchases need an active supplier, whose full row becomes the party snapshot. The customer and
 // implicit-receipt fields are cleared so callers cannot set them. The supplier reference may be
 // empty here, and PrepareSupplierInvoice requires one only at validation.
 if(DocumentKinds.IsPurchase(doc.Kind)){if(doc.SupplierId==null)throw new ArgumentException("PurchaseSupplierRequired");using(var m=SqliteCommands.Create(c,"SELECT * FROM Supplier WHERE Id=@id AND IsArchived=0",t)){SqliteCommands.Add(m,"@id",doc.SupplierId);using(var r=m.ExecuteReader()){if(!r.Read())throw new ArgumentException("PurchaseSupplierRequired");doc.PartySnapshot=JsonConvert.SerializeObject(Enumerable.Range(0,r.FieldCount).ToDictionary(i=>r.GetName(i),i=>r.IsDBNull(i)?null:r.GetValue(i)));}}doc.CustomerId=null;doc.SupplierReference=(doc.SupplierReference??"").Trim();if(doc.SupplierReference.Length>100)throw new ArgumentException("PurchaseReferenceInvalid");doc.ImplicitReceiptId=null;doc.IsImplicitReceipt=false;}
 else{if(doc.CustomerId!=null){using(var m=SqliteCommands.Create(c,"SELECT * FROM Customer WHERE Id=@id AND IsArchived=0",t)){SqliteCommands.Add(m,"@id",doc.CustomerId);using(var r=m.ExecuteReader()){if(!r.Read())throw new ArgumentException("SalesCustomerInvalid");doc.PartySnapshot=JsonConvert.SerializeObject(Enumerable.Range(0,r.FieldCount).ToDictionary(i=>r.GetName(i),i=>r.IsDBNull(i)?null:r.GetValue(i)));}}}else{if(doc.Kind!=SalesKind.Invoice && doc.Kind!=SalesKind.Quote)throw new ArgumentException("SalesCustomerRequired");doc.PartySnapshot=JsonConvert.SerializeObject(new{Name="Client de passage"});}}
 // These kinds must come from a source document, which only Convert provides.
 if(doc.Kind==SalesKind.CreditNote||doc.Kind==SalesKind.SalesReturn||doc.Kind==SalesKind.SupplierCreditNote||doc.Kind==SalesKind.PurchaseReturn)throw new ArgumentException("SalesSourceRequired");
 if(doc.Lines==null||doc.Lines.Count<1||doc.Lines.Count>1000||doc.Lines.Any(l=>l==null))throw new ArgumentException("SalesLinesRequired");
 bool taxed=N(c,t,"SELECT TaxEnabled FROM Company WHERE Id=1")==1;int pos=0;
 foreach(SalesLine l in doc.Lines)
 {var v=CatalogSql.Read<ProductVariant>(c,t,"WHERE Id=@p0 AND IsArchived=0",l.ProductVariantId).SingleOrDefault()??throw new ArgumentException("StockVariantRequired");var p=CatalogSql.Read<Product>(c,t,"WHERE Id=@p0 AND IsArchived=0",v.ProductId).SingleOrDefault()??throw new ArgumentException("StockVariantRequired");var u=CatalogSql.Read<Unit>(c,t,"WHERE Id=@p0 AND IsArchived=0",l.UnitId).SingleOrDefault()??throw new ArgumentException("StockUnitInvalid");StockRules.Quantity(l.Quantity,u.QuantityDecimals,false);if(l.Quantity<=0m)throw new ArgumentException("SalesLineInvalid");l.BaseQuantity=l.Quantity;if(l.UnitId!=p.UnitId){var conv=CatalogSql.Read<UnitConversion>(c,t,"WHERE ProductId=@p0 AND FromUnitId=@p1 AND ToUnitId=@p2",p.Id,l.UnitId,p.UnitId).SingleOrDefault()??throw new ArgumentException("StockUnitInvalid");Unit baseUnit=CatalogSql.Read<Unit>(c,t,"WHERE Id=@p0",p.UnitId).Single();l.BaseQuantity=UnitQuantity.ConvertExact(l.Quantity,conv.Numerator,conv.Denominator,u.QuantityDecimals,baseUnit.QuantityDecimals);}StockRules.Quantity(l.BaseQuantity,6,false);l.ReferenceSnapshot=v.Reference;l.DesignationSnapshot=v.Designation;l.UnitCost=p.PurchasePrice;l.Position=++pos;if(!taxed)l.TaxRate=0m;if(l.LotId!=null&&N(c,t,"SELECT COUNT(*) FROM Lot WHERE Id=@p0 AND ProductVariantId=@p1",l.LotId,v.Id)!=1)throw new ArgumentException("StockLotInvalid");if(l.SerialNumberId!=null&&N(c,t,"SELECT COUNT(*) FROM SerialNumber WHERE Id=@p0 AND ProductVariantId=@p1 AND LotId IS @p2",l.SerialNumberId,v.Id,l.LotId)!=1)throw new ArgumentException("StockSerialInvalid");}
 // Amounts come only from the calculator and are copied back by index, so any subtotals, taxes or
 // totals sent by the caller are discarded.
 var calc=doc.Lines.Select(l=>new SalesCalculationLine{Quantity=l.Quantity,UnitPrice=l.UnitPrice,TaxRate=l.TaxRate,DiscountRate=l.DiscountRate}).ToList();SalesCalculator.Calculate(calc,doc.GlobalDiscountRate,doc.CurrencyDecimals);for(int i=0;i<doc.Lines.Count;i++){var l=doc.Lines[i];var s=calc[i];l.Subtotal=s.Subtotal;l.Discount=s.Discount;l.Tax=s.Tax;l.Total=s.Total;}
 // Purchase freight is allocated after the line amounts exist, because it is spread by line net
 // amount and changes each line's cost.
 if(DocumentKinds.IsPurchase(doc.Kind))PurchaseAmounts(doc,taxed);
 Totals(doc);doc.RoundingPolicy="LineAwayFromZero-ProportionalGlobal-v1"+(DocumentKinds.IsPurchase(doc.Kind)?";FreightNetProportional-v1;Cost6Away-v1":"");
 }
 /// <summary>
 /// Header amounts are the sums of the line amounts. A subtotal or total above one trillion throws.
 /// </summary>
 private static void Totals(SalesDocument doc){doc.Subtotal=doc.Lines.Sum(l=>l.Subtotal);doc.Discount=doc.Lines.Sum(l=>l.Discount);doc.Tax=doc.Lines.Sum(l=>l.Tax);doc.Total=doc.Lines.Sum(l=>l.Total);if(doc.Subtotal>1000000000000m||doc.Total>1000000000000m)throw new ArgumentException("SalesTotalLimit");}
 /// <summary>
 /// Issues the next number for a kind and year, formatted as prefix, year and zero-padded counter.
 /// With padding 5 and counter 42 the number ends in -00042. A missing sequence row is created from
 /// settings or defaults, starting at 1. The counter is read and then incremented inside the
 /// caller's transaction, and values above 999999999999 throw.
 /// </summary>
 private static string Number(SQLiteConnection c,SQLiteTransaction t,SalesKind kind,int year){string table=SalesSql.Table(kind),period=year.ToString(CultureInfo.InvariantCulture),now=SqliteCommands.Utc(DateTime.UtcNow);if(N(c,t,"SELECT COUNT(*) FROM DocumentSequence WHERE DocumentType=@p0 AND Period=@p1",table,period)==0){string prefix=System.Convert.ToString(CatalogSql.Scalar(c,t,"SELECT Value FROM CompanySetting WHERE CompanyId=1 AND Key=@p0","Sales.Numbering."+table+".Prefix"))??"";if(prefix.Length==0)prefix=DefaultPrefix(kind);object? pad=CatalogSql.Scalar(c,t,"SELECT Value FROM CompanySetting WHERE CompanyId=1 AND Key=@p0","Sales.Numbering."+table+".Padding");int padding=pad==null?5:int.Parse(System.Convert.ToString(pad)!,CultureInfo.InvariantCulture);CatalogSql.Execute(c,t,"INSERT INTO DocumentSequence(DocumentType,Period,Prefix,NextValue,Padding,CreatedAt,UpdatedAt) VALUES(@p0,@p1,@p2,1,@p3,@p4,@p4)",table,period,prefix,padding,now);}using SQLiteCommand m=SqliteCommands.Create(c,"SELECT Prefix,NextValue,Padding FROM DocumentSequence WHERE DocumentType=@type AND Period=@period",t);SqliteCommands.Add(m,"@type",table);SqliteCommands.Add(m,"@period",period);using SQLiteDataReader r=m.ExecuteReader();r.Read();long v=System.Convert.ToInt64(r["NextValue"]);if(v>999999999999L)throw new InvalidOperationException("SalesNumberLimit");string n=System.Convert.ToString(r["Prefix"])!+"-"+period+"-"+v.ToString("D"+System.Convert.ToInt32(r["Padding"]).ToString(),CultureInfo.InvariantCulture);CatalogSql.Execute(c,t,"UPDATE DocumentSequence SET NextValue=NextValue+1,Revision=Revision+1,UpdatedAt=@p2 WHERE DocumentType=@p0 AND Period=@p1",table,period,now);return n;}
 /// <summary>
 /// Indexed by the enum's integer value, so the order must follow SalesKind's declaration order. A
 /// value outside 0..10 throws.
 /// </summary>
 private static string DefaultPrefix(SalesKind kind)=>new[]{"DEV","BC","BL","FAC","AV","RET","BCF","BR","FAF","AVF","RTF"}[(int)kind];
 /// <summary>
 /// Creates or replaces a draft. An existing draft must be editable at the given revision. Its
 /// lines are deleted and rewritten, so line ids change on each save. A new draft keeps a temporary
 /// number derived from the operation key until validation. The result is reloaded after commit, so
 /// a replayed key returns the document's current state.
 /// </summary>
 public SalesDocument Save(string operationKey,SalesDocument draft){if(draft==null)throw new ArgumentNullException("draft");var doc=Clone(draft);long id=Operation(operationKey,"Save",doc.Kind,doc,(c,t)=>{var old=doc.Id==0?null:Load(c,t,doc.Kind,doc.Id);if(old!=null)Editable(old,doc.Revision);Prepare(c,t,doc);doc.State=DocumentState.Draft;doc.IsDiscarded=false;doc.ValidatedAt=null;doc.CancelledAt=null;doc.Number=old?.Number??"BRO-"+operationKey;doc.CreatedAt=old?.CreatedAt??DateTime.UtcNow;doc.Revision=old==null?0:old.Revision+1;SalesSql.Write(c,t,doc,old!=null);if(old!=null)CatalogSql.Execute(c,t,"DELETE FROM ["+SalesSql.Table(doc.Kind)+"Line] WHERE ["+SalesSql.Table(doc.Kind)+"Id]=@p0",doc.Id);foreach(SalesLine l in doc.Lines)SalesSql.WriteLine(c,t,doc,l);Audit(c,t,doc,old==null?"CreateDraft":"SaveDraft",old,doc,doc.UserId);return doc.Id;});return Get(doc.Kind,id);}
 /// <summary>
 /// Validates a draft. The draft is reloaded and prepared again with the validating user, so
 /// prices, snapshots and amounts reflect current data. Its lines are rewritten so ValidateInside
 /// and PrepareSupplierInvoice can link them by id. The revision rises once here and once more in
 /// ValidateInside.
 /// </summary>
 public long Validate(string operationKey,SalesKind kind,long id,int revision,long userId)
 {return Operation(operationKey,"Validate",kind,new{id,revision,userId},(c,t)=>{var old=Load(c,t,kind,id);Editable(old,revision);var before=Clone(old);old.UserId=userId;Prepare(c,t,old);old.Revision++;SalesSql.Write(c,t,old,true);CatalogSql.Execute(c,t,"DELETE FROM ["+kind+"Line] WHERE ["+kind+"Id]=@p0",id);foreach(SalesLine l in old.Lines)SalesSql.WriteLine(c,t,old,l);ValidateInside(c,t,old,operationKey);Audit(c,t,old,"Validate",before,old,userId);return id;});}
 /// <summary>
 /// Completes validation. Supplier-invoice checks run before numbering, and the number comes from
 /// the year of the document date. Each line of a validated supplier invoice gets a price-history
 /// entry. Only delivery notes, invoices, sales returns, goods receipts and purchase returns go on
 /// to post stock. An invoice with delivery-note links does not post, because its goods already
 /// left with the delivery.
 /// </summary>
 private static void ValidateInside(SQLiteConnection c,SQLiteTransaction t,SalesDocument doc,string key){if(doc.Kind==SalesKind.SupplierInvoice)PrepareSupplierInvoice(c,t,doc,key);doc.Number=Number(c,t,doc.Kind,doc.DocumentDate.Year);doc.State=DocumentState.Validated;doc.ValidatedAt=DateTime.UtcNow;doc.Revision++;SalesSql.Write(c,t,doc,true);if(doc.Kind==SalesKind.SupplierInvoice)foreach(SalesLine line in doc.Lines)CatalogSql.Execute(c,t,"INSERT INTO PurchasePriceHistory(SupplierInvoiceLineId,OccurredAt) VALUES(@p0,@p1)",line.Id,SqliteCommands.Utc(DateTime.UtcNow));if(doc.Kind!=SalesKind.DeliveryNote && doc.Kind!=SalesKind.Invoice && doc.Kind!=SalesKind.SalesReturn && doc.Kind!=SalesKind.GoodsReceipt && doc.Kind!=SalesKind.PurchaseReturn)return;if(doc.Kind==SalesKind.Invoice && N(c,t,"SELECT COUNT(*) FROM DeliveryNoteInvoiceLineLink l JOIN InvoiceLine d ON d.Id=l.TargetLineId WHERE d.InvoiceId=@p0",doc.Id)>0)return;
 // A warehouse is required. Each line posts its base quantity in the product's base unit: positive
 // for sales returns and goods receipts, negative otherwise. Any movement whose quantity is
 // changed by StockRepository.Prepare aborts the transaction. Each movement is tied to its line
 // through the kind's link column, keyed per line, and records the new document number as its
 // reason.
 if(doc.WarehouseId==null)throw new ArgumentException("StockWarehouseRequired");foreach(SalesLine l in doc.Lines){long unitId=N(c,t,"SELECT p.UnitId FROM Product p JOIN ProductVariant v ON v.ProductId=p.Id WHERE v.Id=@p0",l.ProductVariantId);StockMovement m=StockRepository.Prepare(c,t,new StockInput{ProductVariantId=l.ProductVariantId,UnitId=unitId,Quantity=doc.Kind==SalesKind.SalesReturn || doc.Kind==SalesKind.GoodsReceipt?l.BaseQuantity:-l.BaseQuantity,UnitCost=l.UnitCost,LotId=l.LotId,SerialNumberId=l.SerialNumberId},doc.WarehouseId.Value,doc.UserId,doc.Kind==SalesKind.Invoice || doc.Kind==SalesKind.DeliveryNote);if(m.Quantity!=(doc.Kind==SalesKind.SalesReturn || doc.Kind==SalesKind.GoodsReceipt?l.BaseQuantity:-l.BaseQuantity))throw new InvalidOperationException("SalesConversionChanged");m.Type=doc.Kind==SalesKind.SalesReturn?StockMovementType.ReturnIn:StockMovementType.Sale;if(doc.Kind==SalesKind.DeliveryNote)m.DeliveryNoteLineId=l.Id;else if(doc.Kind==SalesKind.Invoice)m.DirectInvoiceLineId=l.Id;else if(doc.Kind==SalesKind.SalesReturn)m.SalesReturnLineId=l.Id;else if(doc.Kind==SalesKind.GoodsReceipt){m.Type=StockMovementType.Purchase;m.GoodsReceiptLineId=l.Id;}else{m.Type=StockMovementType.ReturnOut;m.PurchaseReturnLineId=l.Id;}m.OperationKey=key+"-line-"+l.Id;m.Reason=doc.Number;StockRepository.Append(c,t,m);}}
}}
