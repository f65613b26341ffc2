/*
 * Drives the editor for one sales, purchase or point-of-sale document. LoadAsync must run first:
 * it fetches stock options, the party list and either the stored document or a new draft on a
 * worker thread, fills the text inputs and lines, then sets ready and takes a baseline snapshot.
 * Until then IsEditable is false and every editing command stays disabled. Edits stay as strings
 * until Build parses them into a SalesDocument, which Calculate uses for a local totals preview
 * and SaveAsync sends to the repository, optionally validating and reloading the result. The
 * shared document, ready, busy and baseline fields decide which commands are enabled and whether
 * the editor counts as dirty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.BusinessRules;
using Almefen.Domain.Entities;
using Almefen.Domain.Enums;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Security;
using Almefen.Desktop.Resources;

namespace Almefen.Desktop.ViewModels;

public sealed class SalesEditorViewModel : ViewModelBase
{
    readonly ISalesRepository sales;
    readonly IStockRepository stock;
    readonly IAppLogger logger;
    /// <summary>
    /// Null means LoadAsync asks the repository for a new draft instead of loading a stored
    /// document.
    /// </summary>
    readonly long? id;
    /// <summary>
    /// ready becomes true only after a load succeeds; until then document may be null and
    /// IsEditable short-circuits before touching it.
    /// </summary>
    bool ready, busy;
    /// <summary>
    /// baseline holds the Snapshot JSON taken after the last load or save, and IsDirty compares
    /// against it.
    /// </summary>
    string status, baseline;
    StockOptions options;
    SalesDocument document;
    /// <summary>
    /// Maps a request payload to its generated key, so sending the same save or validate payload
    /// again reuses the first key; entries are never removed.
    /// </summary>
    readonly Dictionary<string, string> keys = [];
    /// <summary>
    /// Inputs are kept as raw text and parsed only in Build, so invalid entries surface when
    /// calculating or saving.
    /// </summary>
    string dateInput, dueInput, globalDiscount, notes, productQuery, supplierReference, freight, freightTaxRate;
    Warehouse selectedWarehouse;
    StockChoice selectedUser;
    SalesChoice selectedCustomer;
    public SalesKind Kind { get; }
    public bool IsPos { get; }
    public bool IsPurchase => DocumentKinds.IsPurchase(Kind);
    /// <summary>
    /// Purchases always allow price edits; sales need the ChangeSalePrice permission.
    /// </summary>
    public bool CanEditPrice => IsPurchase || SecurityAccess.Has("ChangeSalePrice");
    public bool CanEditDiscount => IsPurchase || SecurityAccess.Has("ApplyDiscount");
    public string PartyLabel => Text.Get(IsPurchase ? "PurchaseSupplier" : "SalesCustomer");
    public string EditorHint => Text.Get(IsPurchase ? "PurchaseEditorHint" : "SalesEditorHint");
    public string AddLabel => Text.Get(IsPurchase ? "PurchaseAdd" : "SalesAdd");
    public string Title => Text.Get(IsPos ? "SalesPosTitle" : "SalesKind_" + Kind);
    /// <summary>
    /// Validated or cancelled documents show their number; anything else shows the draft text, plus
    /// " #42" when the id is 42 and nothing when the id is 0 or the document is not loaded.
    /// </summary>
    public string NumberLabel => document?.State is DocumentState.Validated or DocumentState.Cancelled ? document.Number : Text.Get("SalesDraft") + (document?.Id > 0 ? " #" + document.Id : "");
    /// <summary>
    /// The setter calls NotifyState because IsEditable, IsReadOnly and every command's CanExecute
    /// depend on busy.
    /// </summary>
    public bool IsBusy { get => busy; private set { SetProperty(ref busy, value); NotifyState(); } }
    public bool IsEditable => ready && !IsBusy && document.State == DocumentState.Draft && !document.IsDiscarded;
    /// <summary>
    /// True for a loaded, idle document that is validated, cancelled or discarded.
    /// </summary>
    public bool IsReadOnly => ready && !IsEditable && !IsBusy;
    public bool IsDirty => ready && IsEditable && baseline != Snapshot();
    /// <summary>
    /// Set after any successful save and never cleared here, so callers can tell the document
    /// changed even if a later validation failed.
    /// </summary>
    public bool WasChanged { get; private set; }
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public SalesDocument Document => document;
    public string FrozenSummary => document is null ? "" : new SalesDisplay { Document = document }.Customer + " · " + document.DocumentDate.ToString("yyyy-MM-dd") + " · " + document.Currency;
    public ObservableCollection<SalesLinkDisplay> Related { get; } = [];
    public string DateInput { get => dateInput; set => SetProperty(ref dateInput, value); }
    public string DueInput { get => dueInput; set => SetProperty(ref dueInput, value); }
    public string GlobalDiscount { get => globalDiscount; set => SetProperty(ref globalDiscount, value); }
    public string SupplierReference { get => supplierReference; set => SetProperty(ref supplierReference, value); }
    public string Freight { get => freight; set => SetProperty(ref freight, value); }
    public string FreightTaxRate { get => freightTaxRate; set => SetProperty(ref freightTaxRate, value); }
    public string Notes { get => notes; set => SetProperty(ref notes, value); }
    public string ProductQuery { get => productQuery; set => SetProperty(ref productQuery, value); }
    public string TotalsLabel { get; private set; }
    public IReadOnlyList<Warehouse> Warehouses { get; private set; }
    public IReadOnlyList<StockChoice> Users { get; private set; }
    public IReadOnlyList<SalesChoice> Customers { get; private set; }
    public Warehouse SelectedWarehouse { get => selectedWarehouse; set => SetProperty(ref selectedWarehouse, value); }
    public StockChoice SelectedUser { get => selectedUser; set => SetProperty(ref selectedUser, value); }
    public SalesChoice SelectedCustomer { get => selectedCustomer; set => SetProperty(ref selectedCustomer, value); }
    public ObservableCollection<SalesLineViewModel> Lines { get; } = [];
    public ObservableCollection<SalesProduct> Results { get; } = [];
    /// <summary>
    /// These two selections raise no change notification themselves; code that sets them raises
    /// SelectedResult or SelectedLine explicitly.
    /// </summary>
    public SalesProduct SelectedResult { get; set; }
    public SalesLineViewModel SelectedLine { get; set; }
    public ICommand SearchCommand { get; }
    /// <summary>
    /// Raised in point-of-sale mode after loading and after adding a product so the view can return
    /// focus to the search box.
    /// </summary>
    public event System.EventHandler SearchFocusRequested;
    public ICommand AddResultCommand { get; }
    public ICommand AddLineCommand { get; }
    public ICommand RemoveLineCommand { get; }
    public ICommand PayCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand AddProductCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ValidateCommand { get; }
    public ICommand CalculateCommand { get; }

    /// <summary>
    /// Pay and print are handed in by the dialogs and may be null when no finance or printing
    /// service is available; their commands stay disabled then. Both act on the saved document.
    /// </summary>
    public SalesEditorViewModel(SalesKind kind, long? id, bool pos, ISalesRepository sales, IStockRepository stock, IAppLogger logger,
        Action<FinanceSide, long> pay, Action<SalesKind, long> print)
    {
        Kind = kind; this.id = id; IsPos = pos; this.sales = sales; this.stock = stock; this.logger = logger;
        SearchCommand = new RelayCommand(async _ => await SearchAsync(), _ => IsEditable);
        AddResultCommand = new RelayCommand(async _ => await AddResultAsync(), _ => IsEditable && SelectedResult != null);
        AddLineCommand = new RelayCommand(_ => AddLine(), _ => IsEditable);
        RemoveLineCommand = new RelayCommand(_ => Lines.Remove(SelectedLine), _ => IsEditable && SelectedLine != null);
        // Payment is offered only for validated invoices and supplier invoices; purchases pay the
        // supplier side, sales the customer side.
        PayCommand = new RelayCommand(_ => pay(IsPurchase ? FinanceSide.Supplier : FinanceSide.Customer, document.Id),
            _ => pay != null && ready && !IsBusy && document.State == DocumentState.Validated && (Kind == SalesKind.Invoice || Kind == SalesKind.SupplierInvoice));
        // Printing needs only a stored document (id above zero), whatever its state.
        PrintCommand = new RelayCommand(_ => print(Kind, document.Id), _ => print != null && ready && !IsBusy && document.Id > 0);
        // A SalesProduct passed as parameter replaces the selection; any other parameter keeps the
        // current SelectedResult.
        AddProductCommand = new RelayCommand(async p => { SelectedResult = p as SalesProduct ?? SelectedResult; await AddResultAsync(); }, _ => IsEditable);
        SaveCommand = new RelayCommand(async _ => await SaveAsync(false), _ => CanSave());
        ValidateCommand = new RelayCommand(async _ => await SaveAsync(true), _ => CanSave());
        CalculateCommand = new RelayCommand(_ => Calculate(), _ => IsEditable);
    }

    /// <summary>
    /// Saving needs at least one line, and no line or its tracking may still be busy.
    /// </summary>
    bool CanSave() => IsEditable && Lines.Count > 0 && Lines.All(l => !l.IsBusy && !l.Tracking.IsBusy);
    void NotifyState()
    {
        // Names are plain strings and must match the property names exactly for the bindings to
        // refresh.
        foreach (var name in new[] { "IsEditable", "IsReadOnly", "NumberLabel", "Document", "FrozenSummary" }) RaisePropertyChanged(name);
        // Makes WPF re-run every command's CanExecute, since busy and state changes are not
        // otherwise seen by the commands.
        CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// Serializes the party, user and warehouse ids, all text inputs and each line's snapshot, so
    /// any edit changes the string compared by IsDirty.
    /// </summary>
    string Snapshot() => Newtonsoft.Json.JsonConvert.SerializeObject(new { CustomerId = SelectedCustomer?.Id, UserId = SelectedUser?.Id, WarehouseId = SelectedWarehouse?.Id, DateInput, DueInput, GlobalDiscount, Notes, SupplierReference, Freight, FreightTaxRate, Lines = Lines.Select(l => l.Snapshot()) });
    string Key(string payload)
    {
        // First sight of a payload generates a key through StockInputText.Key; later identical
        // payloads get the stored one.
        if (!keys.TryGetValue(payload, out var key)) { key = StockInputText.Key(); keys.Add(payload, key); }
        return key;
    }

    public async Task LoadAsync()
    {
        // Ignores repeat calls once loaded or while a load is running.
        if (ready || IsBusy) return;
        IsBusy = true;
        try
        {
            (options, var parties, var doc) = await Task.Run(() => (stock.Options(), IsPurchase ? sales.Suppliers() : sales.Customers(), id.HasValue ? sales.Get(Kind, id.Value) : sales.NewDraft(Kind)));
            this.options = options; Warehouses = options.Warehouses; Users = options.Users;
            // Sales get a walk-in entry in front of the real customers with its Id left at its
            // default, which Build's above-zero check turns into no customer.
            Customers = IsPurchase ? parties : [new() { Name = Text.Get("SalesWalkIn") }, .. parties];
            foreach (var name in new[] { "Warehouses", "Users", "Customers" }) RaisePropertyChanged(name);
            document = doc;
            // A new draft takes the draft's date, the first warehouse and, for sales, the walk-in
            // entry; no user is preselected, so Build rejects it until one is chosen.
            if (!id.HasValue)
            {
                DateInput = document.DocumentDate.ToString("yyyy-MM-dd");
                SelectedWarehouse = Warehouses.FirstOrDefault();
                SelectedCustomer = IsPurchase ? null : Customers.FirstOrDefault();
            }
            else
            {
                SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Id == document.WarehouseId);
                // Falls back to the first user when the stored user is not in the list.
                SelectedUser = Users.FirstOrDefault(u => u.Id == document.UserId) ?? Users.FirstOrDefault();
                // The party id is read from SupplierId or CustomerId by kind, and a missing id is
                // compared as zero.
                SelectedCustomer = Customers.FirstOrDefault(c => c.Id == (IsPurchase ? document.SupplierId : document.CustomerId).GetValueOrDefault());
                DateInput = document.DocumentDate.ToString("yyyy-MM-dd");
                DueInput = document.DueDate?.ToString("yyyy-MM-dd") ?? "";
                // Numbers are written with the invariant culture, so the decimal separator is a
                // period.
                GlobalDiscount = document.GlobalDiscountRate.ToString(CultureInfo.InvariantCulture);
                Notes = document.Notes;
                SupplierReference = document.SupplierReference; Freight = document.FreightSubtotal.ToString(CultureInfo.InvariantCulture); FreightTaxRate = document.FreightTaxRate.ToString(CultureInfo.InvariantCulture);
                // Editable lines are restored only for live drafts, one at a time; other documents
                // keep just their stored totals.
                if (document.State == DocumentState.Draft && !document.IsDiscarded) foreach (var line in document.Lines) await AddLine().RestoreAsync(line);
                TotalsLabel = Amounts(document.Subtotal, document.Discount, document.Tax, document.Total, document.Currency, document.CurrencyDecimals);
                foreach (var link in await Task.Run(() => sales.Related(Kind, document.Id))) Related.Add(new SalesLinkDisplay { Link = link });
            }
            // Refreshes every bound input at once, including TotalsLabel, which has no notifying
            // setter.
            foreach (var name in new[] { "SelectedWarehouse", "SelectedUser", "SelectedCustomer", "DateInput", "DueInput", "GlobalDiscount", "Notes", "SupplierReference", "Freight", "FreightTaxRate", "TotalsLabel" }) RaisePropertyChanged(name);
            // The baseline is taken after all inputs and lines are restored so a freshly loaded
            // document is not dirty; on failure ready stays false and the load can be retried.
            ready = true; baseline = Snapshot();
        }
        catch (Exception error) { Status = CatalogUi.Failure(logger, error); }
        finally { IsBusy = false; if (IsPos && IsEditable) SearchFocusRequested?.Invoke(this, EventArgs.Empty); }
    }
    /// <summary>
    /// Uses options.Variants, so it works only after LoadAsync has set options; the new line
    /// becomes the selected one.
    /// </summary>
    SalesLineViewModel AddLine() { var line = new SalesLineViewModel(stock, sales, logger, options.Variants, Kind); Lines.Add(line); SelectedLine = line; RaisePropertyChanged(nameof(SelectedLine)); return line; }
    /// <summary>
    /// Replaces the result list with the repository's matches and preselects the first match.
    /// </summary>
    public async Task SearchAsync()
    {
        if (!IsEditable) return;
        IsBusy = true; Status = "";
        try
        {
            var found = await Task.Run(() => sales.FindProducts(ProductQuery, Kind));
            Results.Clear();
            foreach (var product in found) Results.Add(product);
            SelectedResult = Results.FirstOrDefault(); RaisePropertyChanged(nameof(SelectedResult));
            if (found.Count == 0) Status = Text.Get("SalesProductNotFound");
        }
        catch (Exception error) { Status = CatalogUi.Failure(logger, error); }
        finally { IsBusy = false; }
        // Runs after the finally block because AddResultAsync needs IsEditable, which is false
        // while busy; a single point-of-sale match is added at once.
        if (IsPos && !string.IsNullOrWhiteSpace(ProductQuery) && Results.Count == 1) await AddResultAsync();
    }
    public async Task AddResultAsync()
    {
        // Caps a document at 1000 lines; further adds are silently ignored.
        if (!IsEditable || SelectedResult is null || Lines.Count >= 1000) return;
        var product = SelectedResult; IsBusy = true;
        // The new line starts at quantity 1 with the product's price and tax rate; the query is
        // cleared only when the line was added.
        try { await AddLine().RestoreAsync(new() { ProductVariantId = product.VariantId, UnitId = product.UnitId, Quantity = 1, UnitPrice = product.Price, TaxRate = product.TaxRate }); ProductQuery = ""; RaisePropertyChanged(nameof(ProductQuery)); }
        catch (Exception error) { Status = CatalogUi.Failure(logger, error); }
        finally { IsBusy = false; if (IsPos) SearchFocusRequested?.Invoke(this, EventArgs.Empty); }
    }
    /// <summary>
    /// Accepts only exact yyyy-MM-dd text, so single-digit months or days fail with the
    /// SalesDateInvalid key as message.
    /// </summary>
    static DateTime Date(string value)
    {
        if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw new ArgumentException("SalesDateInvalid");
        return date;
    }
    /// <summary>
    /// Carries the id and revision of the last loaded or saved document and puts the party in
    /// CustomerId or SupplierId by kind. Freight is zero for sales, a blank due date becomes null,
    /// and any parse error throws before anything is sent.
    /// </summary>
    SalesDocument Build() => SelectedUser is null ? throw new ArgumentException("StockUserRequired") : new()
    {
        Kind = Kind,
        Id = document.Id,
        Revision = document.Revision,
        UserId = SelectedUser.Id,
        CustomerId = !IsPurchase && SelectedCustomer?.Id > 0 ? SelectedCustomer.Id : null,
        SupplierId = IsPurchase ? SelectedCustomer?.Id : null,
        SupplierReference = SupplierReference,
        FreightSubtotal = IsPurchase ? StockInputText.Decimal(Freight, "PurchaseFreightInvalid") : 0, FreightTaxRate = IsPurchase ? StockInputText.Decimal(FreightTaxRate, "SalesRateInvalid") : 0,
        WarehouseId = SelectedWarehouse?.Id,
        DocumentDate = Date(DateInput),
        DueDate = string.IsNullOrWhiteSpace(DueInput) ? null : Date(DueInput),
        GlobalDiscountRate = StockInputText.Decimal(GlobalDiscount, "SalesRateInvalid"),
        Notes = Notes,
        Lines = Lines.Select(l => l.Build()).ToList()
    };
    /// <summary>
    /// Formats the four amounts with a fixed number of decimals under fr-DZ; with 2 decimals,
    /// 1234.5 becomes 1234,50, with a comma and no grouping.
    /// </summary>
    static string Amounts(decimal sub, decimal discount, decimal tax, decimal total, string currency, int decimals) => Text.Get("SalesSubtotal") + " " + sub.ToString("F" + decimals, CultureInfo.GetCultureInfo("fr-DZ")) + " · " + Text.Get("SalesDiscount") + " " + discount.ToString("F" + decimals, CultureInfo.GetCultureInfo("fr-DZ")) + " · " + Text.Get("SalesTax") + " " + tax.ToString("F" + decimals, CultureInfo.GetCultureInfo("fr-DZ")) + " · " + Text.Get("SalesTotal") + " " + total.ToString("F" + decimals, CultureInfo.GetCultureInfo("fr-DZ")) + " " + currency;
    /// <summary>
    /// Previews totals without touching the stored document, the baseline or WasChanged, and
    /// applies the same input checks as saving.
    /// </summary>
    public void Calculate()
    {
        try
        {
            var draft = Build();
            var lines = draft.Lines.Select(l => new SalesCalculationLine { Quantity = l.Quantity, UnitPrice = l.UnitPrice, DiscountRate = l.DiscountRate, TaxRate = l.TaxRate }).ToList();
            var decimals = document.CurrencyDecimals;
            // The calculator fills each calculation line's subtotal, discount, tax and total,
            // which are summed below.
            SalesCalculator.Calculate(lines, draft.GlobalDiscountRate, decimals); SalesCalculator.Rate(draft.FreightTaxRate);
            var freight = draft.FreightSubtotal; if (freight < 0) throw new ArgumentException("PurchaseFreightInvalid");
            // Freight 100 at a 19 rate with 2 decimals gives 19.00 freight tax; freight adds to
            // subtotal and total but never to the discount.
            var freightTax = SalesCalculator.Round(freight * draft.FreightTaxRate / 100, decimals);
            TotalsLabel = Amounts(lines.Sum(l => l.Subtotal) + freight, lines.Sum(l => l.Discount), lines.Sum(l => l.Tax) + freightTax, lines.Sum(l => l.Total) + freight + freightTax, document.Currency, decimals);
            RaisePropertyChanged(nameof(TotalsLabel)); Status = Text.Get("SalesPreviewTotals");
        }
        catch (Exception error) { Status = CatalogUi.Failure(logger, error); }
    }
    /// <summary>
    /// Returns true only when the save and any requested validation both succeed.
    /// </summary>
    public async Task<bool> SaveAsync(bool validate)
    {
        if (!CanSave()) return false; SalesDocument saved;
        try
        {
            // Built before IsBusy is set, so invalid input only sets Status.
            var draft = Build();
            // The key comes from the serialized draft, so retrying unchanged content reuses the
            // key and any edit produces a new one.
            var saveKey = Key("save:" + Newtonsoft.Json.JsonConvert.SerializeObject(draft));
            IsBusy = true; Status = "";
            saved = await Task.Run(() => sales.Save(saveKey, draft));
            // The saved document and baseline replace the old ones before validation, so a
            // validation failure still leaves a saved, clean draft.
            document = saved; WasChanged = true; baseline = Snapshot();
            if (validate)
            {
                // Keyed on id, revision and user, so repeating validation of the same revision
                // reuses its key.
                var validateKey = Key("validate:" + saved.Id + ":" + saved.Revision + ":" + saved.UserId);
                await Task.Run(() => sales.Validate(validateKey, Kind, saved.Id, saved.Revision, saved.UserId));
                // Reloaded after validation to pick up the new state and number.
                document = await Task.Run(() => sales.Get(Kind, saved.Id));
            }
            Related.Clear();
            foreach (var link in await Task.Run(() => sales.Related(Kind, document.Id))) Related.Add(new SalesLinkDisplay { Link = link });
            // Totals now come from the stored document rather than the local preview.
            TotalsLabel = Amounts(document.Subtotal, document.Discount, document.Tax, document.Total, document.Currency, document.CurrencyDecimals);
            RaisePropertyChanged(nameof(TotalsLabel));
            Status = Text.Get(validate ? (IsPurchase ? "PurchaseValidated" : "SalesValidated") : "SalesDraftSaved");
            return true;
        }
        catch (Exception error) { Status = CatalogUi.Failure(logger, error); return false; }
        finally { IsBusy = false; }
    }
}
