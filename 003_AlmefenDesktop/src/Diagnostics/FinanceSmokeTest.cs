/*
 * Drives the main window's finance pages end to end as a scripted smoke test. It creates and
 * validates a one-line invoice through the sales repository, then moves the shell route by route,
 * filling and saving each FinancePageViewModel form and checking results on the view model or
 * directly through the repository. One cash session, opened at the start, is reused by the
 * payment, expense and manual cash steps and closed near the end, so the steps must run in this
 * order for the closing totals to match. Ready and Wait poll busy flags while letting the
 * dispatcher run, and Capture saves PNG screenshots through FirstRunSmokeTest.Capture.
 */
using System.Data;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Views;
using System.IO;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Almefen.Desktop.Diagnostics;

internal static class FinanceSmokeTest
{
    /// <summary>
    /// Assumes the data already holds a product found by "UI-P01", at least one user, customer and
    /// warehouse, and payment methods coded CASH and WIRE. Each First or Single call throws if one
    /// is missing, and each Single call also throws if there are duplicates.
    /// </summary>
    public static async Task RunAsync(MainWindow window, MainWindowViewModel shell, IFinanceRepository repository,
        ISalesRepository sales, IStockRepository stock, IAppLogger logger, string directory)
    {
        var options = repository.Options();
        var product = sales.FindProducts("UI-P01", SalesKind.Invoice).First();
        var draft = sales.NewDraft(SalesKind.Invoice);
        draft.UserId = options.Users.First().Id;
        draft.CustomerId = options.Customers.First().Id;
        draft.WarehouseId = stock.Options().Warehouses.First().Id;
        // The document date is two days before options.Today and the due date one day before it,
        // so the invoice is already past due when it reaches the receivables page.
        draft.DocumentDate = options.Today.AddDays(-2);
        draft.DueDate = options.Today.AddDays(-1);
        draft.Lines.Add(new()
        {
            ProductVariantId = product.VariantId,
            UnitId = product.UnitId,
            Quantity = 1,
            UnitPrice = 100
        });
        // Save returns the stored draft, whose Id and Revision Validate needs; later steps look up
        // the validated invoice by draft.Id.
        draft = sales.Save(StockInputText.Key(), draft);
        sales.Validate(StockInputText.Key(), SalesKind.Invoice, draft.Id, draft.Revision, draft.UserId);

        shell.NavigateCommand.Execute("cash/sessions");
        var sessions = await Ready(shell);
        await sessions.BeginAsync("open", false);
        sessions.SelectedUser = sessions.Users.First();
        sessions.Amount = "200";
        sessions.Reason = "Fonds initial de contrôle";
        Require(await sessions.SaveAsync(), "Cash opening failed: " + sessions.Status);
        // The session id is kept for every later cash step; Rows.First assumes the newly opened
        // session is listed first.
        var session = ((CashSessionRecord)sessions.Rows.First().Source).Session.Id;
        await Capture(window, directory, "finance-sessions-light.png");

        shell.NavigateCommand.Execute("customers/receivables");
        var debt = await Ready(shell);
        // Single throws unless exactly one receivable row carries the invoice saved above.
        var invoice = debt.Rows.Select(r => r.Source).OfType<InvoiceBalance>().Single(r => r.Id == draft.Id);
        await debt.BeginPaymentAsync(invoice);
        debt.SelectedUser = debt.Users.First();
        debt.SelectedMethod = debt.Methods.Single(m => m.Code == "CASH");
        debt.SelectedSession = debt.OpenSessions.Single(s => s.Session.Id == session);
        debt.Amount = "10";
        debt.Allocations.Single().Amount = "10";
        debt.Reference = "UI-PAY-CASH";
        // Navigating away and back must return the same page instance, still editing and still
        // holding 10, so an unsaved payment draft survives route changes.
        Require(debt.IsDirty, "Payment draft is not tracked.");
        shell.NavigateCommand.Execute("dashboard/home");
        shell.NavigateCommand.Execute("customers/receivables");
        Require(ReferenceEquals(shell.CurrentPage, debt) && debt.Amount == "10" && debt.IsEditing,
            "Navigation discarded payment draft.");
        // Passing true scrolls to the bottom so the lower part of the page is captured instead of
        // the top of the list.
        await Capture(window, directory, "finance-payment-light.png", true);
        Require(await debt.SaveAsync(), "Cash payment failed: " + debt.Status);
        // Read through the repository rather than the page, so it reflects what was actually
        // stored.
        Require(repository.Invoice(FinanceSide.Customer, invoice.Id).Paid >= 10, "Payment was not allocated.");

        shell.NavigateCommand.Execute("customers/payments");
        var payments = await Ready(shell);
        payments.Selected = payments.Rows.First(r => ((PaymentRecord)r.Source).Reference == "UI-PAY-CASH");
        Require(((PaymentRecord)payments.Selected.Source).AffectsCashRegister, "Payment cash source missing.");
        await Capture(window, directory, "finance-payments-light.png");
        // Records a 25 wire advance, then reopens it in allocate mode and puts 5 of it on the
        // first allocation row.
        await payments.BeginAsync("pay", false);
        payments.SelectedUser = payments.Users.First();
        payments.SelectedParty = payments.Parties.Single(p => p.Id == invoice.PartyId);
        payments.SelectedMethod = payments.Methods.Single(m => m.Code == "WIRE");
        payments.Amount = "25";
        payments.Reference = "UI-ADVANCE";
        Require(await payments.SaveAsync(), "Advance failed: " + payments.Status);
        payments.Selected = payments.Rows.First(r => ((PaymentRecord)r.Source).Reference == "UI-ADVANCE");
        await payments.BeginAsync("allocate", true);
        payments.SelectedUser = payments.Users.First();
        payments.Allocations.First().Amount = "5";
        Require(await payments.SaveAsync(), "Advance allocation failed: " + payments.Status);

        shell.NavigateCommand.Execute("expenses/list");
        var expenses = await Ready(shell);
        await expenses.BeginAsync("spend", false);
        expenses.SelectedUser = expenses.Users.First();
        expenses.SelectedMethod = expenses.Methods.Single(m => m.Code == "CASH");
        expenses.SelectedSession = expenses.OpenSessions.Single(s => s.Session.Id == session);
        expenses.Amount = "12,50";
        expenses.Reason = "Transport de contrôle";
        expenses.Reference = "UI-EXPENSE";
        // The dark theme is switched on while the expense form is still open, so the screenshot
        // shows the filled form in dark mode.
        shell.SetThemeCommand.Execute("Dark");
        await Capture(window, directory, "finance-expense-dark.png", true);
        Require(await expenses.SaveAsync(), "Expense failed: " + expenses.Status);
        expenses.Selected = expenses.Rows.First(r => ((ExpenseRecord)r.Source).Expense.Reference == "UI-EXPENSE");
        await expenses.BeginAsync("reverse", true);
        expenses.SelectedUser = expenses.Users.First();
        expenses.SelectedSession = expenses.OpenSessions.Single(s => s.Session.Id == session);
        expenses.Reason = "Correction du justificatif";
        Require(await expenses.SaveAsync(), "Expense compensation failed: " + expenses.Status);

        shell.NavigateCommand.Execute("cash/overview");
        var ledger = await Ready(shell);
        ledger.ViewedSession = ledger.AllSessions.Single(s => s.Session.Id == session);
        await ledger.ReloadAsync();
        // At this point the session must list exactly three rows; the manual move added below is
        // not yet present.
        Require(ledger.Rows.Count == 3, "Cash ledger does not match source operations: " +
            ledger.Rows.Count + " / " + ledger.Status);
        await Capture(window, directory, "finance-cash-dark.png");
        var grid = FindGrid(window);
        // FindGrid returns the first DataGrid in the visual tree, which is taken to be the ledger
        // grid. Columns 4 and 5 must be collapsed, and column 3's header must be a TextBlock with
        // text; a header of any other type makes the cast throw.
        Require(grid != null && grid.Columns[4].Visibility == Visibility.Collapsed
            && grid.Columns[5].Visibility == Visibility.Collapsed,
            "Cash columns did not receive the page context.");
        Require(!string.IsNullOrWhiteSpace(((TextBlock)grid.Columns[3].Header).Text),
            "Cash amount header is missing.");

        await ledger.BeginAsync("move", false);
        ledger.SelectedUser = ledger.Users.First();
        ledger.SelectedMethod = ledger.Methods.Single(m => m.Code == "CASH");
        ledger.SelectedSession = ledger.OpenSessions.Single(s => s.Session.Id == session);
        ledger.Amount = "3";
        ledger.Reason = "Apport manuel";
        Require(await ledger.SaveAsync(), "Manual cash failed: " + ledger.Status);
        ledger.Selected = ledger.Rows.First(r => ((CashRecord)r.Source).Movement.Reason == "Apport manuel");
        await ledger.BeginAsync("reverse", true);
        ledger.SelectedUser = ledger.Users.First();
        ledger.SelectedSession = ledger.OpenSessions.Single(s => s.Session.Id == session);
        ledger.Reason = "Annulation apport";
        Require(await ledger.SaveAsync(), "Manual compensation failed: " + ledger.Status);

        shell.NavigateCommand.Execute("cash/sessions");
        sessions = await Ready(shell);
        sessions.Selected = sessions.Rows.Single(r => r.Id == session);
        await sessions.BeginAsync("close", true);
        sessions.SelectedUser = sessions.Users.First();
        // Counted 209 against an expected 210: the 200 opening plus the 10 cash payment, with the
        // expense and the manual move each cancelled by its reversal. Saving without a reason must
        // fail; once a reason is set, the closure must succeed and store a difference of 209 - 210
        // = -1.
        sessions.Amount = "209";
        Require(!await sessions.SaveAsync(), "Unexplained counting difference accepted.");
        sessions.Reason = "Écart constaté au comptage";
        await Capture(window, directory, "finance-close-dark.png", true);
        Require(await sessions.SaveAsync(), "Cash closure failed: " + sessions.Status);
        // Reads the closed session back from the first page of up to 50 sessions, so it must be
        // among them.
        var closed = repository.Sessions(new PageRequest(1, 50)).Items.Single(s => s.Session.Id == session);
        Require(closed.Theoretical == 210 && closed.Difference == -1,
            "Cash theoretical/counting difference mismatch.");

        shell.NavigateCommand.Execute("customers/balances");
        var balances = await Ready(shell);
        balances.Selected = balances.Rows.First();
        balances.StatementCommand.Execute(null);
        // The statement loads asynchronously, so it is checked only after IsBusy clears.
        await Wait(() => balances.IsBusy);
        Require(balances.HasStatement && balances.StatementRows.Count > 0, "Customer statement missing.");
        await Capture(window, directory, "finance-statement-dark.png", true);

        shell.NavigateCommand.Execute("suppliers/payables");
        var payables = await Ready(shell);
        Require(payables.IsDebt && payables.Side == FinanceSide.Supplier, "Supplier financial routes missing.");
        shell.NavigateCommand.Execute("cash/methods");
        var methods = await Ready(shell);
        methods.Selected = methods.Rows.First();
        // Edits the lookup draft only to confirm dirty tracking, then cancels it instead of
        // saving.
        await methods.BeginAsync("lookup", true);
        methods.Draft.Name += " modifié";
        Require(methods.IsDirty, "Lookup draft not tracked.");
        methods.CancelCommand.Execute(null);

        // Opens the invoice payment dialog outside the shell. Its view model must end up with a
        // single allocation tied to the invoice, and Wait continues until it is neither busy nor
        // out of edit mode.
        var paymentWindow = new FinanceDialogs(repository, logger)
            .CreatePaymentWindow(FinanceSide.Customer, draft.Id);
        paymentWindow.Show();
        var paymentForm = (FinancePageViewModel)paymentWindow.DataContext;
        await Wait(() => paymentForm.IsBusy || !paymentForm.IsEditing);
        Require(paymentForm.Allocations.Count == 1 && paymentForm.Allocations[0].Invoice.Id == draft.Id,
            "Invoice payment dialog lost its source.");
        await Idle();
        // The dialog is its own window, so it is captured directly rather than through the shell's
        // PageScroll.
        FirstRunSmokeTest.Capture(paymentWindow, Path.Combine(directory, "finance-invoice-dialog-dark.png"));
        paymentWindow.Close();

        shell.NavigateCommand.Execute("sales/invoices");
        // This is not a finance page, so Ready's cast does not apply. The Pay command must be
        // enabled for the validated invoice.
        var salesPage = (SalesPageViewModel)shell.CurrentPage;
        await Wait(() => salesPage.IsBusy);
        salesPage.Selected = salesPage.Rows.Single(r => r.Document.Id == draft.Id);
        Require(salesPage.PayCommand.CanExecute(null), "Validated invoice payment button disabled.");

        // Restores the light theme and the home route before returning.
        shell.SetThemeCommand.Execute("Light");
        shell.NavigateCommand.Execute("dashboard/home");
        await Idle();
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first DataGrid found, or null if
    /// there is none.
    /// </summary>
    private static DataGrid? FindGrid(DependencyObject root)
    {
        if (root is DataGrid grid) return grid;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var value = FindGrid(VisualTreeHelper.GetChild(root, i));
            if (value != null) return value;
        }
        return null;
    }

