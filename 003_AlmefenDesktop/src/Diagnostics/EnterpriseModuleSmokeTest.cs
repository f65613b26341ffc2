/*
 * Runs an end-to-end check of the enterprise modules against a live application composition and
 * writes its PDF, ZIP and PNG outputs into directory. It first seeds data through the services: it
 * imports and posts commercial accounting, then adds a branch, an employee with a contract, an
 * approved payroll rule and a validated payroll, a fixed asset, notes, an agenda item and company
 * identifiers. It then creates a second company with its own database, posts one entry there, and
 * saves and reviews a consolidation of both companies' snapshots. Finally it visits every route of
 * four shell modules, checks each page's state and its guard against overwriting drafts, and
 * captures a screenshot. Any failed check throws InvalidOperationException.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Almefen.Desktop.Composition; using Almefen.Desktop.ViewModels; using Almefen.Desktop.Views;
using Almefen.Application.DTO;
using Almefen.Application.Contracts;
using Almefen.Domain.Entities;
using Almefen.Infrastructure.Files;
using Almefen.Infrastructure.Repositories;
using Almefen.Infrastructure.Security;
using Almefen.Infrastructure.SQLite;
using Almefen.Infrastructure.SQLite.Migrations;
namespace Almefen.Desktop.Diagnostics;
internal static class EnterpriseModuleSmokeTest
{
    /// <summary>
    /// When requireCommercial is false, an import that brings in zero documents is accepted instead
    /// of throwing. Both the import and the entry listing cover January 1 of the current year
    /// through today.
    /// </summary>
    public static async Task RunAsync(MainWindow window, MainWindowViewModel shell, AppComposition app, string directory, bool requireCommercial = true)
    {
        var imported = app.Accounting.ImportCommercial(new(DateTime.Today.Year,1,1),DateTime.Today);
        if (requireCommercial && imported <= 0) throw new InvalidOperationException("Commercial accounting import did not import any documents.");
        // Only entries whose State is exactly "Draft" are posted, and each Post call passes the Id
        // and Revision read from this listing.
        foreach(var entry in app.Accounting.Entries(new(DateTime.Today.Year,1,1),DateTime.Today).Where(entry=>entry.State=="Draft"))
            app.Accounting.Post(entry.Id,entry.Revision);
        // The saved branch's Id is reused by the employee and the fixed asset below, so the branch
        // must be saved first.
        var branch = app.Organization.SaveBranch(new BranchRecord{Code="ALGER", Name="Agence Alger", Kind="Agence"});
        var employee = app.HumanResources.SaveEmployee(new EmployeeRecord {
            Code="RH001", Name="Salarié de vérification", LastName="TEST", FirstName="SALARIE", BirthDate=new(1990,1,1), NationalId="123456789012345678",
            SocialNumber="123456789012", Job="Responsable commercial", BranchId=branch.Id });
        app.HumanResources.SaveContract(new ContractRecord{EmployeeId=employee.Id,Start=new(DateTime.Today.Year,1,1),BaseSalary=60000});
        // The rule spans the whole current year, so the payroll calculated below for today's year
        // and month falls inside it. The approval is recorded against the revision returned by
        // SaveRule.
        var rule=app.HumanResources.SaveRule(new PayrollRule{From=new(DateTime.Today.Year,1,1),Until=new(DateTime.Today.Year,12,31)});
        app.HumanResources.RecordRuleApproval(rule.Id,rule.Revision,new PayrollReview{AccountantName="TEST automatisé",ProfessionalRegistration="TEST",Opinion="Avis simulé dans une base isolée",EvidenceName="test.txt",Evidence=Encoding.UTF8.GetBytes("TEST")});
        // Calculate builds the payroll, which is then saved and validated using the revision from
        // the save. Reassigning payroll means the PDF export receives the validated record.
        var payroll=app.HumanResources.SavePayroll(app.HumanResources.Calculate(new PayrollInput{EmployeeId=employee.Id,Year=DateTime.Today.Year,Month=DateTime.Today.Month,
            Rubrics=new(){new() {Name="Indemnité de transport",Amount=2000,Cotisable=false,Taxable=false}}}));
        payroll=app.HumanResources.ValidatePayroll(payroll.Id,payroll.Revision);
        EnterpriseExport.Payroll(payroll, Path.Combine(directory, "enterprise-payroll.pdf"));
        // The asset costs 120000 over Years=3, with both its acquired and in-service dates on
        // January 1; BookAsset is called with the saved Id.
        var asset=app.Accounting.SaveAsset(new FixedAssetRecord{Code="IMM001",Name="Matériel informatique",Cost=120000,Years=3,Acquired=new(DateTime.Today.Year,1,1),
            InService=new(DateTime.Today.Year,1,1),BranchId=branch.Id});
        app.Accounting.BookAsset(asset.Id);
        var notes=app.Accounting.Notes(DateTime.Today.Year);
        // Policies becomes one opening sentence followed by a second sentence repeated 35 times
        // with spaces between, so the notes PDF below receives a single very long cell.
        notes.Policies="Comptes établis en DZD. Les immobilisations sont amorties selon la méthode linéaire. "+string.Join(" ",Enumerable.Repeat("La direction vérifie les estimations et présente les informations significatives dans l’annexe.",35));
        app.Accounting.SaveNotes(notes);
        EnterpriseExport.Write(Path.Combine(directory,"enterprise-notes.pdf"),"Annexe aux états financiers",["Rubrique","Informations"],[["Méthodes comptables",notes.Policies]],pdf:true);
        app.Agenda.Save(new AgendaItem{Title="Réunion commerciale",Due=DateTime.Today.AddHours(15),Start=DateTime.Today.AddHours(14),
            ReminderAt=DateTime.Today.AddHours(13),Shared=true,Location="Agence Alger"});
        // The company record is read, two identifiers are overwritten, and the record is saved
        // back.
        var company=app.Company.Get(); company.NIF="123456789012345"; company.NIN="123456789012345678"; app.Company.Save(company);

        File.WriteAllBytes(Path.Combine(directory,"payroll-accountant-draft.zip"),app.HumanResources.PayrollReviewPackage());
        var companyB = app.Organization.CreateCompany("Société consolidation QA");
        // The second company's paths are rooted two levels above the installation directory. For
        // example, if InstallationDirectory is X/Y/Z, the root becomes X.
        var pathsB = new ApplicationPaths(Directory.GetParent(Directory.GetParent(app.Paths.InstallationDirectory)!.FullName)!.FullName,companyB.Id);
        // The directories are created before the connection factory and the migrator use them, and
        // the migrator initializes the new database with app.Version.
        pathsB.EnsureDirectories(); var factoryB = new SqliteConnectionFactory(pathsB);
        new DatabaseMigrator(factoryB,pathsB,app.Logger).Initialize(app.Version);
        // This seeds the second company and the admin/Test1234 credentials used by the login below
        // and by both snapshot captures.
        new CompanyRepository(factoryB,pathsB).Initialize(new() {
            Company=new() {LegalName="Société consolidation QA",Currency="DZD",CurrencyDecimals=2,
                TimeZoneId="W. Central Africa Standard Time",ActivityProfile="general"},
            Username="admin",DisplayName="Admin TEST",Password="Test1234"});
        // The security and accounting services are built on factoryB, so the entry below goes into
        // the second company's database. The session stays logged in only for Save and Post.
        var securityB=new SecurityService(factoryB,app.Features);
        if(!securityB.Login("admin","Test1234")) throw new InvalidOperationException("Consolidation QA login failed");
        var accountingB=new AccountingService(factoryB,securityB,app.Features);
        // The entry is balanced, with a debit of 100 on account 530 and a credit of 100 on account
        // 700.
        var postedB=accountingB.Save(new AccountingEntry{Date=DateTime.Today,Label="Écriture TEST",Lines=
            new(){new AccountingLine{Account="530",Debit=100},new AccountingLine{Account="700",Credit=100}}});
        accountingB.Post(postedB.Id,postedB.Revision); securityB.Logout();
        // Both snapshots cover the current year and are captured with the same admin/Test1234
        // credentials.
        var snapshotA=app.Organization.CaptureFinancialSnapshot(app.Organization.CurrentCompanyId,DateTime.Today.Year,"admin","Test1234");
        var snapshotB=app.Organization.CaptureFinancialSnapshot(companyB.Id,DateTime.Today.Year,"admin","Test1234");
        var contribution=app.Organization.SaveConsolidation(new ConsolidationRecord{Title="Consolidation TEST",Year=DateTime.Today.Year,
            SnapshotIds=new() {snapshotA.Id,snapshotB.Id},Notes="Intégration globale. Données fictives de contrôle."});
        // The review returns a new record, and its ArchiveId selects the files that are written
        // out.
        contribution=app.Organization.ReviewConsolidation(contribution.Id,contribution.Revision,new PayrollReview{
            AccountantName="TEST automatisé",ProfessionalRegistration="TEST",Opinion="Simulation exclusivement dans une base isolée",
            EvidenceName="test.txt",Evidence=Encoding.UTF8.GetBytes("TEST")});
        File.WriteAllBytes(Path.Combine(directory,"consolidation-reviewed-test.zip"),
            app.Organization.ConsolidationFiles(contribution.ArchiveId));

        // Only modules with these four ids are visited. Their routes are walked in module order,
        // then route order, and each route's screenshot is taken at the end of the loop body.
        foreach(var module in shell.Modules.Where(m=>new[]{"accounting","hr","organization","agenda"}.Contains(m.Id)))
            foreach(var route in module.Routes)
        {
            // Waiting for ApplicationIdle lets the navigation and page loading settle before the
            // page state is read.
            shell.NavigateCommand.Execute(route.Id);
            await Idle();
            if(shell.CurrentPage is FiscalFormPageViewModel fiscal)
            {
                // A fiscal page must already hold a draft, and its status must be CatalogSaved.
                if(fiscal.Draft is null||fiscal.Status!=Almefen.Desktop.Resources.Text.Get("CatalogSaved"))
                    throw new InvalidOperationException(route.Id+": "+fiscal.Status);
                var field=fiscal.Draft.Fields[0];
                // Re-preparing after an edit must leave the status at InventorySaveOrCancel and
                // keep the edited value. Otherwise the unsaved change would have been overwritten.
                var original=field.Value; field.Value=original+"TEST"; fiscal.PrepareCommand.Execute(null);
                if(fiscal.Status!=Almefen.Desktop.Resources.Text.Get("InventorySaveOrCancel")||field.Value!=original+"TEST")
                    throw new InvalidOperationException("Fiscal draft overwrite guard failed");
                // The original value is restored and prepared again before Check, and Check must
                // produce at least one control.
                field.Value=original; fiscal.PrepareCommand.Execute(null); fiscal.CheckCommand.Execute(null);
                if(fiscal.Controls.Count==0) throw new InvalidOperationException("Fiscal controls were not displayed");
                File.WriteAllBytes(Path.Combine(directory, "fiscal-accountant-draft.zip"),
                    app.Accounting.FiscalReviewPackage(fiscal.Draft));
            }
            if(shell.CurrentPage is CnasDeclarationPageViewModel cnas)
            {
                // Year is set before Prepare, and the prepared draft must list at least one
                // employee.
                cnas.Year=DateTime.Today.Year; cnas.PrepareCommand.Execute(null);
                if(cnas.Status!=Almefen.Desktop.Resources.Text.Get("CatalogSaved")||cnas.Draft.Employees.Count==0)
                    throw new InvalidOperationException(route.Id+": "+cnas.Status);
                var original=cnas.Draft.Centre;
                // This is the same overwrite guard as the fiscal page, exercised through the
                // Centre field.
                cnas.Draft.Centre="TEST"; cnas.PrepareCommand.Execute(null);
                if(cnas.Status!=Almefen.Desktop.Resources.Text.Get("InventorySaveOrCancel")||cnas.Draft.Centre!="TEST")
                    throw new InvalidOperationException("CNAS draft overwrite guard failed");
                // Centre is restored and prepared again, so the review package is built from the
                // original draft.
                cnas.Draft.Centre=original; cnas.PrepareCommand.Execute(null);
                File.WriteAllBytes(Path.Combine(directory, "cnas-accountant-draft.zip"),
                    app.HumanResources.CnasReviewPackage(cnas.Draft));
            }
            if(shell.CurrentPage is ConsolidationPageViewModel consolidation)
            {
                // The consolidation page must load with status CatalogSaved and list at least one
                // record.
                if(consolidation.Status!=Almefen.Desktop.Resources.Text.Get("CatalogSaved")||consolidation.Records.Count==0)
                    throw new InvalidOperationException(route.Id+": "+consolidation.Status);
                consolidation.Draft.Title="Consolidation brouillon UI TEST"; consolidation.Draft.Year=DateTime.Today.Year;
                // Every offered snapshot is selected before saving. Afterwards, Selected must be
                // the saved draft, and the draft's revision must be at least 1.
                foreach(var choice in consolidation.Snapshots) choice.Selected=true;
                consolidation.SaveCommand.Execute(null);
                if(consolidation.Selected is null||consolidation.Draft.Revision<1||
                    consolidation.Selected.Id!=consolidation.Draft.Id)
                    throw new InvalidOperationException("Saved consolidation selection lost");
                // First throws if no record has State "Reviewed". Calculating that record must
                // yield both balance and income rows.
                consolidation.Selected=consolidation.Records.First(r=>r.State=="Reviewed");
                consolidation.CalculateCommand.Execute(null);
                if(consolidation.Balance.Count==0||consolidation.Income.Count==0)
                    throw new InvalidOperationException("Consolidation statements missing");
            }
            // Accounting pages are checked only for a CatalogSaved status.
            if(shell.CurrentPage is AccountingPageViewModel accounting &&
                accounting.Status != Almefen.Desktop.Resources.Text.Get("CatalogSaved")) throw new InvalidOperationException(route.Id+": "+accounting.Status);
            if(shell.CurrentPage is HumanResourcesPageViewModel human)
            {
                if(human.Status!=Almefen.Desktop.Resources.Text.Get("CatalogSaved")) throw new InvalidOperationException(route.Id+": "+human.Status);
                // The first item, if any, is selected before the screenshot is taken.
                if(human.Items.Count>0) human.Selected=human.Items[0];
            }
            ((ScrollViewer)window.FindName("PageScroll")).ScrollToTop(); await Idle();
            // Slashes in the route id become dashes in the file name, so a route id a/b produces
            // enterprise-a-b.png.
            FirstRunSmokeTest.Capture(window,Path.Combine(directory,"enterprise-"+route.Id.Replace('/','-')+".png"));
        }
        // After the loop, the shell returns to dashboard/home and waits for idle before the
        // success message is logged.
        shell.NavigateCommand.Execute("dashboard/home"); await Idle();
        app.Logger.Information("Enterprise accounting, payroll, organization, calendar, shared tasks and PDF smoke test verified.");
    }
    /// <summary>
    /// Queues an empty action at ApplicationIdle priority. The returned task completes only after
    /// the dispatcher has run its higher-priority queued work, such as layout and rendering.
    /// </summary>
    private static Task Idle() => System.Windows.Application.Current.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ApplicationIdle).Task;
}
