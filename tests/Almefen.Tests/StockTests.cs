/*
 * Stocked is a shared setup for other test classes. It saves product S-001 with its base variant,
 * a default MAIN warehouse and a secured sales repository in a fresh workspace. It also offers
 * builders for drafts and stock requests, plus an on-hand query. The tests here check adjustments,
 * reversal, the Free limits on warehouses and transfers, and the refusal of negative or fractional
 * stock.
 */
using System;
using System.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Entities;
using Almefen.Infrastructure.Repositories;
using Xunit;

namespace Almefen.Tests;

public class StockTests
{
    internal sealed class Stocked : IDisposable
    {
        /// <summary>
        /// This field initializer runs before the constructor body, so the constructor can already
        /// use the workspace's database and security.
        /// </summary>
        public readonly Workspace Workspace = new();
        public readonly IStockRepository Stock;
        public readonly CatalogRecord Product;
        /// <summary>
        /// Id of the MAIN warehouse, which the other helpers default to in the tests.
        /// </summary>
        public readonly long Main;
        public readonly ISalesRepository Sales;
        public Stocked()
        {
            var catalog = Workspace.Secured<ICatalogRepository>(new CatalogRepository(Workspace.Sqlite, Workspace.Paths));
            // The product is saved before any stock exists, so each test starts with zero on hand.
            Product = catalog.Save(CatalogTests.NewProduct(catalog, "S-001"));
            Stock = Workspace.Secured<IStockRepository>(new StockRepository(Workspace.Sqlite));
            Main = Stock.SaveWarehouse(new Warehouse { Code = "MAIN", Name = "Principal", IsDefault = true }).Id;
            Sales = Workspace.Secured<ISalesRepository>(new SalesRepository(Workspace.Sqlite));
        }
        /// <summary>
        /// An unsaved draft of the kind for a new partner (a supplier for purchase kinds), by the
        /// signed-in user in Main, with one S-001 line per (quantity, price, tax rate).
        /// </summary>
        public SalesDocument Draft(SalesKind kind, string partnerCode, string partnerName, params (decimal Quantity, decimal Price, decimal TaxRate)[] lines)
        {
            bool purchase = DocumentKinds.IsPurchase(kind);
            // A new partner is saved on every call, so each draft in one workspace needs its own
            // partner code or the duplicate-code check refuses it.
            long partner = Workspace.Secured<IPartnerRepository>(new PartnerRepository(Workspace.Sqlite))
                .Save(new TradingPartner { Kind = purchase ? PartnerKind.Supplier : PartnerKind.Customer, Code = partnerCode, Name = partnerName }).Id;
            var draft = Sales.NewDraft(kind);
            if (purchase) draft.SupplierId = partner; else draft.CustomerId = partner;
            draft.UserId = Workspace.Security.Current.Id; draft.WarehouseId = Main;
            // Single requires exactly one match for S-001 in this kind's product search.
            var product = Sales.FindProducts("S-001", kind).Single();
            foreach (var line in lines)
                draft.Lines.Add(new SalesLine { ProductVariantId = product.VariantId, UnitId = product.UnitId, Quantity = line.Quantity, UnitPrice = line.Price, TaxRate = line.TaxRate });
            return draft;
        }
        /// <summary>
        /// Each request gets a fresh operation key and moves the base variant of S-001 at a unit
        /// cost of 50; a negative quantity takes stock out, and to is set only for transfers.
        /// </summary>
        public StockRequest Request(long warehouse, decimal quantity, long? to = null) => new()
        {
            OperationKey = Guid.NewGuid().ToString("N"), UserId = Workspace.Security.Current.Id, WarehouseId = warehouse, ToWarehouseId = to,
            Reason = "Vérification du stock",
            Lines = { new StockInput { ProductVariantId = Product.Variants[0].Variant.Id, UnitId = Product.Product.UnitId, Quantity = quantity, UnitCost = 50m } }
        };
        /// <summary>
        /// Sums the S-001 rows among the first 50 balance rows of the warehouse; with no rows the
        /// sum is 0.
        /// </summary>
        public decimal OnHand(long warehouse) => Stock.Balances(new StockFilter { WarehouseId = warehouse }, new PageRequest(1, 50)).Items.Where(r => r.Reference == "S-001").Sum(r => r.Quantity);
        public void Dispose() => Workspace.Dispose();
    }

    [Fact]
    public void AdjustmentsMoveTheBalance()
    {
        using var s = new Stocked();
        s.Stock.Adjust(s.Request(s.Main, 10m));
        s.Stock.Adjust(s.Request(s.Main, -2m));
        Assert.Equal(8m, s.OnHand(s.Main));
    }

    [Fact]
    public void FreeLicenceKeepsOneActiveWarehouseAndNoTransfers()
    {
        using var s = new Stocked();
        s.Stock.Adjust(s.Request(s.Main, 10m));
        Assert.Equal("LicenseProRequired", Assert.Throws<UnauthorizedAccessException>(() => s.Stock.SaveWarehouse(new Warehouse { Code = "SECOND", Name = "Annexe" })).Message);
        // Main + 1 names a warehouse that was never created, yet the error is the licence refusal.
        Assert.Equal("LicenseProRequired", Assert.Throws<UnauthorizedAccessException>(() => s.Stock.Transfer(s.Request(s.Main, 3m, s.Main + 1))).Message);
        Assert.Equal(10m, s.OnHand(s.Main));
    }

    [Fact]
    public void NegativeStockAndFractionalPiecesAreRefusedByDefault()
    {
        using var s = new Stocked();
        s.Stock.Adjust(s.Request(s.Main, 10m));
        Assert.Equal("StockInsufficient", Assert.Throws<InvalidOperationException>(() => s.Stock.Adjust(s.Request(s.Main, -11m))).Message);
        // Half a piece is refused, so the PCE unit takes only whole quantities by default.
        Assert.ThrowsAny<ArgumentException>(() => s.Stock.Adjust(s.Request(s.Main, 0.5m)));
        Assert.Equal(10m, s.OnHand(s.Main));
    }

    [Fact]
    public void ManualMovementIsReversed()
    {
        using var s = new Stocked();
        long movement = s.Stock.Adjust(s.Request(s.Main, 4m));
        // Reversing the four-piece movement brings the balance back to zero; the reversal takes
        // its own key, the user and a reason.
        s.Stock.ReverseManual(Guid.NewGuid().ToString("N"), movement, s.Workspace.Security.Current.Id, "Correction de saisie");
        Assert.Equal(0m, s.OnHand(s.Main));
    }
}
