/*
 * Uses the shared sales repository for purchases. Free refuses a purchase order draft, and a
 * supplier invoice cannot validate without the supplier's reference. Its four pieces enter stock
 * only when it is validated, not when it is saved.
 */
using System;
using System.Linq;
using Almefen.Application.DTO;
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
        var purchases = s.Sales;
        Assert.Equal("LicenseProRequired", Assert.Throws<UnauthorizedAccessException>(() => purchases.NewDraft(SalesKind.PurchaseOrder)).Message);

        var draft = purchases.Save(Guid.NewGuid().ToString("N"), s.Draft(SalesKind.SupplierInvoice, "F-001", "Fournisseur", (4m, 10m, 19m)));
        Assert.Equal("PurchaseReferenceRequired", Assert.Throws<ArgumentException>(() =>
            purchases.Validate(Guid.NewGuid().ToString("N"), SalesKind.SupplierInvoice, draft.Id, draft.Revision, user)).Message);
        draft.SupplierReference = "FAC-2026-01";
        // Saving again stores the reference and returns the draft with its new revision, which
        // Validate needs.
        draft = purchases.Save(Guid.NewGuid().ToString("N"), draft);
        Assert.Equal(0m, s.OnHand(s.Main));
        purchases.Validate(Guid.NewGuid().ToString("N"), SalesKind.SupplierInvoice, draft.Id, draft.Revision, user);
        Assert.Equal(4m, s.OnHand(s.Main));
        // 4 × 10 = 40, plus 19 percent tax of 7.6, gives 47.6.
        Assert.Equal(47.6m, purchases.Get(SalesKind.SupplierInvoice, draft.Id).Total);
    }
}
