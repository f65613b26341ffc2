/*
 * Builds each enterprise service straight on the workspace database, security and feature set, and
 * checks what Free allows. The chart of accounts must hold a required set of posting codes. Saving
 * notes, employees and branches throws LicenseProRequired. A G2 fiscal form draft has the field
 * names of the official PDF definition, with identity and book values filled in, and only its
 * preview is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almefen.Application.DTO;
using Almefen.Infrastructure.Reports;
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
        // Only accounts that accept postings and are not archived are compared; Assert.Subset
        // passes when every listed code is among them, so extra accounts do not fail the test.
        var posting = accounting.Accounts().Where(a => a.Posting && !a.Archived).Select(a => a.Code).ToArray();
        Assert.Subset(new HashSet<string>(posting), new HashSet<string> { "530", "512", "700", "411", "4457", "401", "600", "4456", "628",
            "218", "281", "404", "681", "462", "752", "652", "631", "635", "638", "438", "431", "442", "421", "425", "427", "120", "129" });
        var notes = new AccountingNotesRecord { Year = 2026, Policies = "Coût historique", Commitments = "", RelatedParties = "", Events = "", Other = "" };
        Assert.Equal("LicenseProRequired", Assert.Throws<UnauthorizedAccessException>(() => accounting.SaveNotes(notes)).Message);
    }

    [Fact]
    public void FreeLicenceListsEmployeesButRefusesToSaveOne()
    {
        using var w = new Workspace();
        // The HR service gets its own accounting service instance built on the same database and
        // security.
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

    [Fact]
    public void FiscalFormDraftListsTheFieldsOfItsFormAndPrefillsIdentityAndBooks()
    {
        using var w = new Workspace();
        var accounting = new AccountingService(w.Sqlite, w.Security, w.Features);
        // Preparing the draft is allowed on Free; the licence refusal is met only at preview.
        var draft = accounting.PrepareFiscalForm("G2", 2025);
        Assert.Equal(OfficialFiscalPdf.Fields("G2").Select(f => f.Name), draft.Fields.Select(f => f.Name));
        Assert.Equal("Société TEST", draft.Fields.Single(f => f.Name == "LegalName").Value);
        // Nothing has been booked in the fresh workspace, so this book total field is formatted as
        // 0.00.
        Assert.Equal("0.00", draft.Fields.Single(f => f.Name == "totalgnp").Value);
        // FiscalControls returns one result per check; the NIF check must be present and must not
        // pass.
        Assert.Contains(accounting.FiscalControls(draft), c => c.Code == "FiscalNifRequired" && !c.Passed);
        // Every field after the first page must come prefilled with a non-empty value.
        Assert.All(draft.Fields.Where(f => f.Page > 1), f => Assert.NotEmpty(f.Value));
        Assert.Equal("LicenseProRequired", Assert.Throws<UnauthorizedAccessException>(() => accounting.PreviewFiscalForm(draft)).Message);
    }
}
