/*
 * Checks that company settings save under a revision check and that the currency locks once stock
 * movements exist. A second save of the same object is refused as stale. After one adjustment a
 * currency change is refused, and the stored currency stays DZD.
 */
using System;
using Almefen.Application.Contracts;
using Almefen.Infrastructure.Repositories;
using Xunit;

namespace Almefen.Tests;

public class CompanyTests
{
    [Fact]
    public void SettingsSaveByRevisionAndTheCurrencyLocksOnceDocumentsExist()
    {
        using var s = new StockTests.Stocked();
        var w = s.Workspace;
        var companies = w.Secured<ICompanyRepository>(new CompanyRepository(w.Sqlite, w.Paths));
        var company = companies.Get();
        company.TradeName = "TEST Commerce";
        var saved = companies.Save(company);
        Assert.Equal("TEST Commerce", companies.Get().TradeName);
        Assert.Equal("CompanyConflict", Assert.Throws<InvalidOperationException>(() => companies.Save(company)).Message);

        // One stock adjustment is enough to lock the currency; saved carries the current revision,
        // so the refusal is about the currency and not about staleness.
        s.Stock.Adjust(s.Request(s.Main, 1m));
        saved.Currency = "EUR";
        Assert.Equal("CurrencyLocked", Assert.Throws<InvalidOperationException>(() => companies.Save(saved)).Message);
        Assert.Equal("DZD", companies.Get().Currency);
    }
}
