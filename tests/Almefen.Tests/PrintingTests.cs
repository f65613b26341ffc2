using System;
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
        Assert.Throws<ArgumentException>(() => printing.Save(PrintTemplate.Standards[0], false));
        Assert.Equal("standard-A4", printing.Resolve("absent").Id);
        w.Security.Logout();
        Assert.Throws<UnauthorizedAccessException>(() => printing.SetDefault("standard-A4"));
    }
}
