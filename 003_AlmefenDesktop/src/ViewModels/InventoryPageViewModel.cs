/*
 * Lists inventory sessions 25 per page and starts new sessions for a chosen warehouse and user.
 * ReloadAsync fetches the options, warehouses and the current page of sessions on background
 * threads. It then rebuilds Rows, joining warehouse names and converting each reference time from
 * UTC to the time zone from the options. IsBusy blocks re-entry into ReloadAsync and StartAsync
 * and disables every command while work runs.
 */
namespace Almefen.Desktop.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Input;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Domain.Entities;

/// <summary>View of a session plus its translated state.</summary>
public sealed class InventorySessionDisplay
{
    public InventorySession Session { get; set; } = null!;
    public string? Warehouse { get; set; }
    public DateTime LocalReference { get; set; }
    /// <summary>
    /// The resource key is built from the enum's numeric value; for example, a state of 2 reads
    /// "PartnerState_2".
    /// </summary>
    public string State => Text.Get("PartnerState_" + ((int)Session.State).ToString());
}

public sealed class InventoryPageViewModel : StockPageBase
{
    private readonly IStockDialogs dialogs;
    /// <summary>
    /// number is the one-based current page, and total is the session count from the last reload.
    /// </summary>
    private int number = 1; private long total;
    public ObservableCollection<InventorySessionDisplay> Rows { get; } = new ObservableCollection<InventorySessionDisplay>();
    public IReadOnlyList<Warehouse> Warehouses { get; private set; } = null!;
    public IReadOnlyList<StockChoice> Users { get; private set; } = null!;
    public Warehouse? SelectedWarehouse { get; set; }
    public StockChoice? SelectedUser { get; set; }
    public string Notes { get; set; } = "";
    public InventorySessionDisplay? Selected { get; set; }
    /// <summary>
    /// The page count is total divided by 25, rounded up, with a minimum of 1. For example, 51
    /// sessions give (51+24)/25 = 3 pages, and 0 sessions still show 1.
    /// </summary>
    public string PageLabel => string.Format(Text.Get("CatalogPageLabel"), number, Math.Max(1, (total + 24) / 25), total);
    public ICommand StartCommand { get; } public ICommand OpenCommand { get; } public ICommand NextCommand { get; } public ICommand PreviousCommand { get; }
    public InventoryPageViewModel(NavigationRoute route, IStockRepository repository, IAppLogger logger, IStockDialogs dialogs) : base(route, repository, logger)
    { this.dialogs = dialogs;
        StartCommand = new RelayCommand(async _ => await StartAsync(), _ => !IsBusy);
        // After the dialog call for the selected session returns, the list is reloaded.
        OpenCommand = new RelayCommand(async _ => { dialogs.Inventory(Selected!.Session.Id); await ReloadAsync(); }, _ => !IsBusy && Selected != null);
        // Next is enabled while earlier pages hold fewer than total; for example, 50 sessions on
        // page 2 gives 50 < 50, which is false.
        NextCommand = new RelayCommand(async _ => { number++; await ReloadAsync(); }, _ => !IsBusy && number * 25 < total);
        PreviousCommand = new RelayCommand(async _ => { number--; await ReloadAsync(); }, _ => !IsBusy && number > 1); }

    public override async Task ReloadAsync()
    { if (IsBusy) return;
        IsBusy = true; Status = "";
        try
        {
            // The three repository calls run one after another on the thread pool, not in
            // parallel.
            var options = await Task.Run(() => Repository.Options());
            var all = await Task.Run(() => Repository.Warehouses());
            var list = await Task.Run(() => Repository.Inventories(new PageRequest(number, 25)));
            // The selected ids are saved before the lists are replaced. The warehouse falls back
            // to the first one, while a user that is no longer listed becomes null.
            var selected = SelectedWarehouse?.Id; var user = SelectedUser?.Id;
            Warehouses = options.Warehouses; Users = options.Users; RaisePropertyChanged(nameof(Warehouses)); RaisePropertyChanged(nameof(Users));
            SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Id == selected) ?? Warehouses.FirstOrDefault();
            SelectedUser = Users.FirstOrDefault(u => u.Id == user);
            RaisePropertyChanged(nameof(SelectedWarehouse)); RaisePropertyChanged(nameof(SelectedUser));
            total = list.Total;
            Rows.Clear();
            // FindSystemTimeZoneById throws for an unknown id, and Failure then handles it like
            // any other load error.
            var zone = System.TimeZoneInfo.FindSystemTimeZoneById(options.TimeZoneId);
            foreach (var item in list.Items) Rows.Add(new InventorySessionDisplay { Session = item, Warehouse = all.FirstOrDefault(w => w.Id == item.WarehouseId)?.Name, LocalReference = System.TimeZoneInfo.ConvertTimeFromUtc(item.ReferenceAt, zone) });
            // The selection is cleared because the old row objects were discarded.
            Selected = null; RaisePropertyChanged(nameof(Selected)); RaisePropertyChanged(nameof(PageLabel));
        }
        catch (Exception exception) { Failure(exception); }
        finally { IsBusy = false; }
    }
 
    /// <summary>
    /// It returns the new session id, or null when already busy or when validation or saving fails.
    /// </summary>
    public async Task<long?> StartAsync(bool open = true)
    {
        if (IsBusy) return null;
        try
        { if (SelectedWarehouse == null) throw new ArgumentException("StockWarehouseRequired");
            if (SelectedUser == null) throw new ArgumentException("StockUserRequired");
            IsBusy = true;
            // The values are copied into locals so the background call does not read properties
            // that the UI can change meanwhile.
            var token = StockInputText.Key(); var warehouse = SelectedWarehouse.Id; var user = SelectedUser.Id; var notes = Notes;
            var id = await Task.Run(() => Repository.StartInventory(token, warehouse, user, notes));
            if (open) dialogs.Inventory(id);
            // IsBusy must be cleared before ReloadAsync, which returns immediately while busy; the
            // finally block clears it again on every path.
            IsBusy = false;
            await ReloadAsync();
            return id;
        }
        catch (Exception exception) { Failure(exception); return null; }
        finally { IsBusy = false; }
    }
}