    /// <summary>
    /// Throws InvalidCastException if the current page is not a finance page. After loading
    /// finishes, any status containing the refusal word counts as a failed page.
    /// </summary>
    private static async Task<FinancePageViewModel> Ready(MainWindowViewModel shell)
    {
        var page = (FinancePageViewModel)shell.CurrentPage;
        await Wait(() => page.IsBusy);
        Require(!page.Status.Contains("refusée"), "Finance page failed: " + page.Status);
        return page;
    }

    /// <summary>
    /// PageScroll is looked up by name on the window, so the cast throws if the layout lacks it.
    /// After scrolling, Idle lets layout and rendering catch up before the snapshot.
    /// </summary>
    private static async Task Capture(MainWindow window, string directory, string name, bool bottom = false)
    {
        var scroll = (ScrollViewer)window.FindName("PageScroll");
        if (bottom) scroll.ScrollToBottom();
        else scroll.ScrollToTop();
        await Idle();
        FirstRunSmokeTest.Capture(window, Path.Combine(directory, name));
    }

    /// <summary>
    /// Queues an empty action at ApplicationIdle priority, so the task completes only after the
    /// dispatcher has processed higher-priority work such as layout and rendering.
    /// </summary>
    private static Task Idle() => System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { },
        System.Windows.Threading.DispatcherPriority.ApplicationIdle).Task;

    /// <summary>
    /// Polls up to 300 times with 20 ms delays, about 6 seconds plus dispatcher time, and stops as
    /// soon as busy returns false. A check that is false from the start returns after one idle
    /// pass.
    /// </summary>
    private static async Task Wait(Func<bool> busy)
    {
        for (var i = 0; i < 300 && busy(); i++)
        {
            await Task.Delay(20);
            await Idle();
        }
        Require(!busy(), "Finance page still loading.");
        await Idle();
    }

    private static void Require(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }
}
