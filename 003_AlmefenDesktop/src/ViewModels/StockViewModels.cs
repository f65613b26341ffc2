/*
 * View models for the stock adjustment and transfer dialogs, plus display wrappers for stock list
 * pages. StockOperationViewModel first loads warehouses, users and variants from the repository on
 * a background thread, then holds a list of StockInputLineViewModel lines. Choosing a variant on a
 * line reloads its units, lots and serials in the background. On save, each line builds a
 * StockInput, and these are sent together as one StockRequest to Transfer or Adjust. Unsaved
 * changes are detected by comparing a JSON snapshot of the form with the one taken right after
 * loading.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Domain.Entities;

namespace Almefen.Desktop.ViewModels;

/// <summary>
/// One line of a stock operation. Setting SelectedVariant starts a background reload of the
/// variant's choices, and Build turns the line's selections and text fields into a StockInput.
/// </summary>
public sealed class StockInputLineViewModel : ViewModelBase
{
    private readonly IStockRepository repository;
    private readonly IAppLogger logger;
    private StockChoice variant;
    private TrackingChoice serial;
    /// <summary>
    /// Incremented by each ReloadAsync call, so results and errors from an older reload can be
    /// recognised and dropped.
    /// </summary>
    private int generation;
    private CatalogLookup selectedUnit;
    private TrackingChoice selectedLot;
    private bool busy;
    private bool ready;

    public IReadOnlyList<StockChoice> Variants { get; }
    public ObservableCollection<CatalogLookup> Units { get; } = [];
    public ObservableCollection<TrackingChoice> Lots { get; } = [];
    public ObservableCollection<TrackingChoice> Serials { get; } = [];
    public CatalogLookup SelectedUnit
    {
        get => selectedUnit;
        set => SetProperty(ref selectedUnit, value);
    }
    public TrackingChoice SelectedLot
    {
        get => selectedLot;
        set => SetProperty(ref selectedLot, value);
    }
    public TrackingChoice SelectedSerial
    {
        get => serial;
        set
        {
            // Picking a real serial also selects the lot it belongs to, or null if that lot is not
            // listed. The "none" placeholder has a null Id, so picking it leaves the lot alone.
            if (SetProperty(ref serial, value) && value?.Id != null)
            {
                SelectedLot = Lots.FirstOrDefault(l => l.Id == value.LotId);
                RaisePropertyChanged(nameof(SelectedLot));
            }
        }
    }
    public string Quantity
    {
        get => quantity;
        set => SetProperty(ref quantity, value);
    }
    public string UnitCost
    {
        get => unitCost;
        set => SetProperty(ref unitCost, value);
    }
    public bool IsBusy
    {
        get => busy;
        private set
        {
            SetProperty(ref busy, value);
            // Makes WPF re-query CanExecute, so the dialog's Save button reacts when this line
            // starts or finishes loading.
            CommandManager.InvalidateRequerySuggested();
        }
    }
    /// <summary>
    /// True only after a reload for a non-null variant has completed, and while no reload is
    /// running.
    /// </summary>
    public bool IsReady => ready && !IsBusy;
    public string Status
    {
        get => status;
        private set => SetProperty(ref status, value);
    }
    public StockChoice SelectedVariant
    {
        get => variant;
        set
        {
            if (SetProperty(ref variant, value))
                _ = ReloadAsync();
        }
    }

    private string quantity = "1";
    private string unitCost = "0";
    private string status = "";

    public StockInputLineViewModel(IStockRepository repository, IAppLogger logger, IReadOnlyList<StockChoice> variants)
    {
        this.repository = repository;
        this.logger = logger;
        Variants = variants;
    }

    public async Task ReloadAsync()
    {
        // The generation and variant are captured before the await. For example, if variant A
        // starts reload 1 and variant B then starts reload 2, A's results return to find
        // generation 2, not 1, and are discarded.
        var current = ++generation;
        var choice = variant;
        ready = false;
        // Without a variant, the lists are emptied and ready stays false, so Build will throw
        // StockVariantRequired.
        if (choice == null)
        {
            Units.Clear();
            Lots.Clear();
            Serials.Clear();
            IsBusy = false;
            return;
        }
        IsBusy = true;
        Status = "";
        try
        {
            // All three queries run on one thread-pool task. The observable collections are only
            // changed after the await, on the caller's context.
            var data = await Task.Run(() => new
            {
                Units = repository.Units(choice.Id),
                Lots = repository.Lots(choice.Id),
                Serials = repository.Serials(choice.Id)
            });
            if (generation != current) return;
            Units.Clear();
            foreach (var value in data.Units) Units.Add(value);
            // Defaults to the variant's own unit. The result is null if that unit is not among the
            // returned units.
            SelectedUnit = Units.FirstOrDefault(u => u.Id == choice.UnitId);
            RaisePropertyChanged(nameof(SelectedUnit));
            Lots.Clear();
            // A placeholder with a null Id at index 0 lets the user choose "no lot". Build then
            // sends a null LotId.
            Lots.Add(new TrackingChoice { Name = Text.Get("CatalogNone") });
            foreach (var value in data.Lots)
                Lots.Add(new TrackingChoice { Id = value.Id, Name = value.Number });
            SelectedLot = Lots[0];
            RaisePropertyChanged(nameof(SelectedLot));
            Serials.Clear();
            Serials.Add(new TrackingChoice { Name = Text.Get("CatalogNone") });
            foreach (var value in data.Serials)
                Serials.Add(new TrackingChoice { Id = value.Id, Name = value.Number, LotId = value.LotId });
            // Selecting the placeholder serial does not trigger the lot sync, because its Id is
            // null.
            SelectedSerial = Serials[0];
            // Any typed cost is overwritten with the variant's purchase price in invariant format,
            // so 12.5 becomes "12.5" whatever the UI culture.
            UnitCost = choice.PurchasePrice.ToString(CultureInfo.InvariantCulture);
            RaisePropertyChanged(nameof(UnitCost));
            // Set last, so a failure anywhere above leaves the line not ready.
            ready = true;
        }
        catch (System.Exception ex)
        {
            if (generation == current) Status = CatalogUi.Failure(logger, ex);
        }
        finally
        {
            if (generation == current) IsBusy = false;
        }
    }
    /// <summary>
    /// Throws ArgumentException whose message is a resource key. Quantity and cost text are parsed
    /// by StockInputText.Decimal, which is given the key to use when parsing fails.
    /// </summary>
    public StockInput Build()
    {
        if (!IsReady || variant == null)
            throw new System.ArgumentException("StockVariantRequired");
        if (SelectedUnit == null)
            throw new System.ArgumentException("StockUnitInvalid");
        return new StockInput
        {
            ProductVariantId = variant.Id,
            UnitId = SelectedUnit.Id,
            Quantity = StockInputText.Decimal(Quantity, "StockQuantityInvalid"),
            UnitCost = StockInputText.Decimal(UnitCost, "StockCostInvalid"),
            LotId = SelectedLot?.Id,
            SerialNumberId = SelectedSerial?.Id
        };
    }
    /// <summary>
    /// Holds ids and raw text only. The operation serialises these into its dirty-check snapshot.
    /// </summary>
    public object Snapshot() => new
    {
        Variant = variant?.Id,
        Unit = SelectedUnit?.Id,
        Lot = SelectedLot?.Id,
        Serial = SelectedSerial?.Id,
        Quantity,
        UnitCost
    };
    internal void Notify(string name) => RaisePropertyChanged(name);
}
/// <summary>
/// Serves as either a stock adjustment or a stock transfer dialog, fixed at construction. LoadAsync
/// must finish before lines can be added, because AddLine uses the loaded options.
/// </summary>
public sealed class StockOperationViewModel : ViewModelBase
{
    private readonly IStockRepository repository;
    private readonly IAppLogger logger;
    private bool ready;
    private bool busy;
    private string original;
    private StockOptions options;

    public bool IsTransfer { get; }
    public string Title => Text.Get(IsTransfer ? "StockTransferTitle" : "StockAdjustmentTitle");
    public IReadOnlyList<Warehouse> Warehouses { get; private set; }
    public IReadOnlyList<StockChoice> Users { get; private set; }
    public Warehouse SelectedWarehouse { get; set; }
    public Warehouse SelectedDestination { get; set; }
    public StockChoice SelectedUser { get; set; }
    public StockInputLineViewModel SelectedLine { get; set; }
    public string Reason { get; set; } = "";
    public ObservableCollection<StockInputLineViewModel> Lines { get; } = [];
    /// <summary>
    /// Generated once per dialog and sent with every save attempt, so a retry after a failure
    /// carries the same key.
    /// </summary>
    public string OperationKey { get; } = StockInputText.Key();
    public bool WasSaved { get; private set; }
    public bool IsBusy
    {
        get => busy;
        private set
        {
            SetProperty(ref busy, value);
            RaisePropertyChanged(nameof(IsEditable));
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool IsEditable => ready && !IsBusy;
    /// <summary>
    /// Compares the current JSON snapshot with the one stored after loading. It is false before
    /// loading finishes and after a successful save.
    /// </summary>
    public bool IsDirty => ready && !WasSaved && original != Snapshot();
    public string Status
    {
        get => status;
        private set => SetProperty(ref status, value);
    }
    public ICommand AddLineCommand { get; }
    public ICommand RemoveLineCommand { get; }
    public ICommand SaveCommand { get; }
    public event System.EventHandler CloseRequested;

    private string status = "";

    public StockOperationViewModel(bool transfer, IStockRepository repository, IAppLogger logger)
    {
        IsTransfer = transfer;
        this.repository = repository;
        this.logger = logger;
        AddLineCommand = new RelayCommand(_ => AddLine(), _ => IsEditable && Lines.Count < 1000);
        RemoveLineCommand = new RelayCommand(_ => { if (SelectedLine != null) Lines.Remove(SelectedLine); },
            _ => IsEditable && SelectedLine != null);
        // Save stays disabled while any line is reloading, because a busy line is not ready and
        // its Build would throw.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(),
            _ => IsEditable && Lines.Count > 0 && Lines.All(l => !l.IsBusy));
    }
    public async Task LoadAsync()
    {
        // Prevents a second load, and a load that overlaps one already running.
        if (ready || IsBusy) return;
        IsBusy = true;
        try
        {
            options = await Task.Run(() => repository.Options());
            Warehouses = options.Warehouses;
            Users = options.Users;
            SelectedWarehouse = Warehouses.FirstOrDefault();
            foreach (var name in new[] { nameof(Warehouses), nameof(Users), nameof(SelectedWarehouse) })
                RaisePropertyChanged(name);
            ready = true;
            AddLine();
            // The snapshot is taken after the first empty line is added, so that line alone does
            // not count as a change.
            original = Snapshot();
        }
        catch (System.Exception ex) { Status = CatalogUi.Failure(logger, ex); }
        finally { IsBusy = false; }
    }
    private void AddLine()
    {
        // Needs options from LoadAsync. The add command only allows this once IsEditable, which
        // requires ready to be true.
        var line = new StockInputLineViewModel(repository, logger, options.Variants);
        Lines.Add(line);
        SelectedLine = line;
        RaisePropertyChanged(nameof(SelectedLine));
    }
    private string Snapshot() => Newtonsoft.Json.JsonConvert.SerializeObject(new
    {
        Warehouse = SelectedWarehouse?.Id,
        Destination = SelectedDestination?.Id,
        User = SelectedUser?.Id,
        Reason,
        Lines = Lines.Select(l => l.Snapshot()).ToArray()
    });
    public async Task<bool> SaveAsync()
    {
        // Repeats the command's guard because SaveAsync is public and can be called directly.
        if (!IsEditable || Lines.Any(l => l.IsBusy)) return false;
        try
        {
            if (SelectedWarehouse == null) throw new System.ArgumentException("StockWarehouseRequired");
            if (SelectedUser == null) throw new System.ArgumentException("StockUserRequired");
            if (IsTransfer && SelectedDestination == null) throw new System.ArgumentException("StockTransferInvalid");
            // Every line is built before IsBusy is set. The first invalid line throws, its key
            // becomes the status, and nothing is sent.
            var request = new StockRequest
            {
                OperationKey = OperationKey,
                UserId = SelectedUser.Id,
                WarehouseId = SelectedWarehouse.Id,
                ToWarehouseId = IsTransfer ? SelectedDestination.Id : null,
                Reason = Reason,
                Lines = [.. Lines.Select(l => l.Build())]
            };
            IsBusy = true;
            await Task.Run(() => IsTransfer ? repository.Transfer(request) : repository.Adjust(request));
            // WasSaved is set before CloseRequested is raised, so IsDirty already reads false when
            // the window reacts to the close.
            WasSaved = true;
            CloseRequested?.Invoke(this, System.EventArgs.Empty);
            return true;
        }
        catch (System.Exception ex)
        {
            Status = CatalogUi.Failure(logger, ex);
            return false;
        }
        finally { IsBusy = false; }
    }
}
/// <summary>
/// Base for stock pages: it shares the busy and status state and command re-query, and each
/// subclass supplies ReloadAsync.
/// </summary>
public abstract class StockPageBase : PageViewModel
{
    protected readonly IStockRepository Repository;
    protected readonly IAppLogger Logger;
    private bool busy;

    protected StockPageBase(NavigationRoute route, IStockRepository repository, IAppLogger logger) : base(route)
    {
        Repository = repository;
        Logger = logger;
    }
    public abstract Task ReloadAsync();
    public bool IsBusy
    {
        get => busy;
        protected set
        {
            SetProperty(ref busy, value);
            RaisePropertyChanged(nameof(IsEditable));
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool IsEditable => !IsBusy;
    public string Status
    {
        get => status;
        protected set => SetProperty(ref status, value);
    }
    private string status = "";
    /// <summary>
    /// Logs the exception through CatalogUi.Failure and shows the text it returns.
    /// </summary>
    protected void Failure(System.Exception ex) => Status = CatalogUi.Failure(Logger, ex);
}

public sealed class StockBalanceDisplay
{
    public StockBalanceRow Row { get; set; }
    /// <summary>
    /// Joins only the flags that are set. A row that is both low and expired shows the two
    /// localized words separated by " · ", and a row that is neither shows an empty string.
    /// </summary>
    public string Alert => string.Join(" · ",
        new[] { Row.IsLow ? Text.Get("StockLow") : "", Row.IsExpired ? Text.Get("StockExpired") : "" }
        .Where(s => s.Length > 0));
}
public sealed class StockMovementDisplay
{
    public StockMovementRow Row { get; set; }
    public System.DateTime LocalDate { get; set; }
    public string Type => Text.Get("StockType_" + Row.Movement.Type);
    /// <summary>
    /// A compensating movement, one with ReversalOfId set, is labelled as compensation even if it
    /// is also marked reversed.
    /// </summary>
    public string State => Text.Get(
        Row.Movement.ReversalOfId.HasValue ? "StockCompensation" :
        Row.IsReversed ? "StockReversed" : "StockOriginal");
}
public sealed class StockTransferDisplay
{
    public StockTransfer Transfer { get; set; }
    public string From { get; set; }
    public string To { get; set; }
    /// <summary>
    /// The resource key uses the enum's numeric value, so a state whose value is 2 looks up
    /// "PartnerState_2".
    /// </summary>
    public string State => Text.Get("PartnerState_" + (int)Transfer.State);
}
