/*
 * Records and changes warehouse stock in SQLite as signed stock movements, and uses those
 * movements to recompute the balances that guard each new change. Physical inventories follow a
 * fixed sequence: StartInventory snapshots the system quantities, SaveCount records the counted
 * quantities, and ValidateInventory or CancelInventory closes the session. Adjustments, transfers
 * and reversals go through Prepare, which validates and converts quantities, and Append, which
 * enforces the balance and serial rules before inserting the movement. Each keyed write is wrapped
 * in Operation, which runs it once per operation key. Most writes also record before and after
 * JSON snapshots through Audit in the same transaction.
 */
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Entities;
using Almefen.Domain.Enums;
using Almefen.Domain.Validation;
using Almefen.Domain.ValueObjects;
using Almefen.Infrastructure.SQLite;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;

namespace Almefen.Infrastructure.Repositories
{
    public sealed class StockRepository : IStockRepository
    {
        /// <summary>
        /// Opens every connection this repository uses. Read methods open their own connection, and
        /// writes go through SqliteUnitOfWork with this factory.
        /// </summary>
        private readonly SqliteConnectionFactory factory;
        public long StartInventory(string operationKey, long warehouseId, long userId, string notes)
        {
            // The request object passed here is hashed for idempotency, so replaying the same key
            // with different notes is rejected as a conflict rather than creating a second
            // session.
            return Operation(operationKey, "StartInventory", new { warehouseId, userId, notes }, (c,t)=>{
                User(c,t,userId);
                WarehouseActive(c,t,warehouseId);
                if (notes != null && notes.Length > 2000)
                    throw new ArgumentException("StockReasonRequired");
                // Only one open session (State 0) is allowed per warehouse, so two counts cannot
                // compete for the same stock.
                if (Number(c,t,"SELECT COUNT(*) FROM InventorySession WHERE WarehouseId=@p0 AND State=0",warehouseId) != 0L)
                    throw new InvalidOperationException("StockInventoryOpen");
                // The number comes from the highest existing id plus one, zero-padded to six
                // digits: with a highest id of 41 it becomes INV-000042. ReferenceMovementId
                // captures the newest movement id across all warehouses, and ValidateInventory
                // later compares against it to detect stock changes made after this snapshot.
                var session=new InventorySession {
                    WarehouseId=warehouseId,UserId=userId,Number="INV-"+Number(c,t,"SELECT COALESCE(MAX(Id),0)+1 FROM InventorySession").ToString("D6"),
                    State=DocumentState.Draft,ReferenceAt=DateTime.UtcNow,ReferenceMovementId=Number(c,t,"SELECT COALESCE(MAX(Id),0) FROM StockMovement"),Notes=notes==null?null:notes.Trim()};
                CatalogSql.Stamp(session,null);
                CatalogSql.Write(c,t,session,false);
                // One line is created per countable unit: one per serial number for serial-tracked
                // products, one per lot for lot-tracked products, otherwise a single untracked
                // line per variant. Serial tracking takes precedence, and the serial's own lot is
                // stored with it.
                var lineCount=0;
                foreach(var variant in CatalogSql.Read<ProductVariant>(c,t,"WHERE IsArchived=0 AND ProductId IN (SELECT Id FROM Product WHERE IsArchived=0) ORDER BY Id")){
                    var product=CatalogSql.Read<Product>(c,t,"WHERE Id=@p0",variant.ProductId).Single();
                    var tracking=new List<Tuple<long?,long?>>();
                    if(product.TracksSerialNumbers)
                        tracking.AddRange(CatalogSql.Read<SerialNumber>(c,t,"WHERE ProductVariantId=@p0 ORDER BY Id",variant.Id).Select(s=>Tuple.Create<long?,long?>(s.LotId,s.Id)));
                    else if(product.TracksLots)
                        tracking.AddRange(CatalogSql.Read<Lot>(c,t,"WHERE ProductVariantId=@p0 ORDER BY Id",variant.Id).Select(l=>Tuple.Create<long?,long?>(l.Id,null)));
                    else tracking.Add(Tuple.Create<long?,long?>(null,null));
                    foreach(var item in tracking){
                        // The limit is checked before each insert, so the 10001st line aborts the
                        // whole session along with the lines already written in this transaction.
                        lineCount++; if(lineCount>10000) throw new ArgumentException("StockInventorySize");
                        var line=new InventoryLine{InventorySessionId=session.Id,ProductVariantId=variant.Id,LotId=item.Item1,SerialNumberId=item.Item2,
                            SystemQuantity=Balance(c,t,variant.Id,warehouseId,item.Item1,item.Item2),UnitCost=product.PurchasePrice};
                        CatalogSql.Stamp(line,null); CatalogSql.Write(c,t,line,false);
                    }}
                // A catalog with no active variants under active products produces no lines, and
                // that case is refused here.
                if(lineCount==0) throw new ArgumentException("StockInventoryEmpty");
                Audit(c,t,"InventorySession",session.Id,"Start",null,session,userId);
                return session.Id;
            });
        }
        /// <summary>
        /// Returns null when the id does not exist.
        /// </summary>
        public InventorySession GetInventory(long id) { using(var c=factory.Open(true,false)) return CatalogSql.Read<InventorySession>(c,null,"WHERE Id=@p0",id).SingleOrDefault(); }
        public Page<InventorySession> Inventories(PageRequest page)
        {
            if(page==null) throw new ArgumentNullException("page");
            // The page of rows and the total count are read inside one transaction so that they
            // describe the same data.
            using(var c=factory.Open(true,false))using(var t=c.BeginTransaction(System.Data.IsolationLevel.ReadCommitted)){
                // Newest sessions come first. Page size and offset are passed straight into LIMIT
                // and OFFSET.
                var rows=CatalogSql.Read<InventorySession>(c,t,"ORDER BY Id DESC LIMIT @p0 OFFSET @p1",page.Size,page.Offset);
                var total=Number(c,t,"SELECT COUNT(*) FROM InventorySession"); t.Commit();
                return new Page<InventorySession>(rows.AsReadOnly(),total);
            }
        }
        public Page<StockTransfer> Transfers(PageRequest page)
        {
            if(page==null) throw new ArgumentNullException("page");
            using(var c=factory.Open(true,false))using(var t=c.BeginTransaction(System.Data.IsolationLevel.ReadCommitted)){
                var rows=CatalogSql.Read<StockTransfer>(c,t,"ORDER BY Id DESC LIMIT @p0 OFFSET @p1",page.Size,page.Offset);
                var total=Number(c,t,"SELECT COUNT(*) FROM StockTransfer"); t.Commit();
                return new Page<StockTransfer>(rows.AsReadOnly(),total);
            }
        }
        /// <summary>
        /// A null page and a non-positive session id both give the same error. An unknown session
        /// id simply returns an empty page with a total of 0.
        /// </summary>
        public Page<InventoryCountRow> Counts(long sessionId,PageRequest page){
            if(page==null||sessionId<1)throw new ArgumentException("StockInventoryInvalid");
            using(var c=factory.Open(true,false))using(var t=c.BeginTransaction(System.Data.IsolationLevel.ReadCommitted)){
                // Each line is enriched with separate lookups for its variant, lot number, serial
                // number and the product's unit code, so one page costs several queries per row.
                // Lot and serial are empty strings when the line has none.
                var rows=CatalogSql.Read<InventoryLine>(c,t,"WHERE InventorySessionId=@p0 ORDER BY Id LIMIT @p1 OFFSET @p2",sessionId,page.Size,page.Offset).Select(l=>{var v=CatalogSql.Read<ProductVariant>(c,t,"WHERE Id=@p0",l.ProductVariantId).Single();return new InventoryCountRow{Line=l,Reference=v.Reference,Designation=v.Designation,Lot=l.LotId.HasValue?Convert.ToString(CatalogSql.Scalar(c,t,"SELECT Number FROM Lot WHERE Id=@p0",l.LotId)):"",Serial=l.SerialNumberId.HasValue?Convert.ToString(CatalogSql.Scalar(c,t,"SELECT Number FROM SerialNumber WHERE Id=@p0",l.SerialNumberId)):"",Unit=Convert.ToString(CatalogSql.Scalar(c,t,"SELECT u.Code FROM Product p JOIN Unit u ON u.Id=p.UnitId WHERE p.Id=@p0",v.ProductId))};}).ToList();
                var total=Number(c,t,"SELECT COUNT(*) FROM InventoryLine WHERE InventorySessionId=@p0",sessionId); t.Commit();
                return new Page<InventoryCountRow>(rows.AsReadOnly(),total);
            }
        }
        /// <summary>
        /// Saves one counted quantity under optimistic concurrency: the caller must pass the
        /// revision it last read. This write is not keyed, so it does not go through Operation.
        /// </summary>
        public InventoryLine SaveCount(long lineId,long revision,decimal quantity)
        {
            return new SqliteUnitOfWork(factory).Execute((c,t)=>{
                var line=CatalogSql.Read<InventoryLine>(c,t,"WHERE Id=@p0",lineId).SingleOrDefault();
                // A missing line and a stale revision both give CatalogConflict, so the caller
                // should reload and retry.
                if(line==null||line.Revision!=revision)throw new InvalidOperationException("CatalogConflict");
                if(Number(c,t,"SELECT COUNT(*) FROM InventorySession WHERE Id=@p0 AND State=0",line.InventorySessionId)!=1L)throw new InvalidOperationException("StockInventoryClosed");
                // The product's unit decides how many decimal places the count may have.
                var decimals=(int)Number(c,t,"SELECT u.QuantityDecimals FROM ProductVariant v JOIN Product p ON p.Id=v.ProductId JOIN Unit u ON u.Id=p.UnitId WHERE v.Id=@p0",line.ProductVariantId);
                StockRules.Quantity(quantity,decimals,true);
                // Counts cannot be negative. A serial line can only be counted as 0 (absent) or 1
                // (present).
                if(quantity<0 || (line.SerialNumberId.HasValue&&quantity!=0&&quantity!=1))throw new ArgumentException("StockQuantityInvalid");
                // Clone keeps the pre-change snapshot, which Stamp and the audit entry compare
                // against.
                var old=Clone(line); line.CountedQuantity=quantity; CatalogSql.Stamp(line,old); CatalogSql.Write(c,t,line,true);
                Audit(c,t,"InventoryLine",line.Id,"Count",old,line,null); return line;
            });
        }
        public long ValidateInventory(string operationKey,long sessionId,long revision,long userId)
        {
            return Operation(operationKey,"ValidateInventory",new{sessionId,revision,userId},(c,t)=>{
                User(c,t,userId); var session=CatalogSql.Read<InventorySession>(c,t,"WHERE Id=@p0",sessionId).SingleOrDefault();
                if(session==null||session.State!=DocumentState.Draft)throw new InvalidOperationException("StockInventoryClosed");
                if(session.Revision!=revision)throw new InvalidOperationException("CatalogConflict");
                // If any movement hit this warehouse after the snapshot, the stored system
                // quantities may be stale. Validation is then refused so that corrections are not
                // computed from outdated balances.
                if(Number(c,t,"SELECT COUNT(*) FROM StockMovement WHERE WarehouseId=@p0 AND Id>@p1",session.WarehouseId,session.ReferenceMovementId)!=0L)throw new InvalidOperationException("StockInventoryChanged");
                var lines=CatalogSql.Read<InventoryLine>(c,t,"WHERE InventorySessionId=@p0 ORDER BY Id",sessionId);
                // Every line must have a count. A session is never validated with partial counts.
                if(lines.Count==0||lines.Any(l=>!l.CountedQuantity.HasValue))throw new ArgumentException("StockInventoryUncounted");
                foreach(var line in lines){
                    // A worked example: a system quantity of 5 with a count of 3 gives a delta of
                    // -2, appended as a Count movement that brings the balance down to 3. Lines
                    // with a delta of 0 produce no movement.
                    var delta=line.CountedQuantity.Value-line.SystemQuantity;
                    // Each correction goes through Append, so the negative-stock, magnitude and
                    // serial rules still apply and can abort the validation. Keys take the form
                    // operationKey-lineId, which keeps them distinct per line.
                    if(delta!=0)Append(c,t,new StockMovement{UserId=userId,ProductVariantId=line.ProductVariantId,WarehouseId=session.WarehouseId,LotId=line.LotId,
                        SerialNumberId=line.SerialNumberId,Quantity=delta,UnitCost=line.UnitCost,Type=StockMovementType.InventoryAdjustment,InventoryLineId=line.Id,
                        OperationKey=operationKey+"-"+line.Id,Reason=session.Number+" · inventaire"});
                }
                // The session only becomes Validated after every correction has been appended.
                var old=Clone(session); session.State=DocumentState.Validated; session.ValidatedAt=DateTime.UtcNow; CatalogSql.Stamp(session,old);
                CatalogSql.Write(c,t,session,true); Audit(c,t,"InventorySession",session.Id,"Validate",old,session,userId); return session.Id;
            });
        }
        public long CancelInventory(string operationKey,long sessionId,long userId,string reason)
        {
            return Operation(operationKey,"CancelInventory",new{sessionId,userId,reason},(c,t)=>{
                User(c,t,userId); StockRules.Reason(reason);
                // A session that does not exist or is already cancelled cannot be cancelled again.
                // Draft sessions are cancelled without touching stock.
                var session=CatalogSql.Read<InventorySession>(c,t,"WHERE Id=@p0",sessionId).SingleOrDefault(); if(session==null||session.State==DocumentState.Cancelled)throw new InvalidOperationException("StockInventoryClosed");
                // For a validated session, each correction movement that is not itself a reversal
                // gets a compensating movement keyed operationKey-originalId. Compensate throws if
                // a movement was already reversed, which aborts the whole cancellation.
                if(session.State==DocumentState.Validated)foreach(var original in CatalogSql.Read<StockMovement>(c,t,"WHERE InventoryLineId IN (SELECT Id FROM InventoryLine WHERE InventorySessionId=@p0) AND ReversalOfId IS NULL ORDER BY Id",sessionId))Compensate(c,t,original,operationKey+"-"+original.Id,userId,reason);
                var old=Clone(session); session.State=DocumentState.Cancelled; session.CancelledAt=DateTime.UtcNow; CatalogSql.Stamp(session,old);
                // The audit's new value bundles the session with the cancellation reason, because
                // the session entity has no reason field.
                CatalogSql.Write(c,t,session,true); Audit(c,t,"InventorySession",session.Id,"Cancel",old,new{session,reason},userId); return session.Id;
            });
        }
        /// <summary>
        /// Builds a label for the document that caused a movement. A transfer number is checked
        /// first, then an inventory session number, then the first document line id found in the
        /// order shown. Movements with none of these get an empty string.
        /// </summary>
        private static string MovementSource(SQLiteConnection c, SQLiteTransaction t, StockMovement movement)
        {
            if(movement.StockTransferId.HasValue) return Convert.ToString(CatalogSql.Scalar(c,t,"SELECT Number FROM StockTransfer WHERE Id=@p0",movement.StockTransferId));
            if(movement.InventoryLineId.HasValue) return Convert.ToString(CatalogSql.Scalar(c,t,"SELECT s.Number FROM InventorySession s JOIN InventoryLine l ON l.InventorySessionId=s.Id WHERE l.Id=@p0",movement.InventoryLineId));
            string table=null;long? lineId=null;
            if(movement.DirectInvoiceLineId.HasValue)
                {table="Invoice";lineId=movement.DirectInvoiceLineId;}
            else if(movement.DeliveryNoteLineId.HasValue)
                {table="DeliveryNote";lineId=movement.DeliveryNoteLineId;}
            else if(movement.GoodsReceiptLineId.HasValue)
                {table="GoodsReceipt";lineId=movement.GoodsReceiptLineId;}
            else if(movement.SalesReturnLineId.HasValue)
                {table="SalesReturn";lineId=movement.SalesReturnLineId;}
            else if(movement.PurchaseReturnLineId.HasValue)
                {table="PurchaseReturn";lineId=movement.PurchaseReturnLineId;}
            // The table name only ever comes from the fixed strings above. For GoodsReceipt the
            // query joins GoodsReceipt d with GoodsReceiptLine l on l.GoodsReceiptId=d.Id to fetch
            // the document number.
            return table==null?"":Convert.ToString(CatalogSql.Scalar(c,t,"SELECT d.Number FROM "+table+" d JOIN "+table+"Line l ON l."+table+"Id=d.Id WHERE l.Id=@p0",lineId));
        }
        /// <summary>
        /// Validates a filter shared by Balances and Movements and turns its search text into a
        /// LIKE pattern that matches anywhere.
        /// </summary>
        private static string QueryText(StockFilter filter,PageRequest page)
        {
            // A query over 256 characters, or a From that is later than Until, is rejected before
            // any connection is opened.
            if(filter==null||page==null||(filter.Query!=null&&filter.Query.Length>256)||(filter.From.HasValue&&filter.Until.HasValue&&filter.From.Value>filter.Until.Value))throw new ArgumentException("StockFilterInvalid");
            // Backslash is escaped first, so the escapes added for % and _ are not doubled. The
            // search text 50% becomes %50\%%, which matches a literal percent sign. A null query
            // becomes %%.
            return "%"+(filter.Query??"").Trim().Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_")+"%";
        }
        public Page<StockBalanceRow> Balances(StockFilter filter,PageRequest page)
        {
            var q=QueryText(filter,page);
            using(var c=factory.Open(true,false))using(var t=c.BeginTransaction(System.Data.IsolationLevel.ReadCommitted)){
                // Today's date is taken in the company's time zone, formatted as yyyy-MM-dd. It is
                // compared as text against ExpiresOn, which sorts correctly because the format
                // runs year, month, day.
                var today=Today(c,t).ToString("yyyy-MM-dd");
                // The array order fixes the placeholders: @p0 warehouse, @p1 variant, @p2 pattern,
                // @p3 alerts-only flag, @p4 today. Null warehouse or variant ids disable those
                // filters through the "@p IS NULL OR" clauses.
                object[] a={filter.WarehouseId,filter.ProductVariantId,q,filter.AlertsOnly==false?0:1,today};
                // The CROSS JOIN yields a row for every active variant in every active warehouse,
                // and one per lot for lot-tracked products, so items with no stock still appear
                // with a quantity of 0. Matching b.LotId IS l.Id treats NULL as equal to NULL,
                // which lets untracked products find their lot-less balance row. VariantQuantity
                // sums all lots of the variant in that warehouse.
                var total=Number(c,t,@"WITH rows AS (SELECT v.Id AS ProductVariantId,v.Reference,v.Designation,w.Id AS WarehouseId,w.Name AS Warehouse,u.Code AS Unit,
                    l.Id AS LotId,l.Number AS Lot,l.ExpiresOn,COALESCE(b.QuantityMicros,0) AS QuantityMicros,p.MinimumStockMicros,p.PurchasePriceMicros,
                    COALESCE((SELECT SUM(QuantityMicros) FROM StockBalance sb WHERE sb.ProductVariantId=v.Id AND sb.WarehouseId=w.Id),0) AS VariantQuantity
                    FROM ProductVariant v JOIN Product p ON p.Id=v.ProductId JOIN Unit u ON u.Id=p.UnitId CROSS JOIN Warehouse w
                    LEFT JOIN Lot l ON l.ProductVariantId=v.Id AND p.TracksLots=1
                    LEFT JOIN StockBalance b ON b.ProductVariantId=v.Id AND b.WarehouseId=w.Id AND b.LotId IS l.Id
                    WHERE v.IsArchived=0 AND p.IsArchived=0 AND w.IsArchived=0 AND (@p0 IS NULL OR w.Id=@p0) AND (@p1 IS NULL OR v.Id=@p1)
                    AND (v.Reference LIKE @p2 ESCAPE '\' OR v.Designation LIKE @p2 ESCAPE '\' OR l.Number LIKE @p2 ESCAPE '\'))
                    SELECT COUNT(*) FROM rows WHERE (@p3=0 OR VariantQuantity<=0 OR VariantQuantity<MinimumStockMicros OR (QuantityMicros>0 AND ExpiresOn<@p4))",a);
                // The page query repeats the count query's CTE and filter exactly, so that total
                // and rows agree. Any edit to one must be copied into the other.
                var rows=new List<StockBalanceRow>();
                using(var cmd=SqliteCommands.Create(c,@"WITH rows AS (SELECT v.Id AS ProductVariantId,v.Reference,v.Designation,w.Id AS WarehouseId,w.Name AS Warehouse,u.Code AS Unit,
                    l.Id AS LotId,l.Number AS Lot,l.ExpiresOn,COALESCE(b.QuantityMicros,0) AS QuantityMicros,p.MinimumStockMicros,p.PurchasePriceMicros,
                    COALESCE((SELECT SUM(QuantityMicros) FROM StockBalance sb WHERE sb.ProductVariantId=v.Id AND sb.WarehouseId=w.Id),0) AS VariantQuantity
                    FROM ProductVariant v JOIN Product p ON p.Id=v.ProductId JOIN Unit u ON u.Id=p.UnitId CROSS JOIN Warehouse w
                    LEFT JOIN Lot l ON l.ProductVariantId=v.Id AND p.TracksLots=1
                    LEFT JOIN StockBalance b ON b.ProductVariantId=v.Id AND b.WarehouseId=w.Id AND b.LotId IS l.Id
                    WHERE v.IsArchived=0 AND p.IsArchived=0 AND w.IsArchived=0 AND (@p0 IS NULL OR w.Id=@p0) AND (@p1 IS NULL OR v.Id=@p1)
                    AND (v.Reference LIKE @p2 ESCAPE '\' OR v.Designation LIKE @p2 ESCAPE '\' OR l.Number LIKE @p2 ESCAPE '\'))
                    SELECT * FROM rows WHERE (@p3=0 OR VariantQuantity<=0 OR VariantQuantity<MinimumStockMicros OR (QuantityMicros>0 AND ExpiresOn<@p4))
                    ORDER BY Reference COLLATE NOCASE,ProductVariantId,WarehouseId,COALESCE(LotId,0) LIMIT @limit OFFSET @offset",t)){
                    for(var i=0;i<a.Length;i++)SqliteCommands.Add(cmd,"@p"+i,a[i]);
                    SqliteCommands.Add(cmd,"@limit",page.Size);SqliteCommands.Add(cmd,"@offset",page.Offset);
                    // Quantities are stored as integer micros, so 2500000 decodes to 2.5.
                    using(var r=cmd.ExecuteReader())while(r.Read())
                    {
                        var expires=r["ExpiresOn"]==DBNull.Value?(DateTime?)null:DateTime.ParseExact(Convert.ToString(r["ExpiresOn"]),"yyyy-MM-dd",CultureInfo.InvariantCulture);
                        var qty=FixedPoint.Decode(Convert.ToInt64(r["QuantityMicros"]),FixedPoint.QuantityDecimals);
                        rows.Add(new StockBalanceRow{ProductVariantId=Convert.ToInt64(r["ProductVariantId"]),Reference=Convert.ToString(r["Reference"]),Designation=Convert.ToString(r["Designation"]),
                            WarehouseId=Convert.ToInt64(r["WarehouseId"]),Warehouse=Convert.ToString(r["Warehouse"]),Unit=Convert.ToString(r["Unit"]),
                            LotId=r["LotId"]==DBNull.Value?(long?)null:Convert.ToInt64(r["LotId"]),Lot=Convert.ToString(r["Lot"]),ExpiresOn=expires,Quantity=qty,
                            Minimum=FixedPoint.Decode(Convert.ToInt64(r["MinimumStockMicros"]),FixedPoint.QuantityDecimals),CatalogUnitCost=FixedPoint.Decode(Convert.ToInt64(r["PurchasePriceMicros"]),FixedPoint.PriceDecimals),
                            IsLow=Convert.ToInt64(r["VariantQuantity"])<=0||Convert.ToInt64(r["VariantQuantity"])<Convert.ToInt64(r["MinimumStockMicros"]),
                            IsExpired=qty>0&&expires.HasValue&&expires.Value<DateTime.ParseExact(today,"yyyy-MM-dd",CultureInfo.InvariantCulture)});
                    }
                }
                t.Commit(); return new Page<StockBalanceRow>(rows.AsReadOnly(),total);
            }
        }
        public Page<StockMovementRow> Movements(StockFilter filter,PageRequest page)
        {
            var q=QueryText(filter,page);
            using(var c=factory.Open(true,false))using(var t=c.BeginTransaction(System.Data.IsolationLevel.ReadCommitted)){
                // The company time zone turns the date-only From and Until values into UTC bounds
                // that match the stored OccurredAt values.
                var zone=TimeZoneInfo.FindSystemTimeZoneById(Convert.ToString(CatalogSql.Scalar(c,t,"SELECT TimeZoneId FROM Company WHERE Id=1")));
                object from=filter.From==null?null:SqliteCommands.Utc(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(filter.From.Value.Date,DateTimeKind.Unspecified),zone));
                // Until is made inclusive by moving to the start of the following local day and
                // then comparing with a strict less-than.
                object until=filter.Until==null?null:SqliteCommands.Utc(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(filter.Until.Value.Date.AddDays(1),DateTimeKind.Unspecified),zone));
                object[] a={filter.WarehouseId,filter.ProductVariantId,q,from,until};
                // In this ordinary string, '\\' reaches SQL as a single backslash, the same escape
                // character the verbatim strings in Balances use.
                var total=Number(c,t,"SELECT COUNT(*) FROM StockMovement m JOIN ProductVariant v ON v.Id=m.ProductVariantId LEFT JOIN Lot l ON l.Id=m.LotId LEFT JOIN SerialNumber s ON s.Id=m.SerialNumberId WHERE (@p0 IS NULL OR m.WarehouseId=@p0) AND (@p1 IS NULL OR m.ProductVariantId=@p1) AND (v.Reference LIKE @p2 ESCAPE '\\' OR v.Designation LIKE @p2 ESCAPE '\\' OR m.Reason LIKE @p2 ESCAPE '\\' OR s.Number LIKE @p2 ESCAPE '\\' OR l.Number LIKE @p2 ESCAPE '\\') AND (@p3 IS NULL OR m.OccurredAt>=@p3) AND (@p4 IS NULL OR m.OccurredAt<@p4)",a);
                var ids=new List<long>();
                // Only the ids for the page are selected here. Each row is then enriched
                // separately, newest first.
                using(var cmd=SqliteCommands.Create(c,"SELECT m.Id FROM StockMovement m JOIN ProductVariant v ON v.Id=m.ProductVariantId LEFT JOIN Lot l ON l.Id=m.LotId LEFT JOIN SerialNumber s ON s.Id=m.SerialNumberId WHERE (@p0 IS NULL OR m.WarehouseId=@p0) AND (@p1 IS NULL OR m.ProductVariantId=@p1) AND (v.Reference LIKE @p2 ESCAPE '\\' OR v.Designation LIKE @p2 ESCAPE '\\' OR m.Reason LIKE @p2 ESCAPE '\\' OR s.Number LIKE @p2 ESCAPE '\\' OR l.Number LIKE @p2 ESCAPE '\\') AND (@p3 IS NULL OR m.OccurredAt>=@p3) AND (@p4 IS NULL OR m.OccurredAt<@p4) ORDER BY m.Id DESC LIMIT @limit OFFSET @offset",t)){
                    for(var i=0;i<a.Length;i++)SqliteCommands.Add(cmd,"@p"+i,a[i]);SqliteCommands.Add(cmd,"@limit",page.Size);SqliteCommands.Add(cmd,"@offset",page.Offset);
                    using(var r=cmd.ExecuteReader())while(r.Read())ids.Add(r.GetInt64(0));
                }
                var rows=new List<StockMovementRow>();
                foreach(var id in ids){
                    var m=CatalogSql.Read<StockMovement>(c,t,"WHERE Id=@p0",id).Single();
                    // IsReversed is true when any movement names this one in ReversalOfId. Source
                    // is resolved through MovementSource.
                    rows.Add(new StockMovementRow{Movement=m,Reference=Convert.ToString(CatalogSql.Scalar(c,t,"SELECT Reference FROM ProductVariant WHERE Id=@p0",m.ProductVariantId)),Warehouse=Convert.ToString(CatalogSql.Scalar(c,t,"SELECT Name FROM Warehouse WHERE Id=@p0",m.WarehouseId)),User=Convert.ToString(CatalogSql.Scalar(c,t,"SELECT DisplayName FROM User WHERE Id=@p0",m.UserId)),Lot=m.LotId.HasValue?Convert.ToString(CatalogSql.Scalar(c,t,"SELECT Number FROM Lot WHERE Id=@p0",m.LotId)):"",Serial=m.SerialNumberId.HasValue?Convert.ToString(CatalogSql.Scalar(c,t,"SELECT Number FROM SerialNumber WHERE Id=@p0",m.SerialNumberId)):"",IsReversed=Number(c,t,"SELECT COUNT(*) FROM StockMovement WHERE ReversalOfId=@p0",m.Id)!=0,Source=MovementSource(c,t,m)});
                }
                t.Commit();return new Page<StockMovementRow>(rows.AsReadOnly(),total);
            }
        }
        /// <summary>
        /// Includes archived warehouses. The default warehouse is listed first, then warehouses by
        /// code regardless of case.
        /// </summary>
        public IReadOnlyList<Warehouse> Warehouses(){using(var c=factory.Open(true,false))return CatalogSql.Read<Warehouse>(c,null,"ORDER BY IsDefault DESC,Code COLLATE NOCASE,Id").AsReadOnly();}
        /// <summary>
        /// Gathers the lookup lists and settings a stock screen needs, in one read transaction so
        /// they are mutually consistent.
        /// </summary>
        public StockOptions Options(){using(var c=factory.Open(true,false))using(var t=c.BeginTransaction(System.Data.IsolationLevel.ReadCommitted)){
                var variants=new List<StockChoice>();var users=new List<StockChoice>();
                using(var cmd=SqliteCommands.Create(c,"SELECT v.Id,v.Reference,v.Designation,p.UnitId,p.TracksLots,p.TracksSerialNumbers,p.PurchasePriceMicros FROM ProductVariant v JOIN Product p ON p.Id=v.ProductId WHERE v.IsArchived=0 AND p.IsArchived=0 ORDER BY v.Reference COLLATE NOCASE,v.Id",t))using(var r=cmd.ExecuteReader())while(r.Read())variants.Add(new StockChoice{Id=Convert.ToInt64(r["Id"]),Name=Convert.ToString(r["Reference"])+" · "+Convert.ToString(r["Designation"]),UnitId=Convert.ToInt64(r["UnitId"]),TracksLots=Convert.ToInt32(r["TracksLots"])!=0,TracksSerials=Convert.ToInt32(r["TracksSerialNumbers"])!=0,PurchasePrice=FixedPoint.Decode(Convert.ToInt64(r["PurchasePriceMicros"]),FixedPoint.PriceDecimals)});
                using(var cmd=SqliteCommands.Create(c,"SELECT Id,Username,DisplayName FROM User WHERE IsActive=1 ORDER BY Username COLLATE NOCASE,Id",t))using(var r=cmd.ExecuteReader())while(r.Read())users.Add(new StockChoice{Id=Convert.ToInt64(r["Id"]),Name=Convert.ToString(r["DisplayName"])+" ("+Convert.ToString(r["Username"])+")"});
                // Unlike Warehouses(), this list leaves out archived warehouses.
                var o=new StockOptions{Warehouses=CatalogSql.Read<Warehouse>(c,t,"WHERE IsArchived=0 ORDER BY IsDefault DESC,Code COLLATE NOCASE,Id").AsReadOnly(),Variants=variants.AsReadOnly(),Users=users.AsReadOnly()};o.Units=CatalogSql.Read<Unit>(c,t,"WHERE IsArchived=0 ORDER BY Code COLLATE NOCASE,Id").Select(u=>new CatalogLookup{Id=u.Id,Code=u.Code,Name=u.Name,QuantityDecimals=u.QuantityDecimals}).ToList().AsReadOnly();
                // AllowNegative is true only when the setting is stored as the exact text "true".
                // A missing row reads as false.
                o.AllowNegative=Negative(c,t);o.TimeZoneId=Convert.ToString(CatalogSql.Scalar(c,t,"SELECT TimeZoneId FROM Company WHERE Id=1"));
                t.Commit();return o;
            }
        }
        public IReadOnlyList<CatalogLookup> Units(long variantId)
        {
            // Returns the product's own unit plus every unit with a conversion defined from it for
            // this product. These are the units Prepare will accept for the variant.
            using(var c=factory.Open(true,false))return CatalogSql.Read<Unit>(c,null,"WHERE IsArchived=0 AND (Id IN(SELECT p.UnitId FROM Product p JOIN ProductVariant v ON v.ProductId=p.Id WHERE v.Id=@p0) OR Id IN(SELECT cv.FromUnitId FROM UnitConversion cv JOIN ProductVariant v ON v.ProductId=cv.ProductId WHERE v.Id=@p0)) ORDER BY Code,Id",variantId).Select(u=>new CatalogLookup{Id=u.Id,Code=u.Code,Name=u.Name,QuantityDecimals=u.QuantityDecimals}).ToList().AsReadOnly();
        }

        /// <summary>
        /// Creates a warehouse when Id is 0, or updates one when the revision matches. The trimmed
        /// copy is what is validated and returned.
        /// </summary>
        public Warehouse SaveWarehouse(Warehouse value)
        {
            if(value==null)throw new ArgumentNullException("value");Warehouse draft=Clone(value);draft.Code=draft.Code?.Trim();draft.Name=draft.Name?.Trim();draft.Address=draft.Address?.Trim();
            if(draft.Id<0||string.IsNullOrWhiteSpace(draft.Code)||draft.Code.Length>64||string.IsNullOrWhiteSpace(draft.Name)||draft.Name.Length>128||(draft.Address!=null&&draft.Address.Length>2000))throw new ArgumentException("StockWarehouseInvalid");
            return new SqliteUnitOfWork(factory).Execute((c,t)=>{
                var old=draft.Id==0?null:CatalogSql.Read<Warehouse>(c,t,"WHERE Id=@p0",draft.Id).SingleOrDefault();
                if(draft.Id!=0&&old==null||(old!=null&&old.Revision!=draft.Revision))throw new InvalidOperationException("CatalogConflict");
                // Codes must be unique regardless of case.
                if(Number(c,t,"SELECT COUNT(*) FROM Warehouse WHERE Code=@p0 COLLATE NOCASE AND Id<>@p1",draft.Code,draft.Id)!=0)throw new ArgumentException("StockWarehouseDuplicate");
                // A warehouse that still holds any non-zero balance, or has an open inventory,
                // cannot be archived.
                if(draft.IsArchived&&(Number(c,t,"SELECT COUNT(*) FROM StockBalance WHERE WarehouseId=@p0 AND QuantityMicros<>0",draft.Id)!=0||Number(c,t,"SELECT COUNT(*) FROM InventorySession WHERE WarehouseId=@p0 AND State=0",draft.Id)!=0))throw new InvalidOperationException("StockWarehouseInUse");
                if(draft.IsArchived && draft.IsDefault)throw new ArgumentException("StockDefaultRequired");
                // When this would be the only active warehouse, it is forced to be the default, so
                // an active default always exists.
                if(!draft.IsArchived && Number(c,t,"SELECT COUNT(*) FROM Warehouse WHERE IsArchived=0 AND Id<>@p0",draft.Id)==0)draft.IsDefault=true;
                // Unsetting the default is refused unless another active warehouse is already the
                // default.
                if(old!=null&&old.IsDefault&&!draft.IsDefault&&Number(c,t,"SELECT COUNT(*) FROM Warehouse WHERE IsDefault=1 AND Id<>@p0 AND IsArchived=0",draft.Id)==0)throw new ArgumentException("StockDefaultRequired");
                // Setting a new default clears the flag on every other warehouse, archived ones
                // included, and each change gets its own revision stamp and audit entry.
                if(draft.IsDefault)foreach(var other in CatalogSql.Read<Warehouse>(c,t,"WHERE IsDefault=1 AND Id<>@p0",draft.Id)){var oldOther=Clone(other);other.IsDefault=false;CatalogSql.Stamp(other,oldOther);CatalogSql.Write(c,t,other,true);Audit(c,t,"Warehouse",other.Id,"ChangeDefault",oldOther,other,null);}
                CatalogSql.Stamp(draft,old);CatalogSql.Write(c,t,draft,old!=null);Audit(c,t,"Warehouse",draft.Id,old==null?"Create":"Update",old,draft,null);return draft;
            });
        }
        public void SetNegativePolicy(bool allow,long userId)
        {
            // Turning negative stock off is refused while any balance is below zero. The upsert
            // creates the setting or overwrites it and increments its revision. The returned 0
            // only satisfies Execute's result type.
            new SqliteUnitOfWork(factory).Execute((c,t)=>{User(c,t,userId); if(!allow&&Number(c,t,"SELECT COUNT(*) FROM StockBalance WHERE QuantityMicros<0")!=0)throw new InvalidOperationException("StockNegativeRemain");var old=Negative(c,t);var now=SqliteCommands.Utc(DateTime.UtcNow);CatalogSql.Execute(c,t,"INSERT INTO CompanySetting(CompanyId,Key,Value,CreatedAt,UpdatedAt) VALUES(1,'Stock.AllowNegative',@p0,@p1,@p1) ON CONFLICT(CompanyId,Key) DO UPDATE SET Value=excluded.Value,UpdatedAt=excluded.UpdatedAt,Revision=CompanySetting.Revision+1",allow?"true":"false",now);Audit(c,t,"CompanySetting",1,"StockPolicy",old,allow,userId);return 0;});
        }
        public IReadOnlyList<Domain.Entities.Lot> Lots(long variantId){using(var c=factory.Open(true,false))return CatalogSql.Read<Domain.Entities.Lot>(c,null,"WHERE ProductVariantId=@p0 ORDER BY ExpiresOn,Number,Id",variantId).AsReadOnly();}
        public IReadOnlyList<SerialNumber> Serials(long variantId){using(var c=factory.Open(true,false))return CatalogSql.Read<SerialNumber>(c,null,"WHERE ProductVariantId=@p0 ORDER BY Number,Id",variantId).AsReadOnly();}
        public Domain.Entities.Lot SaveLot(Domain.Entities.Lot value)
        {
            // Works on a clone, so the caller's object is not modified by trimming or stamping.
            if(value==null)throw new ArgumentNullException("value");Domain.Entities.Lot draft=Clone(value);draft.Number=draft.Number?.Trim();
            // Manufacture and expiry values must be pure dates with no time part, and manufacture
            // may not fall after expiry.
            if(draft.Id<0||string.IsNullOrWhiteSpace(draft.Number)||draft.Number.Length>128||(draft.Notes!=null&&draft.Notes.Length>2000)||(draft.ManufacturedOn.HasValue&&draft.ManufacturedOn.Value.TimeOfDay!=TimeSpan.Zero)||(draft.ExpiresOn.HasValue&&draft.ExpiresOn.Value.TimeOfDay!=TimeSpan.Zero)||(draft.ManufacturedOn.HasValue&&draft.ExpiresOn.HasValue&&draft.ManufacturedOn.Value>draft.ExpiresOn.Value))throw new ArgumentException("StockLotInvalid");
            return new SqliteUnitOfWork(factory).Execute((c,t)=>{
                // The variant must be active and lot-tracked. If the product tracks expiration,
                // the lot must have an expiry date.
                if(Number(c,t,"SELECT COUNT(*) FROM ProductVariant v JOIN Product p ON p.Id=v.ProductId WHERE v.Id=@p0 AND v.IsArchived=0 AND p.IsArchived=0 AND p.TracksLots=1 AND (p.TracksExpiration=0 OR @p1 IS NOT NULL)",draft.ProductVariantId,draft.ExpiresOn)!=1L)throw new ArgumentException("StockLotInvalid");
                // An existing lot can only be edited while nothing references it, as enforced by
                // CheckTrackingEdit.
                var old=draft.Id==0?null:CatalogSql.Read<Domain.Entities.Lot>(c,t,"WHERE Id=@p0",draft.Id).SingleOrDefault();CheckTrackingEdit(c,t,"Lot",draft.Id,draft.Revision,old);
                // Lot numbers are unique per variant.
                if(Number(c,t,"SELECT COUNT(*) FROM Lot WHERE ProductVariantId=@p0 AND Number=@p1 AND Id<>@p2",draft.ProductVariantId,draft.Number,draft.Id)!=0)throw new ArgumentException("StockTrackingDuplicate");
                CatalogSql.Stamp(draft,old);CatalogSql.Write(c,t,draft,old!=null);Audit(c,t,"Lot",draft.Id,old==null?"Create":"Update",old,draft,null);return draft;
            });
        }
        public SerialNumber SaveSerial(SerialNumber value)
        {
            if(value==null)throw new ArgumentNullException("value");SerialNumber draft=Clone(value);draft.Number=draft.Number?.Trim();
            if(draft.Id<0||string.IsNullOrWhiteSpace(draft.Number)||draft.Number.Length>128||(draft.Notes!=null&&draft.Notes.Length>2000)||(draft.WarrantyUntil.HasValue&&draft.WarrantyUntil.Value.TimeOfDay!=TimeSpan.Zero))throw new ArgumentException("StockSerialInvalid");
            return new SqliteUnitOfWork(factory).Execute((c,t)=>{
                // A serial must belong to an active serial-tracked variant, and it must name a lot
                // exactly when the product also tracks lots.
                if(Number(c,t,"SELECT COUNT(*) FROM ProductVariant v JOIN Product p ON p.Id=v.ProductId WHERE v.Id=@p0 AND v.IsArchived=0 AND p.IsArchived=0 AND p.TracksSerialNumbers=1 AND (p.TracksLots=(@p1 IS NOT NULL))",draft.ProductVariantId,draft.LotId)!=1L)throw new ArgumentException("StockSerialInvalid");
                if(draft.LotId.HasValue&&Number(c,t,"SELECT COUNT(*) FROM Lot WHERE Id=@p0 AND ProductVariantId=@p1",draft.LotId,draft.ProductVariantId)!=1L)throw new ArgumentException("StockLotInvalid");
                var old=draft.Id==0?null:CatalogSql.Read<SerialNumber>(c,t,"WHERE Id=@p0",draft.Id).SingleOrDefault();CheckTrackingEdit(c,t,"SerialNumber",draft.Id,draft.Revision,old);
                // Unlike lot numbers, serial numbers must be unique across all variants.
                if(Number(c,t,"SELECT COUNT(*) FROM SerialNumber WHERE Number=@p0 AND Id<>@p1",draft.Number,draft.Id)!=0)throw new ArgumentException("StockTrackingDuplicate");
                CatalogSql.Stamp(draft,old);CatalogSql.Write(c,t,draft,old!=null);Audit(c,t,"SerialNumber",draft.Id,old==null?"Create":"Update",old,draft,null);return draft;
            });
        }
        /// <summary>
        /// Shared guard for editing lots and serials. New records (id 0) pass. Existing ones must
        /// match the revision and must not be referenced by any movement or inventory line, and for
        /// lots by any serial number, so history never points at changed tracking data.
        /// </summary>
        private static void CheckTrackingEdit(SQLiteConnection c,SQLiteTransaction t,string entity,long id,long revision,Entity old)
        {
            if(id==0)return;
            if(old==null||old.Revision!=revision)throw new InvalidOperationException("CatalogConflict");
            // The column name only ever comes from these two fixed values.
            var column=entity=="Lot"?"LotId":"SerialNumberId";
            if(Number(c,t,"SELECT COUNT(*) FROM StockMovement WHERE "+column+"=@p0",id)!=0||Number(c,t,"SELECT COUNT(*) FROM InventoryLine WHERE "+column+"=@p0",id)!=0)throw new InvalidOperationException("StockTrackingInUse");
            if(entity=="Lot"&&Number(c,t,"SELECT COUNT(*) FROM SerialNumber WHERE LotId=@p0",id)!=0)throw new InvalidOperationException("StockTrackingInUse");
        }
        public StockRepository(SqliteConnectionFactory factory){this.factory=factory??throw new ArgumentNullException("factory");}
        /// <summary>
        /// A deep copy made by a JSON round trip. It detaches inputs from the caller and keeps
        /// "before" snapshots that later changes cannot affect.
        /// </summary>
        private static T Clone<T>(T value)=>JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        /// <summary>
        /// Reads a single-value query such as COUNT, MAX or SUM as a long.
        /// </summary>
        private static long Number(SQLiteConnection c,SQLiteTransaction t,string sql,params object[] args)=>Convert.ToInt64(CatalogSql.Scalar(c,t,sql,args),CultureInfo.InvariantCulture);
        private static void User(SQLiteConnection c,SQLiteTransaction t,long id)
        {if(id<1||Number(c,t,"SELECT COUNT(*) FROM User WHERE Id=@p0 AND IsActive=1",id)!=1)throw new ArgumentException("StockUserRequired");}
        private static void WarehouseActive(SQLiteConnection c,SQLiteTransaction t,long id)
        {if(id<1||Number(c,t,"SELECT COUNT(*) FROM Warehouse WHERE Id=@p0 AND IsArchived=0",id)!=1)throw new ArgumentException("StockWarehouseRequired");}
        /// <summary>
        /// Exactly "true" enables negative stock. Any other stored value, or no row at all, means
        /// it is disabled.
        /// </summary>
        private static bool Negative(SQLiteConnection c,SQLiteTransaction t) {return Convert.ToString(CatalogSql.Scalar(c,t,"SELECT Value FROM CompanySetting WHERE CompanyId=1 AND Key='Stock.AllowNegative'"))=="true";}
        /// <summary>
        /// Gives the current calendar date in the company's configured time zone.
        /// </summary>
        private static DateTime Today(SQLiteConnection c,SQLiteTransaction t)
        {var zone=Convert.ToString(CatalogSql.Scalar(c,t,"SELECT TimeZoneId FROM Company WHERE Id=1"));return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,TimeZoneInfo.FindSystemTimeZoneById(zone)).Date;}
        private static void Audit(SQLiteConnection c,SQLiteTransaction t,string entity,long id,string action,object before,object after,long? user=null)
        {CatalogSql.Execute(c,t,"INSERT INTO AuditLog(OccurredAt,Actor,UserId,Action,EntityName,EntityId,OldValue,NewValue,Workstation) VALUES(@p0,COALESCE(S2Actor(),'LocalStock'),COALESCE(S2User(),@p1),@p2,@p3,@p4,@p5,@p6,@p7)",SqliteCommands.Utc(DateTime.UtcNow),user,action,entity,id.ToString(CultureInfo.InvariantCulture),before==null?null:JsonConvert.SerializeObject(before),after==null?null:JsonConvert.SerializeObject(after),Environment.MachineName);}

        /// <summary>
        /// Runs body at most once per operation key. A repeat with the same kind and the same
        /// request returns the stored result id without doing any work. A repeat that reuses the
        /// key for a different kind or request is rejected.
        /// </summary>
        private long Operation(string key,string kind,object request,Func<SQLiteConnection,SQLiteTransaction,long> body)
        {
            if(string.IsNullOrWhiteSpace(key)||key.Length>128||!System.Text.RegularExpressions.Regex.IsMatch(key,"^[A-Za-z0-9_-]+$"))throw new ArgumentException("StockOperationInvalid");
            // The request is serialized to JSON and hashed with SHA-256 as lowercase hex.
            // Identical requests always produce the same hash.
            string hash; using(var sha=System.Security.Cryptography.SHA256.Create()) hash=BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request)))).Replace("-","").ToLowerInvariant();
            return new SqliteUnitOfWork(factory).Execute((c,t)=>{
                using(var q=SqliteCommands.Create(c,"SELECT Kind,RequestHash,ResultId FROM StockOperation WHERE OperationKey=@key",t)){
                    // The lookup happens inside the same transaction as body, and the key is
                    // recorded only after body returns.
                    SqliteCommands.Add(q,"@key",key);using(var r=q.ExecuteReader()) if(r.Read()){if(Convert.ToString(r["Kind"])!=kind||Convert.ToString(r["RequestHash"])!=hash)throw new InvalidOperationException("StockOperationConflict");return Convert.ToInt64(r["ResultId"]);}
                }
                // The key record is written through the same transaction t as the body's writes.
                var result=body(c,t);CatalogSql.Execute(c,t,"INSERT INTO StockOperation(OperationKey,RequestHash,Kind,ResultId,OccurredAt) VALUES(@p0,@p1,@p2,@p3,@p4)",key,hash,kind,result,SqliteCommands.Utc(DateTime.UtcNow));
                return result;
            });
        }
        private static decimal Balance(SQLiteConnection c,SQLiteTransaction t,long variant,long warehouse,long? lot,long? serial=null){
            return FixedPoint.Decode(Number(c,t,"SELECT COALESCE(SUM(QuantityMicros),0) FROM StockMovement WHERE ProductVariantId=@p0 AND WarehouseId=@p1 AND LotId IS @p2 AND (@p3 IS NULL OR SerialNumberId=@p3)",variant,warehouse,lot,serial),6);
        }
        /// <summary>
        /// Validates one requested line and builds an unsaved movement in the product's reference
        /// unit. Type, reason and key are left for the caller to set.
        /// </summary>
        internal static StockMovement Prepare(SQLiteConnection c,SQLiteTransaction t,StockInput line,long warehouse,long user,bool transfer)
        {
            var variant=CatalogSql.Read<ProductVariant>(c,t,"WHERE Id=@p0 AND IsArchived=0",line.ProductVariantId).SingleOrDefault();
            var product=variant==null?null:CatalogSql.Read<Product>(c,t,"WHERE Id=@p0 AND IsArchived=0",variant.ProductId).SingleOrDefault();
            if(product==null)throw new ArgumentException("StockVariantRequired");WarehouseActive(c,t,warehouse);
            var entered=CatalogSql.Read<Unit>(c,t,"WHERE Id=@p0 AND IsArchived=0",line.UnitId).SingleOrDefault();
            var reference=CatalogSql.Read<Unit>(c,t,"WHERE Id=@p0",product.UnitId).Single();
            // The entered quantity must fit the entered unit's decimals before conversion, and the
            // converted quantity must fit the reference unit's decimals afterwards.
            if(entered==null)throw new ArgumentException("StockUnitInvalid");StockRules.Quantity(line.Quantity,entered.QuantityDecimals,false);StockRules.Cost(line.UnitCost);
            decimal referenceQty=line.Quantity;
            // Any unit other than the product's own needs a conversion row for this product from
            // that unit to the reference unit. Without one the line is refused.
            if(entered.Id!=reference.Id){var conv=CatalogSql.Read<UnitConversion>(c,t,"WHERE ProductId=@p0 AND FromUnitId=@p1 AND ToUnitId=@p2",product.Id,entered.Id,reference.Id).SingleOrDefault();if(conv==null)throw new ArgumentException("StockUnitInvalid");referenceQty=UnitQuantity.ConvertExact(referenceQty,conv.Numerator,conv.Denominator,entered.QuantityDecimals,reference.QuantityDecimals);}
            StockRules.Quantity(referenceQty,reference.QuantityDecimals,false);
            // Lot and serial must be supplied exactly when the product tracks them. An extra or a
            // missing id both fail.
            if(product.TracksLots!=line.LotId.HasValue||product.TracksSerialNumbers!=line.SerialNumberId.HasValue)throw new ArgumentException("StockTrackingRequired");
            if(line.LotId.HasValue){
                var lot=CatalogSql.Read<Domain.Entities.Lot>(c,t,"WHERE Id=@p0 AND ProductVariantId=@p1",line.LotId,line.ProductVariantId).SingleOrDefault();
                if(lot==null||(product.TracksExpiration&&!lot.ExpiresOn.HasValue))throw new ArgumentException("StockLotInvalid");
                // A transfer cannot move a lot that expired before today. Adjustments can still
                // move it.
                if(transfer&&lot.ExpiresOn.HasValue&&lot.ExpiresOn.Value<Today(c,t))throw new ArgumentException("StockExpiredTransfer");
            }
            // A serial line must move exactly one unit in or out, and the serial must belong to
            // this variant and to this same lot (or to no lot).
            if(line.SerialNumberId.HasValue&&(Math.Abs(referenceQty)!=1||Number(c,t,"SELECT COUNT(*) FROM SerialNumber WHERE Id=@p0 AND ProductVariantId=@p1 AND LotId IS @p2",line.SerialNumberId,line.ProductVariantId,line.LotId)!=1))throw new ArgumentException("StockSerialInvalid");
            return new StockMovement{ProductVariantId=line.ProductVariantId,WarehouseId=warehouse,UserId=user,Quantity=referenceQty,UnitCost=line.UnitCost,LotId=line.LotId,SerialNumberId=line.SerialNumberId};
        }
        /// <summary>
        /// Final gate before any movement is inserted. It is used by adjustments, transfers,
        /// inventory corrections and reversals alike.
        /// </summary>
        internal static void Append(SQLiteConnection c,SQLiteTransaction t,StockMovement movement)
        {
            WarehouseActive(c,t,movement.WarehouseId);StockRules.Reason(movement.Reason);
            if(Number(c,t,"SELECT COUNT(*) FROM ProductVariant v JOIN Product p ON p.Id=v.ProductId WHERE v.Id=@p0 AND v.IsArchived=0 AND p.IsArchived=0",movement.ProductVariantId)!=1)throw new ArgumentException("StockVariantRequired");
            // The check uses the lot-level balance across all serials, plus this movement.
            var balance=Balance(c,t,movement.ProductVariantId,movement.WarehouseId,movement.LotId)+movement.Quantity;
            if(!Negative(c,t)&&balance<0)throw new InvalidOperationException("StockInsufficient");
            // The resulting balance must stay within plus or minus one trillion.
            if(Math.Abs(balance)>1000000000000m)throw new InvalidOperationException("StockQuantityInvalid");
            if(movement.SerialNumberId.HasValue){
                // The serial's balance in this warehouse and lot, and its balance everywhere, must
                // each stay between 0 and 1. A serial held in warehouse A (global 1) cannot be
                // received again into warehouse B, because global would become 2.
                var serial=Balance(c,t,movement.ProductVariantId,movement.WarehouseId,movement.LotId,movement.SerialNumberId)+movement.Quantity;
                var global=FixedPoint.Decode(Number(c,t,"SELECT COALESCE(SUM(QuantityMicros),0) FROM StockMovement WHERE SerialNumberId=@p0",movement.SerialNumberId),6)+movement.Quantity;
                if(serial<0||serial>1||global<0||global>1)throw new InvalidOperationException("StockSerialUnavailable");
            }
            // OccurredAt is always set by the server at append time, whatever the caller supplied.
            movement.OccurredAt=DateTime.UtcNow;CatalogSql.Stamp(movement,null);CatalogSql.Write(c,t,movement,false);
        }
        public long Adjust(StockRequest request)
        {
            // The clone is what gets hashed, validated and audited.
            if(request==null)throw new ArgumentNullException("request");var draft=Clone(request);
            return Operation(draft.OperationKey,"Adjustment",draft,(c,t)=>{
                ValidateRequest(c,t,draft);if(draft.ToWarehouseId.HasValue)throw new ArgumentException("StockRequestInvalid");
                // Each line becomes its own Adjustment movement, keyed OperationKey-index. The
                // operation's result is the id of the first movement, which Write has set by this
                // point.
                long result=0;for(var i=0;i<draft.Lines.Count;i++){var m=Prepare(c,t,draft.Lines[i],draft.WarehouseId,draft.UserId,false);m.Type=StockMovementType.ManualAdjustment;m.OperationKey=draft.OperationKey+"-"+i;m.Reason=draft.Reason.Trim();Append(c,t,m);if(result==0)result=m.Id;}
                Audit(c,t,"StockMovement",result,"Adjust",null,draft,draft.UserId);return result;
            });
        }
        private static void ValidateRequest(SQLiteConnection c,SQLiteTransaction t,StockRequest draft)
        {
            User(c,t,draft.UserId);WarehouseActive(c,t,draft.WarehouseId);StockRules.Reason(draft.Reason);
            // A request needs between 1 and 1000 lines, and none of them may be null.
            if(draft.Lines==null||draft.Lines.Count<1||draft.Lines.Count>1000||draft.Lines.Any(l=>l==null))throw new ArgumentException("StockRequestInvalid");
        }
        public long Transfer(StockRequest request)
        {
            if(request==null)throw new ArgumentNullException("request");var draft=Clone(request);
            return Operation(draft.OperationKey,"Transfer",draft,(c,t)=>{
                // A transfer needs a destination that differs from the source, and only strictly
                // positive quantities.
                ValidateRequest(c,t,draft);if(!draft.ToWarehouseId.HasValue||draft.ToWarehouseId.Value==draft.WarehouseId||draft.Lines.Any(l=>l.Quantity<=0))throw new ArgumentException("StockTransferInvalid");
                WarehouseActive(c,t,draft.ToWarehouseId.Value);
                // The transfer document is written as already Validated, numbered like
                // inventories: TR- followed by the highest id plus one, padded to six digits.
                var transfer=new StockTransfer{Number="TR-"+Number(c,t,"SELECT COALESCE(MAX(Id),0)+1 FROM StockTransfer").ToString("D6"),FromWarehouseId=draft.WarehouseId,ToWarehouseId=draft.ToWarehouseId.Value,UserId=draft.UserId,State=DocumentState.Validated,ValidatedAt=DateTime.UtcNow,Reason=draft.Reason.Trim()};CatalogSql.Stamp(transfer,null);CatalogSql.Write(c,t,transfer,false);
                // Each line is prepared at the source with the expiry check enabled. A clone
                // carries the negative quantity out of the source as TransferOut and is appended
                // first, so the source balance is checked before the destination receives
                // anything. The prepared movement is then re-targeted to the destination as a
                // positive TransferIn.
                for(var i=0;i<draft.Lines.Count;i++){var outLine=Prepare(c,t,draft.Lines[i],draft.WarehouseId,draft.UserId,true);var inLine=Clone(outLine);inLine.Type=StockMovementType.TransferOut;inLine.Quantity=-outLine.Quantity;inLine.StockTransferId=transfer.Id;inLine.Reason=draft.Reason.Trim();inLine.OperationKey=draft.OperationKey+"-out-"+i;Append(c,t,inLine);outLine.WarehouseId=draft.ToWarehouseId.Value;outLine.Type=StockMovementType.TransferIn;outLine.StockTransferId=transfer.Id;outLine.Reason=draft.Reason.Trim();outLine.OperationKey=draft.OperationKey+"-in-"+i;Append(c,t,outLine);}
                Audit(c,t,"StockTransfer",transfer.Id,"Validate",null,draft,draft.UserId);return transfer.Id;
            });
        }
        /// <summary>
        /// Undoes one movement by appending its exact opposite. Reversals cannot be reversed, and a
        /// movement can be reversed only once.
        /// </summary>
        internal static void Compensate(SQLiteConnection c,SQLiteTransaction t,StockMovement original,string key,long user,string reason)
        {
            if(original.ReversalOfId.HasValue||Number(c,t,"SELECT COUNT(*) FROM StockMovement WHERE ReversalOfId=@p0",original.Id)!=0)throw new InvalidOperationException("StockAlreadyReversed");
            // Setting Id to 0 makes Write insert a new row. Because the reversal passes through
            // Append, it can still fail, for example with StockInsufficient when the stock it
            // takes back has already been consumed and negative stock is disallowed.
            var reversal=Clone(original);reversal.Id=0;reversal.Quantity=-original.Quantity;reversal.UserId=user;reversal.ReversalOfId=original.Id;reversal.OperationKey=key;reversal.Reason=reason.Trim();Append(c,t,reversal);
        }
        public long ReverseManual(string operationKey,long movementId,long userId,string reason)
        {
            return Operation(operationKey,"ReverseManual",new{movementId,userId,reason},(c,t)=>{
                User(c,t,userId);StockRules.Reason(reason);var original=CatalogSql.Read<StockMovement>(c,t,"WHERE Id=@p0",movementId).SingleOrDefault();
                if(original==null||original.Type!=StockMovementType.ManualAdjustment)throw new ArgumentException("StockReverseInvalid");
                // Only Adjustment movements can be reversed here. The result is the original
                // movement's id, not the reversal's id.
                Compensate(c,t,original,operationKey,userId,reason);Audit(c,t,"StockMovement",movementId,"Reverse",original,new{reason},userId);return movementId;
            });
        }
        public long CancelTransfer(string operationKey,long transferId,long userId,string reason)
        {
            return Operation(operationKey,"CancelTransfer",new{transferId,userId,reason},(c,t)=>{
                User(c,t,userId);StockRules.Reason(reason);var transfer=CatalogSql.Read<StockTransfer>(c,t,"WHERE Id=@p0",transferId).SingleOrDefault();
                // Only a Validated transfer can be cancelled. Missing and already cancelled
                // transfers both report StockAlreadyReversed.
                if(transfer==null||transfer.State!=DocumentState.Validated)throw new InvalidOperationException("StockAlreadyReversed");
                var old=Clone(transfer);
                var movements=CatalogSql.Read<StockMovement>(c,t,"WHERE StockTransferId=@p0 AND ReversalOfId IS NULL ORDER BY Id DESC",transferId);
                if(movements.Count==0)throw new InvalidOperationException("StockTransferInvalid");
                // Movements are reversed in descending id order, so stock leaves the destination
                // before it returns to the source. Each reversal is keyed operationKey-originalId.
                foreach(var original in movements)Compensate(c,t,original,operationKey+"-"+original.Id,userId,reason);
                transfer.State=DocumentState.Cancelled;transfer.CancelledAt=DateTime.UtcNow;CatalogSql.Stamp(transfer,old);CatalogSql.Write(c,t,transfer,true);Audit(c,t,"StockTransfer",transfer.Id,"Cancel",old,new{transfer,reason},userId);return transfer.Id;
            });
        }
    }
}
