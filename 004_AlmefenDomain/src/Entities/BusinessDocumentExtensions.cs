/*
 * Entity shapes for three purchase-side documents and for the line links between documents. The
 * three document types share an identical header: the supplier and user ids, document and due
 * dates, a DocumentState, and the currency together with its decimal count and rounding policy.
 * They also carry a party snapshot, decimal totals and validation and cancellation times. Each
 * link type records one source line, one target line and the quantity carried between them. There
 * is one link class per pair of document kinds, across both the sales and the purchase flows.
 */
using System;

namespace Almefen.Domain.Entities;
public sealed class SupplierInvoice : Entity
{
    public string Number { get; set; }
    public long SupplierId { get; set; }
    public long UserId { get; set; }
    public DateTime DocumentDate { get; set; }
    /// <summary>
    /// DueDate is optional, while DocumentDate is always set.
    /// </summary>
    public DateTime? DueDate { get; set; }
    public Enums.DocumentState State { get; set; }
    public string Currency { get; set; }
    /// <summary>
    /// Currency, its decimal count and the rounding policy are stored on each document, so every
    /// document keeps its own precision settings alongside its totals.
    /// </summary>
    public int CurrencyDecimals { get; set; }
    public string RoundingPolicy { get; set; }
    /// <summary>
    /// The party data is stored as a string next to SupplierId, so the document keeps that text
    /// even if the supplier record later changes.
    /// </summary>
    public string PartySnapshot { get; set; }
    /// <summary>
    /// Nothing in this type relates Subtotal, Discount, Tax and Total to each other. Any such
    /// arithmetic is done elsewhere.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// ValidatedAt and CancelledAt are separate nullable stamps. This type does not tie them to
    /// State.
    /// </summary>
    public DateTime? ValidatedAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Has the same fields as SupplierInvoice. A field added to one header type is not added to the
/// others automatically.
/// </summary>
public sealed class SupplierCreditNote : Entity
{
    public string Number { get; set; }
    public long SupplierId { get; set; }
    public long UserId { get; set; }
    public DateTime DocumentDate { get; set; }
    public DateTime? DueDate { get; set; }
    public Enums.DocumentState State { get; set; }
    public string Currency { get; set; }
    public int CurrencyDecimals { get; set; }
    public string RoundingPolicy { get; set; }
    public string PartySnapshot { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public DateTime? ValidatedAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Has the same header again, so the three purchase-side documents can be handled the same way
/// field by field.
/// </summary>
public sealed class PurchaseReturn : Entity
{
    public string Number { get; set; }
    public long SupplierId { get; set; }
    public long UserId { get; set; }
    public DateTime DocumentDate { get; set; }
    public DateTime? DueDate { get; set; }
    public Enums.DocumentState State { get; set; }
    public string Currency { get; set; }
    public int CurrencyDecimals { get; set; }
    public string RoundingPolicy { get; set; }
    public string PartySnapshot { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public DateTime? ValidatedAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// A link row pairs one source line id with one target line id. Quantity is a decimal, so partial
/// and fractional carry-overs can be recorded. Several rows may share a source line, because
/// nothing here makes a pair unique.
/// </summary>
public sealed class QuoteSalesOrderLineLink : Entity
{
    public long SourceLineId { get; set; }
    public long TargetLineId { get; set; }
    public decimal Quantity { get; set; }
}

public sealed class SalesOrderDeliveryNoteLineLink : Entity
{
    public long SourceLineId { get; set; }
    public long TargetLineId { get; set; }
    public decimal Quantity { get; set; }
}

public sealed class DeliveryNoteInvoiceLineLink : Entity
{
    public long SourceLineId { get; set; }
    public long TargetLineId { get; set; }
    public decimal Quantity { get; set; }
}

public sealed class InvoiceCreditNoteLineLink : Entity
{
    public long SourceLineId { get; set; }
    public long TargetLineId { get; set; }
    public decimal Quantity { get; set; }
}

public sealed class InvoiceSalesReturnLineLink : Entity
{
    public long SourceLineId { get; set; }
    public long TargetLineId { get; set; }
    public decimal Quantity { get; set; }
}

public sealed class SalesReturnCreditNoteLineLink : Entity
{
    public long SourceLineId { get; set; }
    public long TargetLineId { get; set; }
    public decimal Quantity { get; set; }
}
/// <summary>
/// Written on one line, but it has the same three fields as the multi-line link types above. The
/// purchase-side links follow the same convention.
/// </summary>
public sealed class PurchaseOrderGoodsReceiptLineLink : Entity { public long SourceLineId { get; set; } public long TargetLineId { get; set; } public decimal Quantity { get; set; } }
public sealed class GoodsReceiptSupplierInvoiceLineLink : Entity { public long SourceLineId { get; set; } public long TargetLineId { get; set; } public decimal Quantity { get; set; } }
public sealed class SupplierInvoiceSupplierCreditNoteLineLink : Entity { public long SourceLineId { get; set; } public long TargetLineId { get; set; } public decimal Quantity { get; set; } }
public sealed class GoodsReceiptPurchaseReturnLineLink : Entity { public long SourceLineId { get; set; } public long TargetLineId { get; set; } public decimal Quantity { get; set; } }
public sealed class PurchaseReturnSupplierCreditNoteLineLink : Entity { public long SourceLineId { get; set; } public long TargetLineId { get; set; } public decimal Quantity { get; set; } }
