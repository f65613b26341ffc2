/*
 * Runs a customer pass and then a supplier pass through a partner editor window and the matching
 * list page, throwing at the first failed Require. In each pass the editor must refuse an empty
 * partner and a credit limit with three decimals, then save a valid partner. The list must show
 * that partner, archiving must hide it from the active list, and reactivation must restore it. The
 * stored copy is compared with the entered values, and the partner is reopened to check it is
 * clean and that its history loads and filters to empty. The dark theme set after the customer
 * pass covers the supplier captures, and Light is set at the end.
 */
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Views;
using Almefen.Domain.Entities;

namespace Almefen.Desktop.Diagnostics;

internal static class PartnerSmokeTest
{
    public static async Task RunAsync(
        MainWindow window,
        MainWindowViewModel shell,
        IPartnerRepository repository,
        ICompanyRepository company,
        IAppLogger logger,
        string directory)
    {
        foreach (var kind in new[] { PartnerKind.Customer, PartnerKind.Supplier })
        {
            var editor = new PartnerEditorViewModel(kind, null, repository, company, logger);
            await editor.LoadAsync();
            Require(editor.IsEditable, "Partner form did not load: " + editor.Status);
            var form = new PartnerWindow { Owner = window, DataContext = editor };
            form.Show();
            await Idle();
            // SaveAsync returns false for a refused save, and the empty form must be refused
            // before any field is set.
            Require(!await editor.SaveAsync(), "Empty partner was saved.");
            editor.SetValue("Code", kind == PartnerKind.Customer ? "UI-C01" : "UI-S01");
            editor.SetValue(
                "Name",
                kind == PartnerKind.Customer
                    ? "Client de vérification"
                    : "Fournisseur de vérification");
            editor.SetValue("Phone", "0555123456");
            editor.SetValue("NIF", "000012345");
            editor.IsCompany = true;
            // The comma is the decimal separator: 1000,001 carries a third decimal and must be
            // refused rather than rounded, while 1000,25 below is accepted and later compared as
            // 1000.25m.
            editor.SetValue("CreditLimit", "1000,001");
            Require(!await editor.SaveAsync(), "Currency precision was silently rounded.");
            editor.SetValue("CreditLimit", "1000,25");
            editor.SetValue("PaymentTermDays", "30");
            await Idle();
            FirstRunSmokeTest.Capture(
                form,
                Path.Combine(
                    directory,
                    kind == PartnerKind.Customer
                        ? "customer-information-light.png"
                        : "supplier-information-dark.png"));
            Require(await editor.SaveAsync(), "Partner save failed: " + editor.Status);
            form.Close();
            var route = kind == PartnerKind.Customer
                ? "customers/list"
                : "suppliers/list";
            shell.NavigateCommand.Execute(route);
            // The cast expects both routes to open a PartnerPageViewModel, and Wait then polls
            // until its load is no longer busy.
            var page = (PartnerPageViewModel)shell.CurrentPage;
            await Wait(() => page.IsBusy);
            await Idle();
            // Exactly one row is required, so the active list must hold no other partner of this
            // kind before the run.
            Require(page.Rows.Count == 1, "Partner list did not show saved contact.");
            page.Selected = page.Rows[0];
            // Archiving the selected row must drop it from the active rows; with IncludeArchived
            // set, the reload lists it again, Single requires it to be the only row, and the same
            // toggle reactivates it.
            Require(await page.ToggleArchiveAsync(), "Partner archive failed.");
            Require(page.Rows.Count == 0, "Archived partner remained in active list.");
            page.IncludeArchived = true;
            await page.ReloadAsync();
            page.Selected = page.Rows.Single();
            Require(await page.ToggleArchiveAsync(), "Partner reactivation failed.");
            page.IncludeArchived = false;
            await page.ReloadAsync();
            await Idle();
            FirstRunSmokeTest.Capture(
                window,
                Path.Combine(
                    directory,
                    kind == PartnerKind.Customer ? "customers-light.png" : "suppliers-dark.png"));
            // Single throws unless the first page of an unfiltered search returns exactly one
            // partner of this kind.
            var saved = repository.Search(
                kind,
                new PartnerFilter(),
                new PageRequest(1, 50)).Items.Single();
            Require(
                saved.CreditLimit == 1000.25m && saved.NIF == "000012345",
                "Partner values differ after save.");
            var reopened = new PartnerEditorViewModel(
                kind,
                saved.Id,
                repository,
                company,
                logger);
            await reopened.LoadAsync();
            Require(!reopened.IsDirty, "Reopened partner is dirty.");
            var historyWindow = new PartnerWindow
            {
                Owner = window,
                DataContext = reopened
            };
            historyWindow.Show();
            // Selects the second tab of the first TabControl found depth-first in the window's
            // visual tree; Find returns null if there is none.
            Find<TabControl>(historyWindow).SelectedIndex = 1;
            await Idle();
            // After the tab loads, the newly saved partner must show no history entries and the
            // editor must be editable again.
            Require(
                reopened.History.Count == 0 && reopened.IsEditable,
                "Partner history did not finish loading.");
            // Each history choice after the first is applied in turn, and once loading ends the
            // status must equal the PartnerHistoryEmpty text.
            foreach (var previousChoice in reopened.HistoryChoices.Skip(1))
            {
                reopened.SelectedHistory = previousChoice;
                await Wait(() => reopened.IsBusy);
                Require(
                    reopened.Status == Desktop.Resources.Text.Get("PartnerHistoryEmpty"),
                    "History filter failed: " + reopened.Status);
            }
            FirstRunSmokeTest.Capture(
                historyWindow,
                Path.Combine(
                    directory,
                    kind == PartnerKind.Customer
                        ? "customer-history-light.png"
                        : "supplier-history-dark.png"));
            historyWindow.Close();
            if (kind == PartnerKind.Customer)
                shell.SetThemeCommand.Execute("Dark");
        }
        shell.SetThemeCommand.Execute("Light");
        shell.NavigateCommand.Execute("dashboard/home");
        await Idle();
    }

    /// <summary>
    /// Yields to the dispatcher at ApplicationIdle so pending bindings, layout and rendering run
    /// first.
    /// </summary>
    private static async Task Idle()
        => await System.Windows.Threading.Dispatcher.Yield(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);

    /// <summary>
    /// Polls busy every 20 ms and throws TimeoutException once more than 10 seconds have passed; it
    /// returns at once if busy is already false, so a load that has not started yet is not waited
    /// for.
    /// </summary>
    private static async Task Wait(Func<bool> busy)
    {
        var timer = Stopwatch.StartNew();
        while (busy())
        {
            if (timer.ElapsedMilliseconds > 10000)
                throw new TimeoutException("Partner UI did not finish loading.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Depth-first search that returns root itself if it matches, otherwise the first match among
    /// its descendants in child order, or null when there is none.
    /// </summary>
    private static T Find<T>(DependencyObject root)
        where T : DependencyObject
    {
        if (root is T result) return result;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var item = Find<T>(VisualTreeHelper.GetChild(root, i));
            if (item is not null) return item;
        }
        return null;
    }

    private static void Require(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }
}
