/*
 * Drives the purchase screens end to end through the shell's navigation commands and the editor,
 * conversion and list view models. It checks the stock balance of the variant named "UI-P01 ·…"
 * after each step and saves screenshots into the given directory. The flow is a supplier order
 * saved as a draft and then validated, a partial goods receipt, an invoice from that receipt, a
 * credit note, a return and its cancellation, a direct invoice with its implicit receipt and
 * cancellation, and finally the price history. Later steps use the ids produced by earlier ones,
 * so the order of steps cannot change. Every expectation goes through Require, which throws at the
 * first failure and stops the run.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Views;

namespace Almefen.Desktop.Diagnostics
{
    internal static class PurchaseSmokeTest
    {
        public static async Task RunAsync(
            MainWindow window,
            MainWindowViewModel shell,
            ISalesRepository purchases,
            IStockRepository stock,
            IAppLogger logger,
            string directory)
        {
            // Wait only returns once IsBusy is false, so the page's rows and kind are read after
            // loading has finished.
            shell.NavigateCommand.Execute("purchases/orders");
            var page = (SalesPageViewModel)shell.CurrentPage;
            await Wait(() => page.IsBusy);
            Require(page.Kind == SalesKind.SupplierInvoice, "Purchase route is not connected.");
            // A null id gives a new supplier-invoice editor, and this order is converted into a
            // receipt further down.
            var order = new SalesEditorViewModel(
                SalesKind.SupplierInvoice,
                null,
                false,
                purchases,
                stock,
                logger,
                null,
                null);
            await order.LoadAsync();
            var form = new SalesEditorWindow(order)
            {
                Owner = window
            };
            form.Show();
            // The order line is set to 3 but every conversion below moves 1, so the receipt only
            // covers part of the order.
            order.SelectedUser = order.Users.First();
            order.ProductQuery = "UI-P01";
            await order.SearchAsync();
            await order.AddResultAsync();
            order.Lines[0].Tracking.Quantity = "3";
            order.Freight = "0,05";
            order.FreightTaxRate = "19";

            // No supplier is selected yet, so the first save must be refused.
            Require(
                !await order.SaveAsync(false),
                "Purchase allowed missing supplier.");
            // The first supplier listed must be a real record with a positive Id, not a
            // placeholder entry.
            order.SelectedCustomer = order.Customers.First();
            Require(order.SelectedCustomer.Id > 0,
                "Purchase walk-in option offered.");
            // SaveAsync(false) keeps the document as a draft; SaveAsync(true) below validates it,
            // and the Require message names a validation failure if it returns false.
            Require(
                await order.SaveAsync(false),
                "Order draft failed: " + order.Status);
            await Capture(
                form,
                directory,
                "purchase-order-draft-light.png");
            // The stock baseline is taken before validation, so that validating the order alone
            // must leave the balance unchanged.
            decimal before = Quantity(stock);
            Require(await order.SaveAsync(true), "Order validation failed: " + order.Status);
            Require(Quantity(stock) == before, "Order moved stock.");
            // The id is read after the saves, so it points at the stored order that the receipt
            // conversion uses as its source.
            long orderId = order.Document.Id;
            form.Close();

            var receipt = await Convert(
                window,
                purchases,
                stock,
                logger,
                SalesKind.SupplierInvoice,
                orderId,
                SalesKind.GoodsReceipt,
                1m,
                directory,
                "purchase-receipt-partial-light.png");
            // Starting from before, the receipt of 1 gives before+1, and the next two steps
            // (invoice from the receipt and supplier credit) must leave it at before+1.
            Require(
                Quantity(stock) == before + 1m,
                "Receipt did not add stock once.");

            var invoice = await Convert(
                window,
                purchases,
                stock,
                logger,
                SalesKind.GoodsReceipt,
                receipt.ResultId,
                SalesKind.SupplierInvoice,
                1m,
                directory,
                "purchase-receipt-invoice-light.png");
            Require(
                Quantity(stock) == before + 1m,
                "Invoice duplicated receipt stock.");

            shell.NavigateCommand.Execute("purchases/invoices");
            page = (SalesPageViewModel)shell.CurrentPage;
            await Wait(() => page.IsBusy);
            await Capture(
                window,
                directory,
                "purchase-invoices-light.png");

            shell.SetThemeCommand.Execute("Dark");
            await Convert(
                window,
                purchases,
                stock,
                logger,
                SalesKind.SupplierInvoice,
                invoice.ResultId,
                SalesKind.SupplierCreditNote,
                1m,
                directory,
                "purchase-credit-dark.png");
            Require(
                Quantity(stock) == before + 1m,
                "Supplier credit moved stock.");

            // The return is converted from the goods receipt, not from the invoice, and must bring
            // the balance back to before.
            var returned = await Convert(
                window,
                purchases,
                stock,
                logger,
                SalesKind.GoodsReceipt,
                receipt.ResultId,
                SalesKind.PurchaseReturn,
                1m,
                directory,
                "purchase-return-dark.png");
            Require(
                Quantity(stock) == before,
                "Supplier return failed to remove stock.");
            shell.NavigateCommand.Execute("purchases/returns");
            page = (SalesPageViewModel)shell.CurrentPage;
            await Wait(() => page.IsBusy);
            // Single throws if the new return is missing from the list or appears twice.
            page.Selected = page.Rows.Single(r =>
                r.Document.Id == returned.ResultId);
            page.SelectedUser = page.Users.First();
            page.Reason = "Annulation retour de vérification";
            Require(
                await page.CancelAsync(),
                "Supplier return cancellation failed: " + page.Status);
            // Cancelling the return must undo its removal, giving before+1 again.
            Require(
                Quantity(stock) == before + 1m,
                "Supplier return cancellation failed to restore stock.");

            // Invoice entered directly without a prior order or receipt; the line quantity is
            // never set, so its default quantity decides how much stock moves.
            var direct = new SalesEditorViewModel(
                SalesKind.SupplierInvoice,
                null,
                false,
                purchases,
                stock,
                logger,
                null,
                null);
            await direct.LoadAsync();
            form = new SalesEditorWindow(direct)
            {
                Owner = window
            };
            form.Show();
            direct.SelectedUser = direct.Users.First();
            direct.SelectedCustomer = direct.Customers.First();
            direct.ProductQuery = "UI-P01";
            await direct.SearchAsync();
            await direct.AddResultAsync();
            direct.SupplierReference = "UI-DIRECT-01";
            direct.Freight = "10";
            direct.FreightTaxRate = "19";
            Require(
                await direct.SaveAsync(false),
                "Direct invoice hold failed: " + direct.Status);
            // Held as a draft, then reopened by id in a fresh view model to check that the saved
            // fields come back.
            long directId = direct.Document.Id;
            form.Close();
            var resumed = new SalesEditorViewModel(
                SalesKind.SupplierInvoice,
                directId,
                false,
                purchases,
                stock,
                logger,
                null,
                null);
            await resumed.LoadAsync();
            // A freshly loaded document must not be dirty and must keep freight, supplier
            // reference and its single line.
            Require(
                !resumed.IsDirty &&
                resumed.Freight == "10" &&
                resumed.SupplierReference == "UI-DIRECT-01" &&
                resumed.Lines.Count == 1,
                "Supplier invoice hold lost fields.");
            form = new SalesEditorWindow(resumed)
            {
                Owner = window
            };
            form.Show();
            Require(
                await resumed.SaveAsync(true),
                "Direct invoice failed: " + resumed.Status);
            // Validating the direct invoice must create exactly one related goods receipt, also
            // recorded as ImplicitReceiptId.
            Require(
                resumed.Related.Single().Link.Kind == SalesKind.GoodsReceipt &&
                resumed.Document.ImplicitReceiptId != null,
                "Direct invoice receipt not visible.");
            // The implicit receipt adds one unit on top of before+1, giving before+2.
            Require(
                Quantity(stock) == before + 2m,
                "Direct invoice stock differs.");
            await Capture(
                form,
                directory,
                "purchase-direct-invoice-dark.png");
            ((System.Windows.Controls.ScrollViewer)form.FindName("DocumentScroll"))
                .ScrollToBottom();
            // Taken after scrolling the editor's DocumentScroll viewer to the bottom, so this
            // image shows the lower end of the same document.
            await Capture(
                form,
                directory,
                "purchase-direct-receipt-link-dark.png");
            form.Close();
            shell.NavigateCommand.Execute("purchases/invoices");
            page = (SalesPageViewModel)shell.CurrentPage;
            await Wait(() => page.IsBusy);
            page.Selected = page.Rows.Single(r => r.Document.Id == directId);
            page.SelectedUser = page.Users.First();
            page.Reason = "Annulation facture directe de vérification";
            Require(
                await page.CancelAsync(),
                "Direct cancellation failed: " + page.Status);
            // Cancelling the direct invoice must remove the unit its implicit receipt added,
            // giving before+1.
            Require(
                Quantity(stock) == before + 1m,
                "Direct invoice compensation failed.");

            shell.NavigateCommand.Execute("purchases/prices");
            var prices = (PurchasePricesViewModel)shell.CurrentPage;
            await Wait(() => prices.IsBusy);
            // The price history must list exactly two rows, at least one of them cancelled.
            Require(
                prices.Rows.Count == 2 &&
                prices.Rows.Any(r => r.IsCancelled),
                "Price history lost invoices.");
            await Capture(
                window,
                directory,
                "purchase-price-history-dark.png");
            // Leaves the shell on the light theme and the dashboard, as it was before the purchase
            // flow started.
            shell.SetThemeCommand.Execute("Light");
            shell.NavigateCommand.Execute("dashboard/home");
            await Idle();
        }

        /// <summary>
        /// Balance of the "UI-P01 ·" variant in the first warehouse. Single throws unless exactly
        /// one variant name has that prefix, and only the first page of up to 50 balance rows is
        /// summed.
        /// </summary>
        private static decimal Quantity(IStockRepository stock)
        {
            StockOptions options = stock.Options();
            long variant = options.Variants.Single(v =>
                v.Name.StartsWith("UI-P01 ·", StringComparison.Ordinal)).Id;
            var filter = new StockFilter
            {
                ProductVariantId = variant,
                WarehouseId = options.Warehouses.First().Id
            };
            return stock.Balances(filter, new PageRequest(1, 50)).Items.Sum(r =>
                r.Quantity);
        }

        /// <summary>
        /// Converts document id of the source kind into the target kind, picks the first user and
        /// sets the first row's quantity. The window is shown and captured before saving. The
        /// returned model's ResultId is the new document, which later steps use as a source.
        /// </summary>
        private static async Task<SalesConversionViewModel> Convert(
            MainWindow owner,
            ISalesRepository purchases,
            IStockRepository stock,
            IAppLogger logger,
            SalesKind kind,
            long id,
            SalesKind target,
            decimal quantity,
            string directory,
            string file)
        {
            var model = new SalesConversionViewModel(
                kind,
                id,
                target,
                purchases,
                stock,
                logger);
            await model.LoadAsync();
            model.SelectedUser = model.Users.First();
            // InvariantCulture makes the text "1" for 1m, independent of the machine culture.
            model.Rows[0].Quantity = quantity.ToString(CultureInfo.InvariantCulture);
            // Only a supplier invoice as target gets a supplier reference.
            if (target == SalesKind.SupplierInvoice)
                model.SupplierReference = "UI-LINK-01";
            var window = new SalesConversionWindow(model)
            {
                Owner = owner
            };
            window.Show();
            await Capture(window, directory, file);
            Require(
                await model.SaveAsync(),
                "Purchase conversion failed: " + model.Status);
            await Idle();
            return model;
        }

        /// <summary>
        /// The idle wait lets pending layout and rendering finish before FirstRunSmokeTest.Capture
        /// writes the image to directory/file.
        /// </summary>
        private static async Task Capture(
            Window window,
            string directory,
            string file)
        {
            await Idle();
            FirstRunSmokeTest.Capture(window, Path.Combine(directory, file));
        }

        /// <summary>
        /// Queues an empty action at ApplicationIdle priority; the task completes once the
        /// dispatcher has worked through all higher-priority work.
        /// </summary>
        private static Task Idle()
        {
            return System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => { },
                DispatcherPriority.ApplicationIdle).Task;
        }

        /// <summary>
        /// Polls up to 300 times with a 20 ms delay plus an idle wait each time, roughly six
        /// seconds or more, then throws if the page is still busy.
        /// </summary>
        private static async Task Wait(Func<bool> busy)
        {
            for (int i = 0; i < 300 && busy(); i++)
            {
                await Task.Delay(20);
                await Idle();
            }
            Require(!busy(), "Purchase page still loading.");
            await Idle();
        }

        /// <summary>
        /// Throws InvalidOperationException with the message when the condition is false.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }
    }
}
