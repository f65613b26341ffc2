/*
 * Shapes data for stock operations and stock screens. A StockRequest with its StockInput lines
 * describes one operation on a warehouse, with an optional destination warehouse. StockFilter
 * narrows queries, and StockChoice and StockOptions feed selection lists. The row classes present
 * balances, movements and inventory counts. Apart from StockChoice.ToString, only IndicativeValue,
 * Difference and DifferenceValue are computed; every other member is stored as set.
 */
using Almefen.Domain.Entities;
using Almefen.Domain.Enums;
using System;
using System.Collections.Generic;

namespace Almefen.Application.DTO
{
    public sealed class StockInput
    {
        public long ProductVariantId { get; set; }
        public long UnitId { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public long? LotId { get; set; }
        public long? SerialNumberId { get; set; }
    }

    public sealed class StockRequest
    {
        /// <summary>UI-generated idempotency key.</summary>
        public string OperationKey { get; set; }
        public long UserId { get; set; }
        public long WarehouseId { get; set; }
        /// <summary>
        /// ToWarehouseId is nullable, so a request without a destination can be expressed.
        /// </summary>
        public long? ToWarehouseId { get; set; }
        public string Reason { get; set; }
        public List<StockInput> Lines { get; set; } = new List<StockInput>();
    }

    public sealed class StockFilter
    {
        public long? WarehouseId { get; set; }
        public long? ProductVariantId { get; set; }
        public DateTime? From { get; set; }
        public DateTime? Until { get; set; }
        public bool AlertsOnly { get; set; }
        public string Query { get; set; } = "";
    }

    public sealed class StockChoice
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long UnitId { get; set; }
        public bool TracksLots { get; set; }
        public bool TracksSerials { get; set; }
        public decimal PurchasePrice { get; set; }
        /// <summary>
        /// Returns Name, so anything that formats a choice as text shows its name. A null Name
        /// yields null.
        /// </summary>
        public override string ToString() { return Name; }
    }

    public sealed class StockOptions
    {
        public IReadOnlyList<Warehouse> Warehouses { get; set; }
        public IReadOnlyList<StockChoice> Variants { get; set; }
        public IReadOnlyList<StockChoice> Users { get; set; }
        public IReadOnlyList<CatalogLookup> Units { get; set; }
        public bool AllowNegative { get; set; }
        public string TimeZoneId { get; set; }
    }

    public sealed class StockBalanceRow
    {
        public long ProductVariantId { get; set; }
        public string Reference { get; set; }
        public string Designation { get; set; }
        public long WarehouseId { get; set; }
        public string Warehouse { get; set; }
        public string Unit { get; set; }
        public long? LotId { get; set; }
        public string Lot { get; set; }
        public DateTime? ExpiresOn { get; set; }
        public decimal Quantity { get; set; }
        public decimal Minimum { get; set; }
        public decimal CatalogUnitCost { get; set; }
        /// <summary>
        /// Recomputed on every read and never stored: a Quantity of 12 at a CatalogUnitCost of 2.50
        /// gives 30.00.
        /// </summary>
        public decimal IndicativeValue { get { return Quantity * CatalogUnitCost; } }
        /// <summary>
        /// IsExpired and IsLow are set by whoever fills the row; they are not derived from
        /// ExpiresOn or Minimum here.
        /// </summary>
        public bool IsExpired { get; set; }
        public bool IsLow { get; set; }
    }

    public sealed class StockMovementRow
    {
        public StockMovement Movement { get; set; }
        public string Reference { get; set; }
        public string Warehouse { get; set; }
        public string User { get; set; }
        public string Lot { get; set; }
        public string Serial { get; set; }
        public bool IsReversed { get; set; }
        public string Source { get; set; }
    }

    public sealed class InventoryCountRow
    {
        public InventoryLine Line { get; set; }
        public string Reference { get; set; }
        public string Designation { get; set; }
        public string Lot { get; set; }
        public string Serial { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// Counted minus system quantity: counted 8 against system 10 gives -2.
        /// </summary>
        public decimal? Difference { get { return Line.CountedQuantity - Line.SystemQuantity; } }
        /// <summary>
        /// Multiplies the difference by the line's unit cost, so -2 at 3.50 gives -7.00. A null
        /// Difference yields a null result through lifted decimal arithmetic.
        /// </summary>
        public decimal? DifferenceValue { get { return Difference * Line.UnitCost; } }
    }
}
