/*
 * Drives the sale editor in a point-of-sale window, then two shell pages, and throws
 * InvalidOperationException at the first check that fails. Each screen is saved as a PNG in
 * directory through FirstRunSmokeTest.Capture. The sale editor is built by hand as an invoice
 * editor and polled until its document and product results are ready. It is then given the first
 * user and asked to add the first product, after which the basket must hold exactly one line. The
 * shell then opens language settings and agenda tasks, saves a task there and returns to the
 * dashboard.
 */
using System.IO;
using System.Windows;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Views;

namespace Almefen.Desktop.Diagnostics;

internal static class InterfaceRevisionSmokeTest
{
    public static async Task RunAsync(
        MainWindow owner,
        MainWindowViewModel shell,
        ISalesRepository sales,
        IStockRepository stock,
        IAppLogger logger,
        string workspace,
        string directory)
    {
        var model = new SalesEditorViewModel(
            SalesKind.Invoice,
            null,
            true,
            sales,
            stock,
            logger,
            null,
            null);
        var window = new PosWindow(model, workspace) { Owner = owner };
        window.Show();
        // Polls every 20 ms for at most 1000 rounds, about 20 seconds, while the document is
        // missing or the model is busy; the check below turns a timeout into an exception carrying
        // the model's status.
        for (var i = 0; i < 1000 && (model.Document is null || model.IsBusy); i++)
            await Task.Delay(20);
        if (model.Document is null || model.IsBusy || model.Results.Count == 0)
            throw new InvalidOperationException(
                "POS product cards did not load: " + model.Status);
        // First throws InvalidOperationException if the editor loaded no users, so at least one
        // user must exist.
        model.SelectedUser = model.Users.First();
        model.AddProductCommand.Execute(model.Results.First());
        for (var i = 0; i < 1000 && model.IsBusy; i++)
            await Task.Delay(20);
        if (model.Lines.Count != 1)
            throw new InvalidOperationException(
                "POS product card did not add to basket.");
        // Awaiting an empty dispatcher callback lets work already queued on the UI thread at equal
        // or higher priority, such as rendering the new basket line, run before the capture.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(static () => { });
        FirstRunSmokeTest.Capture(
            window,
            Path.Combine(directory, "pos-product-cards.png"));
        window.Close();
        shell.NavigateCommand.Execute("settings/language");
        if (shell.CurrentPage is not LanguagePageViewModel)
            throw new InvalidOperationException("Language settings missing.");
        FirstRunSmokeTest.Capture(
            owner,
            Path.Combine(directory, "language-settings.png"));
        shell.NavigateCommand.Execute("agenda/tasks");
        if (shell.CurrentPage is not AgendaPageViewModel agenda)
            throw new InvalidOperationException("Agenda missing.");
        agenda.TaskTitle = "Vérification agenda";
        agenda.SaveCommand.Execute(null);
        // The save counts as done only if an item with exactly this title is now listed and the
        // page reports no unsaved changes.
        if (agenda.Items.All(b => b.Title != "Vérification agenda") || agenda.IsDirty)
            throw new InvalidOperationException(
                "Agenda save failed: " + agenda.Status);
        FirstRunSmokeTest.Capture(
            owner,
            Path.Combine(directory, "agenda-tasks.png"));
        shell.NavigateCommand.Execute("dashboard/home");
    }
}
