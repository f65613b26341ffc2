/*
 * Produces the signed-in user's alert list. Under the security lock, it reads the company time
 * zone to get a local "today", then runs one SQL query per alert kind inside a single transaction,
 * and only for the permissions the user holds. Each query returns one string per flagged row. Add
 * turns a non-empty result into a notification whose key hashes those strings, so the key changes
 * whenever the flagged rows or their values change. Agenda reminders are appended after the
 * connection closes, and urgent notifications are moved ahead of the rest.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Infrastructure.Security;
using Almefen.Infrastructure.SQLite;

namespace Almefen.Infrastructure.Repositories
{
    public sealed class NotificationService : INotificationService
    {
        private readonly SqliteConnectionFactory factory;
        private readonly SecurityService security;
        private readonly IAgendaService agenda;
        /// <summary>
        /// The agenda is optional; when it is null, the reminder alert is skipped.
        /// </summary>
        public NotificationService(SqliteConnectionFactory factory, SecurityService security, IAgendaService agenda = null){
            this.factory=factory;this.security=security;this.agenda=agenda;
        }
        public IReadOnlyList<BusinessNotification> List(){
            // The lock is held for the whole build, so the user check and every permission check
            // below run under one lock.
            lock(security.Gate){
                List<BusinessNotification> result=new List<BusinessNotification>();
                // With nobody signed in, an empty list is returned and no query runs.
                if(security.Current==null)return result;
                using(SQLiteConnection c=factory.Open(true,false))using(SQLiteTransaction t=c.BeginTransaction()){
                    TimeZoneInfo zone=TimeZoneInfo.FindSystemTimeZoneById(Convert.ToString(CatalogSql.Scalar(c,t,"SELECT TimeZoneId FROM Company WHERE Id=1")));
                    // Today is formatted as ISO yyyy-MM-dd text, so the plain string comparisons
                    // against stored dates follow date order.
                    string today=TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,zone).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
                    if(security.Has("ViewStock")){
                        // The CROSS JOIN pairs every active variant with every active warehouse.
                        // The LEFT JOIN with COALESCE makes a pair with no balance rows count as
                        // 0, so it is reported as out of stock. Each row reads
                        // variantId:warehouseId:quantity.
                        Add(result,c,t,"StockOut","stock/overview","Icon_stock",true,"SELECT Id||':'||Quantity FROM (SELECT v.Id||':'||w.Id AS Id,COALESCE(SUM(b.QuantityMicros),0) AS Quantity,p.MinimumStockMicros AS Minimum FROM ProductVariant v JOIN Product p ON p.Id=v.ProductId CROSS JOIN Warehouse w LEFT JOIN StockBalance b ON b.ProductVariantId=v.Id AND b.WarehouseId=w.Id WHERE v.IsArchived=0 AND p.IsArchived=0 AND w.IsArchived=0 GROUP BY v.Id,w.Id) WHERE Quantity<=0 ORDER BY Id");
                        // Low stock means above zero but below the product minimum. The minimum is
                        // part of the row string, so changing a threshold changes the key. A NULL
                        // minimum makes the comparison NULL and drops the row.
                        Add(result,c,t,"StockLow","stock/overview","Icon_stock",false,"SELECT Id||':'||Quantity||':'||Minimum FROM (SELECT v.Id||':'||w.Id AS Id,COALESCE(SUM(b.QuantityMicros),0) AS Quantity,p.MinimumStockMicros AS Minimum FROM ProductVariant v JOIN Product p ON p.Id=v.ProductId CROSS JOIN Warehouse w LEFT JOIN StockBalance b ON b.ProductVariantId=v.Id AND b.WarehouseId=w.Id WHERE v.IsArchived=0 AND p.IsArchived=0 AND w.IsArchived=0 GROUP BY v.Id,w.Id) WHERE Quantity>0 AND Quantity<Minimum ORDER BY Id");
                        // DISTINCT keeps one row per lot even when the lot holds stock in several
                        // warehouses. Expired means strictly before today.
                        Add(result,c,t,"StockExpired","stock/tracking","Icon_clock",true,"SELECT DISTINCT l.Id||':'||l.ExpiresOn FROM Lot l JOIN ProductVariant v ON v.Id=l.ProductVariantId JOIN Product p ON p.Id=v.ProductId JOIN StockBalance b ON b.LotId=l.Id JOIN Warehouse w ON w.Id=b.WarehouseId WHERE b.QuantityMicros>0 AND v.IsArchived=0 AND p.IsArchived=0 AND w.IsArchived=0 AND l.ExpiresOn<@p0 ORDER BY l.Id",today);
                        // The window runs from today through 30 days ahead, both ends included,
                        // using SQLite's date() modifier.
                        Add(result,c,t,"StockExpiring","stock/tracking","Icon_clock",false,"SELECT DISTINCT l.Id||':'||l.ExpiresOn FROM Lot l JOIN ProductVariant v ON v.Id=l.ProductVariantId JOIN Product p ON p.Id=v.ProductId JOIN StockBalance b ON b.LotId=l.Id JOIN Warehouse w ON w.Id=b.WarehouseId WHERE b.QuantityMicros>0 AND v.IsArchived=0 AND p.IsArchived=0 AND w.IsArchived=0 AND l.ExpiresOn>=@p0 AND l.ExpiresOn<=date(@p0,'+30 days') ORDER BY l.Id",today);
                    }
                    if(security.Has("ViewFinance")){
                        // An invoice counts only if something remains to pay and its due date is
                        // strictly before today.
                        Add(result,c,t,"CustomerDue","customers/receivables","Icon_customers",true,"SELECT Id||':'||RemainingMinor FROM CustomerInvoiceBalance WHERE RemainingMinor>0 AND DueDate<@p0 ORDER BY Id",today);
                        Add(result,c,t,"SupplierDue","suppliers/payables","Icon_suppliers",true,"SELECT Id||':'||RemainingMinor FROM SupplierInvoiceBalance WHERE RemainingMinor>0 AND DueDate<@p0 ORDER BY Id",today);
                    }
                    if(security.Has("ViewAccounting")){
                        // The revision is part of the row string, so editing a draft yields a new
                        // key.
                        Add(result,c,t,"AccountingDraft","accounting/entries","Icon_reports",false,"SELECT Id||':'||Revision FROM AccountingEntry WHERE State='Draft' ORDER BY Id");
                        // The LEFT JOIN with IS NULL keeps archives of the matched kinds that have
                        // no receipt yet.
                        Add(result,c,t,"FiscalPending","accounting/fiscal","Icon_reports",false,"SELECT a.Id FROM DeclarationArchive a LEFT JOIN DeclarationReceipt r ON r.ArchiveId=a.Id WHERE a.Kind LIKE 'DGI-%' AND r.ArchiveId IS NULL ORDER BY a.Id");
                        Add(result,c,t,"BankPending","accounting/bank","Icon_cash",false,"SELECT Id FROM BankStatement WHERE Finalized=0 ORDER BY Id");
                    }
                    if(security.Has("ViewHR")){
                        // The contract end date comes from the JSON payload, cut to its first 10
                        // characters. A contract counts only if it ends within the 30-day window
                        // and its employee record is marked active.
                        Add(result,c,t,"ContractEnding","hr/contracts","Icon_user",false,"SELECT c.Id||':'||c.Revision FROM BusinessRecord c WHERE c.Kind='Contract' AND substr(json_extract(c.Payload,'$.End'),1,10)>=@p0 AND substr(json_extract(c.Payload,'$.End'),1,10)<=date(@p0,'+30 days') AND EXISTS(SELECT 1 FROM BusinessRecord e WHERE e.Kind='Employee' AND e.Id=json_extract(c.Payload,'$.EmployeeId') AND json_extract(e.Payload,'$.Active')=1) ORDER BY c.Id",today);
                        Add(result,c,t,"LeavePending","hr/leaves","Icon_user",false,"SELECT Id||':'||Revision FROM BusinessRecord WHERE Kind='Leave' AND json_extract(Payload,'$.State')='Requested' ORDER BY Id");
                        // Social filings and payroll drafts need ViewHR and ManagePayroll
                        // together.
                        if(security.Has("ManagePayroll")){
                            Add(result,c,t,"SocialPending","hr/declarations","Icon_user",false,"SELECT a.Id FROM DeclarationArchive a LEFT JOIN DeclarationReceipt r ON r.ArchiveId=a.Id WHERE a.Kind='CNAS-DAS' AND r.ArchiveId IS NULL ORDER BY a.Id");
                            Add(result,c,t,"PayrollDraft","hr/payroll","Icon_user",false,"SELECT Id||':'||Revision FROM BusinessRecord WHERE Kind='Payroll' AND State='Draft' ORDER BY Id");
                        }
                    }
                }
                if(agenda!=null){
                    // Reminders are sorted by Id so the digest does not depend on the order the
                    // agenda returns them.
                    List<AgendaItem> rows=agenda.Reminders(DateTime.Now).OrderBy(i=>i.Id).ToList();
                    if(rows.Count>0)result.Add(new BusinessNotification{Key="AgendaDue:"+Digest(rows.Select(i=>i.Id+":"+i.Revision)),TextKey="AlertAgendaDue",Count=rows.Count,Route="agenda/reminders",Icon="Icon_clock",Color="#CF7528",Urgent=true});
                }
                // The LINQ sort is stable, so within the urgent and non-urgent groups the
                // insertion order above is kept.
                return result.OrderByDescending(n=>n.Urgent).ToList().AsReadOnly();
            }
        }
        private static void Add(List<BusinessNotification> result,SQLiteConnection c,SQLiteTransaction t,string key,string route,string icon,bool urgent,string sql,params object[] args){
            List<string> rows=new List<string>();
            using(SQLiteCommand command=SqliteCommands.Create(c,sql,t)){for(int i=0;i<args.Length;i++)SqliteCommands.Add(command,"@p"+i,args[i]);using(SQLiteDataReader r=command.ExecuteReader())while(r.Read())rows.Add(Convert.ToString(r.GetValue(0),CultureInfo.InvariantCulture));}
            if(rows.Count>0)result.Add(new BusinessNotification{Key=key+":"+Digest(rows),TextKey="Alert"+key,Count=rows.Count,Route=route,Icon=icon,Urgent=urgent,Color=urgent?"#C95548":"#348B79"});
        }
        /// <summary>
        /// The strings are joined with "|" and hashed with SHA-256, giving a 44-character Base64
        /// text. The order of the strings changes the result, which is why every query sorts its
        /// rows.
        /// </summary>
        private static string Digest(IEnumerable<string> ids){using(SHA256 sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|",ids))));}
    }
}
