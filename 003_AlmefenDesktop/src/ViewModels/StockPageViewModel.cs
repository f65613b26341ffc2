/*
 * Drives one stock page whose mode comes from the route id: balance overview, movement history or
 * transfer list. ReloadAsync builds a filter from the bound fields and rebuilds the warehouse and
 * user choices. It then fetches one 25-row page for the active mode and fills the matching
 * collection. The paging, adjust and transfer commands change the page or open a dialog, then
 * reload. ReverseAsync reverses a manual adjustment or cancels a validated transfer and reloads,
 * with the base IsBusy flag keeping loads and reversals from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Domain.Entities;
using Almefen.Domain.Enums;

namespace Almefen.Desktop.ViewModels
{
    public sealed class StockPageViewModel : StockPageBase
    {
        private readonly IStockDialogs dialogs;

        /// <summary>
        /// One-based current page; total is the row count from the last load and drives PageLabel
        /// and NextCommand.
        /// </summary>
        private int number = 1;
        private long total;

        public bool IsOverview => Route.Id == "stock/overview";

        public bool IsMovements => Route.Id == "stock/movements";

        public bool IsTransfers => Route.Id == "stock/transfers";

        public string Query { get; set; } = "";

        public bool AlertsOnly { get; set; }

        public DateTime? From { get; set; }

        public DateTime? Until { get; set; }

        /// <summary>
        /// The synthetic "all warehouses" entry has the default Id, so selecting it applies no
        /// warehouse filter.
        /// </summary>
        public Warehouse SelectedWarehouse { get; set; }

        public ObservableCollection<Warehouse> Warehouses { get; } =
            new ObservableCollection<Warehouse>();

        public StockChoice SelectedUser { get; set; }

        public IReadOnlyList<StockChoice> Users { get; private set; }

        public string Reason { get; set; } = "";

        public ObservableCollection<StockBalanceDisplay> Balances { get; } =
            new ObservableCollection<StockBalanceDisplay>();

        public ObservableCollection<StockMovementDisplay> Movements { get; } =
            new ObservableCollection<StockMovementDisplay>();

        public ObservableCollection<StockTransferDisplay> Transfers { get; } =
            new ObservableCollection<StockTransferDisplay>();

        public StockMovementDisplay SelectedMovement { get; set; }

        public StockTransferDisplay SelectedTransfer { get; set; }

        /// <summary>
        /// Page count is the ceiling of total over 25, at least 1: total 51 gives (51+24)/25 = 3,
        /// and total 0 still shows one page.
        /// </summary>
        public string PageLabel => string.Format(
            Resources.Text.Get("CatalogPageLabel"), number,
            Math.Max(1L, (total + 25L - 1L) / 25L), total);

        public ICommand SearchCommand { get; }
        public ICommand NextCommand { get; }
        public ICommand PreviousCommand { get; }
        public ICommand AdjustCommand { get; }
        public ICommand TransferCommand { get; }
        public ICommand ReverseCommand { get; }

        public StockPageViewModel(
            NavigationRoute route, IStockRepository repository,
            IAppLogger logger, IStockDialogs dialogs) : base(route, repository, logger)
        {
            this.dialogs = dialogs;
            // Searching restarts at page 1, so a narrower filter cannot leave the page number past
            // the last result page.
            SearchCommand = new RelayCommand(
                async p => { number = 1; await ReloadAsync(); }, p => !IsBusy);
            // Enabled only while rows remain beyond the current page: page 2 with total 50 gives
            // 50 < 50, so Next is disabled.
            NextCommand = new RelayCommand(async p =>
            {
                number++;
                await ReloadAsync();
            }, p => !IsBusy && number * 25L < total);
            PreviousCommand = new RelayCommand(async p =>
            {
                number--;
                await ReloadAsync();
            }, p => !IsBusy && number > 1);
            // Operate(false) and Operate(true) open the adjustment and transfer dialogs; the page
            // reloads only when the dialog returns true.
            AdjustCommand = new RelayCommand(async p =>
            {
                if (dialogs.Operate(false)) await ReloadAsync();
            }, p => !IsBusy);
            TransferCommand = new RelayCommand(async p =>
            {
                if (dialogs.Operate(true)) await ReloadAsync();
            }, p => !IsBusy);
            // Enabled only for a manual adjustment that is neither reversed nor itself a reversal,
            // or for a validated transfer, matching the branches in ReverseAsync.
            ReverseCommand = new RelayCommand(async p => await ReverseAsync(),
                p => !IsBusy && ((IsMovements && SelectedMovement != null &&
                    SelectedMovement.Row.Movement.Type == StockMovementType.ManualAdjustment &&
                    !SelectedMovement.Row.IsReversed &&
                    !SelectedMovement.Row.Movement.ReversalOfId.HasValue) ||
                    (IsTransfers && SelectedTransfer != null &&
                        SelectedTransfer.Transfer.State == DocumentState.Validated)));
        }

        public override async Task ReloadAsync()
        {
            // A reload asked for while another operation runs is dropped, not queued; ReverseAsync
            // clears IsBusy before it reloads for this reason.
            if (IsBusy) return;
            IsBusy = true;
            Status = "";
            // A null selection or an Id of 0 both give a null WarehouseId, because the lifted
            // comparison with 0 is false.
            var filter = new StockFilter
            {
                Query = Query,
                WarehouseId = SelectedWarehouse?.Id > 0 ? SelectedWarehouse.Id : (long?)null,
                AlertsOnly = AlertsOnly,
                From = From,
                Until = Until
            };
            try
            {
                var options = await Task.Run(() => Repository.Options());
                // Ids are kept before the lists are rebuilt, because the new objects are different
                // instances; selection is restored by Id, falling back to the "all" entry.
                long? warehouse = SelectedWarehouse?.Id;
                long? user = SelectedUser?.Id;
                var all = await Task.Run(() => Repository.Warehouses());
                Warehouses.Clear();
                Warehouses.Add(new Warehouse { Name = Resources.Text.Get("StockAllWarehouses") });
                foreach (var item in all) Warehouses.Add(item);
                SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Id == warehouse) ?? Warehouses[0];
                RaisePropertyChanged(nameof(SelectedWarehouse));
                Users = options.Users;
                RaisePropertyChanged(nameof(Users));
                // SelectedUser becomes null when the earlier user is no longer offered, which
                // makes ReverseAsync fail until one is chosen.
                SelectedUser = Users.FirstOrDefault(u => u.Id == user);
                RaisePropertyChanged(nameof(SelectedUser));
                if (IsOverview)
                {
                    var page = await Task.Run(() =>
                        Repository.Balances(filter, new PageRequest(number, 25)));
                    total = page.Total;
                    Balances.Clear();
                    foreach (var row in page.Items) Balances.Add(new StockBalanceDisplay { Row = row });
                }
                else if (IsMovements)
                {
                    var page = await Task.Run(() =>
                        Repository.Movements(filter, new PageRequest(number, 25)));
                    total = page.Total;
                    Movements.Clear();
                    // OccurredAt is converted from UTC to the configured zone; an unknown zone id
                    // throws here and ends in Failure.
                    var zone = TimeZoneInfo.FindSystemTimeZoneById(options.TimeZoneId);
                    foreach (var row in page.Items)
                    {
                        Movements.Add(new StockMovementDisplay
                        {
                            Row = row,
                            LocalDate = TimeZoneInfo.ConvertTimeFromUtc(
                                row.Movement.OccurredAt, zone)
                        });
                    }
                }
                else
                {
                    // Any route that is neither overview nor movements lands here, and transfers
                    // use only paging, not the filter. Warehouse names come from the freshly
                    // loaded list, so an unknown id gives a null name.
                    var page = await Task.Run(() => Repository.Transfers(
                        new PageRequest(number, 25)));
                    total = page.Total;
                    Transfers.Clear();
                    foreach (var row in page.Items)
                    {
                        Transfers.Add(new StockTransferDisplay
                        {
                            Transfer = row,
                            From = all.FirstOrDefault(w => w.Id == row.FromWarehouseId)?.Name,
                            To = all.FirstOrDefault(w => w.Id == row.ToWarehouseId)?.Name
                        });
                    }
                }
                // Selections are cleared because the rows were replaced, which disables
                // ReverseCommand until a new row is picked.
                SelectedMovement = null;
                SelectedTransfer = null;
                RaisePropertyChanged(nameof(SelectedMovement));
                RaisePropertyChanged(nameof(SelectedTransfer));
                RaisePropertyChanged(nameof(PageLabel));
                // Status was cleared at the start, so only an empty result shows a message.
                if (total == 0) Status = Resources.Text.Get("StockEmpty");
            }
            catch (Exception ex) { Failure(ex); }
            finally { IsBusy = false; }
        }

        public async Task<bool> ReverseAsync()
        {
            if (IsBusy) return false;
            try
            {
                // Checked before IsBusy is set; the exception goes to Failure and the method
                // returns false.
                if (SelectedUser == null) throw new ArgumentException("StockUserRequired");
                IsBusy = true;
                var key = StockInputText.Key();
                if (IsMovements && SelectedMovement != null)
                {
                    var id = SelectedMovement.Row.Movement.Id;
                    await Task.Run(() => Repository.ReverseManual(
                        key, id, SelectedUser.Id, Reason));
                }
                else if (IsTransfers && SelectedTransfer != null)
                {
                    var id = SelectedTransfer.Transfer.Id;
                    await Task.Run(() => Repository.CancelTransfer(
                        key, id, SelectedUser.Id, Reason));
                }
                else throw new ArgumentException("StockReverseInvalid");
                // Cleared here because ReloadAsync returns at once while busy; finally clears it
                // again on every path.
                IsBusy = false;
                await ReloadAsync();
                // Set after the reload, because ReloadAsync blanks Status first.
                Status = Resources.Text.Get("StockReversalSaved");
                return true;
            }
            catch (Exception ex) { Failure(ex); return false; }
            finally { IsBusy = false; }
        }
    }
}
