namespace Almefen.Domain.Enums
{
    public enum AttributeDataType { Text = 0, Number = 1, Date = 2, Choice = 3, Boolean = 4 }
    /// <summary>
    /// Numbering starts at 1, so 0 is no valid movement type.
    /// </summary>
    public enum StockMovementType { Purchase = 1, Sale = 2, ReturnIn = 3, ReturnOut = 4, TransferIn = 5, TransferOut = 6, InventoryAdjustment = 7, ManualAdjustment = 8 }
    public enum DocumentState { Draft = 0, Validated = 1, Cancelled = 2 }
    /// <summary>
    /// Only MultipleWarehouses is set explicitly; the rest follow on in order, so inserting an entry
    /// shifts every later value.
    /// </summary>
    public enum Feature { MultipleWarehouses = 1, SerialNumberTracking, LotTracking, Variants, Packaging, PurchaseOrders, AdvancedReports, MultipleUsers, PosOperation, AdvancedInventory, BackupAutomatic, PortableCatalogExchange, ExportData, AuditTrail, MultiCashSessionManagement, ExpenseCategoryManagement, PrintingCustomize, Accounting, HumanResources, Multicompany, SharedAgenda, AccountingIntegration, ExportDeclarations, MinimumStockTracking, Organization, Pos, SimpleCash, StockBatches, StockTransfers }
}
