/*
 * Two view models for lot and serial-number tracking of product variants. The page model lists the
 * variants that track lots or serials and keeps one selected. It refills Lots and Serials when the
 * selection changes or a tracking dialog reports a save, and a generation counter lets only the
 * latest refill touch the collections and the busy flag. The editor model loads one lot or serial
 * into string fields, or prepares a new one, and saves a copy of the entity with those fields
 * applied.
 */
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Almefen.Desktop.ViewModels;

/// <summary>Gestion des lots et numéros de série d'une variante.</summary>
public sealed class StockTrackingPageViewModel: StockPageBase
{
    private readonly IStockDialogs dialogs;
    private StockChoice variant;
    /// <summary>
    /// Each ReloadTrackingAsync call increments this. A call that finishes after a newer one began
    /// sees a different value and drops its results.
    /// </summary>
    private int generation;

    public IReadOnlyList<StockChoice> Variants { get; private set; }

    public StockChoice SelectedVariant
    {
        get => variant;
        set
        {
            // Only a real change starts a refill. The task is not awaited, so errors inside its
            // try block reach the user only through Failure.
            if (SetProperty(ref variant, value)) _ = ReloadTrackingAsync();
        }
    }

    public ObservableCollection<Lot> Lots { get; } = new();
    public ObservableCollection<SerialNumber> Serials { get; } = new();

    public Lot SelectedLot { get; set; }
    public SerialNumber SelectedSerial { get; set; }

    public ICommand NewLotCommand { get; }
    public ICommand NewSerialCommand { get; }
    public ICommand EditLotCommand { get; }
    public ICommand EditSerialCommand { get; }

    public StockTrackingPageViewModel(
        NavigationRoute route,
        IStockRepository repository,
        IAppLogger logger,
        IStockDialogs dialogs
    )
        : base(route, repository, logger)
    {
        this.dialogs = dialogs;
        NewLotCommand = new RelayCommand(
            async _ =>
            {
                // The arguments are the serial flag, the variant id and a null id, which means
                // create. A true result means something was saved, so the lists are reloaded.
                // variant is non-null here because CanExecute required TracksLots.
                if (dialogs.Tracking(false, variant.Id, null))
                    await ReloadTrackingAsync();
            },
            _ => !IsBusy && variant?.TracksLots == true
        );
        NewSerialCommand = new RelayCommand(
            async _ =>
            {
                if (dialogs.Tracking(true, variant.Id, null))
                    await ReloadTrackingAsync();
            },
            _ => !IsBusy && variant?.TracksSerials == true
        );
        EditLotCommand = new RelayCommand(
            async _ =>
            {
                if (dialogs.Tracking(false, variant.Id, SelectedLot.Id))
                    await ReloadTrackingAsync();
            },
            _ => !IsBusy && SelectedLot is not null
        );
        EditSerialCommand = new RelayCommand(
            async _ =>
            {
                if (dialogs.Tracking(true, variant.Id, SelectedSerial.Id))
                    await ReloadTrackingAsync();
            },
            _ => !IsBusy && SelectedSerial is not null
        );
    }

    public override async Task ReloadAsync()
    {
        // A call made while busy returns at once and refreshes no tracking data either.
        if (IsBusy)
            return;
        IsBusy = true;
        try
        {
            var options = await Task.Run(() => Repository.Options());
            var selected = variant?.Id;
            Variants = options.Variants.Where(v => v.TracksLots || v.TracksSerials).ToList().AsReadOnly();
            RaisePropertyChanged(nameof(Variants));
            // Keeps the previous variant if its Id is still listed, otherwise takes the first, or
            // null when the list is empty. The backing field is set directly so the
            // SelectedVariant setter starts no second refill.
            variant = Variants.FirstOrDefault(v => v.Id == selected) ?? Variants.FirstOrDefault();
            RaisePropertyChanged(nameof(SelectedVariant));
        }
        catch (Exception exception)
        {
            Failure(exception);
        }
        finally
        {
            IsBusy = false;
        }
        // This runs after the finally block, so tracking is refreshed even when loading options
        // failed.
        await ReloadTrackingAsync();
    }

    public async Task ReloadTrackingAsync()
    {
        var current = ++generation;
        var choice = variant;
        // With no variant, the lists are emptied and an empty-state message is shown. IsBusy is
        // not touched on this path.
        if (choice is null)
        {
            Lots.Clear();
            Serials.Clear();
            Status = Text.Get("StockTrackingEmpty");
            return;
        }
        IsBusy = true;
        Status = "";
        try
        {
            // Both repository queries run on a pool thread, and the collections are filled only
            // after the await.
            var result = await Task.Run(() => (Lots: Repository.Lots(choice.Id), Serials: Repository.Serials(choice.Id)));
            // Example: picking variant A and then B quickly starts calls 1 and 2. When call 1
            // returns, generation is 2, so A's data is dropped and IsBusy stays set until call 2
            // ends.
            if (generation != current)
                return;
            Lots.Clear();
            foreach (var lot in result.Lots)
            {
                Lots.Add(lot);
            }

            Serials.Clear();
            foreach (var serial in result.Serials)
            {
                Serials.Add(serial);
            }

            // The old selections are not in the refilled lists. These are plain auto-properties,
            // so the change notifications are raised by hand.
            SelectedLot = null;
            SelectedSerial = null;
            RaisePropertyChanged(nameof(SelectedLot));
            RaisePropertyChanged(nameof(SelectedSerial));
        }
        catch (Exception exception)
        {
            if (generation == current)
                Failure(exception);
        }
        finally
        {
            if (generation == current)
                IsBusy = false;
        }
    }
}

