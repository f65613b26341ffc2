/*
 * Decides which routes need features the current license lacks and marks those routes and their
 * modules as Pro-locked for the navigation menu. Whenever the license service raises Changed, it
 * repeats the marking and rebuilds the current page.
 */
namespace Almefen.Desktop.ViewModels;

using Almefen.Application.Contracts;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Security;
using Almefen.Desktop.Themes;
using Almefen.Desktop.Views;
using Almefen.Domain.Enums;
using Almefen.Infrastructure.Security;
using Almefen.Licensing;
using System;
using System.Linq;

public sealed partial class MainWindowViewModel
{
    public string ProPreviewMessage => Text.Get("LicenseUpgradeDescription");

    private bool RouteNeedsPro(NavigationRoute route)
    {
        // Without a feature service nothing is locked.
        if (features is null) return false;
        if (route.ModuleId == "accounting") return !features.IsEnabled(Feature.AccountingIntegration);
        if (route.ModuleId == "hr") return !features.IsEnabled(Feature.HumanResources);
        if (route.ModuleId == "organization") return !features.IsEnabled(Feature.Multicompany);
        if (route.Id == "agenda/shared") return !features.IsEnabled(Feature.SharedAgenda);
        if (route.ModuleId == "pos" || route.Id == "sales/pos") return !features.IsEnabled(Feature.PosOperation);
        if (route.Id == "administration/audit") return !features.IsEnabled(Feature.AuditTrail);
        // Essential reports stay open, and other reports need AdvancedReports.
        if (route.ModuleId == "reports") return !FeaturePolicy.IsEssentialReport(ReportRoutes.Kind(route.Id.Substring("reports/".Length))) && !features.IsEnabled(Feature.AdvancedReports);
        if (route.Id == "purchases/orders") return !features.IsEnabled(Feature.PurchaseOrders);
        if (route.Id == "stock/transfers") return !features.IsEnabled(Feature.StockTransfers);
        // Stock tracking needs both the batch and the minimum-stock features, so lacking either
        // locks it. Any other route is open.
        return route.Id == "stock/tracking"
            && (!features.IsEnabled(Feature.StockBatches)
                || !features.IsEnabled(Feature.MinimumStockTracking));
    }

    private void RefreshLicenseIndicators()
    {
        foreach (var module in Modules)
        {
            foreach (var route in module.Routes) route.IsProLocked = RouteNeedsPro(route);
            // A module is marked as soon as one of its routes is.
            module.IsProLocked = module.Routes.Any(route => route.IsProLocked);
        }
    }

    private void LicenseChanged(object? sender, EventArgs args)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Changed may arrive off the UI thread. In that case the handler re-posts itself to the
        // dispatcher, so the flags and the page are updated on that thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => LicenseChanged(sender, args)));
            return;
        }
        RefreshLicenseIndicators();
        UpdatePage();
    }

}
