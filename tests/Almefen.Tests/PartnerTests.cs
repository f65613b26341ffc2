/*
 * Covers the partner repository. Codes are trimmed on save, the credit limit keeps two decimals
 * and search matches part of the name. Codes clash regardless of case within a partner kind, and a
 * credit limit with a third decimal is refused.
 */
using System;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Entities;
using Almefen.Infrastructure.Repositories;
using Xunit;

namespace Almefen.Tests;

public class PartnerTests
{
    [Fact]
    public void CustomerIsSavedWithItsCreditLimitAndFoundBySearch()
    {
        using var workspace = new Workspace();
        var partners = workspace.Secured<IPartnerRepository>(new PartnerRepository(workspace.Sqlite));
        // The code is padded with spaces, and the saved code comes back trimmed to C-001.
        var saved = partners.Save(new TradingPartner { Kind = PartnerKind.Customer, Code = " C-001 ", Name = "Client Alger", CreditLimit = 1500.25m, PaymentTermDays = 30 });
        Assert.Equal("C-001", saved.Code);
        Assert.Equal(1500.25m, partners.Get(PartnerKind.Customer, saved.Id).CreditLimit);
        // Alger appears only in the name, so search matches names and not only codes.
        Assert.Equal(1, partners.Search(PartnerKind.Customer, new PartnerFilter { Query = "Alger" }, new PageRequest(1, 20)).Total);
    }

    [Fact]
    public void DuplicateCodeAndExcessCurrencyPrecisionAreRefused()
    {
        using var workspace = new Workspace();
        var partners = workspace.Secured<IPartnerRepository>(new PartnerRepository(workspace.Sqlite));
        partners.Save(new TradingPartner { Kind = PartnerKind.Supplier, Code = "F-001", Name = "Fournisseur" });
        Assert.Equal("PartnerDuplicateCode", Assert.Throws<ArgumentException>(() => partners.Save(new TradingPartner { Kind = PartnerKind.Supplier, Code = "f-001", Name = "Autre" })).Message);
        // 1.005 has three decimals, one more than the 1500.25 accepted in the other test.
        Assert.Equal("PartnerCreditInvalid", Assert.Throws<ArgumentException>(() => partners.Save(new TradingPartner { Kind = PartnerKind.Supplier, Code = "F-002", Name = "Autre", CreditLimit = 1.005m })).Message);
    }
}