/// <summary>Édition d'un lot ou d'un numéro de série.</summary>
public sealed class StockTrackingEditorViewModel : ViewModelBase
{
    private readonly IStockRepository repository;
    private readonly IAppLogger logger;
    private readonly long variant;
    private readonly long? id;
    private Lot lot;
    private SerialNumber serial;
    private bool ready;
    private bool busy;
    /// <summary>
    /// JSON snapshot of the fields, taken right after loading. IsDirty compares against it.
    /// </summary>
    private string original;

    public bool IsSerial { get; }
    public bool IsLot => !IsSerial;
    public string Title => Text.Get(IsSerial ? "StockSerialTitle" : "StockLotTitle");

    public IReadOnlyList<TrackingChoice> Lots { get; private set; }
    public TrackingChoice SelectedLot { get; set; }

    public string Number { get; set; } = "";
    public string Notes { get; set; } = "";
    public string ManufacturedOn { get; set; } = "";
    public string ExpiresOn { get; set; } = "";
    public string WarrantyUntil { get; set; } = "";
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
    /// False before loading completes and after a successful save, whatever the fields hold.
    /// </summary>
    public bool IsDirty => ready && !WasSaved && original != Snapshot();

    public string Status { get => status; private set => SetProperty(ref status, value); }
    private string status = "";

    public ICommand SaveCommand { get; }
    public event EventHandler CloseRequested;

    public StockTrackingEditorViewModel(bool isSerial, long variant, long? id, IStockRepository repository, IAppLogger logger)
    {
        IsSerial = isSerial;
        this.variant = variant;
        this.id = id;
        this.repository = repository;
        this.logger = logger;
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => IsEditable);
    }

    /// <summary>
    /// Covers every editable field plus the chosen lot's Id. Because the member order is fixed,
    /// equal inputs give equal strings.
    /// </summary>
    private string Snapshot() => JsonConvert.SerializeObject(new { Number, Notes, ManufacturedOn, ExpiresOn, WarrantyUntil, SelectedLot = SelectedLot?.Id });

    private static DateTime? Date(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // After trimming, only the exact yyyy-MM-dd pattern is accepted. A value such as 31/12
        // throws, and SaveAsync turns that into a status message before anything is saved.
        if (!DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw new ArgumentException("StockDateInvalid");
        return date;
    }

    public async Task LoadAsync()
    {
        // Loads at most once. After a failure, ready stays false, so a later call retries while
        // the editor stays read-only.
        if (ready || IsBusy)
            return;
        IsBusy = true;
        try
        {
            var result = await Task.Run(() => (Lots: repository.Lots(variant), Serials: repository.Serials(variant)));
            // The first entry is a none choice with no Id set, followed by each lot of the
            // variant.
            Lots = new[] { new TrackingChoice { Name = Text.Get("CatalogNone") } }
                .Concat(result.Lots.Select(l => new TrackingChoice { Id = l.Id, Name = l.Number })).ToList().AsReadOnly();
            if (IsSerial)
            {
                // Single throws if the id is no longer present. That lands in the catch and leaves
                // the editor not ready.
                serial = id is null ? new SerialNumber { ProductVariantId = variant } : result.Serials.Single(s => s.Id == id.Value);
                Number = serial.Number ?? "";
                Notes = serial.Notes ?? "";
                WarrantyUntil = serial.WarrantyUntil?.ToString("yyyy-MM-dd") ?? "";
                SelectedLot = Lots.FirstOrDefault(l => l.Id == serial.LotId);
            }
            else
            {
                lot = id is null ? new Lot { ProductVariantId = variant } : result.Lots.Single(l => l.Id == id.Value);
                Number = lot.Number ?? "";
                Notes = lot.Notes ?? "";
                ManufacturedOn = lot.ManufacturedOn?.ToString("yyyy-MM-dd") ?? "";
                ExpiresOn = lot.ExpiresOn?.ToString("yyyy-MM-dd") ?? "";
            }
            // The fields are plain auto-properties, so bindings learn of the loaded values only
            // from these notifications.
            foreach (var name in new[] { nameof(Lots), nameof(Number), nameof(Notes), nameof(WarrantyUntil), nameof(SelectedLot), nameof(ManufacturedOn), nameof(ExpiresOn) })
            {
                RaisePropertyChanged(name);
            }

            ready = true;
            original = Snapshot();
        }
        catch (Exception exception)
        {
            Status = CatalogUi.Failure(logger, exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<bool> SaveAsync()
    {
        // Saving is refused before loading finishes and while a save is running, so repeated
        // clicks cannot submit twice.
        if (!IsEditable)
            return false;
        IsBusy = true;
        try
        {
            if (IsSerial)
            {
                // The JSON round trip copies the loaded serial, so a failed save leaves the loaded
                // entity as it was. Dates are parsed before the repository call, so an invalid
                // date saves nothing.
                var draft = JsonConvert.DeserializeObject<SerialNumber>(JsonConvert.SerializeObject(serial));
                draft.Number = Number;
                draft.Notes = Notes;
                draft.LotId = SelectedLot?.Id;
                draft.WarrantyUntil = Date(WarrantyUntil);
                await Task.Run(() => repository.SaveSerial(draft));
            }
            else
            {
                var draft = JsonConvert.DeserializeObject<Lot>(JsonConvert.SerializeObject(lot));
                draft.Number = Number;
                draft.Notes = Notes;
                draft.ManufacturedOn = Date(ManufacturedOn);
                draft.ExpiresOn = Date(ExpiresOn);
                await Task.Run(() => repository.SaveLot(draft));
            }

            WasSaved = true;
            // WasSaved is set first, so CloseRequested handlers already see IsDirty as false.
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception exception)
        {
            Status = CatalogUi.Failure(logger, exception);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
