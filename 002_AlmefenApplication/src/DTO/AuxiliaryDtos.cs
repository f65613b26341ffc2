/*
 * Declares the selector enums for catalog and finance lookups, the customer or supplier side, and
 * the eleven sales and purchase document kinds.
 */
namespace Almefen.Application.DTO
{
    public enum CatalogLookupKind { Category, Unit, Brand, AttributeDefinition }
    public enum FinanceSide { Customer, Supplier }
    public enum FinanceLookupKind { PaymentMethod, CashRegister, ExpenseCategory }
    public enum SalesKind { Quote, SalesOrder, DeliveryNote, Invoice, CreditNote, SalesReturn, PurchaseOrder, GoodsReceipt, SupplierInvoice, SupplierCreditNote, PurchaseReturn }
}
