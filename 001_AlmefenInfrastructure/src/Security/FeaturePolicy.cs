/*
 * Decides, before a repository call runs, whether it needs a licensed feature. It does this from
 * the contract type, method name and arguments of the call. Demand throws
 * UnauthorizedAccessException("LicenseProRequired") when the feature service reports the feature
 * disabled. Check applies per-contract rules that allow a single-item baseline, such as one
 * register, one warehouse or one category, and demand the feature only beyond it. To tell an edit
 * of existing state from a new use, several rules query the database through the connection
 * factory or fetch the stored record through the target repository. A null feature service
 * disables every check.
 */
using System; using System.Collections.Generic; using System.Data.SQLite; using System.Linq; using Almefen.Application.Contracts; using Almefen.Application.DTO; using Almefen.Domain.Entities; using Almefen.Domain.Enums; using Almefen.Infrastructure.Repositories; using Almefen.Infrastructure.SQLite;

namespace Almefen.Infrastructure.Security
{
 public static class FeaturePolicy
 {
  /// <summary>
  /// With a null service this passes silently, so callers without a feature service are never
  /// blocked.
  /// </summary>
  public static void Demand(IFeatureService features,Almefen.Domain.Enums.Feature feature){if(features!=null&&!features.IsEnabled(feature))throw new UnauthorizedAccessException("LicenseProRequired");}
  /// <summary>
  /// The reports open without AdvancedReports: the overview and the plain totals of sales,
  /// purchases, stock, balances, expenses and cash. Rankings, margins and analyses need the feature.
  /// </summary>
  public static bool IsEssentialReport(ReportKind kind)=>kind is ReportKind.Overview or ReportKind.Sales or ReportKind.Purchases or ReportKind.Stock or ReportKind.Receivables or ReportKind.Payables or ReportKind.Expenses or ReportKind.Cash;
  internal static void Check(Type contract,string method,object[] args,object target,IFeatureService features,SqliteConnectionFactory factory)
  {
   if(features==null)return;
   if(contract==typeof(ICatalogRepository)&&(method=="Import"||method=="ValidateImport"))Demand(features,Feature.PortableCatalogExchange);
   // Only switching tracking on demands the feature. A stored product that already tracks lots
   // saves freely, while a new product (Id 0, so old is null and the `!=true` test holds) with
   // TracksLots set demands LotTracking.
   if(contract==typeof(ICatalogRepository)&&method=="Save"){foreach(var r in args.OfType<CatalogRecord>()){var old=r.Product.Id>0?((ICatalogRepository)target).Get(r.Product.Id):null; if(r.Product.TracksLots){if(old?.Product.TracksLots!=true)Demand(features,Feature.LotTracking);}; if(r.Product.TracksSerialNumbers){if(old?.Product.TracksSerialNumbers!=true)Demand(features,Feature.SerialNumberTracking);}}}
   if(contract==typeof(IFinanceRepository))
   {
    // Without the feature, opening is allowed only on the lowest-Id active register, with a zero
    // fourth argument, and when that register has no session with a null ClosedAt. Any other
    // register or a second open session demands the feature.
    if(method=="OpenSession"&&!features.IsEnabled(Feature.MultiCashSessionManagement))using(var c=factory.Open(true))if((long)args[1]!=Convert.ToInt64(CatalogSql.Scalar(c,null,"SELECT Id FROM CashRegister WHERE IsArchived=0 ORDER BY Id LIMIT 1"))||(decimal)args[3]!=0||Convert.ToInt64(CatalogSql.Scalar(c,null,"SELECT COUNT(*) FROM CashSession WHERE CashRegisterId=@p0 AND ClosedAt IS NULL",(long)args[1]))>0)Demand(features,Feature.MultiCashSessionManagement);
    if(method=="CloseSession"&&!features.IsEnabled(Feature.MultiCashSessionManagement))using(var c=factory.Open(true))if(Convert.ToString(CatalogSql.Scalar(c,null,"SELECT Notes FROM CashSession WHERE Id=@p0",args[1])).StartsWith("Almefen:SimpleCash",StringComparison.Ordinal))Demand(features,Feature.MultiCashSessionManagement);
    // Payment-method lookups and archived rows are never gated. A new row (Id 0) demands the feature
    // only when another active row exists in its table. So the first expense category is free and
    // the second is not, while edits to existing rows pass.
    if(method=="SaveLookup"){var kind=(FinanceLookupKind)args[0];var row=(FinanceLookup)args[1];var feature=kind==FinanceLookupKind.ExpenseCategory?Feature.ExpenseCategoryManagement:Feature.MultiCashSessionManagement;if(kind!=FinanceLookupKind.PaymentMethod&&!row.IsArchived&&!features.IsEnabled(feature))using(var c=factory.Open(true)){var table=kind==FinanceLookupKind.ExpenseCategory?"ExpenseCategory":"CashRegister"; if(Convert.ToInt64(CatalogSql.Scalar(c,null,"SELECT COUNT(*) FROM "+table+" WHERE IsArchived=0 AND Id<>@p0",row.Id))>0&&row.Id==0)Demand(features,feature);}}
    // Runs for every finance method. A request with one allocation of 100 against an amount of 100
    // passes, while allocations of 60 and 40 demand the feature.
    foreach(var request in args.OfType<PaymentRequest>())if(request.Allocations.Count!=1||request.Allocations.Sum(p=>p.Amount)!=request.Amount)Demand(features,Feature.MultiCashSessionManagement);
   }
   if(contract==typeof(IStockRepository))
   {
    if(method=="Transfer")Demand(features,Feature.MultipleWarehouses);
    if(method=="SaveLot")Demand(features,Feature.LotTracking);
    if(method=="SaveSerial")Demand(features,Feature.SerialNumberTracking);
    // A new warehouse, or an archived one being reactivated (not currently active), demands the
    // feature when any other active warehouse exists.
    foreach(var w in args.OfType<Warehouse>())
     if(!features.IsEnabled(Feature.MultipleWarehouses)&&!w.IsArchived){using(var c=factory.Open(true))if(Convert.ToInt64(CatalogSql.Scalar(c,null,"SELECT COUNT(*) FROM Warehouse WHERE IsArchived=0 AND Id<>@p0",w.Id))>0&&(w.Id==0||Convert.ToInt64(CatalogSql.Scalar(c,null,"SELECT COUNT(*) FROM Warehouse WHERE Id=@p0 AND IsArchived=0",w.Id))==0))Demand(features,Feature.MultipleWarehouses);}
    // Adjustments and inventories are limited to the warehouse chosen by CheckWarehouse.
    if(method=="Adjust")foreach(var s in args.OfType<StockRequest>())CheckWarehouse(features,factory,s.WarehouseId);
    if(method=="StartInventory")CheckWarehouse(features,factory,(long)args[1]);
   }
   if(contract==typeof(ISalesRepository))
   {
    if(method=="NewDraft"&&(SalesKind)args[0]==SalesKind.PurchaseOrder)Demand(features,Feature.PurchaseOrders);
    // A conversion checks its warehouse only when it differs from the source document's warehouse.
    foreach(var c in args.OfType<SalesConversion>()){if(c.TargetKind==SalesKind.PurchaseOrder)Demand(features,Feature.PurchaseOrders); var source=((ISalesRepository)target).Get(c.SourceKind,c.SourceId); if(c.WarehouseId.HasValue&&c.WarehouseId!=source.WarehouseId)CheckWarehouse(features,factory,c.WarehouseId.Value);}
    // The warehouse is checked only for new documents or when it changes, so existing documents
    // keep whatever warehouse they already had.
    foreach(var d in args.OfType<SalesDocument>()){var before=d.Id>0?((ISalesRepository)target).Get(d.Kind,d.Id):null; if(before==null&&d.Kind==SalesKind.PurchaseOrder)Demand(features,Feature.PurchaseOrders); if(d.WarehouseId.HasValue&&(before==null||before.WarehouseId!=d.WarehouseId))CheckWarehouse(features,factory,d.WarehouseId.Value);}
   }
  }
  /// <summary>
  /// The allowed warehouse is the active one with IsDefault set, falling back to the lowest active
  /// Id. Any other id demands MultipleWarehouses.
  /// </summary>
  private static void CheckWarehouse(IFeatureService features,SqliteConnectionFactory factory,long id){if(features.IsEnabled(Feature.MultipleWarehouses))return;using(var c=factory.Open(true))if(id!=Convert.ToInt64(CatalogSql.Scalar(c,null,"SELECT Id FROM Warehouse WHERE IsArchived=0 ORDER BY IsDefault DESC,Id LIMIT 1")))Demand(features,Feature.MultipleWarehouses);}
 }
}
