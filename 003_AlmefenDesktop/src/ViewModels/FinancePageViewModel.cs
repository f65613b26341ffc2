/*
 * Backs several finance pages with one WPF view model, choosing the mode from the route id:
 * invoice balances (receivables or payables), payments, party balances with statements, cash
 * sessions, cash movements, expenses, and the register, method and category lookup lists. The Is*
 * flags derived from the normalized route id drive column headers, visible fields and which editor
 * action the New and Edit commands start. ReloadAsync fetches the options and all sessions, then
 * one 25-row page for the active mode into Rows. BeginAsync resets the form for one action and
 * snapshots it, and SaveAsync turns the form into the matching repository request with a cached
 * operation key and reloads on success. Repository calls run through Task.Run, and the IsBusy flag
 * blocks overlapping loads and saves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Navigation;
namespace Almefen.Desktop.ViewModels;

/// <summary>
/// One form serves every editor; the private action string picks which fields are shown and which
/// request SaveAsync builds.
/// </summary>
public sealed class FinancePageViewModel : PageViewModel {
    private readonly IFinanceRepository repository;
    /// <summary>
    /// The route id after alias mapping, fixed at construction; every mode flag and the Side
    /// property read it.
    /// </summary>
    private readonly string sourceId;
    private readonly IAppLogger logger;
    /// <summary>
    /// Stays null until the first successful ReloadAsync, and BeginAsync does nothing while it is
    /// null, so no editor opens before options are loaded.
    /// </summary>
    private FinanceOptions options;
    private bool busy;
    private bool editing;
    /// <summary>
    /// Row count reported for the active mode, used by paging and PageLabel; for lookups it is the
    /// count after client-side filtering.
    /// </summary>
    private long total;
    private FinanceLookup draft;
    private FinanceDisplay selected;
    /// <summary>
    /// Set only by the "allocate" action from the selected payment's party, and it takes precedence
    /// over SelectedParty when invoices are loaded.
    /// </summary>
    private long? allocationPartyId;
    private DateTime dateValue;
    private bool outgoingValue;
    private StockChoice selectedUserValue;
    private FinanceLookup method;
    private FinanceLookup selectedRegisterValue;
    private FinanceLookup selectedCategoryValue;
    private CashSessionRecord selectedSessionValue;
    /// <summary>
    /// The session whose movements the cash pages list; ReloadAsync restores it by id after
    /// refreshing the session list.
    /// </summary>
    private CashSessionRecord viewedSession;
    private SalesChoice selectedPartyValue;
    /// <summary>
    /// Party id whose statement is paged, taken from the selected balance row when StatementCommand
    /// runs.
    /// </summary>
    private long? statementParty;
    private long statementTotal;
    /// <summary>
    /// Only a "suppliers/" prefix gives the supplier side; every other id, including cash, expenses
    /// and lookups, counts as customer.
    /// </summary>
    public FinanceSide Side => sourceId.StartsWith("suppliers/") ? FinanceSide.Supplier : FinanceSide.Customer;
    public string EditLabel => Resources.Text.Get(IsLookup ? "CatalogEdit" : IsDebt ? "FinPay" : "FinApply");
    public string NewLabel => Resources.Text.Get(IsPayments || IsDebt ? "FinPay" : "FinNew");
    /// <summary>
    /// The three numeric columns are reused per mode: for sessions they show theoretical, counted
    /// and difference, and for payments the paid and balance columns show allocated and unallocated
    /// amounts.
    /// </summary>
    public string AmountHeader => Resources.Text.Get(IsSessions ? "FinTheory" : IsDebt || IsBalances ? "FinNet" : "FinAmountShort");
    public string PaidHeader => Resources.Text.Get(IsSessions ? "FinCounted" : IsPayments ? "FinAllocatedShort" : "FinPaidShort");
    public string BalanceHeader => Resources.Text.Get(IsSessions ? "FinDifference" : IsPayments ? "FinAdvance" : "FinBalanceShort");
    public bool ShowDate => !IsLookup && !IsBalances;
    public bool ShowReference => !IsBalances;
    public bool ShowAmount => !IsLookup;
    public bool ShowPaid => IsDebt || IsPayments || IsBalances || IsSessions;
    public bool ShowBalance => ShowPaid;
    /// <summary>
    /// Date, reference and reason inputs depend on the current action, so these flags are raised
    /// again by NotifyForm whenever editing starts or stops.
    /// </summary>
    public bool HasDateEntry => IsEditing && (action == "pay" || action == "spend" || action == "reverse");
    public bool HasReferenceEntry => IsEditing && (action == "pay" || action == "spend");
    public bool HasReasonEntry => IsEditing && action != "lookup";
    /// <summary>
    /// Receivables and payables both count as debt pages; the side comes from the prefix, not from
    /// this flag.
    /// </summary>
    public bool IsDebt => sourceId.EndsWith("/receivables") || sourceId.EndsWith("/payables");
    public bool IsPayments => sourceId.EndsWith("/payments");
    public bool IsBalances => sourceId.EndsWith("/balances");
    public bool IsSessions => sourceId == "cash/sessions";
    public bool IsCash => sourceId == "cash/overview" || sourceId == "cash/movements";
    public bool IsExpenses => sourceId == "expenses/list";
    public bool IsLookup => sourceId is "cash/registers" or "cash/methods" or "expenses/categories";
    /// <summary>
    /// Any id other than registers or methods yields ExpenseCategory, so this is only meaningful
    /// while IsLookup is true.
    /// </summary>
    public FinanceLookupKind LookupKind => sourceId == "cash/registers" ? FinanceLookupKind.CashRegister : sourceId == "cash/methods" ? FinanceLookupKind.PaymentMethod : FinanceLookupKind.ExpenseCategory;
    public bool HasCode => IsLookup && LookupKind != FinanceLookupKind.ExpenseCategory;
    public bool HasCashFlag => IsLookup && LookupKind == FinanceLookupKind.PaymentMethod;
    public bool IsPaymentEditor => IsEditing && (action == "pay" || action == "allocate");
    public bool IsNewPayment => IsEditing && action == "pay";
    public bool IsExpenseEditor => IsEditing && action == "spend";
    public bool IsLookupEditor => IsEditing && action == "lookup";
    public bool IsOpenEditor => IsEditing && action == "open";
    public bool IsCloseEditor => IsEditing && action == "close";
    /// <summary>
    /// True for "pay", "spend", "move", "open" and "close"; allocation amounts live on the
    /// individual lines instead.
    /// </summary>
    public bool HasAmount => IsEditing && action is not ("lookup" or "allocate" or "reverse");
    public bool HasMethod => IsEditing && (action == "pay" || action == "spend" || action == "move");
    /// <summary>
    /// Reverse and manual moves always ask for a session; payments and expenses ask only when the
    /// chosen method affects the cash register.
    /// </summary>
    public bool HasSession => IsEditing && (action is "reverse" or "move" || HasMethod && SelectedMethod?.AffectsCashRegister == true);
    public bool IsManualEditor => IsEditing && action == "move";
    /// <summary>
    /// Raising IsEditable and invalidating requery makes every command re-run its CanExecute as
    /// soon as a load or save starts or ends.
    /// </summary>
    public bool IsBusy { get => busy; private set { SetProperty(ref busy, value); RaisePropertyChanged(nameof(IsEditable)); CommandManager.InvalidateRequerySuggested(); } }
    public bool IsEditable => !IsBusy;
    /// <summary>
    /// Many editor flags combine IsEditing with the action, so changing it notifies all of them at
    /// once.
    /// </summary>
    public bool IsEditing { get => editing; private set { SetProperty(ref editing, value); NotifyForm(); } }
    /// <summary>
    /// Compares the current JSON snapshot with the one taken at the end of BeginAsync; any edited
    /// field or allocation amount makes them differ.
    /// </summary>
    public bool IsDirty => IsEditing && original != Snapshot();
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public string Query { get => queryValue; set => SetProperty(ref queryValue, value); }
    /// <summary>
    /// The filter properties raise no change notification; they are read only when the next reload
    /// builds a FinanceFilter.
    /// </summary>
    public DateTime? From { get; set; }
    public DateTime? Until { get; set; }
    public bool OnlyOpen { get; set; }
    public bool OnlyOverdue { get; set; }
    public DateTime Date { get => dateValue; set => SetProperty(ref dateValue, value); }
    public string Amount { get => amountValue; set => SetProperty(ref amountValue, value); }
    public string Reference { get => referenceValue; set => SetProperty(ref referenceValue, value); }
    public string Reason { get => reasonValue; set => SetProperty(ref reasonValue, value); }
    /// <summary>
    /// Holds the chosen file path, set only by PickAttachmentCommand and cleared by BeginAsync; the
    /// path is passed to the expense request on save.
    /// </summary>
    public string Attachment { get; private set; } = "";
    public bool Outgoing { get => outgoingValue; set => SetProperty(ref outgoingValue, value); }
    public StockChoice SelectedUser { get => selectedUserValue; set => SetProperty(ref selectedUserValue, value); }
    /// <summary>
    /// HasSession depends on the method's cash-register flag, so it is raised whenever the method
    /// changes.
    /// </summary>
    public FinanceLookup SelectedMethod { get => method; set { SetProperty(ref method, value); RaisePropertyChanged(nameof(HasSession)); } }
    public FinanceLookup SelectedRegister { get => selectedRegisterValue; set => SetProperty(ref selectedRegisterValue, value); }
    public FinanceLookup SelectedCategory { get => selectedCategoryValue; set => SetProperty(ref selectedCategoryValue, value); }
    public CashSessionRecord SelectedSession { get => selectedSessionValue; set => SetProperty(ref selectedSessionValue, value); }
    public CashSessionRecord ViewedSession { get => viewedSession; set => SetProperty(ref viewedSession, value); }
    public SalesChoice SelectedParty { get => selectedPartyValue; set => SetProperty(ref selectedPartyValue, value); }
    public FinanceLookup Draft { get => draft; private set => SetProperty(ref draft, value); }
    public IReadOnlyList<StockChoice> Users { get; private set; }
    public IReadOnlyList<FinanceLookup> Methods { get; private set; }
    public IReadOnlyList<FinanceLookup> Registers { get; private set; }
    public IReadOnlyList<FinanceLookup> Categories { get; private set; }
    public IReadOnlyList<SalesChoice> Parties { get; private set; }
    public IReadOnlyList<CashSessionRecord> OpenSessions { get; private set; }
    public IReadOnlyList<CashSessionRecord> AllSessions { get; private set; }
    public ObservableCollection<FinanceDisplay> Rows { get; } = [];
    public ObservableCollection<FinanceAllocationLine> Allocations { get; } = [];
    public bool HasDateFilter => !IsLookup && !IsSessions;
    /// <summary>
    /// True only after a statement has loaded, because StatementTitle starts empty and is filled by
    /// LoadStatementAsync.
    /// </summary>
    public bool HasStatement => StatementTitle.Length > 0;
    public ObservableCollection<FinanceDisplay> StatementRows { get; } = [];
    public string StatementTitle { get; private set; } = "";
    private int statementNumber = 1;
    /// <summary>
    /// Page count is the ceiling of total over 25 with a minimum of one: 51 entries give (51 + 24)
    /// / 25 = 3, and 0 entries give 0, raised to 1.
    /// </summary>
    public string StatementPageLabel => string.Format(Resources.Text.Get("CatalogPageLabel"), statementNumber, Math.Max(1, (statementTotal + 24) / 25), statementTotal);
    public string PageLabel => string.Format(Resources.Text.Get("CatalogPageLabel"), number, Math.Max(1, (total + 24) / 25), total);
    public FinanceDisplay Selected { get => selected; set => SetProperty(ref selected, value); }
    public ICommand SearchCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand PreviousCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand ReverseCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand LoadInvoicesCommand { get; }
    public ICommand StatementCommand { get; }
    public ICommand StatementNextCommand { get; }
    public ICommand StatementPreviousCommand { get; }
    public ICommand PickAttachmentCommand { get; }
    public ICommand OpenAttachmentCommand { get; }
    /// <summary>
    /// Current 1-based page of the main list; the paging commands change it before reloading.
    /// </summary>
    private int number = 1;
    /// <summary>
    /// JSON snapshot of the form taken when editing begins, the baseline for IsDirty.
    /// </summary>
    private string original = "";
    private string action = "";
    private string status = "";
    /// <summary>
    /// Maps a serialized request to the operation key generated for it; see Key.
    /// </summary>
    private readonly Dictionary<string, string> keys = [];
    private string queryValue = "";
    private string amountValue = "0";
    private string referenceValue = "";
    private string reasonValue = "";
    public FinancePageViewModel(NavigationRoute route, IFinanceRepository repository, IAppLogger logger) : base(route) {
        // Treasury routes are mapped to the canonical ids the mode flags test; ids not listed are
        // used unchanged.
        Dictionary<string, string> aliases = new() {
            ["treasury/cash"] = "cash/overview",
            ["treasury/sessions"] = "cash/sessions",
            ["treasury/customer-payments"] = "customers/payments",
            ["treasury/supplier-payments"] = "suppliers/payments",
            ["treasury/receivables"] = "customers/receivables",
            ["treasury/payables"] = "suppliers/payables",
            ["treasury/expenses"] = "expenses/list"
        };
        sourceId = aliases.TryGetValue(route.Id, out string value) ? value : route.Id;
        this.repository = repository; this.logger = logger;
        // A new search always starts again from page one.
        SearchCommand = new Commands.RelayCommand(async p => { number = 1; await ReloadAsync(); }, p => !IsBusy && !IsEditing);
        // Next is enabled while earlier pages hold fewer rows than the total: with total 50, page
        // 1 allows it (25 < 50) and page 2 does not (50 < 50 is false).
        NextCommand = new Commands.RelayCommand(async p => { number++; await ReloadAsync(); }, p => !IsBusy && !IsEditing && number * 25L < total);
        PreviousCommand = new Commands.RelayCommand(async p => { number--; await ReloadAsync(); }, p => !IsBusy && !IsEditing && number > 1);
        // New picks the action from the mode: lookup edit, session opening, manual cash move,
        // expense, and a payment for debt and payment pages; it is disabled on balances.
        NewCommand = new Commands.RelayCommand(async p => {
            await BeginAsync(IsLookup ? "lookup" : IsSessions ? "open" : IsCash ? "move" : IsExpenses ? "spend" : "pay", false);
        }, p => !IsBusy && !IsEditing && !IsBalances);
        // Edit changes the selected lookup, pays a debt row only while something remains, and
        // allocates a payment only when it has an unallocated amount and a party.
        EditCommand = new Commands.RelayCommand(async p => await BeginAsync(IsLookup ? "lookup" : IsDebt ? "pay" : "allocate", true), p => !IsBusy && !IsEditing && Selected != null && (IsLookup || (IsDebt && ((InvoiceBalance)Selected.Source).Remaining > 0) || (IsPayments && ((PaymentRecord)Selected.Source).Unallocated > 0 && ((PaymentRecord)Selected.Source).PartyId != null)));
        ReverseCommand = new Commands.RelayCommand(async p => await BeginAsync("reverse", true), p => !IsBusy && !IsEditing && CanReverse());
        // Closing applies only to a selected session that has no closing time yet.
        CloseCommand = new Commands.RelayCommand(async p => await BeginAsync("close", true), p => !IsBusy && !IsEditing && Selected?.Source is CashSessionRecord session && session.Session.ClosedAt == null);
        SaveCommand = new Commands.RelayCommand(async p => await SaveAsync(), p => !IsBusy && IsEditing);
        // Cancel only leaves editing; field values stay until the next BeginAsync resets them.
        CancelCommand = new Commands.RelayCommand(p => { IsEditing = false; Status = ""; }, p => !IsBusy && IsEditing);
        // Invoices can be loaded only in the payment or allocation editor and only once a party is
        // known.
        LoadInvoicesCommand = new Commands.RelayCommand(async p => await LoadInvoicesAsync(), p => !IsBusy && IsPaymentEditor && (SelectedParty != null || allocationPartyId != null));
        StatementCommand = new Commands.RelayCommand(async p => { statementParty = Selected?.Id; statementNumber = 1; await LoadStatementAsync(); }, p => !IsBusy && IsBalances && Selected != null);
        StatementNextCommand = new Commands.RelayCommand(async p => { statementNumber++; await LoadStatementAsync(); }, p => !IsBusy && statementNumber * 25L < statementTotal);
        StatementPreviousCommand = new Commands.RelayCommand(async p => { statementNumber--; await LoadStatementAsync(); }, p => !IsBusy && statementNumber > 1);
        // The dialog only records the chosen path; nothing is read or copied here.
        PickAttachmentCommand = new Commands.RelayCommand(p => {
            OpenFileDialog dialog = new() { Filter = "Documents|*.pdf;*.png;*.jpg;*.jpeg;*.txt;*.docx;*.xlsx", CheckFileExists = true };
            if (dialog.ShowDialog() == true) { Attachment = dialog.FileName; RaisePropertyChanged(nameof(Attachment)); }
        }, p => !IsBusy && IsExpenseEditor);
        OpenAttachmentCommand = new Commands.RelayCommand(async p => await OpenAttachmentAsync(), p => !IsBusy && Selected?.Source is ExpenseRecord row && row.AttachmentId != null);
    }
    /// <summary>
    /// Formats with a fixed number of decimals in the current culture followed by the currency:
    /// 12.5 with scale 2 and currency "EUR" gives "12.50 EUR", or "12,50 EUR" where the culture
    /// uses a decimal comma.
    /// </summary>
    public static string Money(decimal value, int scale, string currency) => value.ToString("F" + scale, System.Globalization.CultureInfo.CurrentCulture) + " " + currency;
    /// <summary>
    /// A compensating entry is labeled as such even if it is itself reversed; the reversal flag is
    /// checked first.
    /// </summary>
    private static string State(bool reversed, bool reversal) => Resources.Text.Get(reversal ? "StockCompensation" : reversed ? "StockReversed" : "StockOriginal");
    /// <summary>
    /// Passing false drops the date range, which the balances page uses.
    /// </summary>
    private FinanceFilter Filter(bool dates = true) => new() { Query = Query, From = dates ? From : null, Until = dates ? Until : null, OnlyOpen = OnlyOpen, OnlyOverdue = OnlyOverdue };
    /// <summary>
    /// Selections are reduced to their ids and allocations to invoice id and amount, so the
    /// snapshot changes only when a chosen value changes.
    /// </summary>
    private string Snapshot() => JsonConvert.SerializeObject(new { action, Date, Amount, Reference, Reason, Attachment, Outgoing, SelectedUser = SelectedUser?.Id, SelectedMethod = SelectedMethod?.Id, SelectedRegister = SelectedRegister?.Id, SelectedCategory = SelectedCategory?.Id, SelectedSession = SelectedSession?.Session.Id, SelectedParty = SelectedParty?.Id, Draft, Allocations = Allocations.Select(a => new { a.Invoice.Id, a.Amount }) });
    /// <summary>
    /// Caches one operation key per serialized request, so a retried save with identical content
    /// sends the same key. Any changed field produces a different JSON text and so a fresh key. The
    /// cache is cleared after each successful save.
    /// </summary>
    private string Key(object request) { string json = JsonConvert.SerializeObject(request); if (!keys.TryGetValue(json, out string value)) { value = StockInputText.Key(); keys.Add(json, value); } return value; }
    /// <summary>
    /// Raises every editor flag that depends on IsEditing or the action, so the view updates after
    /// one assignment.
    /// </summary>
    private void NotifyForm() { foreach (string name in new[] { "IsPaymentEditor", "IsNewPayment", "IsExpenseEditor", "IsLookupEditor", "IsOpenEditor", "IsCloseEditor", "HasAmount", "HasMethod", "HasSession", "IsManualEditor", "HasDateEntry", "HasReferenceEntry", "HasReasonEntry" }) RaisePropertyChanged(name); }
    /// <summary>
    /// Only original, not yet reversed payments, expenses and cash movements can be reversed; cash
    /// movements linked to a customer payment, supplier payment or expense are excluded as well.
    /// </summary>
    private bool CanReverse() => Selected?.Source switch {
        PaymentRecord payment => !payment.IsReversed && payment.ReversalOfId == null,
        ExpenseRecord expense => !expense.IsReversed && expense.Expense.ReversalOfId == null,
        CashRecord cash => !cash.IsReversed && cash.Movement.ReversalOfId == null && cash.Movement.CustomerPaymentId == null && cash.Movement.SupplierPaymentId == null && cash.Movement.ExpenseId == null,
        _ => false
    };
    /// <summary>
    /// Fetches the party's open invoices in pages of 100 until the collected rows reach the
    /// reported total: a total of 250 takes pages 1, 2 and 3 (100 + 100 + 50), and a total of 0
    /// stops after one request.
    /// </summary>
    private IReadOnlyList<InvoiceBalance> AllInvoiceRows(long party) {
        List<InvoiceBalance> rows = [];
        int index = 1; long count;
        do { Page<InvoiceBalance> page = repository.Invoices(Side, new FinanceFilter { PartyId = party, OnlyOpen = true }, new PageRequest(index++, 100)); count = page.Total; rows.AddRange(page.Items); } while (rows.Count < count);
        return rows;
    }
    /// <summary>
    /// Collects every cash session the same way, 100 per request, for the session picker and the
    /// viewed-session list.
    /// </summary>
    private IReadOnlyList<CashSessionRecord> AllSessionRows() {
        List<CashSessionRecord> rows = [];
        int index = 1; long count;
        do { Page<CashSessionRecord> page = repository.Sessions(new PageRequest(index++, 100)); count = page.Total; rows.AddRange(page.Items); } while (rows.Count < count);
        return rows;
    }
    /// <summary>
    /// Skipped while busy or editing, so a reload never replaces rows or options underneath an open
    /// form.
    /// </summary>
    public async Task ReloadAsync() {
        if (IsBusy || IsEditing) return; IsBusy = true; Status = "";
        try {
            // Options are refreshed on every reload, so new users, methods or open sessions appear
            // without reopening the page.
            options = await Task.Run(() => repository.Options());
            // The viewed session id is captured before AllSessions is replaced, so the same
            // session can be found again in the new list.
            Users = options.Users; Methods = options.Methods; Registers = options.Registers; Categories = options.Categories; Parties = Side == FinanceSide.Customer ? options.Customers : options.Suppliers; OpenSessions = options.OpenSessions; long? viewed = ViewedSession?.Session.Id;
            AllSessions = await Task.Run(AllSessionRows);
            foreach (string name in new[] { "Users", "Methods", "Registers", "Categories", "Parties", "OpenSessions", "AllSessions" }) RaisePropertyChanged(name);
            // Falls back to the first session when the previous one is gone; with no sessions at
            // all the cash pages list nothing.
            ViewedSession = AllSessions.FirstOrDefault(s => s.Session.Id == viewed) ?? AllSessions.FirstOrDefault();
            PageRequest page = new(number, 25); FinanceFilter filter = Filter(); List<FinanceDisplay> result = [];
            // Net amount is total minus credits. The state checks overdue first, then negative
            // remaining (overpaid), zero (paid), any payment (partial), else unpaid, plus the due
            // date when set: total 100, credits 10, paid 30, remaining 60, not overdue, shows 90
            // and partial.
            if (IsDebt) {
                Page<InvoiceBalance> invoices = await Task.Run(() => repository.Invoices(Side, filter, page)); total = invoices.Total;
                foreach (InvoiceBalance row in invoices.Items) result.Add(new FinanceDisplay { Source = row, Id = row.Id, Date = row.Date.ToString("yyyy-MM-dd"), Reference = row.Number, Name = row.Party, Amount = Money(row.Total - row.Credits, row.CurrencyDecimals, row.Currency), Paid = Money(row.Paid, row.CurrencyDecimals, row.Currency), Balance = Money(row.Remaining, row.CurrencyDecimals, row.Currency), State = Resources.Text.Get(row.IsOverdue ? "FinOverdue" : row.Remaining < 0 ? "FinOverpaid" : row.Remaining == 0 ? "FinPaid" : row.Paid > 0 ? "FinPartial" : "FinUnpaid") + (row.DueDate == null ? "" : " · " + row.DueDate.Value.ToString("yyyy-MM-dd")) });
            } else if (IsPayments) {
                Page<PaymentRecord> payments = await Task.Run(() => repository.Payments(Side, filter, page)); total = payments.Total;
                foreach (PaymentRecord row in payments.Items) result.Add(new FinanceDisplay { Source = row, Id = row.Id, Date = row.Date.ToString("yyyy-MM-dd"), Reference = row.Reference, Name = row.Party + " · " + row.Method, Amount = Money(row.Amount, row.CurrencyDecimals, row.Currency), Paid = Money(row.Allocated, row.CurrencyDecimals, row.Currency), Balance = Money(row.Unallocated, row.CurrencyDecimals, row.Currency), State = State(row.IsReversed, row.ReversalOfId != null) });
            } else if (IsBalances) {
                // Balances ignore the date range and show the advance and archived flag in the
                // state column.
                Page<PartyBalance> parties = await Task.Run(() => repository.Balances(Side, Filter(false), page)); total = parties.Total;
                foreach (PartyBalance row in parties.Items) result.Add(new FinanceDisplay { Source = row, Id = row.Id, Name = row.Name, Amount = Money(row.Invoiced - row.Credits, row.CurrencyDecimals, row.Currency), Paid = Money(row.Paid, row.CurrencyDecimals, row.Currency), Balance = Money(row.Balance, row.CurrencyDecimals, row.Currency), State = Resources.Text.Get("FinAdvance") + " " + Money(row.Advance, row.CurrencyDecimals, row.Currency) + (row.IsArchived ? " · " + Resources.Text.Get("CatalogArchived") : "") });
            } else if (IsSessions) {
                Page<CashSessionRecord> sessions = await Task.Run(() => repository.Sessions(page)); total = sessions.Total;
                // Counted and difference cells stay blank until the session has those values;
                // times are shown with a UTC suffix.
                foreach (CashSessionRecord row in sessions.Items) result.Add(new FinanceDisplay { Source = row, Id = row.Session.Id, Date = row.Session.OpenedAt.ToString("yyyy-MM-dd HH:mm") + " UTC", Reference = "#" + row.Session.Id, Name = row.Register, Amount = Money(row.Theoretical, row.Session.CurrencyDecimals, row.Session.Currency), Paid = row.Session.CountedClosingBalance is decimal counted ? Money(counted, row.Session.CurrencyDecimals, row.Session.Currency) : "", Balance = row.Difference is decimal diff ? Money(diff, row.Session.CurrencyDecimals, row.Session.Currency) : "", State = Resources.Text.Get(row.Session.ClosedAt == null ? "FinOpen" : "FinClosed") + (row.Session.ClosedAt == null ? "" : " · " + row.Session.ClosedAt.Value.ToString("yyyy-MM-dd HH:mm") + " UTC") });
            } else if (IsCash) {
                // Without a viewed session the cash pages show an empty list with a zero total.
                if (ViewedSession == null) total = 0;
                else {
                    Page<CashRecord> moves = await Task.Run(() => repository.CashMovements(ViewedSession.Session.Id, filter, page)); total = moves.Total;
                    foreach (CashRecord row in moves.Items) result.Add(new FinanceDisplay { Source = row, Id = row.Movement.Id, Date = row.Movement.OccurredAt.ToString("yyyy-MM-dd HH:mm") + " UTC", Name = row.Method, Reference = row.Movement.Reason, Amount = Money(row.Movement.Amount, row.CurrencyDecimals, row.Currency), State = State(row.IsReversed, row.Movement.ReversalOfId != null) });
                }
            } else if (IsExpenses) {
                Page<ExpenseRecord> expenses = await Task.Run(() => repository.Expenses(filter, page)); total = expenses.Total;
                foreach (ExpenseRecord row in expenses.Items) result.Add(new FinanceDisplay { Source = row, Id = row.Expense.Id, Date = row.Expense.DocumentDate.ToString("yyyy-MM-dd"), Reference = row.Expense.Reference, Name = row.Category + " · " + row.Method + " · " + row.Expense.Description, Amount = Money(row.Expense.Amount, row.Expense.CurrencyDecimals, row.Expense.Currency), State = State(row.IsReversed, row.Expense.ReversalOfId != null) });
            } else {
                // Lookups are filtered on the client: the query must occur in name plus code,
                // ignoring case and diacritics, and a null query matches every row.
                List<FinanceLookup> lookups = (await Task.Run(() => repository.Lookups(LookupKind))).Where(r => CultureInfo.CurrentCulture.CompareInfo.IndexOf(r.Name + " " + r.Code, Query ?? "", CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0).ToList();
                // Lookups arrive as one list, so the 25-row page is cut here with Skip and Take.
                total = lookups.Count; foreach (FinanceLookup row in lookups.Skip((number - 1) * 25).Take(25)) result.Add(new FinanceDisplay { Source = row, Id = row.Id, Reference = row.Code, Name = row.Name, State = Resources.Text.Get(row.IsArchived ? "CatalogArchived" : "CatalogActive") + (row.AffectsCashRegister ? " · " + Resources.Text.Get("FinAffectsCash") : "") });
            }
            // Clearing the selection after replacing rows disables the commands that need a
            // selected row until the user picks again.
            Rows.Clear(); foreach (FinanceDisplay row in result) Rows.Add(row); Selected = null; RaisePropertyChanged(nameof(PageLabel));
        } catch (Exception exception) { Status = CatalogUi.Failure(logger, exception); } finally { IsBusy = false; }
    }
    /// <summary>
    /// Lets other code start a payment for one invoice; a fully paid invoice only shows a status. A
    /// minimal display row is set as Selected so BeginAsync finds the invoice.
    /// </summary>
    public async Task BeginPaymentAsync(InvoiceBalance invoice) { if (invoice.Remaining <= 0) { Status = Resources.Text.Get("FinPaid"); return; } Selected = new FinanceDisplay { Source = invoice, Id = invoice.Id }; await BeginAsync("pay", true); }
    public async Task BeginAsync(string type, bool useSelected) {
        // Every field is reset first, with the date from options and the first method, register,
        // category and open session as defaults; a lookup draft is a JSON round-trip copy, so
        // editing it does not change the listed row.
        if (IsBusy || IsEditing || options == null) return; action = type; Amount = "0"; Reason = ""; Reference = ""; Attachment = ""; Date = options.Today; SelectedUser = null; SelectedMethod = Methods.FirstOrDefault(); SelectedRegister = Registers.FirstOrDefault(); SelectedCategory = Categories.FirstOrDefault(); SelectedSession = OpenSessions.FirstOrDefault(); Outgoing = false; SelectedParty = null; allocationPartyId = null; Allocations.Clear(); Draft = useSelected && Selected?.Source is FinanceLookup lookup ? JsonConvert.DeserializeObject<FinanceLookup>(JsonConvert.SerializeObject(lookup)) : new FinanceLookup();
        // Paying a selected invoice preselects its party and puts the whole remaining amount on a
        // single allocation line.
        if (type == "pay" && useSelected && Selected?.Source is InvoiceBalance invoice) { SelectedParty = Parties.FirstOrDefault(p => p.Id == invoice.PartyId); Amount = invoice.Remaining.ToString(CultureInfo.CurrentCulture); Allocations.Add(new FinanceAllocationLine { Invoice = invoice, Amount = Amount }); }
        // Allocation starts from the payment's unallocated amount and fixes the party through
        // allocationPartyId.
        if (type == "allocate" && Selected?.Source is PaymentRecord payment) { allocationPartyId = payment.PartyId; SelectedParty = Parties.FirstOrDefault(p => p.Id == payment.PartyId); Amount = payment.Unallocated.ToString(CultureInfo.CurrentCulture); }
        // Closing proposes the theoretical balance as the counted amount.
        if (type == "close" && Selected?.Source is CashSessionRecord session) Amount = session.Theoretical.ToString(CultureInfo.CurrentCulture);
        // The snapshot is taken after invoices are loaded, so the loaded allocation lines count as
        // unchanged and IsDirty stays false until the user edits.
        IsEditing = true; foreach (string name in new[] { "Amount", "Reason", "Reference", "Attachment", "Date", "SelectedUser", "SelectedMethod", "SelectedRegister", "SelectedCategory", "SelectedSession", "SelectedParty", "Outgoing" }) RaisePropertyChanged(name); if (type == "allocate") await LoadInvoicesAsync(); original = Snapshot(); Status = Resources.Text.Get(type == "reverse" ? "FinReverseHint" : "FinEntryHint");
    }
    /// <summary>
    /// Replaces all allocation lines with the party's invoices that still have something remaining;
    /// any amounts typed before are dropped.
    /// </summary>
    public async Task LoadInvoicesAsync() {
        long? party = allocationPartyId ?? SelectedParty?.Id;
        if (IsBusy || party == null) return; IsBusy = true;
        try {
            IReadOnlyList<InvoiceBalance> rows = await Task.Run(() => AllInvoiceRows(party.Value));
            Allocations.Clear(); foreach (InvoiceBalance row in rows.Where(r => r.Remaining > 0)) Allocations.Add(new FinanceAllocationLine { Invoice = row });
        } catch (Exception exception) { Status = CatalogUi.Failure(logger, exception); }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Returns true when the action is saved and the page reloaded, false when validation or the
    /// repository fails.
    /// </summary>
    public async Task<bool> SaveAsync() {
        if (IsBusy || !IsEditing) return false;
        try {
            // A user is required for every action; this and other validation errors go through
            // CatalogUi.Failure into Status.
            if (SelectedUser == null) throw new ArgumentException("StockUserRequired");
            // Allocation amounts are parsed before anything else, so one invalid line stops every
            // action; lines of zero are left out of the request.
            long user = SelectedUser.Id; long? session = SelectedSession?.Session.Id; List<PaymentPart> parts = Allocations.Select(a => new PaymentPart { InvoiceId = a.Invoice.Id, Amount = StockInputText.Decimal(a.Amount, "FinanceAmountInvalid") }).Where(a => a.Amount != 0).ToList();
            IsBusy = true;
            // A copy of the draft is sent, so the bound draft object itself is never passed to the
            // repository.
            if (action == "lookup") { FinanceLookup value = JsonConvert.DeserializeObject<FinanceLookup>(JsonConvert.SerializeObject(Draft)); await Task.Run(() => repository.SaveLookup(LookupKind, value, user)); }
            else if (action == "pay") {
                if (SelectedMethod == null) throw new ArgumentException("FinanceMethodRequired");
                // A cash session is attached only when the method affects the register, and the
                // time part of the date is dropped.
                PaymentRequest request = new() { Side = Side, PartyId = SelectedParty?.Id, UserId = user, PaymentMethodId = SelectedMethod.Id, CashSessionId = SelectedMethod.AffectsCashRegister ? session : null, Date = Date.Date, Amount = StockInputText.Decimal(Amount, "FinanceAmountInvalid"), Reference = Reference, Notes = Reason, Allocations = parts };
                // The key is computed while OperationKey is still unset, so a retry builds the
                // same JSON and gets the same key from the cache.
                request.OperationKey = Key(request); await Task.Run(() => repository.Pay(request));
            }
            else if (action == "allocate") { PaymentRecord payment = (PaymentRecord)Selected.Source; PaymentAllocationRequest request = new() { Side = Side, PaymentId = payment.Id, UserId = user, Allocations = parts }; request.OperationKey = Key(request); await Task.Run(() => repository.Allocate(request)); }
            else if (action == "spend") {
                if (SelectedMethod == null || SelectedCategory == null) throw new ArgumentException("FinanceCategoryRequired");
                ExpenseRequest request = new() { CategoryId = SelectedCategory.Id, UserId = user, MethodId = SelectedMethod.Id, CashSessionId = SelectedMethod.AffectsCashRegister ? session : null, Date = Date.Date, Amount = StockInputText.Decimal(Amount, "FinanceAmountInvalid"), Reference = Reference, Description = Reason, AttachmentPath = Attachment }; request.OperationKey = Key(request); await Task.Run(() => repository.Spend(request));
            }
            else if (action == "open") { if (SelectedRegister == null) throw new ArgumentException("FinanceRegisterRequired"); decimal value = StockInputText.Decimal(Amount, "FinanceAmountInvalid"); string key = Key(new { action, register = SelectedRegister.Id, user, value, Reason }); await Task.Run(() => repository.OpenSession(key, SelectedRegister.Id, user, value, Reason)); }
            else if (action == "close") { CashSessionRecord target = (CashSessionRecord)Selected.Source; decimal value = StockInputText.Decimal(Amount, "FinanceAmountInvalid"); string key = Key(new { action, target.Session.Id, target.Session.Revision, user, value, Reason }); await Task.Run(() => repository.CloseSession(key, target.Session.Id, target.Session.Revision, user, value, Reason)); }
            else if (action == "move") {
                if (SelectedMethod == null || !SelectedMethod.AffectsCashRegister) throw new ArgumentException("FinanceCashMethodRequired");
                // The entered amount must be positive; the direction comes only from Outgoing: 50
                // with Outgoing set is sent as -50.
                decimal magnitude = StockInputText.Decimal(Amount, "FinanceAmountInvalid"); if (magnitude <= 0) throw new ArgumentException("FinanceAmountInvalid");
                // When no session is selected, GetValueOrDefault sends 0 as the session id.
                CashRequest request = new() { CashSessionId = session.GetValueOrDefault(), UserId = user, PaymentMethodId = SelectedMethod.Id, Amount = magnitude * (Outgoing ? -1 : 1), Reason = Reason }; request.OperationKey = Key(request); await Task.Run(() => repository.MoveCash(request));
            } else {
                // Reversing asks for a session for cash movements, and for payments or expenses
                // only when they affected the cash register.
                object source = Selected.Source; bool needsSession = source is CashRecord || source is PaymentRecord { AffectsCashRegister: true } || source is ExpenseRecord { AffectsCashRegister: true };
                // The key includes action, side and record type, so reversals of different record
                // kinds with the same id get different keys.
                FinanceReversal request = new() { Id = Selected.Id, UserId = user, CashSessionId = needsSession ? session : null, Date = Date.Date, Reason = Reason }; request.OperationKey = Key(new { action, Side, Type = source.GetType().Name, request });
                await Task.Run(() => source is PaymentRecord ? repository.ReversePayment(Side, request) : source is ExpenseRecord ? repository.ReverseExpense(request) : repository.ReverseCash(request));
            }
            // Busy and editing are cleared before reloading because ReloadAsync returns early on
            // either; the saved message is set afterwards since the reload clears Status.
            keys.Clear(); IsEditing = false; IsBusy = false; await ReloadAsync(); Status = Resources.Text.Get("FinSaved"); return true;
        } catch (Exception exception) { Status = CatalogUi.Failure(logger, exception); return false; } finally { IsBusy = false; }
    }
    /// <summary>
    /// Loads one 25-entry page of the chosen party's statement using the current filter, including
    /// dates.
    /// </summary>
    private async Task LoadStatementAsync() {
        if (IsBusy || statementParty == null) return; IsBusy = true;
        try {
            PartyStatement statement = await Task.Run(() => repository.Statement(Side, statementParty.Value, Filter(), new PageRequest(statementNumber, 25)));
            statementTotal = statement.Entries.Total; StatementRows.Clear();
            // Entry type names come from resources keyed by "FinType_" plus the type; amounts use
            // the statement's currency and decimals.
            foreach (StatementEntry row in statement.Entries.Items) StatementRows.Add(new FinanceDisplay { Source = row, Id = row.Id, Date = row.Date.ToString("yyyy-MM-dd"), Reference = row.Reference, Name = Resources.Text.Get("FinType_" + row.Type), Amount = Money(row.Amount, statement.CurrencyDecimals, statement.Currency), Balance = Money(row.Balance, statement.CurrencyDecimals, statement.Currency) });
            // Setting a non-empty title is what turns HasStatement on, and the title carries the
            // opening and closing balances.
            StatementTitle = statement.Name + " · " + Resources.Text.Get("FinOpening") + " " + Money(statement.OpeningBalance, statement.CurrencyDecimals, statement.Currency) + " · " + Resources.Text.Get("FinClosing") + " " + Money(statement.ClosingBalance, statement.CurrencyDecimals, statement.Currency);
            RaisePropertyChanged(nameof(StatementTitle)); RaisePropertyChanged(nameof(HasStatement)); RaisePropertyChanged(nameof(StatementPageLabel));
        } catch (Exception exception) { Status = CatalogUi.Failure(logger, exception); } finally { IsBusy = false; }
    }
    private async Task OpenAttachmentAsync() {
        // Does nothing unless the selected row is an expense with an attachment.
        if (Selected?.Source is not ExpenseRecord row || row.AttachmentId == null) return; IsBusy = true;
        // The repository resolves the attachment to a file path, which the shell then opens with
        // its default application.
        try { string path = await Task.Run(() => repository.AttachmentPath(row.AttachmentId.Value)); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception exception) { Status = CatalogUi.Failure(logger, exception); } finally { IsBusy = false; }
    }
}
