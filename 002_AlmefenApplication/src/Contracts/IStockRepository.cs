/*
 * Declares the stock store: options, warehouses, the negative-stock policy, lots and serials, plus
 * paged balance and movement queries. Adjust, Transfer, manual reversal, transfer cancellation and
 * the inventory start, validate and cancel steps each return a long. Reversal, both cancellations
 * and the inventory start and validate steps take an operation key string and the acting user id.
 */
namespace Almefen.Application.Contracts
{
    using System.Collections.Generic;
    using Almefen.Application.DTO;
    using Almefen.Domain.Entities;

    public interface IStockRepository
    {
        StockOptions Options();
        IReadOnlyList<CatalogLookup> Units(long variantId);
        IReadOnlyList<Warehouse> Warehouses();
        Warehouse SaveWarehouse(Warehouse value);
        void SetNegativePolicy(bool allow, long userId);
        IReadOnlyList<Lot> Lots(long variantId);
        Lot SaveLot(Lot value);
        IReadOnlyList<SerialNumber> Serials(long variantId);
        SerialNumber SaveSerial(SerialNumber value);
        Page<StockBalanceRow> Balances(StockFilter filter, PageRequest page);
        Page<StockMovementRow> Movements(StockFilter filter, PageRequest page);
        long Adjust(StockRequest request);
        long Transfer(StockRequest request);
        long ReverseManual(string operationKey, long movementId, long userId, string reason);
        Page<StockTransfer> Transfers(PageRequest page);
        long CancelTransfer(string operationKey, long transferId, long userId, string reason);
        long StartInventory(string operationKey, long warehouseId, long userId, string notes);
        Page<InventorySession> Inventories(PageRequest page);
        InventorySession GetInventory(long id);
        Page<InventoryCountRow> Counts(long sessionId, PageRequest page);
        /// <summary>
        /// The line revision is a long here, unlike the int revision in the sales contract; it is
        /// passed with the counted quantity, and the call returns an InventoryLine.
        /// </summary>
        InventoryLine SaveCount(long lineId, long revision, decimal quantity);
        long ValidateInventory(string operationKey, long sessionId, long revision, long userId);
        long CancelInventory(string operationKey, long sessionId, long userId, string reason);
    }
}
