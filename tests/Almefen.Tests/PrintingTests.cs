/*
 * The first test covers the printing service on Free. Standard templates resolve, and the default
 * can be switched to A5. Custom templates and overwriting a standard are refused, and setting a
 * default needs a signed-in user. The second test builds print data from a validated quote and
 * checks the party name, the tax groups and that a changed total is detected.
 */
using System;
using System.IO;
using System.Linq;
using Almefen.Application.DTO;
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
        // Saving a built-in standard throws ArgumentException rather than a licence error.
        Assert.Throws<ArgumentException>(() => printing.Save(PrintTemplate.Standards[0], false));
        // An unknown id resolves to standard-A4 even though A5 is now the default.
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
        var sales = s.Sales;
        var draft = sales.Save(Guid.NewGuid().ToString("N"), s.Draft(SalesKind.Quote, "C-001", "Client Alger", (2m, 50m, 19m), (1m, 10m, 9m)));
        sales.Validate(Guid.NewGuid().ToString("N"), SalesKind.Quote, draft.Id, draft.Revision, user);
        var document = sales.Get(SalesKind.Quote, draft.Id);

        var data = PrintDocumentBuilder.Build(document);
        Assert.Equal("Société TEST", data.CompanyName);
        Assert.Equal("Client Alger", data.PartyName);
        // Lines at 19 and 9 percent give one group per rate, listed in ascending order.
        Assert.Equal(new[] { 9m, 19m }, data.Taxes.Select(t => t.Rate));
        // 2 × 50 at 19 percent gives 19 and 1 × 10 at 9 percent gives 0.90, so the groups must add
        // up to the document tax of 19.90.
        Assert.Equal(document.Tax, data.Taxes.Sum(t => t.Tax));
        // Raising the total by one makes it disagree with the lines, so Build refuses the
        // document.
        document.Total += 1m;
        Assert.Equal("PrintTotalsMismatch", Assert.Throws<InvalidDataException>(() => PrintDocumentBuilder.Build(document)).Message);
    }
}
