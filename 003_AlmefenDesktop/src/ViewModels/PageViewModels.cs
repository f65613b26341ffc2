/*
 * Supplies the view models behind the desktop shell's pages and the partner editor. Each page
 * derives from PageViewModel, which takes its title and description from its navigation route. The
 * static pages expose labels read from the resource text on every get, and forward the navigation
 * or theme commands given by their creator. PartnerPageViewModel lists the partners of one
 * PartnerKind in pages of 25 through IPartnerRepository, runs repository calls on the thread pool
 * and guards every operation with IsBusy; it opens IPartnerDialogs to create or edit a partner.
 * PartnerEditorViewModel is editable only after LoadAsync succeeds: loading builds one field per
 * partner property, takes a JSON snapshot for change detection and then loads paged document
 * history, and SaveAsync validates the fields, saves and raises CloseRequested.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Domain.Entities;

namespace Almefen.Desktop.ViewModels
{
    /// <summary>
    /// Base of the page view models here; Title and Description are read through Route on each get,
    /// so they always show what the route object holds.
    /// </summary>
    public abstract class PageViewModel : ViewModelBase
    {
        /// <summary>
        /// Route metadata used by the shell title, breadcrumb, and navigation state.
        /// </summary>
        public NavigationRoute Route { get; }
        /// <summary>
        /// Title.
        /// </summary>
        public string Title => Route.Title;
        /// <summary>
        /// Description.
        /// </summary>
        public string Description => Route.Description;
        /// <summary>
        /// Initializes this page view model.
        /// </summary>
        protected PageViewModel(NavigationRoute route) { Route = route; }
    }

    public sealed class PendingPageViewModel : PageViewModel
    {
        /// <summary>
        /// Empty title.
        /// </summary>
        public string EmptyTitle
        {
            // Every label getter looks its text up in the resources on each read instead of
            // caching it.
            get { return Almefen.Desktop.Resources.Text.Get("PendingTitle"); }
        }

        /// <summary>
        /// Empty description.
        /// </summary>
        public string EmptyDescription
        {
            get { return Almefen.Desktop.Resources.Text.Get("PendingDescription"); }
        }

        /// <summary>
        /// Back label.
        /// </summary>
        public string BackLabel
        {
            get { return Almefen.Desktop.Resources.Text.Get("BackDashboard"); }
        }

        /// <summary>
        /// Navigate command.
        /// </summary>
        public System.Windows.Input.ICommand NavigateCommand { get; }
        /// <summary>
        /// Initializes this pending page view model.
        /// </summary>
        public PendingPageViewModel(NavigationRoute route, System.Windows.Input.ICommand navigate) : base(route) { NavigateCommand = navigate; }
    }

    /// <summary>
    /// Carries only a resource message and the route, with no commands.
    /// </summary>
    public sealed class DeniedPageViewModel : PageViewModel
    {
        /// <summary>
        /// Message.
        /// </summary>
        public string Message
        {
            get { return Almefen.Desktop.Resources.Text.Get("SecurityDenied"); }
        }

        /// <summary>
        /// Initializes this denied page view model.
        /// </summary>
        public DeniedPageViewModel(NavigationRoute route) : base(route) { }
    }

    /// <summary>
    /// Holds no state besides the navigation command passed in by its creator; the quick-action
    /// buttons use that command, so the target pages are decided by the command, not here.
    /// </summary>
    public sealed class DashboardPageViewModel : PageViewModel
    {
        /// <summary>
        /// Hero title.
        /// </summary>
        public string HeroTitle
        {
            get { return Almefen.Desktop.Resources.Text.Get("DashboardHeroTitle"); }
        }

        /// <summary>
        /// Hero description.
        /// </summary>
        public string HeroDescription
        {
            get { return Almefen.Desktop.Resources.Text.Get("DashboardHeroDescription"); }
        }

        /// <summary>
        /// Quick actions title.
        /// </summary>
        public string QuickActionsTitle
        {
            get { return Almefen.Desktop.Resources.Text.Get("QuickActionsTitle"); }
        }

        /// <summary>
        /// Company action.
        /// </summary>
        public string CompanyAction
        {
            get { return Almefen.Desktop.Resources.Text.Get("CompanyAction"); }
        }

        /// <summary>
        /// Company description.
        /// </summary>
        public string CompanyDescription
        {
            get { return Almefen.Desktop.Resources.Text.Get("CompanyActionDescription"); }
        }

        /// <summary>
        /// Products action.
        /// </summary>
        public string ProductsAction
        {
            get { return Almefen.Desktop.Resources.Text.Get("ProductsAction"); }
        }

        /// <summary>
        /// Products description.
        /// </summary>
        public string ProductsDescription
        {
            get { return Almefen.Desktop.Resources.Text.Get("ProductsActionDescription"); }
        }

        /// <summary>
        /// Customers action.
        /// </summary>
        public string CustomersAction
        {
            get { return Almefen.Desktop.Resources.Text.Get("CustomersAction"); }
        }

        /// <summary>
        /// Customers description.
        /// </summary>
        public string CustomersDescription
        {
            get { return Almefen.Desktop.Resources.Text.Get("CustomersActionDescription"); }
        }

        /// <summary>
        /// Backup action.
        /// </summary>
        public string BackupAction
        {
            get { return Almefen.Desktop.Resources.Text.Get("BackupAction"); }
        }

        /// <summary>
        /// Backup description.
        /// </summary>
        public string BackupDescription
        {
            get { return Almefen.Desktop.Resources.Text.Get("BackupActionDescription"); }
        }

        /// <summary>
        /// Guidance title.
        /// </summary>
        public string GuidanceTitle
        {
            get { return Almefen.Desktop.Resources.Text.Get("GuidanceTitle"); }
        }

        /// <summary>
        /// Guidance description.
        /// </summary>
        public string GuidanceDescription
        {
            get { return Almefen.Desktop.Resources.Text.Get("GuidanceDescription"); }
        }

        /// <summary>
        /// Navigate command.
        /// </summary>
        public System.Windows.Input.ICommand NavigateCommand { get; }
        /// <summary>
        /// Initializes this dashboard page view model.
        /// </summary>
        public DashboardPageViewModel(NavigationRoute route, System.Windows.Input.ICommand navigate) : base(route) { NavigateCommand = navigate; }
    }

    /// <summary>
    /// Theme switching is left entirely to the setTheme command supplied by the creator; this class
    /// only exposes it next to its labels.
    /// </summary>
    public sealed class InterfacePageViewModel : PageViewModel
    {
        /// <summary>
        /// Appearance title.
        /// </summary>
        public string AppearanceTitle
        {
            get { return Almefen.Desktop.Resources.Text.Get("AppearanceTitle"); }
        }

        /// <summary>
        /// Appearance description.
        /// </summary>
        public string AppearanceDescription
        {
            get { return Almefen.Desktop.Resources.Text.Get("AppearanceDescription"); }
        }

        /// <summary>
        /// Light label.
        /// </summary>
        public string LightLabel
        {
            get { return Almefen.Desktop.Resources.Text.Get("LightLabel"); }
        }

        /// <summary>
        /// Dark label.
        /// </summary>
        public string DarkLabel
        {
            get { return Almefen.Desktop.Resources.Text.Get("DarkLabel"); }
        }

        /// <summary>
        /// Keyboard title.
        /// </summary>
        public string KeyboardTitle
        {
            get { return Almefen.Desktop.Resources.Text.Get("KeyboardTitle"); }
        }

        /// <summary>
        /// Keyboard description.
        /// </summary>
        public string KeyboardDescription
        {
            get { return Almefen.Desktop.Resources.Text.Get("KeyboardDescription"); }
        }

        /// <summary>
        /// Set theme command.
        /// </summary>
        public System.Windows.Input.ICommand SetThemeCommand { get; }
        /// <summary>
        /// Initializes this interface page view model.
        /// </summary>
        public InterfacePageViewModel(NavigationRoute route, System.Windows.Input.ICommand setTheme) : base(route) { SetThemeCommand = setTheme; }
    }

    public sealed class AboutPageViewModel : PageViewModel
    {
        /// <summary>
        /// Product name.
        /// </summary>
        public string ProductName
        {
            get { return Almefen.Desktop.Resources.Text.Get("ApplicationName"); }
        }

        /// <summary>
        /// Product description.
        /// </summary>
        public string ProductDescription
        {
            get { return Almefen.Desktop.Resources.Text.Get("ProductDescription"); }
        }

        /// <summary>
        /// Local label.
        /// </summary>
        public string LocalLabel
        {
            get { return Almefen.Desktop.Resources.Text.Get("LocalDataLabel"); }
        }

        /// <summary>
        /// Version label.
        /// </summary>
        public string VersionLabel { get; }
        /// <summary>
        /// Workspace label.
        /// </summary>
        public string WorkspaceLabel
        {
            get { return Almefen.Desktop.Resources.Text.Get("WorkspaceLabel"); }
        }

        /// <summary>
        /// Workspace path.
        /// </summary>
        public string WorkspacePath { get; }
        /// <summary>
        /// Development description.
        /// </summary>
        public string DevelopmentDescription
        {
            get { return Almefen.Desktop.Resources.Text.Get("DevelopmentDescription"); }
        }

        /// <summary>
        /// Initializes this about page view model.
        /// </summary>
        public AboutPageViewModel(NavigationRoute route, string version, string workspacePath) : base(route)
        {
            // Version and workspace path are fixed at construction, unlike the other labels, which
            // are read from the resources on each get.
            VersionLabel = version;
            WorkspacePath = workspacePath;
        }
    }

    /// <summary>
    /// One product of the catalog list with the code of its unit.
    /// </summary>
    public sealed class ProductListRow
    {
        public Almefen.Domain.Entities.Product Product { get; set; }
        /// <summary>
        /// Nullable, so views must handle a row without a unit code.
        /// </summary>
        public string? Unit { get; set; }
    }

    /// <summary>
    /// Wraps one partner for the list grid; State and Type are recomputed from the partner's flags
    /// on every read, so Partner must be set before the row is shown.
    /// </summary>
    public sealed class PartnerListRow
    {
        /// <summary>
        /// Partner.
        /// </summary>
        public TradingPartner Partner { get; set; }
        /// <summary>
        /// State.
        /// </summary>
        public string State { get { return Almefen.Desktop.Resources.Text.Get(Partner.IsArchived ? "CatalogArchived" : "CatalogActive"); } }
        /// <summary>
        /// Type.
        /// </summary>
        public string Type { get { return Almefen.Desktop.Resources.Text.Get(Partner.IsCompany ? "PartnerCompany" : "PartnerIndividual"); } }
    }

    public sealed class PartnerPageViewModel : PageViewModel
    {
        /// <summary>
        /// Source of searches, reads and saves; each call is run through Task.Run.
        /// </summary>
        private readonly IPartnerRepository repository;
        private readonly IAppLogger logger;
        private readonly IPartnerDialogs dialogs;
        /// <summary>
        /// Blocks overlapping operations; commands check it and the IsBusy setter asks WPF to
        /// re-query CanExecute.
        /// </summary>
        private bool busy;
        private string status = "";
        /// <summary>
        /// Total of matching partners from the last search; the page count is its ceiling over 25,
        /// e.g. total 51 gives (51+24)/25 = 3 pages, and total 0 gives 0, which Math.Max raises to
        /// 1.
        /// </summary>
        private long total;
        /// <summary>
        /// One-based page number, 25 rows per page.
        /// </summary>
        private int number = 1;
        /// <summary>
        /// Kind.
        /// </summary>
        public PartnerKind Kind { get; }
        /// <summary>
        /// Rows.
        /// </summary>
        public ObservableCollection<PartnerListRow> Rows { get; } = new ObservableCollection<PartnerListRow>();
        /// <summary>
        /// Query.
        /// </summary>
        public string Query { get; set; } = "";
        /// <summary>
        /// Include archived.
        /// </summary>
        public bool IncludeArchived { get; set; }
        /// <summary>
        /// Selected.
        /// </summary>
        public PartnerListRow Selected { get; set; }
        /// <summary>
        /// Whether busy.
        /// </summary>
        public bool IsBusy { get => busy; private set { SetProperty(ref busy, value); System.Windows.Input.CommandManager.InvalidateRequerySuggested(); } }
        /// <summary>
        /// Status.
        /// </summary>
        public string Status { get => status; private set => SetProperty(ref status, value); }
        /// <summary>
        /// Page label.
        /// </summary>
        public string PageLabel { get { return string.Format(Almefen.Desktop.Resources.Text.Get("CatalogPageLabel"), number, Math.Max(1L, (total + 24) / 25), total); } }
        /// <summary>
        /// Search command.
        /// </summary>
        public System.Windows.Input.ICommand SearchCommand { get; }
        /// <summary>
        /// Next command.
        /// </summary>
        public System.Windows.Input.ICommand NextCommand { get; }
        /// <summary>
        /// Previous command.
        /// </summary>
        public System.Windows.Input.ICommand PreviousCommand { get; }
        /// <summary>
        /// New command.
        /// </summary>
        public System.Windows.Input.ICommand NewCommand { get; }
        /// <summary>
        /// Edit command.
        /// </summary>
        public System.Windows.Input.ICommand EditCommand { get; }
        /// <summary>
        /// Archive command.
        /// </summary>
        public System.Windows.Input.ICommand ArchiveCommand { get; }

        /// <summary>
        /// Initializes this partner page view model.
        /// </summary>
        public PartnerPageViewModel(NavigationRoute route, PartnerKind kind, IPartnerRepository repository, IAppLogger logger, IPartnerDialogs dialogs) : base(route)
        {
            // The dialog service and repository are kept for the commands built below.
            Kind = kind; this.repository = repository; this.logger = logger; this.dialogs = dialogs;
            // A new search always restarts at page one, so a narrower query cannot land past its
            // last page.
            SearchCommand = new RelayCommand(async p => { number = 1; await ReloadAsync(); }, p => !IsBusy);
            // Next is enabled only while rows remain past this page: on page 2 with total 51, 2*25
            // = 50 < 51 so it is on; with total 50 it is off. The 25L keeps the product in long
            // arithmetic against total.
            NextCommand = new RelayCommand(async p => { number++; await ReloadAsync(); }, p => !IsBusy && number * 25L < total);
            PreviousCommand = new RelayCommand(async p => { number--; await ReloadAsync(); }, p => !IsBusy && number > 1);
            // A null id asks the dialog for a new partner; the list reloads only when the dialog
            // returns true.
            NewCommand = new RelayCommand(async p => { if (dialogs.Edit(Kind, null)) await ReloadAsync(); }, p => !IsBusy);
            EditCommand = new RelayCommand(async p => { if (dialogs.Edit(Kind, Selected.Partner.Id)) await ReloadAsync(); }, p => !IsBusy && Selected != null);
            // Archives or restores the selected partner, depending on its current flag.
            ArchiveCommand = new RelayCommand(async p => await ToggleArchiveAsync(), p => !IsBusy && Selected != null);
        }

        /// <summary>
        /// Reload the current view model data.
        /// </summary>
        public async Task ReloadAsync()
        {
            // Returns at once while another operation runs, so a caller that holds IsBusy must
            // clear it first.
            if (IsBusy) return;
            // Clears any previous message before searching.
            IsBusy = true; Status = "";
            try
            {
                var filter = new PartnerFilter { Query = Query, IncludeArchived = IncludeArchived };
                // Searches off the UI thread with the current filter and page; page size 25
                // matches the paging arithmetic.
                var result = await Task.Run(() => repository.Search(Kind, filter, new PageRequest(number, 25)));
                total = result.Total;
                // If the requested page is now past the end, for example page 3 after changes left
                // total 50, it moves to the last page, (50+24)/25 = 2, and searches again.
                if (number > 1 && result.Items.Count == 0)
                {
                    number = (int)Math.Max(1, (total + 24) / 25);
                    result = await Task.Run(() => repository.Search(Kind, filter, new PageRequest(number, 25)));
                }
                // Rows are replaced only after a successful search; if it throws, the previous
                // rows stay.
                Rows.Clear(); foreach (var row in result.Items) Rows.Add(new PartnerListRow { Partner = row });
                // The old selection is gone with its rows; Selected and PageLabel raise no
                // notification themselves, so their change is raised here.
                Selected = null; RaisePropertyChanged("Selected"); RaisePropertyChanged("PageLabel");
                // An empty result shows the empty-list message instead of a blank grid.
                if (total == 0) Status = Almefen.Desktop.Resources.Text.Get("PartnerEmpty");
            }
            catch (Exception error) { Status = CatalogUi.Failure(logger, error); }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Toggle archive.
        /// </summary>
        public async Task<bool> ToggleArchiveAsync()
        {
            // Returns false without a selection or while busy, the same as on failure.
            if (IsBusy || Selected == null) return false;
            // Keeps the listed copy, whose Revision is compared with the stored one.
            var row = Selected.Partner;
            IsBusy = true;
            try
            {
                await Task.Run(() =>
                {
                    // Re-reads the partner from the repository inside the background task.
                    var current = repository.Get(Kind, row.Id);
                    // Refuses with PartnerConflict if the partner is gone or its Revision differs
                    // from the listed copy, so a change made since the list was loaded is not
                    // overwritten.
                    if (current == null || current.Revision != row.Revision) throw new InvalidOperationException("PartnerConflict");
                    // Flips the stored flag, so the same command archives an active partner and
                    // restores an archived one.
                    current.IsArchived = !current.IsArchived;
                    repository.Save(current);
                });
                // Cleared before reloading because ReloadAsync returns immediately while IsBusy is
                // true; the finally block clears it again.
                IsBusy = false;
                await ReloadAsync();
                return true;
            }
            catch (Exception error) { Status = CatalogUi.Failure(logger, error); return false; }
            finally { IsBusy = false; }
        }
    }

    /// <summary>
    /// One entry of the history filter; an empty Key stands for all documents and maps to
    /// PartnerAllHistory, any other key to PartnerDocument_ plus the key.
    /// </summary>
    public sealed class PartnerHistoryChoice
    {
        /// <summary>
        /// Key.
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// Name.
        /// </summary>
        public string Name { get { return Almefen.Desktop.Resources.Text.Get(string.IsNullOrEmpty(Key) ? "PartnerAllHistory" : "PartnerDocument_" + Key); } }
    }

    /// <summary>
    /// Both labels are resource keys built from the entry's values, PartnerDocument_ plus
    /// DocumentType and PartnerState_ plus State.
    /// </summary>
    public sealed class PartnerHistoryRow
    {
        /// <summary>
        /// Entry.
        /// </summary>
        public PartnerHistoryEntry Entry { get; set; }
        /// <summary>
        /// Type.
        /// </summary>
        public string Type { get { return Almefen.Desktop.Resources.Text.Get("PartnerDocument_" + Entry.DocumentType); } }
        /// <summary>
        /// State.
        /// </summary>
        public string State { get { return Almefen.Desktop.Resources.Text.Get("PartnerState_" + Entry.State); } }
    }

    /// <summary>
    /// Edits one partner as a list of text fields; no command is enabled before LoadAsync succeeds,
    /// because IsEditable needs ready to be true.
    /// </summary>
    public sealed class PartnerEditorViewModel : ViewModelBase
    {
        private readonly IPartnerRepository repository;
        private readonly ICompanyRepository company;
        private readonly IAppLogger logger;
        private readonly PartnerKind kind;
        /// <summary>
        /// Null means a new partner is created on load instead of read from the repository.
        /// </summary>
        private readonly long? id;
        /// <summary>
        /// Last loaded or saved partner; Build works on a copy of it, so edits never change it
        /// directly.
        /// </summary>
        private TradingPartner record;
        /// <summary>
        /// JSON of Build() taken right after loading; IsDirty compares it with a fresh
        /// serialization, and when Build throws ArgumentException on unparsable numbers IsDirty
        /// reports true.
        /// </summary>
        private string original;
        /// <summary>
        /// Set only when LoadAsync succeeds; after a load failure it stays false and the editor
        /// stays read-only.
        /// </summary>
        private bool ready;
        private bool busy;
        private string status = "";
        private bool isCompany;
        private bool archived;
        /// <summary>
        /// History paging follows the list's rules: 25 entries per page, one-based number, ceiling
        /// page count.
        /// </summary>
        private long historyTotal;
        private int historyNumber = 1;
        /// <summary>
        /// Set directly during loading so the setter's page reset and reload do not run then.
        /// </summary>
        private PartnerHistoryChoice selectedHistory;
        /// <summary>
        /// Kind.
        /// </summary>
        public PartnerKind Kind { get { return kind; } }
        /// <summary>
        /// Title.
        /// </summary>
        public string Title { get { return Almefen.Desktop.Resources.Text.Get(kind == PartnerKind.Customer ? "PartnerCustomerTitle" : "PartnerSupplierTitle"); } }
        /// <summary>
        /// Currency label.
        /// </summary>
        public string CurrencyLabel { get; private set; }
        /// <summary>
        /// Was saved.
        /// </summary>
        public bool WasSaved { get; private set; }
        /// <summary>
        /// Whether busy.
        /// </summary>
        public bool IsBusy { get => busy; private set { SetProperty(ref busy, value); RaisePropertyChanged("IsEditable"); System.Windows.Input.CommandManager.InvalidateRequerySuggested(); } }
        /// <summary>
        /// Whether editable.
        /// </summary>
        public bool IsEditable { get { return ready && !IsBusy; } }
        /// <summary>
        /// Whether company.
        /// </summary>
        public bool IsCompany { get => isCompany; set => SetProperty(ref isCompany, value); }
        /// <summary>
        /// Whether archived.
        /// </summary>
        public bool IsArchived { get => archived; set => SetProperty(ref archived, value); }
        /// <summary>
        /// Status.
        /// </summary>
        public string Status { get => status; private set => SetProperty(ref status, value); }
        /// <summary>
        /// Selected history.
        /// </summary>
        public PartnerHistoryChoice SelectedHistory { get => selectedHistory; set { if (SetProperty(ref selectedHistory, value)) { historyNumber = 1; if (ready) ReloadHistoryAsync(); } } }
        /// <summary>
        /// History page label.
        /// </summary>
        public string HistoryPageLabel { get { return string.Format(Almefen.Desktop.Resources.Text.Get("CatalogPageLabel"), historyNumber, Math.Max(1L, (historyTotal + 24) / 25), historyTotal); } }
        /// <summary>
        /// Fields.
        /// </summary>
        public ObservableCollection<CompanyField> Fields { get; } = new ObservableCollection<CompanyField>();
        /// <summary>
        /// History choices.
        /// </summary>
        public ObservableCollection<PartnerHistoryChoice> HistoryChoices { get; } = new ObservableCollection<PartnerHistoryChoice>();
        /// <summary>
        /// History.
        /// </summary>
        public ObservableCollection<PartnerHistoryRow> History { get; } = new ObservableCollection<PartnerHistoryRow>();
        /// <summary>
        /// Whether dirty.
        /// </summary>
        public bool IsDirty { get { if (!ready || WasSaved) return false; try { return original != JsonConvert.SerializeObject(Build()); } catch (ArgumentException) { return true; } } }
        /// <summary>
        /// Save command.
        /// </summary>
        public System.Windows.Input.ICommand SaveCommand { get; }
        /// <summary>
        /// Refresh history command.
        /// </summary>
        public System.Windows.Input.ICommand RefreshHistoryCommand { get; }
        /// <summary>
        /// Next history command.
        /// </summary>
        public System.Windows.Input.ICommand NextHistoryCommand { get; }
        /// <summary>
        /// Previous history command.
        /// </summary>
        public System.Windows.Input.ICommand PreviousHistoryCommand { get; }
        /// <summary>
        /// Occurs when close requested.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Initializes this partner editor view model.
        /// </summary>
        public PartnerEditorViewModel(PartnerKind kind, long? id, IPartnerRepository repository, ICompanyRepository company, IAppLogger logger)
        {
            // The repositories and logger are kept for loading, saving and history.
            this.kind = kind; this.id = id; this.repository = repository; this.company = company; this.logger = logger;
            // Saving and every history command are enabled only while IsEditable holds.
            SaveCommand = new RelayCommand(async p => await SaveAsync(), p => IsEditable);
            RefreshHistoryCommand = new RelayCommand(async p => await ReloadHistoryAsync(), p => IsEditable);
            // On historyNumber 1 with 26 entries, 25 < 26 so Next is enabled; with 25 entries it
            // is not.
            NextHistoryCommand = new RelayCommand(async p => { historyNumber++; await ReloadHistoryAsync(); }, p => IsEditable && historyNumber * 25L < historyTotal);
            PreviousHistoryCommand = new RelayCommand(async p => { historyNumber--; await ReloadHistoryAsync(); }, p => IsEditable && historyNumber > 1);
        }

        /// <summary>
        /// Load the partner, its editable fields and its history.
        /// </summary>
        public async Task LoadAsync()
        {
            // Runs once: later calls return when already loaded or while busy.
            if (ready || IsBusy) return;
            IsBusy = true;
            try
            {
                // Reads company settings and the partner together off the UI thread; with no id a
                // fresh TradingPartner of this kind is used instead of a repository read.
                var loaded = await Task.Run(() => { var c = company.Get(); return new { Company = c, Partner = id == null ? new TradingPartner { Kind = kind } : repository.Get(kind, id.Value) }; });
                // A missing company or partner throws ArgumentException, caught below; ready stays
                // false, so the editor stays disabled with the failure status.
                if (loaded.Company == null || loaded.Partner == null) throw new ArgumentException("PartnerNotFound");
                record = loaded.Partner;
                // The label is formatted from the company's currency and its number of decimals.
                CurrencyLabel = string.Format(Almefen.Desktop.Resources.Text.Get("PartnerCurrency"), loaded.Company.Currency, loaded.Company.CurrencyDecimals);
                RaisePropertyChanged("CurrencyLabel");
                // Each name must be a public property of TradingPartner, since GetProperty reads
                // it here and Build writes it back the same way.
                foreach (var name in new[] { "Code", "Name", "Phone", "SecondaryPhone", "Address", "Wilaya", "Commune", "Email", "RC", "NIF", "NIS", "AI", "CreditLimit", "PaymentTermDays", "Notes" })
                {
                    var property = typeof(TradingPartner).GetProperty(name);
                    // Invariant culture renders numbers with a dot, e.g. 1500.5, matching how
                    // Build parses them back.
                    var field = new CompanyField(name, Convert.ToString(property.GetValue(record), System.Globalization.CultureInfo.InvariantCulture), "Partner_");
                    // Editing a value clears a leftover status message, but not during an
                    // operation, so that operation's own status stays.
                    field.PropertyChanged += (sender, args) => { if (args.PropertyName == "Value" && !IsBusy) Status = ""; };
                    Fields.Add(field);
                }
                IsCompany = record.IsCompany; IsArchived = record.IsArchived;
                // The empty key comes first and offers all documents; the other keys depend on
                // whether the partner is a customer or not.
                foreach (var type in kind == PartnerKind.Customer ? new[] { "", "Quote", "SalesOrder", "DeliveryNote", "Invoice", "CustomerPayment", "CreditNote", "SalesReturn" } : new[] { "", "PurchaseOrder", "GoodsReceipt", "SupplierInvoice", "SupplierPayment", "SupplierCreditNote", "PurchaseReturn" }) HistoryChoices.Add(new PartnerHistoryChoice { Key = type });
                selectedHistory = HistoryChoices[0]; RaisePropertyChanged("SelectedHistory");
                // The snapshot comes from Build rather than record, so trimming and number parsing
                // alone never count as a change.
                original = JsonConvert.SerializeObject(Build()); ready = true;
            }
            catch (Exception error) { Status = CatalogUi.Failure(logger, error); }
            finally { IsBusy = false; }
            // Placed after the finally block so IsBusy is already cleared; ReloadHistoryAsync does
            // nothing unless IsEditable, which needs ready and not busy.
            if (ready) await ReloadHistoryAsync();
        }

        /// <summary>
        /// Set value.
        /// </summary>
        public void SetValue(string key, string value) { Fields.Single(f => f.Key == key).Value = value; }

        /// <summary>
        /// Build a partner from the loaded record and the edited fields.
        /// </summary>
        private TradingPartner Build()
        {
            // A JSON round trip gives an independent copy, so failed validation or an unsaved edit
            // leaves record untouched.
            var result = JsonConvert.DeserializeObject<TradingPartner>(JsonConvert.SerializeObject(record));
            // The two flags come from their own properties, not from Fields.
            result.IsCompany = IsCompany; result.IsArchived = IsArchived;
            foreach (var field in Fields)
            {
                var property = typeof(TradingPartner).GetProperty(field.Key);
                // A null value becomes empty, and all text is trimmed before it is stored or
                // parsed.
                var text = (field.Value ?? "").Trim();
                if (property.PropertyType == typeof(string)) property.SetValue(result, text);
                else if (property.PropertyType == typeof(decimal))
                {
                    // Comma or dot is accepted as decimal separator, with an optional leading
                    // sign; grouping is not, so 1500,50 becomes 1500.50 but 1,500.50 and empty
                    // text throw PartnerCreditInvalid.
                    if (!decimal.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var number)) throw new ArgumentException("PartnerCreditInvalid");
                    property.SetValue(result, number);
                }
                else
                {
                    // Every property that is neither string nor decimal is parsed as an int; empty
                    // or non-integer text throws PartnerTermInvalid.
                    if (!int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number)) throw new ArgumentException("PartnerTermInvalid");
                    property.SetValue(result, number);
                }
            }
            return result;
        }

        /// <summary>
        /// Save the current data asynchronously.
        /// </summary>
        public async Task<bool> SaveAsync()
        {
            // Returns false before loading or while busy.
            if (!IsEditable) return false;
            try
            {
                // Build runs before IsBusy is set, so a validation error goes straight to Status.
                var draft = Build(); IsBusy = true;
                // The partner returned by the repository replaces record.
                record = await Task.Run(() => repository.Save(draft));
                // Set before CloseRequested, so IsDirty is already false when the owner handles
                // the close.
                WasSaved = true;
                CloseRequested?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception error) { Status = CatalogUi.Failure(logger, error); return false; }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Reload History asynchronously.
        /// </summary>
        public async Task ReloadHistoryAsync()
        {
            // Skips when the editor is not loaded or is busy, including calls started by the
            // SelectedHistory setter.
            if (!IsEditable) return;
            IsBusy = true; Status = "";
            // The empty key of the first choice is passed on as is.
            var type = selectedHistory?.Key;
            try
            {
                // A partner not yet saved has Id 0 and no history, so an empty page is built
                // without calling the repository.
                var result = record.Id == 0 ? new Page<PartnerHistoryEntry>(new PartnerHistoryEntry[0], 0) : await Task.Run(() => repository.History(kind, record.Id, type, new PageRequest(historyNumber, 25)));
                historyTotal = result.Total;
                // The old rows are replaced only after the history query succeeds.
                History.Clear(); foreach (var row in result.Items) History.Add(new PartnerHistoryRow { Entry = row });
                RaisePropertyChanged("HistoryPageLabel");
                // No entries for this filter shows the empty-history message.
                if (historyTotal == 0) Status = Almefen.Desktop.Resources.Text.Get("PartnerHistoryEmpty");
            }
            catch (Exception error) { Status = CatalogUi.Failure(logger, error); }
            finally { IsBusy = false; }
        }
    }
}
