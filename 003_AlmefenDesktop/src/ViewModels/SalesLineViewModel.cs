/*
 * Edits one sales document line: a stock tracking sub-model plus price, tax and discount kept as
 * text. When tracking finishes reloading or the unit changes, PriceAsync fetches price and tax for
 * the line's document kind. A generation counter discards results from superseded calls.
 * RestoreAsync fills the line from a stored SalesLine without triggering repricing, and Build
 * parses everything back into a SalesLine.
 */
using System.Globalization;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Resources;
namespace Almefen.Desktop.ViewModels;
public sealed class SalesLineViewModel : ViewModelBase
{
    private readonly ISalesRepository sales; private readonly IAppLogger logger;
    /// <summary>
    /// Every PriceAsync and RestoreAsync call increments generation, and a pricing call only writes
    /// results while its number is still current. Restoring suppresses the automatic repricing.
    /// </summary>
    private int generation; private bool restoring;
    private readonly SalesKind kind;
    public StockInputLineViewModel Tracking { get; }
    private string price = "0"; private string tax = "0"; private string discount = "0";
    public string UnitPrice { get => price; set => SetProperty(ref price, value); }
    public string TaxRate { get => tax; set => SetProperty(ref tax, value); }
    public string DiscountRate { get => discount; set => SetProperty(ref discount, value); }
    private string status = "";
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public bool IsBusy { get; private set; }

    public SalesLineViewModel(IStockRepository stock, ISalesRepository sales,
        IAppLogger logger, IReadOnlyList<StockChoice> variants,SalesKind kind=SalesKind.Quote)
    {
        this.sales = sales; this.logger = logger;
        this.kind=kind;
        Tracking = new StockInputLineViewModel(stock, logger, variants);
        Tracking.PropertyChanged += (_, e) =>
        {
            // Reprices when a tracking reload finishes or the unit changes; the task is discarded,
            // and errors inside its try only set Status.
            if(!restoring && ((e.PropertyName == nameof(Tracking.IsBusy) && !Tracking.IsBusy)
                || e.PropertyName == nameof(Tracking.SelectedUnit)))
                _ = PriceAsync();
        };
    }
    public async Task PriceAsync()
    {
        // If call A takes generation 1 and call B takes 2, A's late result fails the check and is
        // dropped, and A's finally leaves IsBusy to B.
        int current = ++generation;
        var variant = Tracking.SelectedVariant;
        var unit = Tracking.SelectedUnit;
        // The early return has already incremented generation, so it also cancels any pricing call
        // still in flight and clears IsBusy.
        if(variant is null || unit is null || Tracking.IsBusy || restoring)
        {
            IsBusy = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            return;
        }
        IsBusy = true; Status = "";
        try
        {
            var pricing = await Task.Run(() => sales.Product(variant.Id, unit.Id,kind));
            if(current != generation) return;
            UnitPrice = pricing.Price.ToString(CultureInfo.InvariantCulture);
            TaxRate = pricing.TaxRate.ToString(CultureInfo.InvariantCulture);
        }
        catch(Exception ex) { if(current == generation) Status = CatalogUi.Failure(logger, ex); }
        finally
        {
            if(current == generation)
            {
                IsBusy = false;
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
    }
    public async Task RestoreAsync(SalesLine line)
    {
        restoring = true;
        // Invalidates any pricing call in flight, so it cannot overwrite the restored price.
        ++generation;
        IsBusy = false;
        try
        {
            // Unit, lot and serial are chosen only after ReloadAsync fills their lists. The stored
            // prices are then written directly instead of repriced.
            Tracking.SelectedVariant = Tracking.Variants.FirstOrDefault(v => v.Id == line.ProductVariantId);
            await Tracking.ReloadAsync();
            Tracking.SelectedUnit = Tracking.Units.FirstOrDefault(u => u.Id == line.UnitId);
            Tracking.SelectedLot = Tracking.Lots.FirstOrDefault(l => l.Id == line.LotId);
            Tracking.SelectedSerial = Tracking.Serials.FirstOrDefault(s => s.Id == line.SerialNumberId);
            Tracking.Quantity = line.Quantity.ToString(CultureInfo.InvariantCulture);
            Tracking.UnitCost = line.UnitCost.ToString(CultureInfo.InvariantCulture);
            UnitPrice = line.UnitPrice.ToString(CultureInfo.InvariantCulture);
            TaxRate = line.TaxRate.ToString(CultureInfo.InvariantCulture);
            DiscountRate = line.DiscountRate.ToString(CultureInfo.InvariantCulture);
            // These are pushed explicitly so the bindings refresh.
            foreach(var n in (string[])[nameof(Tracking.SelectedLot), nameof(Tracking.Quantity), nameof(Tracking.UnitCost)])
                Tracking.Notify(n);
        }
        finally { restoring = false; }
    }
    public SalesLine Build()
    {
        // Tracking's own validation runs first, so its errors appear before the pricing-busy
        // check.
        var line = Tracking.Build();
        if(IsBusy) throw new ArgumentException("SalesLoading");
        return new()
        {
            ProductVariantId = line.ProductVariantId, UnitId = line.UnitId,
            Quantity = line.Quantity, LotId = line.LotId,
            SerialNumberId = line.SerialNumberId,
            UnitPrice = StockInputText.Decimal(UnitPrice, "SalesPriceInvalid"),
            TaxRate = StockInputText.Decimal(TaxRate, "SalesRateInvalid"),
            DiscountRate = StockInputText.Decimal(DiscountRate, "SalesRateInvalid")
        };
    }
    /// <summary>
    /// Returned as a boxed value tuple, so two snapshots are Equal when all four components are.
    /// </summary>
    public object Snapshot() => (Tracking.Snapshot(), UnitPrice, TaxRate, DiscountRate);
}
