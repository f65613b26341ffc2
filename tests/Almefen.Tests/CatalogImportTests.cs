/*
 * Reads a semicolon-separated catalogue sheet, then shows that the Free licence blocks importing
 * its records. The reader keeps the header row and skips a row of empty cells while keeping source
 * line numbers. It unquotes cells that hold semicolons and doubled quotes, and it rejects a copy
 * with another extension. The refused import leaves no product behind.
 */
using System;
using System.IO;
using System.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Infrastructure.Import;
using Almefen.Infrastructure.Repositories;
using Xunit;

namespace Almefen.Tests;

public class CatalogImportTests
{
    [Fact]
    public void SheetIsReadButTheFreeLicenceRefusesTheImport()
    {
        using var w = new Workspace();
        string file = Path.Combine(w.Root, "catalogue.csv");
        File.WriteAllText(file, "Reference;Designation;Unit;SalePrice\nI-01;Article 1;PCE;20\n;;;\nI-02;\"Article; \"\"2\"\"\";PCE;30,25\n");
        var table = new CatalogImportReader().Read(file);
        Assert.Equal(new[] { "Reference", "Designation", "Unit", "SalePrice" }, table.Headers);
        Assert.Equal(new[] { 2, 4 }, table.Rows.Select(r => r.SourceLine));
        // The quoted designation keeps its semicolon, each doubled quote becomes one, and the
        // decimal comma in 30,25 stays as text.
        Assert.Equal(new[] { "I-02", "Article; \"2\"", "PCE", "30,25" }, table.Rows[1].Cells);
        File.Copy(file, Path.ChangeExtension(file, ".txt"));
        // The .txt copy has the same content, so it is refused by its extension, not by its bytes.
        Assert.Equal("ImportFileFormat", Assert.Throws<InvalidDataException>(() => new CatalogImportReader().Read(Path.ChangeExtension(file, ".txt"))).Message);

        var catalog = w.Secured<ICatalogRepository>(new CatalogRepository(w.Sqlite, w.Paths));
        var records = new[] { CatalogTests.NewProduct(catalog, "I-01"), CatalogTests.NewProduct(catalog, "I-02") };
        Assert.Equal("LicenseProRequired", Assert.Throws<UnauthorizedAccessException>(() => catalog.Import(records)).Message);
        Assert.Equal(0, catalog.Search(new CatalogFilter { Query = "I-0" }, new PageRequest(1, 50)).Total);
    }
}
