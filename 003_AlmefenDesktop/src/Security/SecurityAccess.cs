/*
 * Gates UI flags and commands on permissions answered by a replaceable security service. Each
 * answer is cached per permission name until Invalidate. Has permits everything while no service
 * is set; otherwise it asks the service at most once per name between invalidations. Setting
 * Service calls Invalidate, which clears the cache and notifies bindings, listeners and WPF
 * command requery. Protect inspects a view model's command properties and, for each RelayCommand
 * that matches a rule, installs a PermissionCheck that calls Has whenever it is evaluated, so
 * later invalidations take effect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Almefen.Application.Contracts;

namespace Almefen.Desktop.Security;

public sealed class SecurityAccess : INotifyPropertyChanged
{
    /// <summary>
    /// This shared instance is the binding source for the Can* flags. The static Invalidate raises
    /// its PropertyChanged event.
    /// </summary>
    public static SecurityAccess Instance { get; } = new();
    public static BooleanToVisibilityConverter VisibilityConverter { get; } = new();
    private static ISecurityService? service;
    public static ISecurityService? Service
    {
        get => service;
        // Any assignment, including null, clears cached answers and refreshes everything that
        // depends on them.
        set { service = value; Invalidate(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public static event EventHandler? Changed;
    public static void Invalidate()
    {
        lock (cache) cache.Clear();
        // An empty property name tells WPF that every property changed, so each Can* binding reads
        // Has again.
        Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs(string.Empty));
        Changed?.Invoke(Instance, EventArgs.Empty);
        // This makes WPF re-query CanExecute, so installed PermissionCheck delegates run again
        // against the fresh cache.
        CommandManager.InvalidateRequerySuggested();
    }
    public static bool Has(string permission)
    {
        if (service is null) return true;
        lock (cache)
        {
            // The lookup, the service call and the store all happen under one lock, so two callers
            // cannot both query the service for the same uncached name. The service call runs
            // while the lock is held.
            if (cache.TryGetValue(permission, out var cached)) return cached;
            var value = service.Has(permission);
            cache[permission] = value;
            return value;
        }
    }
    public bool CanViewPurchasePrice => Has("ViewPurchasePrice");
    public bool CanChangeSalePrice => Has("ChangeSalePrice");
    public bool CanApplyDiscount => Has("ApplyDiscount");
    public bool CanManageStock => Has("ManageStock");
    public bool CanExportReports => Has("ExportReports");

    private static readonly Dictionary<string, bool> cache = new();

    /// <summary>
    /// Commands are read at call time, so Protect must run after the model has assigned them. Rules
    /// run in order, and a later match overwrites required. Mode flags such as Kind, IsPurchase or
    /// IsFirstRun are read once here, and the chosen permission stays fixed even if the flag
    /// changes later.
    /// </summary>
    public static void Protect(object model)
    {
        if (model is null) return;
        var pageName = model.GetType().Name;
        // Indexed properties are skipped because GetValue without index arguments cannot read
        // them.
        foreach (var property in model.GetType().GetProperties()
                     .Where(p => p.GetIndexParameters().Length == 0 &&
                                 typeof(ICommand).IsAssignableFrom(p.PropertyType)))
        {
            // Commands that are not RelayCommand are left untouched.
            if (property.GetValue(model) is not Commands.RelayCommand command) continue;
            var name = property.Name;
            string? required = null;
            if (model is ViewModels.ReportPageViewModel && new[] { "CsvCommand", "ExcelCommand", "PdfCommand", "PreviewCommand" }.Contains(name))
                required = "ExportReports";
            // This matches by substring of the class name, so any view model whose name contains
            // "Catalog" is covered.
            if ((pageName.Contains("Catalog") || pageName == "ProductEditorViewModel") &&
                new[] { "NewCommand", "EditCommand", "SaveCommand", "ArchiveCommand", "ImportCommand", "ConfirmCommand" }.Contains(name))
                required = "ManageCatalog";
            if ((pageName.Contains("Stock") || pageName.Contains("Inventory") ||
                 pageName == "WarehousePageViewModel") &&
                new[] { "AdjustCommand", "TransferCommand", "ReverseCommand", "SaveCommand", "NewCommand", "EditCommand",
                    "StartCommand", "ValidateCommand", "CancelSessionCommand", "SaveCountCommand",
                    "NewLotCommand", "NewSerialCommand", "EditLotCommand", "EditSerialCommand" }.Contains(name))
                required = "ManageStock";
            if (name == "SavePolicyCommand" && pageName == "WarehousePageViewModel")
                required = "EditSettings";
            // The mode flags are checked in priority order: IsLookup, then IsExpenses, then
            // IsSessions or IsCash. Any other mode falls to ManagePayments.
            if (model is ViewModels.FinancePageViewModel f &&
                new[] { "NewCommand", "EditCommand", "ReverseCommand", "CloseCommand", "SaveCommand" }.Contains(name))
                required = f.IsLookup ? "EditSettings" : f.IsExpenses ? "ManageExpenses" :
                    f.IsSessions || f.IsCash ? "ManageCash" : "ManagePayments";
            if (model is ViewModels.SalesPageViewModel s)
            {
                if (new[] { "NewCommand", "ConvertCommand", "ReturnCommand" }.Contains(name))
                    required = Application.DTO.DocumentKinds.IsPurchase(s.Kind) ? "ManagePurchases" : "CreateSale";
                if (name == "CancelCommand")
                    required = Application.DTO.DocumentKinds.IsPurchase(s.Kind) ? "ManagePurchases" : "CancelSale";
                if (name == "PayCommand") required = "ManagePayments";
            }
            // The document state is read when the check runs, not when Protect runs. A purchase
            // needs ManagePurchases, plus DeleteDocument when the selection is a draft; with no
            // selection, ManagePurchases alone is enough. A sale needs DeleteDocument for a draft
            // and CancelSale otherwise. The continue skips the generic check below.
            if (model is ViewModels.SalesPageViewModel cancelPage && name == "CancelCommand")
            {
                command.PermissionCheck = _ => Application.DTO.DocumentKinds.IsPurchase(cancelPage.Kind)
                    ? Has("ManagePurchases") && (cancelPage.Selected?.Document.State is not Domain.Enums.DocumentState.Draft
                        || Has("DeleteDocument"))
                    : Has(cancelPage.Selected?.Document.State == Domain.Enums.DocumentState.Draft
                        ? "DeleteDocument" : "CancelSale");
                continue;
            }
            if (model is ViewModels.SalesEditorViewModel salesEditor)
            {
                if (name is "SaveCommand" or "ValidateCommand")
                    required = salesEditor.IsPurchase ? "ManagePurchases" : "CreateSale";
                if (name == "PayCommand") required = "ManagePayments";
            }
            if (model is ViewModels.SalesConversionViewModel conversion && name == "SaveCommand")
                required = Application.DTO.DocumentKinds.IsPurchase(conversion.Target) ? "ManagePurchases" : "CreateSale";
            // In first-run mode these commands match no rule here and keep whatever check they
            // already had.
            if (model is ViewModels.BackupPageViewModel backup &&
                !backup.IsFirstRun && new[] { "CreateCommand", "InspectCommand", "RestoreCommand" }.Contains(name))
                required = "RestoreBackup";
            if (model is ViewModels.BackupPageViewModel backupSettings &&
                !backupSettings.IsFirstRun && name == "SaveCommand")
                required = "EditSettings";
            if ((pageName == "SalesNumberingViewModel" || pageName == "CompanyEditorViewModel") &&
                name == "SaveCommand") required = "EditSettings";
            if (model is ViewModels.PartnerPageViewModel p && new[] { "NewCommand", "ArchiveCommand" }.Contains(name))
                required = p.Route.ModuleId == "suppliers" ? "ManageSuppliers" : "ManageCustomers";
            if (model is ViewModels.PartnerEditorViewModel pe && name == "SaveCommand")
                required = pe.Kind == Domain.Entities.PartnerKind.Supplier ? "ManageSuppliers" : "ManageCustomers";
            if (model is ViewModels.AccountingPageViewModel && new[] { "SaveCommand", "PostCommand", "ReverseCommand", "SaveAccountCommand", "ImportCommand" }.Contains(name))
                required = "ManageAccounting";
            if (model is ViewModels.AccountingPageViewModel && name == "MatchCommand")
                required = "ManageAccounting";
            if (model is ViewModels.AccountingPageViewModel && new[] { "SaveAssetCommand", "BookAssetCommand", "DepreciateCommand", "DisposeAssetCommand", "SaveNotesCommand",
                    "CreateBankCommand", "ImportBankCsvCommand", "SaveBankStatementCommand", "MatchBankCommand", "UnmatchBankCommand", "FinalizeBankCommand" }.Contains(name))
                required = "ManageAccounting";
            if (model is ViewModels.AccountingPageViewModel && name == "CloseYearCommand") required = "CloseAccounting";
            if (model is ViewModels.AccountingPageViewModel && (name == "CsvCommand" || name == "PdfCommand")) required = "ExportReports";
            if (model is ViewModels.HumanResourcesPageViewModel hr)
            {
                if (name == "SaveCommand") required = hr.IsPayroll || hr.IsRules ? "ManagePayroll" : "ManageHR";
                if (new[] { "ValidateCommand", "ReverseCommand", "CalculateCommand", "PdfCommand", "AttendanceCommand", "RecordRuleOpinionCommand", "AttachRuleOpinionCommand", "ExportRuleOpinionCommand" }.Contains(name)) required = "ManagePayroll";
                if (name is "CsvCommand" or "ExportRuleReviewPackageCommand") required = "ExportReports";
            }
            // Export commands need ExportReports, viewing commands need both View permissions, and
            // every other name needs both Manage permissions. This sets a delegate directly rather
            // than required, so it stays unless a later rule assigns required.
            if (model is ViewModels.ConsolidationPageViewModel)
                command.PermissionCheck = _ => name switch
                {
                    "ExportArchiveCommand" or "PdfBalanceCommand" or "PdfIncomeCommand" or "CsvBalanceCommand" or "CsvIncomeCommand"
                        => Has("ExportReports"),
                    "SearchCommand" or "CalculateCommand" or "NewCommand" or "ResetCommand"
                        => Has("ViewAccounting") && Has("ViewOrganization"),
                    _ => Has("ManageOrganization") && Has("ManageAccounting")
                };
            // Every command on this page gets a permission. The three export-style names need
            // ExportReports and all others need ManageAccounting.
            if (model is ViewModels.FiscalFormPageViewModel)
                required = name is "ExportArchiveCommand" or "PreviewCommand" or "ReviewPackageCommand" ? "ExportReports" : "ManageAccounting";
            if (model is ViewModels.CnasDeclarationPageViewModel)
                required = name is "ExportArchiveCommand" or "CsvCommand" or "ReviewPackageCommand" ? "ExportReports" : "ManagePayroll";
            if (model is ViewModels.OrganizationPageViewModel && new[] { "SaveCommand", "CreateCompanyCommand", "SwitchCompanyCommand" }.Contains(name))
                required = "ManageOrganization";
            // Commands that matched no rule keep their existing PermissionCheck.
            if (required is null) continue;
            var permission = required;
            // Has runs at each evaluation, so cached answers and Invalidate apply. The command
            // parameter is ignored.
            command.PermissionCheck = _ => Has(permission);
        }
    }
}
