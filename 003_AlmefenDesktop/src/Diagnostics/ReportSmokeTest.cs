/*
 * Checks the report screens through the shell: every route of the "reports" module must load, then
 * the sales, movements, profit and stock reports are exercised in turn. The run covers date
 * presets, rejection of a bad date, CSV, Excel and PDF export, a preview window backed by a
 * repository snapshot, a multipage PDF, the dark theme and an export of an empty result.
 * Screenshots and exported files go into the given directory. The first failed Require throws and
 * ends the run, and on success the shell is left on the light theme and the dashboard.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Resources;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Views;
using Almefen.Infrastructure.Reports;

namespace Almefen.Desktop.Diagnostics
{
    internal static class ReportSmokeTest
    {
        public static async Task RunAsync(
            MainWindow window,
            MainWindowViewModel shell,
            IReportRepository repository,
            string directory)
        {
            // Single throws unless exactly one module has the id "reports".
            foreach (var route in shell.Modules.Single(m => m.Id == "reports").Routes)
            {
                shell.NavigateCommand.Execute(route.Id);
                var page = (ReportPageViewModel)shell.CurrentPage;
                await Wait(() => page.IsBusy);
                // A null Rows after loading counts as a failed route; the message includes the
                // route id and the page status.
                Require(page.Rows != null, "Report route failed: " + route.Id +
                    " / " + page.Status);
                // Every report route must show at most 25 rows after its first load.
                Require(page.Rows.Count <= 25, "Report loaded too many rows.");
            }
            shell.NavigateCommand.Execute("reports/sales");
            var sales = (ReportPageViewModel)shell.CurrentPage;
            await Wait(() => sales.IsBusy);
            await sales.PresetAsync("Year");
            Require(sales.Rows.Count > 0, "Sales report is empty.");
            await Capture(window, directory, "report-sales-light.png");

            // The invalid From date "bad" must leave the shown scope unchanged and put a message
            // in Status.
            string oldScope = sales.Scope;
            sales.FromInput = "bad";
            await sales.ReloadAsync();
            Require(sales.Scope == oldScope && sales.Status.Length > 0,
                "Invalid report dates altered the displayed result.");
            // The Month preset sets a valid range again before the three exports.
            await sales.PresetAsync("Month");
            Require(await sales.ExportAsync(
                    Path.Combine(directory, "report-sales.csv"), "csv"),
                "CSV export failed: " + sales.Status);
            Require(await sales.ExportAsync(
                    Path.Combine(directory, "report-sales.xlsx"), "xlsx"),
                "Excel export failed: " + sales.Status);
            Require(await sales.ExportAsync(
                    Path.Combine(directory, "report-sales.pdf"), "pdf"),
                "PDF export failed: " + sales.Status);

            // Covers 1 January of the repository's current year up to its today.
            var filter = new ReportFilter
            {
                From = new DateTime(repository.Today().Year, 1, 1),
                Until = repository.Today()
            };
            // The preview window reads from the snapshot, so it is closed inside the using block
            // before the snapshot is disposed.
            using (IReportSnapshot snapshot = repository.Open(ReportKind.Sales, filter))
            {
                // Reading a single-row page is enough to get the column labels, basis key and
                // currency decimals that the export info needs.
                ReportResult data = snapshot.Read(new PageRequest(1, 1));
                var info = new ReportExportInfo
                {
                    Title = "Ventes — aperçu",
                    Basis = Text.Get(data.BasisKey),
                    Headers = data.Columns.Select(c => Text.Get(c.LabelKey)).ToArray(),
                    Format = (column, value) =>
                        ReportPageViewModel.Format(column, value, data.CurrencyDecimals)
                };
                var preview = new ReportPreviewWindow(snapshot, info)
                {
                    Owner = window
                };
                preview.Show();
                await Idle();
                FirstRunSmokeTest.Capture(
                    preview,
                    Path.Combine(directory, "report-preview-light.png"));
                preview.Close();
            }

            shell.NavigateCommand.Execute("reports/movements");
            var movements = (ReportPageViewModel)shell.CurrentPage;
            await Wait(() => movements.IsBusy);
            // More than 16 rows are required so that the PDF export has to run over more than one
            // page.
            Require(movements.Rows.Count > 16, "Movement report does not exercise pagination.");
            Require(await movements.ExportAsync(
                    Path.Combine(directory, "report-movements.pdf"), "pdf"),
                "Multipage PDF failed: " + movements.Status);

            shell.SetThemeCommand.Execute("Dark");
            shell.NavigateCommand.Execute("reports/profit");
            var profit = (ReportPageViewModel)shell.CurrentPage;
            await Wait(() => profit.IsBusy);
            // The profit report must expose exactly five metrics.
            Require(profit.Metrics.Count == 5, "Profit indicators missing.");
            await Capture(window, directory, "report-profit-dark.png");

            shell.NavigateCommand.Execute("reports/stock");
            var stock = (ReportPageViewModel)shell.CurrentPage;
            await Wait(() => stock.IsBusy);
            // The stock report must not use a period and must carry a non-empty basis text.
            Require(!stock.UsesPeriod && stock.Basis.Length > 0,
                "Current stock is presented as historical.");
            await Capture(window, directory, "report-stock-dark.png");

            // A query that matches no product must give zero rows, and the PDF export must still
            // succeed on the empty result.
            stock.Query = "NO-SUCH-PRODUCT-REPORT";
            await stock.ReloadAsync();
            Require(stock.Rows.Count == 0, "Empty report failed.");
            Require(await stock.ExportAsync(
                    Path.Combine(directory, "report-empty.pdf"), "pdf"),
                "Empty PDF export failed: " + stock.Status);
            // Clearing the query and reloading puts the stock page back to its unfiltered state.
            stock.Query = "";
            await stock.ReloadAsync();
            shell.SetThemeCommand.Execute("Light");
            shell.NavigateCommand.Execute("dashboard/home");
            await Idle();
        }

        /// <summary>
        /// Scrolls the PageScroll viewer to the top so that each capture shows the start of the
        /// page, then waits for idle before writing the image.
        /// </summary>
        private static async Task Capture(
            MainWindow window,
            string directory,
            string name)
        {
            ((System.Windows.Controls.ScrollViewer)window.FindName("PageScroll")).ScrollToTop();
            await Idle();
            FirstRunSmokeTest.Capture(window, Path.Combine(directory, name));
        }

        /// <summary>
        /// Completes once the dispatcher reaches ApplicationIdle priority, after pending layout and
        /// render work.
        /// </summary>
        private static Task Idle()
        {
            return System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => { },
                DispatcherPriority.ApplicationIdle).Task;
        }

        /// <summary>
        /// Allows up to 600 polls of 20 ms each, about twice the purchase test's limit, then throws
        /// if the report is still busy.
        /// </summary>
        private static async Task Wait(Func<bool> busy)
        {
            for (int i = 0; i < 600 && busy(); i++)
            {
                await Task.Delay(20);
                await Idle();
            }
            Require(!busy(), "Report page still loading.");
            await Idle();
        }

        /// <summary>
        /// Throws InvalidOperationException with the message when value is false.
        /// </summary>
        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
