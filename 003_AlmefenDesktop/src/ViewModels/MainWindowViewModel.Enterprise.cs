/*
 * Builds or reuses the page view model for a navigation route. CreatePage first refuses routes
 * whose permissions the current user lacks, then tries each module in turn. Most pages are cached
 * per route id, and partner and catalog lookup pages per kind, so unsaved edits survive leaving
 * and returning. Many cached pages are reloaded in the background on each visit.
 * HasUnsavedCatalogForms and HasBusyCatalogForms scan those caches and feed the guards given to
 * the organization, backup and updates pages.
 */
using System;
using System.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Security;
using Almefen.Desktop.Views;
using Almefen.Licensing;
using Almefen.Domain.Entities;
using Almefen.Domain.Enums;
using Almefen.Infrastructure.Security;

namespace Almefen.Desktop.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// True when any cached page reports IsDirty. Among stock pages only warehouse pages are
    /// checked, and among sales pages only the numbering page.
    /// </summary>
    public bool HasUnsavedCatalogForms => agendaPages.Values.Any(p => p.IsDirty) || enterprisePages.Values.Any(p => p.IsDirty) || printingPage?.IsDirty == true || backupPage?.IsDirty == true || securityPages.Values.Any(page => page.IsDirty) || financePages.Values.Any(page => page.IsDirty) || lookupPages.Values.Any(page => page.IsDirty) || stockPages.Values.OfType<WarehousePageViewModel>().Any(page => page.IsDirty) || salesPages.Values.OfType<SalesNumberingViewModel>().Any(page => page.IsDirty);
    /// <summary>
    /// True while the updates page, the license page, the backup page or any cached page is running
    /// work. It blocks logout, password change and notification refresh, and feeds the guards
    /// below.
    /// </summary>
    public bool HasBusyCatalogForms => Updates?.IsBusy == true || licensePage?.IsBusy == true || backupPage?.IsBusy == true || securityPages.Values.Any(page => page.IsBusy) || reportPages.Values.Any(page => page.IsBusy) || financePages.Values.Any(page => page.IsBusy) || lookupPages.Values.Any(page => page.IsBusy) || productsPage?.IsBusy == true || partnerPages.Values.Any(page => page.IsBusy) || stockPages.Values.Any(page => page.IsBusy) || salesPages.Values.Any(page => page.IsBusy);
    private PageViewModel? CreatePage(NavigationRoute route)
    {
        // When security is configured, a missing user or any missing permission for the route
        // yields a new denied page. This runs before the caches are read, so a cached page is not
        // returned unless the current user holds every permission for the route.
        if (security is not null && (security.Current is null || RoutePermissions.For(route).Any(p => !security.Has(p))))
            return new DeniedPageViewModel(route);
        // Agenda and enterprise pages are created once per route id and are not reloaded here on
        // later visits.
        if (agenda is not null && route.ModuleId == "agenda")
        {
            if (!agendaPages.TryGetValue(route.Id, out var page))
            {
                page = new AgendaPageViewModel(route, agenda, logger);
                agendaPages.Add(route.Id, page);
            }
            return page;
        }
        if ((route.ModuleId == "accounting" && accounting is not null)
            || (route.ModuleId == "hr" && humanResources is not null)
            || (route.ModuleId == "organization" && organization is not null))
        {
            if (!enterprisePages.TryGetValue(route.Id, out var page))
            {
                // Three route ids get dedicated pages, and the rest are picked by module. The
                // organization page receives a guard that returns true only when the company
                // editor and every cached form are neither dirty nor busy.
                page = route.Id == "organization/consolidation"
                    ? new ConsolidationPageViewModel(route, organization!, logger)
                    : route.Id == "accounting/fiscal"
                    ? new FiscalFormPageViewModel(route, accounting!, logger)
                    : route.Id == "hr/declarations"
                    ? new CnasDeclarationPageViewModel(route, humanResources!, logger)
                    : route.ModuleId == "accounting"
                    ? new AccountingPageViewModel(route, accounting!, logger, organization)
                    : route.ModuleId == "hr"
                    ? new HumanResourcesPageViewModel(route, humanResources!, logger, organization)
                    : new OrganizationPageViewModel(route, organization!, stockRepository, logger,
                        () => CompanyEditor?.IsDirty != true && !HasUnsavedCatalogForms && !HasBusyCatalogForms);
                enterprisePages.Add(route.Id, page);
            }
            return page;
        }
        // The license and printing pages are single instances, created on the first visit.
        if (license is not null && route.Id == "settings/license")
            return licensePage ??= new LicensePageViewModel(route, license, logger);
        if (printing is not null && route.Id == "settings/printing")
            return printingPage ??= new PrintingPageViewModel(route, printing, features!, logger);
        // These four route ids share SecurityPageViewModel, with one cached instance for each id.
        if (security is not null && (route.Id == "administration/users" || route.Id == "administration/permissions" || route.Id == "administration/audit" || route.Id == "settings/users"))
        {
            if (!securityPages.TryGetValue(route.Id, out var page))
            {
                page = new SecurityPageViewModel(route, security, logger);
                securityPages.Add(route.Id, page);
            }
            // The reload is started without awaiting, so the page is returned at once and fills in
            // when loading completes.
            _ = page.ReloadAsync();
            return page;
        }
        if (backup is not null && route.Id == "settings/backup")
        {
            // The page and its RestoreReady handler are created once, so the handler that restarts
            // the application after a restore is attached only once.
            if (backupPage is null)
            {
                backupPage = new BackupPageViewModel(route, backup, logger, false, () => CompanyEditor?.IsDirty != true && !HasBusyCatalogForms && !HasUnsavedCatalogForms);
                backupPage.RestoreReady += (_, _) => ((App)System.Windows.Application.Current).RestartAfterRestore();
            }
            _ = backupPage.ReloadAsync();
            return backupPage;
        }
        if (reportRepository is not null && route.ModuleId == "reports")
        {
            if (!reportPages.TryGetValue(route.Id, out var page))
            {
                // The kind comes from the route id after its "reports/" prefix, e.g.
                // "reports/sales" passes "sales". An id shorter than that prefix would make
                // Substring throw.
                var kind = ReportRoutes.Kind(route.Id.Substring("reports/".Length));
                page = new ReportPageViewModel(route, kind, reportRepository, logger, features);
                reportPages.Add(route.Id, page);
            }
            _ = page.ReloadAsync();
            return page;
        }
        // Customer and supplier routes ending in "/list" are excluded here and reach the partner
        // branch further down. Every other customer and supplier route becomes a finance page.
        if (financeRepository is not null && (route.ModuleId == "treasury" || route.ModuleId == "cash" || route.ModuleId == "expenses" || ((route.ModuleId == "customers" || route.ModuleId == "suppliers") && !route.Id.EndsWith("/list"))))
        {
            if (!financePages.TryGetValue(route.Id, out var page))
            {
                page = new FinancePageViewModel(route, financeRepository, logger);
                financePages.Add(route.Id, page);
            }
            _ = page.ReloadAsync();
            return page;
        }
        if (salesRepository is not null && (route.ModuleId == "sales" || route.ModuleId == "pos" || route.ModuleId == "purchases" || route.Id == "settings/numbering"))
        {
            if (!salesPages.TryGetValue(route.Id, out var page))
            {
                // Numbering settings and purchase prices have their own page types. Every other
                // route in this branch becomes a sales document page.
                if (route.Id == "settings/numbering") page = new SalesNumberingViewModel(route, salesRepository, stockRepository, logger);
                else if (route.Id == "purchases/prices") page = new PurchasePricesViewModel(route, salesRepository, stockRepository, logger);
                else
                {
                    // Both returns routes map to SalesReturn. Any other purchases route maps to
                    // SupplierInvoice, and anything left, such as an unlisted sales or pos route,
                    // maps to Invoice.
                    var kind = route.Id == "sales/quotes" ? SalesKind.Quote : route.Id == "sales/orders" ? SalesKind.SalesOrder : route.Id == "sales/deliveries" ? SalesKind.DeliveryNote : route.Id == "sales/credits" ? SalesKind.CreditNote : (route.Id == "sales/returns" || route.Id == "pos/returns") ? SalesKind.SalesReturn : route.Id == "purchases/orders" ? SalesKind.PurchaseOrder : route.Id == "purchases/receipts" ? SalesKind.GoodsReceipt : route.Id == "purchases/credits" ? SalesKind.SupplierCreditNote : route.Id == "purchases/returns" ? SalesKind.PurchaseReturn : route.ModuleId == "purchases" ? SalesKind.SupplierInvoice : SalesKind.Invoice;
                    // The payment dialog delegate is supplied only when a finance repository
                    // exists; otherwise null is passed.
                    page = new SalesPageViewModel(route, kind, salesRepository, stockRepository, logger, salesDialogs, financeRepository is null ? null : new FinanceDialogs(financeRepository, logger).Pay);
                }
                salesPages.Add(route.Id, page);
            }
            _ = page.ReloadAsync();
            return page;
        }
        if (stockRepository is not null && route.ModuleId == "stock")
        {
            if (!stockPages.TryGetValue(route.Id, out var page))
            {
                // Warehouses, tracking and inventory have their own page types, and any other
                // stock route gets the general stock page.
                page = route.Id == "stock/warehouses"
                    ? new WarehousePageViewModel(route, stockRepository, logger)
                    : route.Id == "stock/tracking"
                    ? new StockTrackingPageViewModel(route, stockRepository, logger, stockDialogs)
                    : route.Id == "stock/inventory"
                        ? new InventoryPageViewModel(route, stockRepository, logger, stockDialogs)
                        : new StockPageViewModel(route, stockRepository, logger, stockDialogs);
                stockPages.Add(route.Id, page);
            }
            _ = page.ReloadAsync();
            return page;
        }
        if (partnerRepository is not null && (route.Id == "customers/list" || route.Id == "suppliers/list"))
        {
            var kind = route.ModuleId == "customers" ? PartnerKind.Customer : PartnerKind.Supplier;
            // Pages are cached by partner kind, taken from the module: customers/list gives
            // Customer and suppliers/list gives Supplier.
            if (!partnerPages.TryGetValue(kind, out var page))
            {
                page = new PartnerPageViewModel(route, kind, partnerRepository, logger, partnerDialogs);
                partnerPages.Add(kind, page);
            }
            _ = page.ReloadAsync();
            return page;
        }
        if (route.ModuleId == "products" && catalogRepository is not null)
        {
            if (route.Id == "products/list")
            {
                // The product list is a single instance, and other product routes go to lookup
                // pages.
                productsPage ??= new ProductCatalogPageViewModel(route, catalogRepository, logger, catalogDialogs);
                _ = productsPage.ReloadAsync();
                return productsPage;
            }
            // Categories, units and brands map to their lookup kinds, and any other product route
            // falls back to AttributeDefinition. Lookup pages are cached by kind.
            var kind = route.Id == "products/categories" ? CatalogLookupKind.Category : route.Id == "products/units" ? CatalogLookupKind.Unit : route.Id == "products/brands" ? CatalogLookupKind.Brand : CatalogLookupKind.AttributeDefinition;
            if (!lookupPages.TryGetValue(kind, out var page))
            {
                page = new CatalogLookupPageViewModel(route, kind, catalogRepository, logger);
                lookupPages.Add(kind, page);
            }
            _ = page.ReloadAsync();
            return page;
        }
        // Remaining routes build a fresh page on each call, except updates, which GetUpdates
        // caches, and the company editor passed to the constructor. The language page needs
        // preferences and the company page needs an editor. Without them, as for any unknown
        // route, a pending page is shown.
        return route.Id switch
        {
            "dashboard/home" => new DashboardPageViewModel(route, NavigateCommand),
            "settings/language" when preferences is not null => new LanguagePageViewModel(route, preferences, logger),
            "settings/interface" => new InterfacePageViewModel(route, SetThemeCommand),
            "settings/updates" => GetUpdates(),
            "settings/about" => new AboutPageViewModel(route, VersionLabel, WorkspacePath),
            "settings/company" => (PageViewModel?)CompanyEditor ?? new PendingPageViewModel(route, NavigateCommand),
            _ => new PendingPageViewModel(route, NavigateCommand)
        };
    }

    /// <summary>
    /// Set once by GetUpdates and kept for the view model's lifetime; HasBusyCatalogForms reads it.
    /// </summary>
    public UpdatesPageViewModel? Updates { get; private set; }

    /// <summary>
    /// Creates the updates page on the first call and raises the change so bindings pick it up. Its
    /// guard allows work only when EditSettings is held, or security is not configured, and no form
    /// is dirty or busy.
    /// </summary>
    public UpdatesPageViewModel GetUpdates()
    {
        if (Updates is null)
        {
            Updates = new UpdatesPageViewModel(catalog.Find("settings/updates"), installedVersion, WorkspacePath, logger,
                () => (security is null || security.Has("EditSettings"))
                    && CompanyEditor?.IsDirty != true
                    && !HasUnsavedCatalogForms
                    && !HasBusyCatalogForms);
            RaisePropertyChanged(nameof(Updates));
        }
        return Updates;
    }
}
