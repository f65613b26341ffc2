using System;
using System.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Entities;
using Almefen.Infrastructure.Repositories;
using Xunit;

namespace Almefen.Tests;

public class PurchaseTests
{
    [Fact]
    public void ValidatedSupplierInvoiceReceivesStockWhileFreePurchaseOrdersAreRefused()
    {
        using var s = new StockTests.Stocked();
        var w = s.Workspace;
        long user = w.Security.Current.Id;
        var supplier = w.Secured<IPartnerRepository>(new PartnerRepository(w.Sqlite))
            .Save(new TradingPartner { Kind = PartnerKind.Supplier, Code = "F-001", Name = "Fournisseur" });
        var purchases = w.Secured<ISalesRepository>(new SalesRepository(w.Sqlite));
        Assert.Equal("LicenseProRequired", Assert.Throws<UnauthorizedAccessException>(() => purchases.NewDraft(SalesKind.PurchaseOrder)).Message);

        var draft = purchases.NewDraft(SalesKind.SupplierInvoice);
        draft.SupplierId = supplier.Id; draft.UserId = user; draft.WarehouseId = s.Main;
        var product = purchases.FindProducts("S-001", SalesKind.SupplierInvoice).Single();
        draft.Lines.Add(new SalesLine { ProductVariantId = product.VariantId, UnitId = product.UnitId, Quantity = 4m, UnitPrice = 10m, TaxRate = 19m });
        draft = purchases.Save(Guid.NewGuid().ToString("N"), draft);
        Assert.Equal("PurchaseReferenceRequired", Assert.Throws<ArgumentException>(() =>
            purchases.Validate(Guid.NewGuid().ToString("N"), SalesKind.SupplierInvoice, draft.Id, draft.Revision, user)).Message);
        draft.SupplierReference = "FAC-2026-01";
        draft = purchases.Save(Guid.NewGuid().ToString("N"), draft);
        Assert.Equal(0m, s.OnHand(s.Main));
        purchases.Validate(Guid.NewGuid().ToString("N"), SalesKind.SupplierInvoice, draft.Id, draft.Revision, user);
        Assert.Equal(4m, s.OnHand(s.Main));
        Assert.Equal(47.6m, purchases.Get(SalesKind.SupplierInvoice, draft.Id).Total);
    }
}
