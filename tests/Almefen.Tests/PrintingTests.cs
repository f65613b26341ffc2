using System;
using System.IO;
using System.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Entities;
using Almefen.Infrastructure.Repositories;
using Almefen.Infrastructure.Printing;
using Xunit;

namespace Almefen.Tests;

public class PrintingTests
{
    [Fact]
    public void FreeLicenceResolvesAndDefaultsStandardTemplatesButRefusesCustomOnes()
    {
        using var w = new Workspace();
        var printing = PrintingService.Create(w.Paths.SettingsDirectory, w.Security, w.Features);
        Assert.Equal("standard-A4", printing.Resolve(null).Id);
        printing.SetDefault("standard-A5");
        Assert.Equal("standard-A5", printing.Load().DefaultId);
        Assert.Equal(PrintPaper.A5, printing.Resolve(null).Paper);
        Assert.Equal("LicenseProRequired", Assert.Throws<UnauthorizedAccessException>(() =>
            printing.Save(new PrintTemplate { Id = "custom-1", Name = "Perso" }, true)).Message);
        Assert.Throws<ArgumentException>(() => printing.Save(PrintTemplate.Standards[0], false));
        Assert.Equal("standard-A4", printing.Resolve("absent").Id);
        w.Security.Logout();
        Assert.Throws<UnauthorizedAccessException>(() => printing.SetDefault("standard-A4"));
    }

    [Fact]
    public void ValidatedInvoicePrintsItsSnapshotsAndTaxGroupsAndATamperedTotalIsRefused()
    {
        using var s = new StockTests.Stocked();
        var w = s.Workspace;
        long user = w.Security.Current.Id;
        var customer = w.Secured<IPartnerRepository>(new PartnerRepository(w.Sqlite))
            .Save(new TradingPartner { Kind = PartnerKind.Customer, Code = "C-001", Name = "Client Alger" });
        var sales = w.Secured<ISalesRepository>(new SalesRepository(w.Sqlite));
        var draft = sales.NewDraft(SalesKind.Quote);
        draft.CustomerId = customer.Id; draft.UserId = user; draft.WarehouseId = s.Main;
        var product = sales.FindProducts("S-001", SalesKind.Quote).Single();
        draft.Lines.Add(new SalesLine { ProductVariantId = product.VariantId, UnitId = product.UnitId, Quantity = 2m, UnitPrice = 50m, TaxRate = 19m });
        draft.Lines.Add(new SalesLine { ProductVariantId = product.VariantId, UnitId = product.UnitId, Quantity = 1m, UnitPrice = 10m, TaxRate = 9m });
        draft = sales.Save(Guid.NewGuid().ToString("N"), draft);
        sales.Validate(Guid.NewGuid().ToString("N"), SalesKind.Quote, draft.Id, draft.Revision, user);
        var document = sales.Get(SalesKind.Quote, draft.Id);

        var data = PrintDocumentBuilder.Build(document);
        Assert.Equal("Société TEST", data.CompanyName);
        Assert.Equal("Client Alger", data.PartyName);
        Assert.Equal(new[] { 9m, 19m }, data.Taxes.Select(t => t.Rate));
        Assert.Equal(document.Tax, data.Taxes.Sum(t => t.Tax));
        document.Total += 1m;
        Assert.Equal("PrintTotalsMismatch", Assert.Throws<InvalidDataException>(() => PrintDocumentBuilder.Build(document)).Message);
    }
}
