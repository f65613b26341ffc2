/*
 * Backs a paged list page for one kind of sales or purchase document. SalesDisplay wraps each
 * SalesDocument and formats its label, state, total and party name for a row. SalesPageBase holds
 * the repositories and a busy flag that gates editing. SalesPageViewModel's commands open dialogs
 * to edit, convert, return, pay or print the selected row, or cancel it, and then call
 * ReloadAsync. ReloadAsync fetches user options and one 25-row page on a background task, then
 * restores the previous row and user selection by id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Domain.Enums;

namespace Almefen.Desktop.ViewModels
{
    /// <summary>
    /// Row wrapper for the list. Every property is recomputed from Document on each read, so
    /// replacing Document changes all columns.
    /// </summary>
    public sealed class SalesDisplay
    {
        public SalesDocument Document { get; set; }
        /// <summary>
        /// A draft has no number yet, so its label is the draft text plus the database id, e.g. id
        /// 42 gives the draft text followed by " #42".
        /// </summary>
        public string Number => Document.State != DocumentState.Draft ? Document.Number : Text.Get("SalesDraft") + " #" + Document.Id;
        /// <summary>
        /// Discarded wins over any state. Otherwise the resource key uses the numeric enum value of
        /// the state.
        /// </summary>
        public string State => Text.Get(Document.IsDiscarded ? "SalesDiscarded" : "PartnerState_" + (int)Document.State);
        /// <summary>
        /// The currency decides the decimals: CurrencyDecimals 2 builds the format "F2", printed
        /// with the fr-DZ culture whatever the user's own culture.
        /// </summary>
        public string Total => Document.Total.ToString("F" + Document.CurrencyDecimals, CultureInfo.GetCultureInfo("fr-DZ"));
        public string Customer
        {
            get
            {
                // PartySnapshot holds JSON. A missing Name or invalid JSON both yield an empty
                // string.
                try { return JObject.Parse(Document.PartySnapshot).Value<string>("Name") ?? ""; }
                catch (JsonException) { return ""; }
            }
        }
    }

    public abstract class SalesPageBase : PageViewModel
    {
        private bool busy;
        private string status = "";

        protected readonly ISalesRepository Sales;
        protected readonly IStockRepository Stock;
        protected readonly IAppLogger Logger;

        protected SalesPageBase(NavigationRoute route, ISalesRepository sales, IStockRepository stock, IAppLogger logger) : base(route)
        {
            Sales = sales;
            Stock = stock;
            Logger = logger;
        }
        /// <summary>
        /// Setting IsBusy also raises IsEditable and forces WPF to re-run every CanExecute, so all
        /// commands guarded by IsEditable grey out while work runs.
        /// </summary>
        public bool IsBusy { get => busy; protected set { SetProperty(ref busy, value); RaisePropertyChanged(nameof(IsEditable)); CommandManager.InvalidateRequerySuggested(); } }
        public bool IsEditable => !IsBusy;
        public string Status { get => status; protected set => SetProperty(ref status, value); }
        public abstract Task ReloadAsync();
    }

    public sealed class SalesPageViewModel : SalesPageBase
    {
        private readonly ISalesDialogs dialogs;
        /// <summary>
        /// Total number of matching documents reported by the last successful load; drives paging
        /// and NextCommand.
        /// </summary>
        private long total;
        /// <summary>
        /// Page that the next load requests, starting at 1.
        /// </summary>
        private int page = 1;
        /// <summary>
        /// Last page that loaded successfully; page falls back to it when a load throws.
        /// </summary>
        private int shownPage = 1;
        private SalesDisplay selected;

        public SalesKind Kind { get; }
        public string Query { get; set; } = "";
        public string Reason { get; set; } = "";
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true for the route "sales/pos" or for any
        /// route in the pos module that does not end in "/returns".
        /// </summary>
        public bool IsPos => Route.Id == "sales/pos" || Route.ModuleId == "pos" && !Route.Id.EndsWith("/returns");
        public string PartyLabel => Text.Get(DocumentKinds.IsPurchase(Kind) ? "PurchaseSupplier" : "SalesCustomer");
        public string ListHint => Text.Get(DocumentKinds.IsPurchase(Kind) ? "PurchaseListHint" : "SalesListHint");
        /// <summary>
        /// Credit notes and returns are not created directly; they only come from ConvertAsync on
        /// an existing document.
        /// </summary>
        public bool CanCreate => Kind != SalesKind.CreditNote && Kind != SalesKind.SalesReturn && Kind != SalesKind.SupplierCreditNote && Kind != SalesKind.PurchaseReturn;
        public bool CanConvert => Kind == SalesKind.Quote || Kind == SalesKind.SalesOrder || Kind == SalesKind.DeliveryNote || Kind == SalesKind.Invoice ||
            Kind == SalesKind.PurchaseOrder || Kind == SalesKind.GoodsReceipt || Kind == SalesKind.SupplierInvoice;
        public bool CanReturn => Kind == SalesKind.Invoice || Kind == SalesKind.GoodsReceipt;
        public string CreateLabel => Text.Get(IsPos ? "SalesNewTicket" : "SalesNew_" + Kind);
        public string ConvertLabel => Text.Get("SalesConvert_" + Kind);
        public DateTime? From { get; set; }
        public DateTime? Until { get; set; }
        public IReadOnlyList<StockChoice> Users { get; private set; }
        public StockChoice SelectedUser { get; set; }
        public SalesDisplay Selected { get => selected; set { SetProperty(ref selected, value); CommandManager.InvalidateRequerySuggested(); } }
        /// <summary>
        /// Page count is total divided by 25 rounded up, at least 1. For example, total 51 gives
        /// (51+24)/25 = 3 pages, and total 0 still shows 1.
        /// </summary>
        public string PageLabel => string.Format(Text.Get("CatalogPageLabel"), page, Math.Max(1L, (total + 24) / 25), total);

        public ObservableCollection<SalesDisplay> Rows { get; } = new ObservableCollection<SalesDisplay>();
        public ICommand SearchCommand { get; }
        public ICommand NewCommand { get; }
        public ICommand OpenCommand { get; }
        public ICommand ConvertCommand { get; }
        public ICommand ReturnCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand PreviousCommand { get; }
        public ICommand NextCommand { get; }
        public ICommand PayCommand { get; }
        public ICommand PrintCommand { get; }

        public SalesPageViewModel(NavigationRoute route, SalesKind kind, ISalesRepository sales, IStockRepository stock, IAppLogger logger, ISalesDialogs dialogs, Action<FinanceSide, long> pay = null) : base(route, sales, stock, logger)
        {
            Kind = kind;
            this.dialogs = dialogs;
            PrintCommand = new RelayCommand(_ =>
            {
                try { dialogs?.Print(Kind, Selected.Document.Id); }
                catch (Exception error) { Status = CatalogUi.Failure(Logger, error); }
            }, _ => IsEditable && Selected != null);
            // Enabled only for validated invoices and only when a pay callback was supplied. The
            // side follows whether the kind is a purchase. The list reloads after the callback
            // returns.
            PayCommand = new RelayCommand(async _ => { pay?.Invoke(DocumentKinds.IsPurchase(Kind) ? FinanceSide.Supplier : FinanceSide.Customer, Selected.Document.Id); await ReloadAsync(); }, _ => IsEditable && pay != null && (Kind == SalesKind.Invoice || Kind == SalesKind.SupplierInvoice) && Selected?.Document.State == DocumentState.Validated);
            SearchCommand = new RelayCommand(async _ => { page = 1; await ReloadAsync(); }, _ => IsEditable);
            NewCommand = new RelayCommand(async _ => { if (dialogs?.Edit(Kind, null, IsPos) ?? false) await ReloadAsync(); }, _ => IsEditable && CanCreate);
            OpenCommand = new RelayCommand(async _ => { if (Selected != null && (dialogs?.Edit(Kind, Selected.Document.Id, IsPos) ?? false)) await ReloadAsync(); }, _ => IsEditable && Selected != null);
            ConvertCommand = new RelayCommand(async _ => await ConvertAsync(false), _ => IsEditable && CanConvert && Selected?.Document.State == DocumentState.Validated);
            ReturnCommand = new RelayCommand(async _ => await ConvertAsync(true), _ => IsEditable && CanReturn && Selected?.Document.State == DocumentState.Validated);
            CancelCommand = new RelayCommand(async _ => await CancelAsync(), _ => IsEditable && Selected != null && !Selected.Document.IsDiscarded && Selected.Document.State != DocumentState.Cancelled);
            // Moves the page before reloading; if the load fails, ReloadAsync resets page to
            // shownPage.
            PreviousCommand = new RelayCommand(async _ => { page--; await ReloadAsync(); }, _ => IsEditable && page > 1);
            // Enabled while rows remain past this page, e.g. total 51 on page 2 gives 50 < 51, so
            // page 3 is allowed.
            NextCommand = new RelayCommand(async _ => { page++; await ReloadAsync(); }, _ => IsEditable && page * 25 < total);
        }

        public override async Task ReloadAsync()
        {
            // Reload while busy returns without loading, which is why callers clear IsBusy first.
            if (IsBusy) return;
            IsBusy = true;
            Status = "";
            // Ids are captured before Rows is cleared so the selection can be matched again
            // afterwards.
            var id = Selected?.Document.Id;
            var userId = SelectedUser?.Id;
            try
            {
                // Repository calls run off the UI thread. Users, Rows and Selected are updated
                // after the await.
                var loaded = await Task.Run(() =>
                {
                    var options = Stock.Options();
                    // The POS view lists only drafts and hides discarded ones. Other views apply
                    // no state filter.
                    var list = Sales.Search(Kind, new SalesFilter { Query = Query, From = From, Until = Until, State = IsPos ? DocumentState.Draft : (DocumentState?)null, HideDiscarded = IsPos }, new PageRequest(page, 25));
                    return (options, list);
                });
                Users = loaded.options.Users;
                RaisePropertyChanged(nameof(Users));
                // The user is matched by id against the fresh list and becomes null if that id is
                // gone.
                SelectedUser = Users.FirstOrDefault(u => u.Id == userId);
                RaisePropertyChanged(nameof(SelectedUser));
                Rows.Clear();
                foreach (var document in loaded.list.Items) Rows.Add(new SalesDisplay { Document = document });
                // Becomes null when the previously selected document is not on the loaded page.
                Selected = Rows.FirstOrDefault(r => r.Document.Id == id);
                total = loaded.list.Total;
                shownPage = page;
                RaisePropertyChanged(nameof(PageLabel));
            }
            catch (Exception error) { page = shownPage; Status = CatalogUi.Failure(Logger, error); }
            finally { IsBusy = false; }
        }
        /// <summary>
        /// Picks the target kind. A return from a GoodsReceipt becomes a PurchaseReturn and any
        /// other return a SalesReturn. Otherwise each kind moves one step along its chain (quote to
        /// order to delivery note to invoice, purchase order to receipt to supplier invoice), and
        /// anything unmatched, such as Invoice, becomes a CreditNote.
        /// </summary>
        private async Task ConvertAsync(bool returned)
        {
            if (Selected == null) return;
            var target = returned
                ? Kind == SalesKind.GoodsReceipt ? SalesKind.PurchaseReturn : SalesKind.SalesReturn
                : Kind == SalesKind.PurchaseOrder ? SalesKind.GoodsReceipt
                : Kind == SalesKind.GoodsReceipt ? SalesKind.SupplierInvoice
                : Kind == SalesKind.SupplierInvoice ? SalesKind.SupplierCreditNote
                : Kind == SalesKind.Quote ? SalesKind.SalesOrder
                : Kind == SalesKind.SalesOrder ? SalesKind.DeliveryNote
                : Kind == SalesKind.DeliveryNote ? SalesKind.Invoice
                : SalesKind.CreditNote;
            // The dialog performs the conversion, and the list reloads only when it reports
            // success.
            if (dialogs?.Convert(Kind, Selected.Document.Id, target) ?? false)
            {
                await ReloadAsync();
                // Set after the reload because ReloadAsync clears Status at its start.
                Status = Text.Get("SalesConverted");
            }
        }
        /// <summary>
        /// Returns true only when the cancel and the reload both ran. On failure it shows the error
        /// in Status and returns false.
        /// </summary>
        public async Task<bool> CancelAsync()
        {
            if (!IsEditable || Selected == null) return false;
            IsBusy = true;
            try
            {
                // A user must be chosen. The key text becomes the exception message handed to
                // CatalogUi.Failure.
                if (SelectedUser == null) throw new ArgumentException("StockUserRequired");
                var document = Selected.Document;
                var key = StockInputText.Key();
                // The document revision and the chosen user's id are passed with the Reason text.
                await Task.Run(() => Sales.Cancel(key, Kind, document.Id, document.Revision, SelectedUser.Id, Reason));
                // Cleared before reloading, since ReloadAsync does nothing while IsBusy is true.
                IsBusy = false;
                await ReloadAsync();
                Status = Text.Get("SalesCanceled");
                return true;
            }
            catch (Exception error) { Status = CatalogUi.Failure(Logger, error); return false; }
            finally { IsBusy = false; }
        }
    }

    // Les numéros de série des documents de vente : le préfixe de chaque nature
    // et le nombre de chiffres du compteur.
    public sealed class SalesNumberingDisplay
    {
        public SalesKind Kind { get; set; }
        /// <summary>
        /// Display name comes from a resource key built from the enum name, e.g.
        /// "SalesKind_Invoice".
        /// </summary>
        public string Name => Text.Get("SalesKind_" + Kind);
        public string Prefix { get; set; }
        public int Padding { get; set; }
    }
}
