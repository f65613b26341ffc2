/*
 * Main window view model: stores the optional services, creates the route catalog and navigation
 * service, and exposes the commands, labels, search and theme state the window binds to. Only
 * themes and logger are required, and routes whose service is missing end in the fallback of
 * CreatePage. The constructor wires all commands, subscribes to navigation, license and security
 * changes, and ends with UpdatePage, so a current page exists once construction finishes. Dispose
 * resets notifications and removes those subscriptions. The refresh, new and save toolbar commands
 * forward to whatever page is current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Security;
using Almefen.Desktop.Themes;
using Almefen.Desktop.Views;
using Almefen.Domain.Entities;
using Almefen.Licensing;

namespace Almefen.Desktop.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Fixed route catalog created in the constructor; navigation and search both read from it.
    /// </summary>
    private readonly NavigationCatalog catalog;
    private readonly ISecurityService? security;
    private readonly IBackupService? backup;
    private readonly LicenseService? license;
    private readonly IFeatureService? features;
    /// <summary>
    /// Single-instance page built by CreatePage on first visit. Like printingPage, backupPage and
    /// productsPage, it is then reused.
    /// </summary>
    private LicensePageViewModel? licensePage;
    private readonly IInterfacePreferencesStore? preferences;
    private readonly IAgendaService? agenda;
    private readonly IAccountingService? accounting;
    private readonly IHumanResourcesService? humanResources;
    private readonly IOrganizationService? organization;
    private readonly IPrintingService? printing;
    private PrintingPageViewModel? printingPage;
    /// <summary>
    /// Raw version string handed to the updates page; VersionLabel holds the formatted text.
    /// </summary>
    private string installedVersion;
    private BackupPageViewModel? backupPage;
    /// <summary>
    /// The user whose name UserLabel shows. It is set at construction and on each security change.
    /// </summary>
    private UserAccount? authenticatedUser;
    private readonly NavigationService navigation;
    private readonly ThemeService themes;
    private readonly IAppLogger logger;
    private NavigationModule selectedModule = null!;
    private NavigationRoute selectedRoute = null!;
    /// <summary>
    /// Set by UpdatePage while it writes the selection, so the selection setters do not navigate
    /// again.
    /// </summary>
    private bool synchronizing;
    private readonly ICatalogRepository? catalogRepository;
    private readonly ICatalogDialogs? catalogDialogs;
    private ProductCatalogPageViewModel? productsPage;
    private readonly IPartnerRepository? partnerRepository;
    private readonly IPartnerDialogs? partnerDialogs;
    private readonly IStockRepository? stockRepository;
    private readonly IStockDialogs? stockDialogs;
    private readonly IReportRepository? reportRepository;
    private readonly IFinanceRepository? financeRepository;
    private readonly ISalesRepository? salesRepository;
    private readonly ISalesDialogs? salesDialogs;
    private string searchQuery = string.Empty;

    /// <summary>
    /// Page caches filled by CreatePage. Nothing here clears them, so pages and their unsaved edits
    /// live as long as the view model.
    /// </summary>
    private readonly Dictionary<string, AgendaPageViewModel> agendaPages = new();
    private readonly Dictionary<string, EnterprisePageViewModel> enterprisePages = new();
    private readonly Dictionary<string, SecurityPageViewModel> securityPages = new();
    private readonly Dictionary<CatalogLookupKind, CatalogLookupPageViewModel> lookupPages = new();
    private readonly Dictionary<PartnerKind, PartnerPageViewModel> partnerPages = new();
    private readonly Dictionary<string, StockPageBase> stockPages = new();
    private readonly Dictionary<string, ReportPageViewModel> reportPages = new();
    private readonly Dictionary<string, FinancePageViewModel> financePages = new();
    private readonly Dictionary<string, SalesPageBase> salesPages = new();

    public MainWindowViewModel(string version, string workspacePath, ThemeService themes, IAppLogger logger,
        CompanyEditorViewModel? companyEditor = null, ICatalogRepository? catalogRepository = null, ICatalogDialogs? catalogDialogs = null,
        IPartnerRepository? partnerRepository = null, IPartnerDialogs? partnerDialogs = null, IStockRepository? stockRepository = null,
        IStockDialogs? stockDialogs = null, ISalesRepository? salesRepository = null, ISalesDialogs? salesDialogs = null,
        IFinanceRepository? financeRepository = null, IReportRepository? reportRepository = null, ISecurityService? security = null,
        IBackupService? backup = null, LicenseService? license = null, IFeatureService? features = null, IPrintingService? printing = null,
        IInterfacePreferencesStore? preferences = null, IAgendaService? agenda = null, IAccountingService? accounting = null,
        IHumanResourcesService? humanResources = null, IOrganizationService? organization = null, INotificationService? notifications = null)
    {
        // A null notification service is accepted, and RefreshNotificationsAsync then returns
        // without doing anything.
        InitializeNotifications(notifications!);
        this.security = security;
        authenticatedUser = security?.Current;
        this.backup = backup;
        this.license = license;
        this.features = features;
        this.agenda = agenda;
        this.accounting = accounting;
        this.humanResources = humanResources;
        this.organization = organization;
        this.printing = printing;
        this.preferences = preferences;
        // The subscription is removed again in Dispose.
        SecurityAccess.Changed += SecurityChanged;
        // Logout closes the main window. Both account commands need security configured and no
        // busy form.
        LogoutCommand = new RelayCommand(_ => System.Windows.Application.Current.MainWindow.Close(),
            _ => security is not null && !HasBusyCatalogForms);
        PasswordCommand = new RelayCommand(_ =>
            new PasswordWindow(security, logger) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog(),
            _ => security is not null && !HasBusyCatalogForms);
        // themes and logger are the only required services, and a null for either throws
        // ArgumentNullException.
        this.themes = themes ?? throw new ArgumentNullException(nameof(themes));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        CompanyEditor = companyEditor;
        this.catalogRepository = catalogRepository;
        this.catalogDialogs = catalogDialogs;
        this.partnerRepository = partnerRepository;
        this.partnerDialogs = partnerDialogs;
        this.stockRepository = stockRepository;
        this.stockDialogs = stockDialogs;
        this.reportRepository = reportRepository;
        this.financeRepository = financeRepository;
        this.salesRepository = salesRepository;
        this.salesDialogs = salesDialogs;
        VersionLabel = string.Format(Text.Get("VersionLabel"), version);
        installedVersion = version;
        WorkspacePath = workspacePath;
        catalog = new NavigationCatalog();
        navigation = new NavigationService(catalog);
        // SearchResults starts as the full module list until a query is typed.
        SearchResults = Modules;

        NavigateCommand = new RelayCommand(parameter => Navigate(parameter as string),
            parameter => catalog.Find(parameter as string) is not null);
        NavigateModuleCommand = new RelayCommand(parameter => Navigate((parameter as NavigationModule)?.DefaultRoute),
            parameter => parameter is NavigationModule);
        BackCommand = new RelayCommand(_ => navigation.Back(), _ => CanGoBack);
        // Escape first clears an open search, and only otherwise goes back.
        EscapeCommand = new RelayCommand(_ =>
        {
            if (IsSearchOpen)
            {
                SearchQuery = string.Empty;
                return;
            }
            navigation.Back();
        });
        SearchCommand = new RelayCommand(_ => SearchFocusRequested?.Invoke(this, EventArgs.Empty));
        ClearSearchCommand = new RelayCommand(_ => SearchQuery = string.Empty);
        // Opens the default route of the first matching module.
        OpenSearchResultCommand = new RelayCommand(_ => Navigate(SearchResults[0].DefaultRoute),
            _ => IsSearchOpen && SearchResults.Count > 0);
        ToggleThemeCommand = new RelayCommand(_ => ChangeTheme(IsDark ? ThemeMode.Light : ThemeMode.Dark));
        SetLanguageCommand = new RelayCommand(parameter =>
        {
            var language = parameter as string;
            // Only fr, ar and en are accepted. The choice is saved to preferences, and the message
            // says it takes effect after a restart.
            if (preferences is null || !new[] { "fr", "ar", "en" }.Contains(language)) return;
            try
            {
                var settings = preferences.Load();
                settings.Language = language;
                preferences.Save(settings);
                Notify(Text.Get("LanguageRestart"));
            }
            catch (Exception exception)
            {
                Notify(CatalogUi.Failure(logger, exception));
            }
        }, _ => preferences is not null);
        SetThemeCommand = new RelayCommand(parameter =>
        {
            // Accepts a ThemeMode or its name or number. A numeric string with no matching member
            // parses, but Enum.IsDefined rejects it.
            if (Enum.TryParse<ThemeMode>(Convert.ToString(parameter, CultureInfo.InvariantCulture), out var mode)
                && Enum.IsDefined(typeof(ThemeMode), mode))
                ChangeTheme(mode);
        });
        RefreshCommand = new RelayCommand(async _ =>
        {
            // Reloads the current page when it has ReloadAsync, and any other page is rebuilt
            // through UpdatePage. Notifications are refreshed afterwards in both cases.
            if (CurrentPage is ProductCatalogPageViewModel products) await products.ReloadAsync();
            else if (CurrentPage is CatalogLookupPageViewModel lookup) await lookup.ReloadAsync();
            else if (CurrentPage is PartnerPageViewModel partners) await partners.ReloadAsync();
            else if (CurrentPage is StockPageBase stock) await stock.ReloadAsync();
            else if (CurrentPage is SalesPageBase sales) await sales.ReloadAsync();
            else if (CurrentPage is FinancePageViewModel finance) await finance.ReloadAsync();
            else if (CurrentPage is ReportPageViewModel report) await report.ReloadAsync();
            else if (CurrentPage is SecurityPageViewModel securityPage) await securityPage.ReloadAsync();
            else if (CurrentPage is BackupPageViewModel backupPageModel) await backupPageModel.ReloadAsync();
            else UpdatePage();
            await RefreshNotificationsAsync();
        });
        NewItemCommand = new RelayCommand(_ =>
        {
            // Forwards to the page's own NewCommand. It is enabled only when the current page type
            // has one that can execute.
            if (CurrentPage is FinancePageViewModel finance) finance.NewCommand.Execute(null);
            else if (CurrentPage is ProductCatalogPageViewModel products) products.NewCommand.Execute(null);
            else if (CurrentPage is CatalogLookupPageViewModel lookup) lookup.NewCommand.Execute(null);
            else if (CurrentPage is PartnerPageViewModel partners) partners.NewCommand.Execute(null);
            else if (CurrentPage is WarehousePageViewModel warehouses) warehouses.NewCommand.Execute(null);
            else if (CurrentPage is SalesPageViewModel sales) sales.NewCommand.Execute(null);
        }, _ => (CurrentPage is FinancePageViewModel finance && finance.NewCommand.CanExecute(null))
            || (CurrentPage is ProductCatalogPageViewModel products && products.NewCommand.CanExecute(null))
            || (CurrentPage is CatalogLookupPageViewModel lookup && lookup.NewCommand.CanExecute(null))
            || (CurrentPage is PartnerPageViewModel partners && partners.NewCommand.CanExecute(null))
            || (CurrentPage is WarehousePageViewModel warehouses && warehouses.NewCommand.CanExecute(null))
            || (CurrentPage is SalesPageViewModel sales && sales.NewCommand.CanExecute(null)));
        SaveItemCommand = new RelayCommand(_ =>
        {
            // Same forwarding for SaveCommand, on the four page types that have one here.
            if (CurrentPage is FinancePageViewModel finance) finance.SaveCommand.Execute(null);
            else if (CurrentPage is CatalogLookupPageViewModel lookup) lookup.SaveCommand.Execute(null);
            else if (CurrentPage is WarehousePageViewModel warehouses) warehouses.SaveCommand.Execute(null);
            else if (CurrentPage is SalesNumberingViewModel numbering) numbering.SaveCommand.Execute(null);
        }, _ => (CurrentPage is FinancePageViewModel finance && finance.SaveCommand.CanExecute(null))
            || (CurrentPage is CatalogLookupPageViewModel lookup && lookup.SaveCommand.CanExecute(null))
            || (CurrentPage is WarehousePageViewModel warehouses && warehouses.SaveCommand.CanExecute(null))
            || (CurrentPage is SalesNumberingViewModel numbering && numbering.SaveCommand.CanExecute(null)));

        // Subscriptions come first, then the license marks, then UpdatePage, so CurrentPage and
        // the selection are set by the end of the constructor.
        navigation.Changed += OnNavigationChanged;
        RefreshLicenseIndicators();
        if (license is not null) license.Changed += LicenseChanged;
        UpdatePage();
    }

    public event EventHandler? SearchFocusRequested;

    public string WindowTitle => Text.Get("ApplicationName");
    public string ProductName => Text.Get("ApplicationName");
    public string ProductDescription => Text.Get("ProductDescription");
    public string LocalStatus => Text.Get("LocalStatus");
    public string NavigationLabel => Text.Get("NavigationLabel");
    public string SearchHint => Text.Get("ModuleSearchHint");
    public string SearchEmpty => Text.Get("ModuleSearchEmpty");
    public string ContextLabel => Text.Get("ContextLabel");
    /// <summary>
    /// Shows the user's name. Without one, the text says whether security is unconfigured or the
    /// session has ended.
    /// </summary>
    public string UserLabel => authenticatedUser?.DisplayName ?? Text.Get(security is null ? "UserUnconfigured" : "SecuritySessionExpired");
    public ICommand LogoutCommand { get; }
    public ICommand PasswordCommand { get; }
    public string BackHint => Text.Get("BackHint");
    public string ClearSearchHint => Text.Get("ClearSearchHint");
    public string RefreshHint => Text.Get("RefreshHint");
    public string AboutHint => Text.Get("AboutHint");
    public string VersionLabel { get; }
    public string WorkspacePath { get; }
    public IReadOnlyList<NavigationModule> Modules => catalog.Modules;
    /// <summary>
    /// Routes of the selected module, shown as context links.
    /// </summary>
    public IReadOnlyList<NavigationRoute> ContextRoutes => SelectedModule.Routes;
    public PageViewModel? CurrentPage { get; private set; }
    public CompanyEditorViewModel? CompanyEditor { get; }
    public IReadOnlyList<NavigationModule> SearchResults { get; private set; }
    public bool IsSearchOpen => !string.IsNullOrWhiteSpace(SearchQuery);
    public bool HasNoSearchResults => IsSearchOpen && SearchResults.Count == 0;
    public bool CanGoBack => navigation.CanGoBack;
    public bool IsDark => themes.Mode == ThemeMode.Dark;
    public string ThemeIcon => IsDark ? "Icon_sun" : "Icon_moon";
    public string ThemeHint => Text.Get(IsDark ? "SwitchLight" : "SwitchDark");
    public string CurrentModuleTitle => SelectedModule.Title;
    public string Notification { get; private set; } = string.Empty;

    public ICommand NavigateCommand { get; }
    public ICommand NavigateModuleCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand EscapeCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand OpenSearchResultCommand { get; }
    public ICommand ToggleThemeCommand { get; }
    public ICommand SetThemeCommand { get; }
    public ICommand SetLanguageCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand NewItemCommand { get; }
    public ICommand SaveItemCommand { get; }

    public NavigationModule SelectedModule
    {
        get => selectedModule;
        set
        {
            // Ignores null and modules not in the catalog. A change made outside UpdatePage
            // navigates to the module's default route.
            if (value is null || !Modules.Contains(value)) return;
            if (SetProperty(ref selectedModule, value) && !synchronizing) navigation.Navigate(value.DefaultRoute);
        }
    }

    public NavigationRoute SelectedRoute
    {
        get => selectedRoute;
        set
        {
            // The value is not stored here. The route changes only through navigation, after which
            // UpdatePage writes selectedRoute.
            if (value is not null && !synchronizing) navigation.Navigate(value.Id);
        }
    }

    public string SearchQuery
    {
        get => searchQuery;
        set
        {
            // A null query becomes empty, and unchanged text does nothing.
            if (!SetProperty(ref searchQuery, value ?? string.Empty)) return;
            var query = searchQuery.Trim();
            // Modules match on a title substring, ignoring case and diacritics, so "ecr" matches a
            // title containing "Écr". An empty query matches every module.
            SearchResults = Modules
                .Where(module => CultureInfo.CurrentUICulture.CompareInfo.IndexOf(module.Title, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)
                .ToList()
                .AsReadOnly();
            RaisePropertyChanged(nameof(SearchResults));
            RaisePropertyChanged(nameof(IsSearchOpen));
            RaisePropertyChanged(nameof(HasNoSearchResults));
        }
    }

    private void ChangeTheme(ThemeMode mode)
    {
        // The theme is applied before saving, so a save failure still leaves it active for the
        // session.
        themes.Apply(mode);
        RaisePropertyChanged(nameof(IsDark));
        RaisePropertyChanged(nameof(ThemeIcon));
        RaisePropertyChanged(nameof(ThemeHint));
        try
        {
            themes.Save();
            Notify(Text.Get(mode == ThemeMode.Dark ? "DarkApplied" : "LightApplied"));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
        {
            try
            {
                logger.Error("Theme preference could not be saved.", exception);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            Notify(Text.Get("ThemeSaveFailed"));
        }
    }

    public void Notify(string message)
    {
        // Notification is a plain property, so its change is raised by hand.
        Notification = message;
        RaisePropertyChanged(nameof(Notification));
    }

    public void Dispose()
    {
        // The reset bumps the generation and the disposed flag stops new refreshes, so a pending
        // refresh drops its results. The three event subscriptions are then removed.
        ResetNotifications();
        notificationsDisposed = true;
        if (license is not null) license.Changed -= LicenseChanged;
        navigation.Changed -= OnNavigationChanged;
        SecurityAccess.Changed -= SecurityChanged;
    }
}
