/*
 * Carries commercial documents between the user interface and the application. SalesDocument holds
 * a header, stored amounts and its SalesLine list, and SalesFilter narrows list pages.
 * SalesConversion, with its SalesConversionLine items, describes creating one document kind from
 * selected lines of another. The remaining classes hold numbering settings, party and product
 * choices, purchase price history and directed document links. All are plain property bags: no
 * amount, quantity or date is computed inside them.
 */
using Almefen.Domain;
using Almefen.Domain.Entities;
using Almefen.Domain.Enums;
using System;
using System.Collections.Generic;

namespace Almefen.Application.DTO
{
    /// <summary>
    /// Commercial document exchanged with the UI.
    /// </summary>
    public sealed class SalesDocument
    {
        public SalesKind Kind { get; set; }
        public long Id { get; set; }
        /// <summary>
        /// Revision is an int, matching SourceRevision on SalesConversion.
        /// </summary>
        public int Revision { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// Both party ids are nullable, and nothing here requires exactly one of them to be set.
        /// </summary>
        public long? CustomerId { get; set; }
        public long? SupplierId { get; set; }
        /// <summary>
        /// Freight is kept as subtotal, rate and tax in separate properties. This class does not
        /// derive the tax from the rate.
        /// </summary>
        public decimal FreightSubtotal { get; set; }
        public decimal FreightTaxRate { get; set; }
        public decimal FreightTax { get; set; }
        public long? ImplicitReceiptId { get; set; }
        public bool IsImplicitReceipt { get; set; }
        public long UserId { get; set; }
        /// <summary>
        /// Defaults to DateTime.Today at construction, a local date at midnight. A document built
        /// before midnight and saved after it keeps the earlier day unless reassigned.
        /// </summary>
        public DateTime DocumentDate { get; set; } = DateTime.Today;
        public long? WarehouseId { get; set; }
        public DateTime? DueDate { get; set; }
        public DocumentState State { get; set; }
        public bool IsDiscarded { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// CurrencyDecimals and RoundingPolicy are stored as given; no rounding is applied to the
        /// amounts in this class.
        /// </summary>
        public int CurrencyDecimals { get; set; }
        public string RoundingPolicy { get; set; }
        /// <summary>
        /// Party and company details are held as strings alongside the ids.
        /// </summary>
        public string PartySnapshot { get; set; }
        public string CompanySnapshot { get; set; }
        public decimal GlobalDiscountRate { get; set; }
        /// <summary>
        /// The totals are settable values, not sums over Lines. Whoever edits the lines must set
        /// them again.
        /// </summary>
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
        public DateTime? ValidatedAt { get; set; }
        public DateTime? CancelledAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// SupplierReference starts as an empty string, while Notes and Number start as null, so
        /// readers must handle both cases.
        /// </summary>
        public string SupplierReference { get; set; } = "";
        /// <summary>
        /// Lines starts as an empty list, so a new document can be filled with Add without a null
        /// check.
        /// </summary>
        public List<SalesLine> Lines { get; set; } = new List<SalesLine>();
    }

    /// <summary>Search and list-page filter.</summary>
    public sealed class SalesFilter
    {
        /// <summary>
        /// By default Query is empty, and State and both date bounds are null.
        /// </summary>
        public string Query { get; set; } = "";
        public DocumentState? State { get; set; }
        public DateTime? From { get; set; }
        public DateTime? Until { get; set; }
        public bool HideDiscarded { get; set; }
    }

    /// <summary>A user selected line.</summary>
    public sealed class SalesConversionLine
    {
        /// <summary>
        /// Each conversion line refers to a line of the source document and carries its own
        /// quantity, lot and serial.
        /// </summary>
        public long SourceLineId { get; set; }
        public decimal Quantity { get; set; }
        public long? LotId { get; set; }
        public long? SerialNumberId { get; set; }
    }

    /// <summary>Explicit conversion request between sales document kinds.</summary>
    public sealed class SalesConversion
    {
        /// <summary>
        /// The request names its source by kind, id and revision, and its target by kind only, plus
        /// a string operation key.
        /// </summary>
        public string OperationKey { get; set; }
        public SalesKind SourceKind { get; set; }
        public long SourceId { get; set; }
        public int SourceRevision { get; set; }
        public SalesKind TargetKind { get; set; }
        public long UserId { get; set; }
        /// <summary>
        /// Uses the same DateTime.Today construction default as SalesDocument.DocumentDate.
        /// </summary>
        public DateTime DocumentDate { get; set; } = DateTime.Today;
        public long? WarehouseId { get; set; }
        public DateTime? DueDate { get; set; }
        public string SupplierReference { get; set; } = "";
        public string Notes { get; set; }
        public List<SalesConversionLine> Lines { get; set; } = new List<SalesConversionLine>();
    }

    /// <summary>Numbering configuration for a sales kind.</summary>
    public sealed class SalesNumbering
    {
        public SalesKind Kind { get; set; }
        public string Prefix { get; set; }
        /// <summary>
        /// Padding is 5 unless set otherwise.
        /// </summary>
        public int Padding { get; set; } = 5;
    }

    public sealed class SalesChoice
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int PaymentTermDays { get; set; }
    }

    public sealed class SalesProduct
    {
        public long VariantId { get; set; }
        public long UnitId { get; set; }
        public string Reference { get; set; }
        public string Designation { get; set; }
        public decimal Price { get; set; }
        public decimal TaxRate { get; set; }
        public string ImagePath { get; set; }
    }

    /// <summary>A stored supplier cost with the invoice supplying it.</summary>
    public sealed class PurchasePriceRecord
    {
        public long InvoiceId { get; set; }
        public string Number { get; set; }
        public string Supplier { get; set; }
        public string Reference { get; set; }
        public string Unit { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Price and cost are two separate per-unit values, each alongside the record's currency
        /// string.
        /// </summary>
        public decimal UnitPrice { get; set; }
        public decimal UnitCost { get; set; }
        public string Currency { get; set; }
        public bool IsCancelled { get; set; }
    }

    /// <summary>Directed link displayed from either commercial endpoint.</summary>
    public sealed class SalesLinkRecord
    {
        public SalesKind Kind { get; set; }
        public long Id { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// IsSource tells which end of the directed link this record stands for.
        /// </summary>
        public bool IsSource { get; set; }
        public decimal BaseQuantity { get; set; }
        public string Reference { get; set; }
        public string Unit { get; set; }
    }

    public sealed class SalesLine
    {
        public long Id { get; set; }
        public int Position { get; set; }
        public long ProductVariantId { get; set; }
        public long UnitId { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>
        /// Quantity and BaseQuantity are both stored; no unit conversion between them happens here.
        /// </summary>
        public decimal BaseQuantity { get; set; }
        public long? LotId { get; set; }
        public long? SerialNumberId { get; set; }
        public string ReferenceSnapshot { get; set; }
        public string DesignationSnapshot { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal UnitCost { get; set; }
        public decimal DiscountRate { get; set; }
        public decimal TaxRate { get; set; }
        /// <summary>
        /// Line amounts are stored values, not computed here from price, discount and tax rates.
        /// </summary>
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// Freight shares are stored for purchase kinds only.
        /// </summary>
        public decimal AllocatedFreight { get; set; }
        /// <summary>
        /// Pairs with AllocatedFreight as the tax part of the line's freight share.
        /// </summary>
        public decimal AllocatedFreightTax { get; set; }
    }
}
