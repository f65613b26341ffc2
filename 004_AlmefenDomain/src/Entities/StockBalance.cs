/*
 * The quantity on hand for one product variant in one warehouse, optionally per lot. Unlike the
 * other entities, it does not derive from Entity.
 */
namespace Almefen.Domain.Entities;
public sealed class StockBalance
{
    public long ProductVariantId { get; set; }
    public long WarehouseId { get; set; }
    public long? LotId { get; set; }
    public decimal Quantity { get; set; }
}
