/*
 * StockTransfer is the header for moving goods between two warehouses, with a state and validation
 * and cancellation stamps. StockMovement is one quantity change for a product variant in a
 * warehouse. It can optionally name a lot or serial, the document line it came from, a transfer,
 * or a movement it reverses, and it is keyed by an OperationKey.
 */
using System;

namespace Almefen.Domain.Entities;

public sealed class StockTransfer : Entity
{
    public string Number { get; set; }
    public long FromWarehouseId { get; set; }
    public long ToWarehouseId { get; set; }
    public long UserId { get; set; }
    public Enums.DocumentState State { get; set; }
    public string? Reason { get; set; }
    public DateTime? ValidatedAt { get; set; }
    public DateTime? CancelledAt { get; set; }
}

public sealed class StockMovement : Entity
{
    public DateTime OccurredAt { get; set; }
    public long ProductVariantId { get; set; }
    public long WarehouseId { get; set; }
    public long UserId { get; set; }
    /// <summary>
    /// Quantity and UnitCost are decimals. The meaning of the sign is not fixed here.
    /// </summary>
    public Enums.StockMovementType Type { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public long? LotId { get; set; }
    public long? SerialNumberId { get; set; }
    /// <summary>
    /// Each nullable id names a possible source line. None of them is required, and they are not
    /// made exclusive.
    /// </summary>
    public long? DeliveryNoteLineId { get; set; }
    public long? DirectInvoiceLineId { get; set; }
    public long? GoodsReceiptLineId { get; set; }
    public long? SalesReturnLineId { get; set; }
    public long? PurchaseReturnLineId { get; set; }
    public long? InventoryLineId { get; set; }
    public long? StockTransferId { get; set; }
    /// <summary>
    /// Links to the movement being reversed. It is optional and not validated here.
    /// </summary>
    public long? ReversalOfId { get; set; }
    public string OperationKey { get; set; }
    public string? Reason { get; set; }
}
