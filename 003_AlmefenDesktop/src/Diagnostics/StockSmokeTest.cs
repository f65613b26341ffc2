/*
 * Drives the stock screens end to end through their view models and saves a screenshot of each
 * state into a directory. It creates two warehouses, then posts an adjustment, a removal and a
 * transfer for one product, and checks the resulting balance. It then reverses a movement, runs
 * two inventory sessions, and exercises lot and serial tracking on a newly saved product. Each
 * expected outcome, including rejected input, is asserted through Require, which throws at the
 * first mismatch. Steps reuse earlier results such as warehouse ids, posted quantities and the
 * saved serial, so their order matters.
 */
using System.IO;
using System.Diagnostics;
using Almefen.Desktop.Resources;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Views;

namespace Almefen.Desktop.Diagnostics;

internal static class StockSmokeTest {
	/// <summary>
	/// Creates and shows WPF windows and awaits dispatcher yields, so it must run on the dispatcher
	/// thread that owns the window.
	/// </summary>
	public static async Task RunAsync(MainWindow window, MainWindowViewModel shell,
		Application.Contracts.IStockRepository stock, Application.Contracts.ICatalogRepository catalog,
		Application.Contracts.IAppLogger logger, string directory) {
		shell.NavigateCommand.Execute("stock/warehouses");
		// The cast assumes the route just executed has set CurrentPage to a
		// WarehousePageViewModel; any other page type throws InvalidCastException.
		var warehouses = (WarehousePageViewModel)shell.CurrentPage!;
		await Wait(() => warehouses.IsBusy);
		warehouses.Draft.Code = "MAIN"; warehouses.Draft.Name = "Dépôt principal";
		Require(await warehouses.SaveAsync(), "Main warehouse save failed: " + warehouses.Status);
		// The id is read from Draft after saving, and later steps use it to pick this warehouse by
		// id.
		long main = warehouses.Draft.Id;
		warehouses.NewCommand.Execute(null); warehouses.Draft.Code = "SECOND"; warehouses.Draft.Name = "Dépôt secondaire";
		Require(await warehouses.SaveAsync(), "Second warehouse save failed.");
		long second = warehouses.Draft.Id;
		await Capture(window, directory, "stock-warehouses-light.png");
		var adjustment = await Operation(false, stock, logger, "UI-P01", main, 10M);
		var form = new StockOperationWindow { Owner = window, DataContext = adjustment }; form.Show();
		// Saving with the fractional entry must fail. Only after that is the quantity reset to a
		// whole 10 and the form captured.
		adjustment.Lines[0].Quantity = "10,5"; Require(!await adjustment.SaveAsync(), "Fractional pieces were rounded.");
		adjustment.Lines[0].Quantity = "10"; await Capture(form, directory, "stock-adjustment-light.png");
		Require(await adjustment.SaveAsync(), "Adjustment failed: " + adjustment.Status);
		// A removal of 11 against the 10 just added must be refused by default. The same view
		// model is then retried with -2.
		var removal = await Operation(false, stock, logger, "UI-P01", main, -11M);
		form.Close(); form = new StockOperationWindow { Owner = window, DataContext = removal }; form.Show();
		Require(!await removal.SaveAsync(), "Negative stock was allowed by default.");
		await Capture(form, directory, "stock-insufficient-light.png"); removal.Lines[0].Quantity = "-2";
		Require(await removal.SaveAsync(), "Stock removal failed.");
		var transfer = await Operation(true, stock, logger, "UI-P01", main, 3M);
		transfer.SelectedDestination = transfer.Warehouses.Single(w => w.Id == second);
		form.Close(); form = new StockOperationWindow { Owner = window, DataContext = transfer }; form.Show();
		await Capture(form, directory, "stock-transfer-light.png"); Require(await transfer.SaveAsync(), "Transfer failed: " + transfer.Status); form.Close();
		shell.NavigateCommand.Execute("stock/overview");
		var overview = (StockPageViewModel)shell.CurrentPage!;
		await Wait(() => overview.IsBusy);
		await Capture(window, directory, "stock-overview-light.png");
		// The expected main balance for UI-P01 is 10 added, 2 removed and 3 transferred out, so 10
		// - 2 - 3 = 5.
		var balance = stock.Balances(new() { WarehouseId = main }, new(1, 50)).Items.Single(r => r.Reference == "UI-P01");
		Require(balance.Quantity == 5M, "Transfer balance differs.");
		// The remaining captures use the dark theme, which is switched back to light at the end.
		shell.SetThemeCommand.Execute("Dark");
		shell.NavigateCommand.Execute("stock/movements");
		var movements = (StockPageViewModel)shell.CurrentPage!;
		await Wait(() => movements.IsBusy);
		// Selects the -2 manual adjustment posted above; Single throws if it is missing or matched
		// twice.
		movements.SelectedMovement = movements.Movements.Single(m => m.Row.Movement.Type == Domain.Enums.StockMovementType.ManualAdjustment && m.Row.Movement.Quantity == -2M);
		movements.SelectedUser = movements.Users.First(); movements.Reason = "Correction de saisie";
		Require(await movements.ReverseAsync(), "Manual reversal failed.");
		await Capture(window, directory, "stock-movements-dark.png");
		shell.NavigateCommand.Execute("stock/transfers");
		await Wait(() => ((StockPageViewModel)shell.CurrentPage!).IsBusy);
		await Capture(window, directory, "stock-transfers-dark.png");
		shell.NavigateCommand.Execute("stock/inventory");
		var sessions = (InventoryPageViewModel)shell.CurrentPage!;
		await Wait(() => sessions.IsBusy);
		sessions.SelectedWarehouse = sessions.Warehouses.Single(w => w.Id == main);
		sessions.SelectedUser = sessions.Users.First(); sessions.Notes = "Comptage de vérification";
		long? inventory = await sessions.StartAsync(); Require(inventory is not null, "Inventory did not start: " + sessions.Status);
		var counts = new InventoryCountViewModel(inventory!.Value, stock, logger); await counts.LoadAsync();
		counts.SelectedUser = counts.Users.First();
		var countWindow = new InventoryCountWindow { Owner = window, DataContext = counts }; countWindow.Show();
		foreach (var row in counts.Rows.ToArray()) {
			// UI-P01 is counted at 6 and every other row at its system quantity, so only that line
			// can differ. Invariant culture keeps the decimal separator a dot.
			counts.Selected = row; counts.CountInput = (row.Reference == "UI-P01" ? 6M : row.Line.SystemQuantity).ToString(System.Globalization.CultureInfo.InvariantCulture);
			Require(await counts.SaveCountAsync(), "Inventory count failed: " + counts.Status);
		}
		await Capture(countWindow, directory, "stock-inventory-counts-dark.png");
		Require(await counts.ValidateAsync(), "Inventory validation failed: " + counts.Status);
		// After validation, the session must no longer accept counts.
		Require(!counts.CanCount, "Validated inventory remained editable.");
		await Capture(countWindow, directory, "stock-inventory-validated-dark.png"); countWindow.Close();
		// The second session reuses the warehouse, user and notes already selected on the
		// inventory page.
		inventory = await sessions.StartAsync(); Require(inventory is not null, "Second inventory did not start.");
		counts = new InventoryCountViewModel(inventory.Value, stock, logger); await counts.LoadAsync(); counts.SelectedUser = counts.Users.First();
		foreach (var row in counts.Rows.ToArray()) {
			counts.Selected = row; counts.CountInput = row.Line.SystemQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture);
			Require(await counts.SaveCountAsync(), "Second count failed.");
		}
		// Posts 1 more UI-P01 into main after counting, so the counted system quantities are
		// stale. Validation must then fail with the StockInventoryChanged text, and the draft is
		// cancelled with a reason.
		Require(await (await Operation(false, stock, logger, "UI-P01", main, 1M)).SaveAsync(), "Intervening movement failed.");
		countWindow = new InventoryCountWindow { Owner = window, DataContext = counts }; countWindow.Show();
		Require(!await counts.ValidateAsync() && counts.Status == Text.Get("StockInventoryChanged"), "Inventory conflict did not block validation.");
		await Capture(countWindow, directory, "stock-inventory-conflict-dark.png");
		counts.Reason = "Recomptage après mouvement"; Require(await counts.CancelAsync(), "Draft cancellation failed.");
		countWindow.Close(); await sessions.ReloadAsync(); await Capture(window, directory, "stock-inventories-dark.png");

