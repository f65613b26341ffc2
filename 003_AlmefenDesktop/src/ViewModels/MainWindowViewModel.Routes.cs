/*
 * Connects navigation to the window. Navigate asks the navigation service to move, and its Changed
 * event clears the status message and calls UpdatePage. UpdatePage syncs the selected module and
 * route and builds the current page with protection applied.
 */
using System;
using System.Windows.Input;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Security;
using Almefen.Infrastructure.Security;

namespace Almefen.Desktop.ViewModels;

public sealed partial class MainWindowViewModel
{
    private void Navigate(string? route)
    {
        // The search box is cleared only when navigation succeeded.
        if (navigation.Navigate(route)) SearchQuery = string.Empty;
    }

    private void OnNavigationChanged(object? sender, EventArgs args)
    {
        Notify(string.Empty);
        UpdatePage();
    }

    private void UpdatePage()
    {
        // While this is true, the SelectedModule and SelectedRoute setters do not navigate, so the
        // updates below cannot start another navigation.
        synchronizing = true;
        try
        {
            SetProperty(ref selectedModule, catalog.Module(navigation.Current.ModuleId), nameof(SelectedModule));
            SetProperty(ref selectedRoute, navigation.Current, nameof(SelectedRoute));
            RaisePropertyChanged(nameof(ContextRoutes));
            RaisePropertyChanged(nameof(CurrentModuleTitle));
            CurrentPage = CreatePage(navigation.Current);
            SecurityAccess.Protect(CurrentPage);
            // Pages are cached and reused, so PreviewAction is reset on each RelayCommand property
            // before the preview step runs again.
            foreach (var property in CurrentPage!.GetType().GetProperties())
                if (typeof(ICommand).IsAssignableFrom(property.PropertyType) && property.GetValue(CurrentPage) is RelayCommand command) command.PreviewAction = null;
            // POS sales pages and the organization page pass named commands to ProPreview.Protect,
            // and other pages pass null.
            if (IsProPreview) ProPreview.Protect(CurrentPage, CurrentPage is SalesPageViewModel { IsPos: true } ? ["NewCommand", "OpenCommand"] : CurrentPage is OrganizationPageViewModel ? ["SwitchCompanyCommand"] : null);
            RaisePropertyChanged(nameof(IsProPreview));
            RaisePropertyChanged(nameof(CurrentPage));
            RaisePropertyChanged(nameof(CanGoBack));
        }
        finally
        {
            synchronizing = false;
        }
    }

    /// <summary>
    /// True when the current route belongs to a feature that is not enabled. Unlike RouteNeedsPro,
    /// it does not check purchase orders, stock transfers or stock tracking.
    /// </summary>
    public bool IsProPreview => features is not null
        && ((navigation.Current.ModuleId == "accounting" && !features.IsEnabled(Almefen.Domain.Enums.Feature.AccountingIntegration))
            || (navigation.Current.ModuleId == "hr" && !features.IsEnabled(Almefen.Domain.Enums.Feature.HumanResources))
            || (navigation.Current.Id == "agenda/shared" && !features.IsEnabled(Almefen.Domain.Enums.Feature.SharedAgenda))
            || (navigation.Current.ModuleId == "organization" && !features.IsEnabled(Almefen.Domain.Enums.Feature.Multicompany))
            || ((navigation.Current.Id == "sales/pos" || navigation.Current.ModuleId == "pos") && !features.IsEnabled(Almefen.Domain.Enums.Feature.PosOperation))
            || (navigation.Current.Id == "administration/audit" && !features.IsEnabled(Almefen.Domain.Enums.Feature.AuditTrail))
            || (navigation.Current.ModuleId == "reports" && FeaturePolicy.IsEssentialReport(Desktop.Navigation.ReportRoutes.Kind(navigation.Current.Id.Substring("reports/".Length))) == false && !features.IsEnabled(Almefen.Domain.Enums.Feature.AdvancedReports)));
}
