/*
 * Covers the catalogue repository behind the security wrapper. Saving creates a base variant that
 * carries the product reference, and prices keep three decimals. Search finds the reference,
 * references clash regardless of case, and saving an outdated copy is refused. NewProduct builds
 * the unsaved record used here and by other test classes.
 */
using System;
using System.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Entities;
using Almefen.Domain.Enums;
using Almefen.Infrastructure.Repositories;
using Xunit;

namespace Almefen.Tests;

public class CatalogTests
{
    /// <summary>
    /// The purchase price is half the sale price and tax is fixed at 19; Single throws unless the
    /// lookups hold exactly one PCE unit.
    /// </summary>
    internal static CatalogRecord NewProduct(ICatalogRepository catalog, string reference, decimal salePrice = 100m) => new()
    {
        Product = new Product { Reference = reference, Designation = "Article " + reference,
            UnitId = catalog.Lookups(CatalogLookupKind.Unit).Single(u => u.Code == "PCE").Id,
            PurchasePrice = salePrice / 2, SalePrice = salePrice, TaxRate = 19m }
    };

    [Fact]
    public void SavedProductIsFoundWithItsBaseVariant()
    {
        using var workspace = new Workspace();
        var catalog = workspace.Secured<ICatalogRepository>(new CatalogRepository(workspace.Sqlite, workspace.Paths));
        var saved = catalog.Save(NewProduct(catalog, "P-001", 19.125m));
        Assert.True(saved.Product.Id > 0);
        Assert.Single(saved.Variants, v => v.Variant.IsBase && v.Variant.Reference == "P-001");
        // 19.125 survives the round trip, so the stored sale price is not rounded to two decimals.
        Assert.Equal(19.125m, catalog.Get(saved.Product.Id).Product.SalePrice);
        Assert.Equal(1, catalog.Search(new CatalogFilter { Query = "P-001" }, new PageRequest(1, 50)).Total);
        // An attribute removed from every product leaves its definition free to archive.
        var colour = catalog.SaveLookup(CatalogLookupKind.AttributeDefinition, new CatalogLookup { Code = "COULEUR", Name = "Couleur", DataType = AttributeDataType.Text });
        saved.Attributes.Add(new AttributeEntry { DefinitionId = colour.Id, Value = "Rouge" });
        // Each save reuses the record returned by the previous one, so the second save does not
        // run into the revision check.
        saved = catalog.Save(saved); saved = catalog.Save(saved);
        saved.Attributes.Clear(); catalog.Save(saved);
        colour.IsArchived = true;
        Assert.True(catalog.SaveLookup(CatalogLookupKind.AttributeDefinition, colour).IsArchived);
    }

    [Fact]
    public void ReferenceIsUniqueWithoutCaseAndStaleRevisionConflicts()
    {
        using var workspace = new Workspace();
        var catalog = workspace.Secured<ICatalogRepository>(new CatalogRepository(workspace.Sqlite, workspace.Paths));
        var saved = catalog.Save(NewProduct(catalog, "P-001"));
        Assert.Equal("DuplicateReference", Assert.Throws<ArgumentException>(() => catalog.Save(NewProduct(catalog, "p-001"))).Message);
        // stale is read before the rename, so it still holds the earlier revision when it is saved
        // afterwards.
        var stale = catalog.Get(saved.Product.Id);
        saved.Product.Designation = "Renommé"; catalog.Save(saved);
        stale.Product.Designation = "Ancien";
        Assert.Equal("CatalogConflict", Assert.Throws<InvalidOperationException>(() => catalog.Save(stale)).Message);
    }
}
