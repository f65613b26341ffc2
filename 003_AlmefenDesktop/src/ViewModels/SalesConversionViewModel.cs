/*
 * Drives the dialog that converts one stored sales document into another document kind. LoadAsync
 * fetches the source, its remaining quantities per line, stock choices and the target's draft
 * defaults in one background call, then builds one row per source line with the quantity prefilled
 * to what remains. SaveAsync turns the rows into a SalesConversion request, sends it through the
 * sales repository, stores the new id and raises CloseRequested. Saving is only possible after a
 * successful load, because the ready flag gates IsEditable and SaveCommand.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Resources;
using Almefen.Domain.Entities;

namespace Almefen.Desktop.ViewModels;

public sealed class SalesConversionViewModel : ViewModelBase
{
    private readonly ISalesRepository sales;
    private readonly IStockRepository stock;
    private readonly IAppLogger logger;
    private readonly SalesKind sourceKind;
    private readonly long sourceId;
    private SalesDocument? source;
    /// <summary>
    /// Generated once per view model, so every save attempt from the same dialog sends the same
    /// key.
    /// </summary>
    public string OperationKey { get; } = StockInputText.Key();
    private string status = "";
    private bool busy;
    /// <summary>
    /// Set only at the end of a successful LoadAsync, so a failed load keeps the dialog read-only
    /// and IsDirty false.
    /// </summary>
    private bool ready;
    private StockChoice? selectedUser;
    private Warehouse? selectedWarehouse;

    public SalesKind Target { get; }
    public string Title => Text.Get("SalesConvertTitle") + " · " + Text.Get("SalesKind_" + Target);
    public string Hint => Text.Get(DocumentKinds.IsPurchase(Target) ? "PurchaseConversionHint" : "SalesConversionHint");
    public string SourceLabel => source?.Number ?? "";
    public string SupplierReference { get; set; } = "";
    public string DateInput { get; set; } = DateTime.Today.ToString("yyyy-MM-dd");
    public string DueInput { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// Only these targets take lot and serial from each row's tracking selection; for other targets
    /// SaveAsync copies them from the source line.
    /// </summary>
    public bool NeedsTracking => Target is SalesKind.Invoice or SalesKind.DeliveryNote;
    public bool IsSupplierInvoice => Target == SalesKind.SupplierInvoice;
    public IReadOnlyList<StockChoice> Users { get; private set; } = null!;
    public StockChoice? SelectedUser { get => selectedUser; set => SetProperty(ref selectedUser, value); }
    public IReadOnlyList<Warehouse> Warehouses { get; private set; } = null!;
    public Warehouse? SelectedWarehouse { get => selectedWarehouse; set => SetProperty(ref selectedWarehouse, value); }
    public ObservableCollection<SalesConversionRow> Rows { get; } = [];
    public bool IsBusy
    {
        get => busy;
        // IsEditable depends on this value, and the requery makes WPF re-check SaveCommand's
        // CanExecute.
        private set
        {
            SetProperty(ref busy, value);
            RaisePropertyChanged(nameof(IsEditable));
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool IsEditable => ready && !IsBusy;
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public ICommand SaveCommand { get; }
    public event EventHandler? CloseRequested;
    public bool IsDirty => ready && !WasSaved;
    public bool WasSaved { get; private set; }
    public long ResultId { get; private set; }

    public SalesConversionViewModel(
        SalesKind sourceKind, long sourceId, SalesKind target,
        ISalesRepository sales, IStockRepository stock, IAppLogger logger)
    {
        this.sourceKind = sourceKind; this.sourceId = sourceId; Target = target;
        this.sales = sales; this.stock = stock; this.logger = logger;
        // Save also waits until no row's tracking is still loading its lots and serials.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(),
            _ => IsEditable && Rows.All(r => !r.Tracking.IsBusy));
    }
    public async Task LoadAsync()
    {
        // Blocks re-entry while loading and after success; a failed load leaves ready false, so it
        // can be retried.
        if(ready || IsBusy) return;
        IsBusy = true;
        try
        {
            // All four repository reads run together off the UI thread, and any exception lands in
            // the catch below.
            var data = await Task.Run(() => (source: sales.Get(sourceKind, sourceId),
                remaining: sales.Remaining(sourceKind, sourceId, Target),
                options: stock.Options(), defaults: sales.NewDraft(Target)));
            source = data.source; Users = data.options.Users;
            Warehouses = data.options.Warehouses;
            RaisePropertyChanged(nameof(Users)); RaisePropertyChanged(nameof(Warehouses));
            // Prefers the source document's warehouse, falls back to the first one, and is null
            // when the list is empty.
            SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Id == source.WarehouseId)
                ?? Warehouses.FirstOrDefault();
            DateInput = data.defaults.DocumentDate.ToString("yyyy-MM-dd");
            Rows.Clear();
            foreach(var line in source.Lines)
            {
                var tracking = new StockInputLineViewModel(stock, logger, data.options.Variants);
                if(NeedsTracking)
                {
                    // The variant must be selected and ReloadAsync awaited before the lot and
                    // serial lookups, because the reload fills those lists; ids with no match give
                    // null.
                    tracking.SelectedVariant = tracking.Variants.FirstOrDefault(v => v.Id == line.ProductVariantId);
                    await tracking.ReloadAsync();
                    tracking.SelectedLot = tracking.Lots.FirstOrDefault(l => l.Id == line.LotId);
                    tracking.SelectedSerial = tracking.Serials.FirstOrDefault(s => s.Id == line.SerialNumberId);
                    tracking.Notify(nameof(tracking.SelectedLot));
                }
                // Indexing by line id throws when a source line has no remaining entry, which ends
                // the load through the catch. A remaining of 2.5 shows as "2.5" in any culture.
                Rows.Add(new()
                {
                    Source = line, Remaining = data.remaining[line.Id],
                    Quantity = data.remaining[line.Id].ToString(CultureInfo.InvariantCulture),
                    Tracking = tracking
                });
            }
            // SourceLabel and DateInput raise no notification when they change, so the bindings
            // are refreshed here after the rows are built.
            foreach(var n in (string[])[nameof(SourceLabel), nameof(SelectedWarehouse), nameof(DateInput)])
                RaisePropertyChanged(n);
            ready = true;
        }
        catch(Exception ex) { Status = CatalogUi.Failure(logger, ex); }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Accepts only the exact invariant yyyy-MM-dd form; a month written with one digit fails and
    /// throws.
    /// </summary>
    private static DateTime Date(string value)
        => DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var parsed) ? parsed
            : throw new ArgumentException("SalesDateInvalid");
    public async Task<bool> SaveAsync()
    {
        // Returns false silently when not loaded, already busy, or a row's tracking is still
        // loading.
        if(!IsEditable || Rows.Any(r => r.Tracking.IsBusy)) return false;
        try
        {
            // All validation runs before IsBusy is set, so an invalid input only sets Status.
            if(SelectedUser is null) throw new ArgumentException("StockUserRequired");
            var lines = Rows.Select(r => new SalesConversionLine
            {
                SourceLineId = r.Source.Id,
                Quantity = StockInputText.Decimal(r.Quantity, "StockQuantityInvalid"),
                LotId = NeedsTracking ? r.Tracking.SelectedLot?.Id : r.Source.LotId,
                SerialNumberId = NeedsTracking ? r.Tracking.SelectedSerial?.Id : r.Source.SerialNumberId
            }).ToList();
            // Any negative quantity rejects the whole save. Zero lines are then dropped, so
            // quantities 3, 0 and 1 send two lines.
            if(lines.Any(l => l.Quantity < 0)) throw new ArgumentException("StockQuantityInvalid");
            lines=lines.Where(l=>l.Quantity>0).ToList();
            var request = new SalesConversion
            {
                OperationKey = OperationKey, SourceKind = sourceKind,
                SourceId = sourceId, SourceRevision = source!.Revision,
                TargetKind = Target, SupplierReference = SupplierReference,
                UserId = SelectedUser.Id, WarehouseId = SelectedWarehouse?.Id,
                DocumentDate = Date(DateInput),
                DueDate = string.IsNullOrWhiteSpace(DueInput) ? null : Date(DueInput),
                Notes = Notes, Lines = lines
            };
            IsBusy = true; Status = "";
            long id = await Task.Run(() => sales.Convert(request));
            // ResultId and WasSaved are set before CloseRequested, so handlers can read the new id
            // and IsDirty is already false.
            ResultId = id; WasSaved = true;
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch(Exception ex) { Status = CatalogUi.Failure(logger, ex); return false; }
        finally { IsBusy = false; }
    }
}