		// Saves a fresh product that tracks lots, serials and expiry, giving the tracking editors
		// a variant. Single assumes the save produced exactly one variant.
		long unit = catalog.Lookups(Application.DTO.CatalogLookupKind.Unit).Single(u => u.Code == "PCE").Id;
		var tracked = catalog.Save(new Application.DTO.CatalogRecord { Product = new() {
			Reference = "UI-ST01", Designation = "Appareil suivi de vérification", UnitId = unit, TracksLots = true,
			TracksSerialNumbers = true, TracksExpiration = true, PurchasePrice = 30M, SalePrice = 50M } });
		long trackedVariant = tracked.Variants.Single().Variant.Id;
		var lot = new StockTrackingEditorViewModel(false, trackedVariant, null, stock, logger); await lot.LoadAsync();
		// An unparsable expiry date must block the save; the valid date six months ahead is set
		// only afterwards.
		lot.Number = "000LOT01"; lot.ManufacturedOn = DateTime.Today.ToString("yyyy-MM-dd"); lot.ExpiresOn = "incorrect";
		Require(!await lot.SaveAsync(), "Invalid lot date was accepted."); lot.ExpiresOn = DateTime.Today.AddMonths(6).ToString("yyyy-MM-dd");
		var lotWindow = new StockTrackingWindow { Owner = window, DataContext = lot }; lotWindow.Show();
		await Capture(lotWindow, directory, "stock-lot-dark.png"); Require(await lot.SaveAsync(), "Lot save failed: " + lot.Status); lotWindow.Close();
		var serial = new StockTrackingEditorViewModel(true, trackedVariant, null, stock, logger); await serial.LoadAsync();
		// Attaches the serial to the lot saved above, which is the only entry in Lots with an id.
		serial.Number = "000SER01"; serial.SelectedLot = serial.Lots.Single(l => l.Id.HasValue);
		serial.WarrantyUntil = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd");
		var serialWindow = new StockTrackingWindow { Owner = window, DataContext = serial }; serialWindow.Show();
		await Capture(serialWindow, directory, "stock-serial-dark.png"); Require(await serial.SaveAsync(), "Serial save failed: " + serial.Status); serialWindow.Close();
		var serialIn = await Operation(false, stock, logger, "UI-ST01", main, 1M);
		serialIn.Lines[0].SelectedSerial = serialIn.Lines[0].Serials.Single(s => s.Id.HasValue);
		Require(await serialIn.SaveAsync(), "Serialized entry failed.");
		// The same serial, already in main, must not be accepted into the second warehouse.
		var duplicate = await Operation(false, stock, logger, "UI-ST01", second, 1M);
		duplicate.Lines[0].SelectedSerial = duplicate.Lines[0].Serials.Single(s => s.Id.HasValue);
		Require(!await duplicate.SaveAsync(), "Duplicate physical serial was accepted.");
		var serialTransfer = await Operation(true, stock, logger, "UI-ST01", main, 1M);
		serialTransfer.SelectedDestination = serialTransfer.Warehouses.Single(w => w.Id == second);
		serialTransfer.Lines[0].SelectedSerial = serialTransfer.Lines[0].Serials.Single(s => s.Id.HasValue);
		Require(await serialTransfer.SaveAsync(), "Serialized transfer failed.");
		// Across all warehouses, the serialized variant must total 1 after the transfer, so the
		// serial moved rather than being counted twice.
		var tracking = stock.Balances(new() { ProductVariantId = trackedVariant }, new(1, 50)).Items;
		Require(tracking.Sum(r => r.Quantity) == 1M, "Serialized stock is duplicated.");
		shell.NavigateCommand.Execute("stock/tracking"); await Wait(() => ((StockTrackingPageViewModel)shell.CurrentPage!).IsBusy);
		await Capture(window, directory, "stock-tracking-dark.png");
		// Restores the light theme and the dashboard page, then waits for the dispatcher to
		// settle.
		shell.SetThemeCommand.Execute("Light"); shell.NavigateCommand.Execute("dashboard/home"); await Idle();
	}
	/// <summary>
	/// Builds a ready-to-save single-line operation. It loads lookups, picks the warehouse by id
	/// and the first user, and selects the variant whose name starts with the reference followed by
	/// " ·". For transfers, callers set the destination themselves. The quantity is written with
	/// invariant culture, so -2M becomes "-2".
	/// </summary>
	static async Task<StockOperationViewModel> Operation(bool transfer, Application.Contracts.IStockRepository stock,
		Application.Contracts.IAppLogger logger, string reference, long warehouse, decimal quantity) {
		var vm = new StockOperationViewModel(transfer, stock, logger); await vm.LoadAsync();
		vm.SelectedWarehouse = vm.Warehouses.Single(w => w.Id == warehouse); vm.SelectedUser = vm.Users.First();
		vm.Reason = "Vérification du stock";
		var line = vm.Lines[0]; line.SelectedVariant = line.Variants.Single(v => v.Name.StartsWith(reference + " ·", StringComparison.Ordinal));
		// Waits for the line's stock lookup and fails if the line did not become ready.
		await Wait(() => line.IsBusy); Require(line.IsReady, "Stock line lookup failed: " + line.Status);
		line.Quantity = quantity.ToString(System.Globalization.CultureInfo.InvariantCulture); return vm;
	}
	/// <summary>
	/// Idles before capturing so the image shows the finished layout; the file name is joined to
	/// the output directory.
	/// </summary>
	static async Task Capture(System.Windows.Window window, string directory, string file) {
		await Idle(); FirstRunSmokeTest.Capture(window, Path.Combine(directory, file));
	}
	/// <summary>
	/// Yields until the dispatcher reaches ApplicationIdle priority, letting pending layout and
	/// rendering run first.
	/// </summary>
	static async Task Idle() => await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
	/// <summary>
	/// Polls the busy flag every 20 ms and throws TimeoutException after more than 15000 ms. A flag
	/// that is already false returns at once.
	/// </summary>
	static async Task Wait(Func<bool> busy) {
		var timer = Stopwatch.StartNew(); while (busy()) {
			if (timer.ElapsedMilliseconds > 15000) throw new TimeoutException("Stock UI did not finish loading.");
			await Task.Delay(20);
		}
	}
	/// <summary>
	/// Any failed expectation throws and ends the whole run.
	/// </summary>
	static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
}
