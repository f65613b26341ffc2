using System;
using Almefen.Application.DTO;
using Almefen.Infrastructure.Repositories;
using Xunit;

namespace Almefen.Tests;

/// <summary>The enterprise modules read on the Free licence and refuse their writes.</summary>
public class EnterpriseTests
{
    [Fact]
    public void FreeLicenceReadsTheChartButRefusesAccountingWrites()
    {
        using var w = new Workspace();
        var accounting = new AccountingService(w.Sqlite, w.Security, w.Features);
        Assert.NotNull(accounting.Accounts());
        var notes = new AccountingNotesRecord { Year = 2026, Policies = "Coût historique", Commitments = "", RelatedParties = "", Events = "", Other = "" };
        Assert.Equal("LicenseProRequired", Assert.Throws<UnauthorizedAccessException>(() => accounting.SaveNotes(notes)).Message);
    }

    [Fact]
    public void FreeLicenceListsEmployeesButRefusesToSaveOne()
    {
        using var w = new Workspace();
        var hr = new HumanResourcesService(w.Sqlite, w.Security, w.Features, new AccountingService(w.Sqlite, w.Security, w.Features));
        Assert.Empty(hr.Employees());
        Assert.Equal("LicenseProRequired", Assert.Throws<UnauthorizedAccessException>(() =>
            hr.SaveEmployee(new EmployeeRecord { Code = "E-01", Name = "Salarié Test", LastName = "Salarié", FirstName = "Test", BirthDate = new DateTime(1990, 1, 1) })).Message);
    }

    [Fact]
    public void FreeLicenceListsBranchesButRefusesToSaveOne()
    {
        using var w = new Workspace();
        var organization = new OrganizationService(w.Sqlite, w.Security, w.Paths, w.Features);
        Assert.Empty(organization.Branches());
        Assert.Equal("LicenseProRequired", Assert.Throws<UnauthorizedAccessException>(() =>
            organization.SaveBranch(new BranchRecord { Code = "B-01", Name = "Agence Oran", Kind = "Agence", Address = "", Registration = "" })).Message);
    }
}
