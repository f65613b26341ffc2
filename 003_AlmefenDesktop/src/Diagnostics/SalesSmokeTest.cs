/*
 * Drives the sales screens end to end against live repositories, throwing
 * InvalidOperationException at the first failed check and writing PNG captures into the given
 * directory. A quote is created and validated, then carried through sales order, partial delivery,
 * invoice, credit note and return. After each conversion the stock balance of the UI-P01 variant
 * is re-read to prove which documents move stock and which do not. The run then cancels the
 * return, exercises the point-of-sale editor with a barcode added to the catalog, holds and
 * resumes a draft, and configures invoice numbering. Steps must run in this order, because each
 * conversion consumes the id of the document produced before it.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Views;

namespace Almefen.Desktop.Diagnostics;

/// <summary>
/// Sales scenario helpers share the Require, Idle and Wait pattern of the other smoke tests, but
/// with their own retry limits.
/// </summary>
internal static class SalesSmokeTest
{
    public static async Task RunAsync(MainWindow window, ViewModels.MainWindowViewModel shell,
        ISalesRepository sales, IStockRepository stock, ICatalogRepository catalog,
        IAppLogger logger, string directory)
    {
        // The page loads asynchronously after navigation, so the run waits for IsBusy to clear
        // before using the page.
        shell.NavigateCommand.Execute("sales/quotes");
        var page = (ViewModels.SalesPageViewModel)shell.CurrentPage;
        await Wait(() => page.IsBusy);
        // A new quote editor with no document id; the third argument is false here, while the
        // point-of-sale editor further down passes true.
        var quote = new ViewModels.SalesEditorViewModel(SalesKind.Quote, null, false, sales, stock, logger, null, null);
        await quote.LoadAsync();
        var form = new SalesEditorWindow(quote) { Owner = window };
        form.Show();
        // Picks the first customer with a positive id, so any entry with id zero or below is
        // skipped.
        quote.SelectedCustomer = quote.Customers.First(c => c.Id > 0);
        quote.SelectedUser = quote.Users.First();
        quote.ProductQuery = "UI-P01";
        await quote.SearchAsync();
        await quote.AddResultAsync();
        Require(quote.Lines.Count == 1, "Quote product search failed.");
        // Values are entered as the text a user would type, so the editor's own parsing is
        // exercised.
        quote.Lines[0].Tracking.Quantity = "3";
        quote.Lines[0].UnitPrice = "20,125";
        quote.Lines[0].DiscountRate = "10";
        quote.GlobalDiscount = "5";
        quote.DateInput = "bad-date";
        // An unparsable date must make SaveAsync return false before a real date is restored.
        Require(!await quote.SaveAsync(false), "Invalid sales date accepted.");
        quote.DateInput = System.DateTime.Today.ToString("yyyy-MM-dd");
        quote.Calculate();
        await Capture(form, directory, "sales-quote-draft-light.png");
        // Saving with false stores a draft and assigns Document.Id; the later call with true
        // validates that same document.
        Require(await quote.SaveAsync(false), "Quote draft save failed: " + quote.Status);
        long quoteId = quote.Document!.Id;
        Require(await quote.SaveAsync(true), "Quote validation failed: " + quote.Status);
        Require(quote.IsReadOnly, "Validated quote remained editable.");
        await Capture(form, directory, "sales-quote-validated-light.png");
        // Kept so the partial invoice total can be compared against the full quote.
        decimal quoteTotal = quote.Document.Total;
        form.Close();

        // Converts all 3 quoted units into the order, which gives the later partial delivery
        // something left to split.
        var order = await Convert(window, sales, stock, logger, SalesKind.Quote, quoteId,
            SalesKind.SalesOrder, 3m, directory, "sales-quote-conversion-light.png");
        // Baseline balance taken before any document that moves stock.
        decimal before = Quantity(stock);
        // Delivers 1 of the 3 ordered units; stock must fall by exactly one, so a baseline of 10
        // must read 9.
        var first = await Convert(window, sales, stock, logger, SalesKind.SalesOrder, order.ResultId,
            SalesKind.DeliveryNote, 1m, directory, "sales-delivery-partial-light.png");
        Require(Quantity(stock) == before - 1m, "Delivery did not execute stock once.");
        // Invoicing from the delivery must leave stock at before - 1, because the delivery already
        // moved it.
        var invoice = await Convert(window, sales, stock, logger, SalesKind.DeliveryNote, first.ResultId,
            SalesKind.Invoice, 1m, directory, "sales-delivery-invoice-light.png");
        Require(Quantity(stock) == before - 1m, "Invoice duplicated delivered stock.");
        var invoiceDocument = sales.Get(SalesKind.Invoice, invoice.ResultId);
        // The invoice covers 1 of 3 units, so its total must be positive and below the quote
        // total.
        Require(invoiceDocument.Total > 0m && invoiceDocument.Total < quoteTotal,
            "Partial invoice has invalid totals.");
        shell.NavigateCommand.Execute("sales/invoices");
        page = (ViewModels.SalesPageViewModel)shell.CurrentPage;
        await Wait(() => page.IsBusy);
        await Capture(window, directory, "sales-invoices-light.png");
        shell.SetThemeCommand.Execute("Dark");
        // A credit note is financial only, so stock must stay at before - 1 afterwards.
        await Convert(window, sales, stock, logger, SalesKind.Invoice, invoice.ResultId,
            SalesKind.CreditNote, 1m, directory, "sales-credit-dark.png");
        Require(Quantity(stock) == before - 1m, "Financial credit changed stock.");
        // A return from the same invoice puts the unit back, so stock returns to the baseline.
        var returnDraft = await Convert(window, sales, stock, logger, SalesKind.Invoice, invoice.ResultId,
            SalesKind.SalesReturn, 1m, directory, "sales-return-dark.png");
        Require(Quantity(stock) == before, "Physical return did not restore stock.");
        shell.NavigateCommand.Execute("sales/returns");
        page = (ViewModels.SalesPageViewModel)shell.CurrentPage;
        await Wait(() => page.IsBusy);
        // Single throws unless the return produced by the conversion is listed exactly once.
        page.Selected = page.Rows.Single(r => r.Document.Id == returnDraft.ResultId);
        page.SelectedUser = page.Users.First();
        page.Reason = "Annulation du retour de vérification";
        // Cancelling the return must reverse its stock effect, bringing the balance back to before
        // - 1.
        Require(await page.CancelAsync(), "Return cancellation failed: " + page.Status);
        Require(Quantity(stock) == before - 1m, "Return compensation differs.");
        await Capture(window, directory, "sales-return-canceled-dark.png");
        // Search (page 1, size 50) must find exactly one UI-P01 product; its full record is then
        // loaded by id for editing.
        var product = catalog.Get(catalog.Search(new CatalogFilter { Query = "UI-P01" },
            new PageRequest(1, 50)).Items.Single().Id);
        // A barcode in the product's own unit is added to the base variant and saved, so the
        // point-of-sale search can find it by scan value.
        product.Variants.Single(v => v.Variant.IsBase).Barcodes.Add(new()
        { UnitId = product.Product.UnitId, Value = "000SALE01" });
        catalog.Save(product);
        // Point-of-sale mode: an invoice editor with the third argument true.
        var pos = new ViewModels.SalesEditorViewModel(SalesKind.Invoice, null, true, sales, stock, logger, null, null);
        await pos.LoadAsync();
        form = new SalesEditorWindow(pos) { Owner = window };
        form.Show();
        pos.SelectedUser = pos.Users.First();
        pos.ProductQuery = "000SALE01";
        await pos.SearchAsync();
        // In this mode a search by barcode must put the item straight into the lines, without the
        // AddResultAsync step the quote needed.
        Require(pos.Lines.Count == 1, "POS search did not add a single item.");
        pos.Lines[0].Tracking.Quantity = "999999";
        // Validating (true) with 999999 units must be refused.
        Require(!await pos.SaveAsync(true), "POS allowed unavailable quantity.");
        pos.Lines[0].Tracking.Quantity = "1";
        // Saving with false holds the sale, and its id is then used to reopen it.
        Require(await pos.SaveAsync(false), "POS hold failed: " + pos.Status);
        long posId = pos.Document!.Id;
        form.Close();
        var resumed = new ViewModels.SalesEditorViewModel(SalesKind.Invoice, posId, true, sales, stock, logger, null, null);
        await resumed.LoadAsync();
        form = new SalesEditorWindow(resumed) { Owner = window };
        form.Show();
        // The resumed editor must restore the line and user and start out not dirty.
        Require(resumed.Lines.Count == 1 && resumed.SelectedUser is not null && !resumed.IsDirty,
            "POS resume lost its draft.");
        await Capture(form, directory, "sales-pos-resumed-dark.png");
        // Checked after the capture, whose Idle wait lets the window apply its initial focus.
        Require(Keyboard.FocusedElement == form.FindName("ProductSearch"),
            "POS scanner field did not receive keyboard focus.");
        Require(await resumed.SaveAsync(true), "Resumed POS validation failed: " + resumed.Status);
        await Capture(form, directory, "sales-pos-validated-dark.png");
        form.Close();
        shell.NavigateCommand.Execute("settings/numbering");
        var numbering = (ViewModels.SalesNumberingViewModel)shell.CurrentPage;
        await Wait(() => numbering.IsBusy);
        numbering.Selected = numbering.Rows.Single(r => r.Kind == SalesKind.Invoice);
        numbering.SelectedUser = numbering.Users.First();
        numbering.Prefix = "FACT";
        // Prefix and padding are entered as text, as in the settings form.
        numbering.Padding = "6";
        Require(await numbering.SaveAsync(), "Numbering configuration failed: " + numbering.Status);
        await Capture(window, directory, "sales-numbering-dark.png");
        // Restores the light theme and dashboard, then idles so any later run starts from a
        // settled shell.
        shell.SetThemeCommand.Execute("Light");
        shell.NavigateCommand.Execute("dashboard/home");
        await Idle();
    }

    /// <summary>
    /// Sums balances for the variant whose name starts with "UI-P01 ·" in the first warehouse.
    /// Single throws unless exactly one variant matches, and only the first 50 balance rows are
    /// counted.
    /// </summary>
    private static decimal Quantity(IStockRepository stock)
    {
        var options = stock.Options();
        var variant = options.Variants.Single(v => v.Name.StartsWith("UI-P01 ·", System.StringComparison.Ordinal)).Id;
        var warehouse = options.Warehouses.First().Id;
        var rows = stock.Balances(new StockFilter { ProductVariantId = variant, WarehouseId = warehouse },
            new PageRequest(1, 50)).Items;
        return rows.Sum(r => r.Quantity);
    }

    /// <summary>
    /// Loads the conversion for the source document, picks the first user, sets the first row's
    /// quantity and captures before saving. The model is returned so callers can read ResultId.
    /// </summary>
    private static async Task<ViewModels.SalesConversionViewModel> Convert(MainWindow owner,
        ISalesRepository sales, IStockRepository stock, IAppLogger logger, SalesKind kind, long id,
        SalesKind target, decimal quantity, string directory, string file)
    {
        var model = new ViewModels.SalesConversionViewModel(kind, id, target, sales, stock, logger);
        await model.LoadAsync();
        model.SelectedUser = model.Users.First();
        // Invariant formatting, so 3m always becomes "3" whatever the thread culture.
        model.Rows[0].Quantity = quantity.ToString(CultureInfo.InvariantCulture);
        var form = new SalesConversionWindow(model) { Owner = owner };
        form.Show();
        await Capture(form, directory, file);
        Require(await model.SaveAsync(), "Sales conversion failed: " + model.Status);
        await Idle();
        return model;
    }

    /// <summary>
    /// Waits for idle so layout and bindings are current, then writes the image through
    /// FirstRunSmokeTest.Capture.
    /// </summary>
    private static async Task Capture(Window window, string directory, string file)
    {
        await Idle();
        FirstRunSmokeTest.Capture(window, Path.Combine(directory, file));
    }
    /// <summary>
    /// Queues an empty action at ApplicationIdle priority, so the task finishes only after
    /// higher-priority dispatcher work such as layout and rendering.
    /// </summary>
    private static Task Idle() => System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { },
        System.Windows.Threading.DispatcherPriority.ApplicationIdle).Task;
    private static async Task Wait(System.Func<bool> busy)
    {
        // Polls up to 300 times with a 20 ms delay plus an idle wait, so failure is reported only
        // after at least about 6 seconds.
        for (int i = 0; i < 300 && busy(); i++) { await Task.Delay(20); await Idle(); }
        Require(!busy(), "Sales UI did not finish loading.");
        await Idle();
    }
    private static void Require(bool condition, string message)
    { if (!condition) throw new System.InvalidOperationException(message); }
}
