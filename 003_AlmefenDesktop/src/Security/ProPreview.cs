/*
 * Gives a Basic Pro preview: Show displays an information box with localized upgrade text, and
 * Protect uses reflection to walk a view model's command properties, giving every RelayCommand
 * whose property name is not allowed a preview action that shows that box. RoutePermissions maps a
 * navigation route to the permission names tied to it. It chooses first by module id and then by
 * the full route id. The two types share no state.
 */
using Almefen.Desktop.Commands;
using Almefen.Desktop.Resources;
using Almefen.Desktop.ViewModels;
using Almefen.Infrastructure.Security;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Almefen.Desktop.Security;

/// <summary>Shared Basic Pro preview behaviour for commands and selectors.</summary>
public static class ProPreview
{
    /// <summary>
    /// Title and body both come from Text.Get, so they follow the current resource language. With a
    /// single OK button, the result needs no check.
    /// </summary>
    public static void Show()
    {
        MessageBox.Show(Text.Get("LicenseUpgradeDescription"), Text.Get("LicenseProRequired"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Command values are read once, at call time, so call this after the model assigns its
    /// commands; a command set later gets no preview action. Names in extraAllowed are added to the
    /// built-in list, and null adds nothing.
    /// </summary>
    public static void Protect(object model, string[] extraAllowed = null)
    {
        var allowed = new[] { "SearchCommand", "RefreshCommand", "NextCommand", "PreviousCommand", "ReloadCommand",
            "ResetCommand", "ClearCommand", "FilterCommand", "PresetCommand", "PreviousMonthCommand",
            "NextMonthCommand", "TodayCommand", "SelectDayCommand", "SnoozeCommand" }
            .Concat(extraAllowed ?? new string[0]);
        // Indexers are skipped because GetValue without index arguments cannot read them. Only
        // properties whose declared type is ICommand or implements it are examined.
        foreach (var property in model.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0 &&
            typeof(System.Windows.Input.ICommand).IsAssignableFrom(p.PropertyType)))
        {
            if (allowed.Contains(property.Name))
                continue;
            // A null value or another ICommand implementation fails this pattern and is left
            // unchanged. The assigned lambda ignores the command parameter.
            if (property.GetValue(model) is RelayCommand command)
                command.PreviewAction = _ => Show();
        }
    }
}

/// <summary>
/// Routes of one module can differ: hr/payroll yields ViewHR and ManagePayroll, while any other hr
/// route yields ViewHR alone.
/// </summary>
internal static class RoutePermissions
{
    public static System.Collections.Generic.IReadOnlyList<string> For(Navigation.NavigationRoute route)
    {
        switch (route.ModuleId)
        {
            case "agenda":
                return route.Id == "agenda/shared"
                    ? new[] { "ViewSharedAgenda" }
                    : new string[0];
            case "accounting":
                return new[] { "ViewAccounting" };
            case "hr":
                return route.Id == "hr/payroll" || route.Id == "hr/rules" || route.Id == "hr/declarations"
                    ? new[] { "ViewHR", "ManagePayroll" }
                    : new[] { "ViewHR" };
            case "organization":
                return route.Id == "organization/consolidation"
                    ? new[] { "ViewOrganization", "ViewAccounting" }
                    : new[] { "ViewOrganization" };
            case "dashboard": return new string[0];
            case "products": return new[] { "ViewCatalog" };
            case "pos": return new[] { "ViewSales", "CreateSale" };
            case "sales":
                return route.Id == "sales/new" || route.Id == "sales/pos"
                    ? new[] { "ViewSales", "CreateSale" }
                    : new[] { "ViewSales" };
            case "purchases": return new[] { "ViewPurchases", "ViewPurchasePrice" };
            case "stock": return new[] { "ViewStock" };
            case "customers":
                return route.Id == "customers/list" ? new[] { "ViewCustomers" } : new[] { "ViewCustomers", "ViewFinance" };
            case "suppliers":
                return route.Id == "suppliers/list" ? new[] { "ViewSuppliers" } : new[] { "ViewSuppliers", "ViewFinance" };
            case "treasury":
                if (route.Id == "treasury/customer-payments" || route.Id == "treasury/receivables")
                    return new[] { "ViewFinance", "ViewCustomers" };
                if (route.Id == "treasury/supplier-payments" || route.Id == "treasury/payables")
                    return new[] { "ViewFinance", "ViewSuppliers" };
                return new[] { "ViewFinance" };
            case "expenses": case "cash": return new[] { "ViewFinance" };
            case "reports":
                // Substring(8) drops the eight-character reports/ prefix, so reports/stock passes
                // stock to ReportRoutes.Kind. An Id shorter than eight characters throws
                // ArgumentOutOfRangeException.
                return RepositoryPolicy.Permissions(typeof(Application.Contracts.IReportRepository), nameof(Application.Contracts.IReportRepository.Run), Navigation.ReportRoutes.Kind(route.Id.Substring(8)));
            case "administration":
                return new[] { route.Id == "administration/audit" ? "ViewAudit"
                    : route.Id == "administration/diagnostics" ? "EditSettings" : "ManageUsers" };
            case "settings":
                if (route.Id == "settings/backup") return new[] { "RestoreBackup" };
                return route.Id == "settings/interface" || route.Id == "settings/about"
                        || route.Id == "settings/language"
                    ? new string[0] : new[] { route.Id == "settings/users" ? "ManageUsers" : "EditSettings" };
            // Any module not listed above falls back to EditSettings rather than an empty list.
            default: return new[] { "EditSettings" };
        }
    }
}
