/*
 * Holds the view models for two sales-side pages, a paged purchase-price list and a report page,
 * plus small row and metric holders. Both paged view models fetch 25 rows per page on a background
 * task. They remember the page whose rows are actually displayed and roll the requested page back
 * to it when a load fails. The report page keeps its last loaded result; that result's filter
 * drives paging, while export and preview reopen a fresh snapshot for the same filter. An IsBusy
 * flag gates the commands and makes any load started during another one return at once.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Views;
using Almefen.Domain.Enums;
using Almefen.Infrastructure.Reports;
using Almefen.Infrastructure.Security;

namespace Almefen.Desktop.ViewModels
{
    public sealed class PurchasePricesViewModel : SalesPageBase
    {
        private long total;
        public string Query { get; set; } = "";
        public DateTime? From { get; set; }
        public DateTime? Until { get; set; }
        public ObservableCollection<PurchasePriceRecord> Rows { get; } = new ObservableCollection<PurchasePriceRecord>();
        /// <summary>
        /// The page count is a ceiling division with a floor of one, e.g. total 51 gives (51 + 24)
        /// / 25 = 3 pages, and total 0 still shows page 1 of 1.
        /// </summary>
        public string PageLabel => string.Format(Text.Get("CatalogPageLabel"), page, Math.Max(1, (total + 24) / 25), total);
        public ICommand SearchCommand { get; }
        public ICommand PreviousCommand { get; }
        public ICommand NextCommand { get; }
        /// <summary>
        /// page is the page requested by the commands, while shownPage is the one whose rows are in
        /// Rows; a failed load copies shownPage back into page.
        /// </summary>
        private int page = 1;
        private int shownPage = 1;

        public PurchasePricesViewModel(NavigationRoute route, ISalesRepository sales, IStockRepository stock, IAppLogger logger)
            : base(route, sales, stock, logger)
        {
            // Each command changes page before calling ReloadAsync. Next stays enabled only while
            // page * 25 is below total, computed in long; e.g. with total 50 it turns off on page
            // 2.
            SearchCommand = new RelayCommand(async _ => { page = 1; await ReloadAsync(); }, _ => IsEditable);
            PreviousCommand = new RelayCommand(async _ => { page--; await ReloadAsync(); }, _ => IsEditable && page > 1);
            NextCommand = new RelayCommand(async _ => { page++; await ReloadAsync(); }, _ => IsEditable && page * 25L < total);
        }

        public override async Task ReloadAsync()
        {
            // A call made while a load is running returns without loading anything, so overlapping
            // requests are dropped rather than queued.
            if (IsBusy) return;
            IsBusy = true;
            Status = "";
            try
            {
                // The filter is built from Query, From and Until as they are at call time, and the
                // query itself runs on the thread pool.
                Page<PurchasePriceRecord> loaded = await Task.Run(() => Sales.PurchasePrices(
                    new SalesFilter { Query = Query, From = From, Until = Until }, new PageRequest(page, 25)));
                // Rows is refilled only after a successful load, so on failure the previous rows
                // stay visible.
                Rows.Clear();
                foreach (PurchasePriceRecord row in loaded.Items) Rows.Add(row);
                total = loaded.Total;
                shownPage = page;
                // PageLabel is computed from page and total, so it has to be raised explicitly
                // after both change.
                RaisePropertyChanged(nameof(PageLabel));
            }
            catch (Exception ex) { page = shownPage; Status = CatalogUi.Failure(Logger, ex); }
            finally { IsBusy = false; }
        }
    }

    /// <summary>
    /// A caption and formatted value pair, used for the report's column totals.
    /// </summary>
    public sealed class ReportMetric
    {
        public string Label { get; set; }
        public string Value { get; set; }
    }

    public sealed class ReportPageViewModel : PageViewModel
    {
        private readonly IReportRepository repository;
        private readonly IAppLogger logger;
        private readonly IFeatureService features;
        private int page = 1;
        private int shownPage = 1;
        private bool busy;
        private string status = "";
        private string from = "";
        private string until = "";
        private string query = "";
        /// <summary>
        /// The last successfully applied report, or null before the first load; while null, the
        /// paging, export and preview commands are disabled.
        /// </summary>
        private ReportResult result;
        public ReportKind Kind { get; }
        public ObservableCollection<ReportMetric> Metrics { get; } = new ObservableCollection<ReportMetric>();

        public ReportPageViewModel(NavigationRoute route, ReportKind kind, IReportRepository repository,
            IAppLogger logger, IFeatureService features = null)
            : base(route)
        {
            Kind = kind;
            this.repository = repository;
            this.logger = logger;
            this.features = features;
            // Search re-reads the date and query boxes from page 1. Previous and Next reuse
            // result.Filter, so edits to the boxes take effect only on the next Search or preset.
            SearchCommand = new RelayCommand(async _ => { page = 1; await ReloadAsync(); }, _ => !IsBusy);
            PreviousCommand = new RelayCommand(async _ => { page--; await LoadAsync(result.Filter); }, _ => !IsBusy && page > 1 && result != null);
            NextCommand = new RelayCommand(async _ => { page++; await LoadAsync(result.Filter); }, _ => !IsBusy && result != null && page * 25L < result.Rows.Total);
            // The preset parameter is converted to a string; an unrecognised name, like "Today",
            // leaves both dates on today.
            PresetCommand = new RelayCommand(async p => await PresetAsync(Convert.ToString(p)), _ => !IsBusy && UsesPeriod);
            CsvCommand = new RelayCommand(async _ => await ChooseExportAsync("csv"), _ => !IsBusy && result != null);
            ExcelCommand = new RelayCommand(async _ => await ChooseExportAsync("xlsx"), _ => !IsBusy && result != null);
            PdfCommand = new RelayCommand(async _ => await ChooseExportAsync("pdf"), _ => !IsBusy && result != null);
            PreviewCommand = new RelayCommand(async _ => await PreviewAsync(), _ => !IsBusy && result != null);
        }

        public bool IsBusy
        {
            get => busy;
            // Besides raising IsEditable, the setter asks WPF to re-evaluate every command's
            // CanExecute, which is how the buttons enable and disable around a load.
            private set { SetProperty(ref busy, value); RaisePropertyChanged(nameof(IsEditable)); CommandManager.InvalidateRequerySuggested(); }
        }
        public bool IsEditable => !IsBusy;
        public bool UsesPeriod => ReportKinds.UsesPeriod(Kind);
        public string FromInput { get => from; set => SetProperty(ref from, value); }
        public string UntilInput { get => until; set => SetProperty(ref until, value); }
        public string Query { get => query; set => SetProperty(ref query, value); }
        public string Status { get => status; private set => SetProperty(ref status, value); }
        public string Basis => result == null ? "" : Text.Get(result.BasisKey);
        /// <summary>
        /// The period appears only for period-based report kinds, and the query is appended only
        /// when it is non-empty.
        /// </summary>
        public string Scope => result == null ? "" : result.Company + " · " +
            (UsesPeriod ? result.Filter.From.ToString("yyyy-MM-dd") + " → " + result.Filter.Until.ToString("yyyy-MM-dd") : Text.Get("ReportCurrent")) +
            " · " + result.Currency + (result.Filter.Query.Length > 0 ? " · " + result.Filter.Query : "");
        public string PageLabel => result == null ? "" : string.Format(Text.Get("CatalogPageLabel"), page, Math.Max(1, (result.Rows.Total + 24) / 25), result.Rows.Total);
        public DataView Rows { get; private set; }
        public ICommand SearchCommand { get; }
        public ICommand PreviousCommand { get; }
        public ICommand NextCommand { get; }
        public ICommand PresetCommand { get; }
        public ICommand CsvCommand { get; }
        public ICommand ExcelCommand { get; }
        public ICommand PdfCommand { get; }
        public ICommand PreviewCommand { get; }

        /// <summary>
        /// Today comes from the repository rather than the local clock. The preset only rewrites
        /// the text boxes and resets to page 1; ReloadAsync then parses them like typed input.
        /// </summary>
        public async Task PresetAsync(string preset)
        {
            if (IsBusy) return;
            try
            {
                DateTime today = await Task.Run(() => repository.Today());
                DateTime first = today, last = today;
                switch (preset)
                {
                    case "Yesterday": first = last = today.AddDays(-1); break;
                    // ISO Monday..today, independent of the Windows culture's week convention.
                    case "Week": first = today.AddDays(-((int)today.DayOfWeek + 6) % 7); break;
                    case "Month": first = new DateTime(today.Year, today.Month, 1); break;
                    case "Year": first = new DateTime(today.Year, 1, 1); break;
                }
                FromInput = first.ToString("yyyy-MM-dd");
                UntilInput = last.ToString("yyyy-MM-dd");
                page = 1;
                await ReloadAsync();
            }
            catch (Exception ex) { Status = CatalogUi.Failure(logger, ex); }
        }

        public async Task ReloadAsync()
        {
            if (IsBusy) return;
            try
            {
                // An empty From box is filled with the first of the current month through today.
                // IsBusy is cleared again before LoadAsync, because LoadAsync returns immediately
                // while busy.
                if (FromInput.Length == 0)
                {
                    IsBusy = true;
                    try
                    {
                        DateTime today = await Task.Run(() => repository.Today());
                        FromInput = new DateTime(today.Year, today.Month, 1).ToString("yyyy-MM-dd");
                        UntilInput = today.ToString("yyyy-MM-dd");
                    }
                    finally { IsBusy = false; }
                }
                // Both boxes must match yyyy-MM-dd exactly under the invariant culture. Any
                // mismatch, including an empty Until, throws, and the catch below turns it into
                // Status. From after Until is not rejected here.
                if (!DateTime.TryParseExact(FromInput, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedFrom) ||
                    !DateTime.TryParseExact(UntilInput, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedUntil))
                    throw new ArgumentException("ReportFilterInvalid");
                await LoadAsync(new ReportFilter { From = parsedFrom, Until = parsedUntil, Query = Query });
            }
            catch (Exception ex) { Status = CatalogUi.Failure(logger, ex); }
        }

        /// <summary>
        /// Shared by Search and paging. shownPage advances only after Apply succeeds, so a failed
        /// query or apply restores the previous page number.
        /// </summary>
        private async Task LoadAsync(ReportFilter filter)
        {
            if (IsBusy) return;
            IsBusy = true;
            Status = "";
            try { Apply(await Task.Run(() => repository.Run(Kind, filter, new PageRequest(page, 25)))); shownPage = page; }
            catch (Exception ex) { page = shownPage; Status = CatalogUi.Failure(logger, ex); }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Builds a string-only DataTable for the grid. Row values are matched to columns by
        /// position, and Totals is indexed the same way as Columns.
        /// </summary>
        private void Apply(ReportResult data)
        {
            result = data;
            DataTable table = new DataTable();
            foreach (ReportColumn column in data.Columns)
            {
                // Money columns get the currency appended to the localized caption, in the form
                // "label (currency)".
                table.Columns.Add(new DataColumn(column.Key, typeof(string)) { Caption = Text.Get(column.LabelKey) + (column.Kind == ReportValueKind.Money ? " (" + data.Currency + ")" : "") });
            }
            foreach (ReportRow row in data.Rows.Items)
            {
                table.Rows.Add(row.Values.Select((v, i) => Format(data.Columns[i], v, data.CurrencyDecimals)).ToArray());
            }
            Rows = table.DefaultView;
            Metrics.Clear();
            // One metric is added for each column whose Totals entry is non-null.
            for (int i = 0; i < data.Columns.Count; i++)
                if (data.Totals[i] != null)
                    Metrics.Add(new ReportMetric { Label = Text.Get(data.Columns[i].LabelKey), Value = FinancePageViewModel.Money(data.Totals[i].Value, data.CurrencyDecimals, data.Currency) });
            // These properties are all computed from result or replaced wholesale, so they are
            // raised together after the swap.
            foreach (string name in new[] { nameof(Rows), nameof(Basis), nameof(Scope), nameof(PageLabel) }) RaisePropertyChanged(name);
        }

        /// <summary>
        /// Turns one raw cell into display text; used both on screen and, through Info, by the
        /// exports.
        /// </summary>
        public static string Format(ReportColumn column, object value, int scale)
        {
            if (value == null) return "";
            if (value is decimal amount)
                return amount.ToString(column != null && column.Kind == ReportValueKind.Money ? "F" + scale : "0.######", CultureInfo.CurrentCulture);
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            // Measure keys (e.g. "ReportMeasure_Gross") are not themselves displayable strings.
            if (text.StartsWith("ReportMeasure_", StringComparison.Ordinal)) return Text.Get(text);
            // In the Kind column, an integer is read as a StockMovementType and localized by its
            // enum name. Other text is treated as a finance type when it ends in "Payment",
            // otherwise as a sales kind.
            if (column?.Key == "Kind")
            {
                if (int.TryParse(text, out int movement)) return Text.Get("StockType_" + (StockMovementType)movement);
                return Text.Get(text.EndsWith("Payment", StringComparison.Ordinal) ? "FinType_" + text : "SalesKind_" + text);
            }
            return text;
        }

        /// <summary>
        /// Export metadata; unlike the on-screen Scope, the period is separated by " / ". Format
        /// closes over this result's currency decimals.
        /// </summary>
        private ReportExportInfo Info(ReportResult data) => new ReportExportInfo
        {
            Title = Title,
            Basis = Text.Get(data.BasisKey),
            Scope = UsesPeriod ? data.Filter.From.ToString("yyyy-MM-dd") + " / " + data.Filter.Until.ToString("yyyy-MM-dd") : Text.Get("ReportCurrent"),
            Headers = data.Columns.Select(c => Text.Get(c.LabelKey) + (c.Kind == ReportValueKind.Money ? " (" + data.Currency + ")" : "")).ToArray(),
            Format = (c, v) => Format(c, v, data.CurrencyDecimals)
        };

        private async Task ChooseExportAsync(string extension)
        {
            var dialog = new SaveFileDialog
            {
                Filter = extension.ToUpperInvariant() + "|*." + extension,
                DefaultExt = "." + extension, AddExtension = true, OverwritePrompt = true,
                FileName = "Almefen-" + Kind + "-" + result.Filter.Until.ToString("yyyy-MM-dd")
            };
            if (dialog.ShowDialog() == true) await ExportAsync(dialog.FileName, extension);
        }

        /// <summary>
        /// Returns true only when the file was written and moved into place. The file is first
        /// written to a uniquely named temp file beside the target, so a failure never leaves a
        /// half-written target. The final swap also stays within one directory.
        /// </summary>
        public async Task<bool> ExportAsync(string path, string extension)
        {
            if (IsBusy || result == null) return false;
            IsBusy = true;
            Status = "";
            string temp = null;
            try
            {
                // Only CSV and Excel are checked against the data-export feature; PDF is not.
                if (extension == "csv" || extension == "xlsx") FeaturePolicy.Demand(features, Feature.ExportData);
                string target = Path.GetFullPath(path);
                temp = Path.Combine(Path.GetDirectoryName(target), ".almefen-report-" + Guid.NewGuid().ToString("N") + ".tmp");
                ReportFilter filter = result.Filter;
                if (extension == "pdf")
                {
                    // The printing stack has a thread affinity, so this rendering step
                    // runs on a dedicated STA thread.
                    await RunStaAsync(() =>
                    {
                        using (IReportSnapshot snapshot = repository.Open(Kind, filter))
                        {
                            // A one-row read of the new snapshot supplies current headers, basis
                            // and decimals for Info. The exporters and renderer then take the rows
                            // from the snapshot itself.
                            ReportResult latest = snapshot.Read(new PageRequest(1, 1));
                            // CreateNew makes the write fail rather than reuse an existing file
                            // under the temp name.
                            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                RasterReportPdf.Write(stream, Desktop.Reports.ReportDocumentRenderer.RasterPages(snapshot, Info(latest)));
                        }
                    });
                }
                else
                {
                    await Task.Run(() =>
                    {
                        using (IReportSnapshot snapshot = repository.Open(Kind, filter))
                        {
                            ReportResult latest = snapshot.Read(new PageRequest(1, 1));
                            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                if (extension == "csv") ReportFileExporter.Csv(snapshot, stream, Info(latest));
                                else if (extension == "xlsx") ReportFileExporter.Excel(snapshot, stream, Info(latest));
                                else throw new ArgumentException("ReportExportInvalid");
                            }
                        }
                    });
                }
                // File.Replace with no backup overwrites an existing target; otherwise the temp
                // file is simply moved.
                if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
                // Clearing temp keeps the finally block from deleting the file that now sits at
                // the target path.
                temp = null;
                Status = Text.Get("ReportExportDone");
                return true;
            }
            catch (Exception ex) { Status = CatalogUi.Failure(logger, ex); return false; }
            finally { if (temp != null && File.Exists(temp)) File.Delete(temp); IsBusy = false; }
        }

        /// <summary>
        /// Runs the action on a new background STA thread and exposes its outcome as a task. An
        /// exception is stored in the task, so awaiting it rethrows into ExportAsync's catch. Being
        /// a background thread, it does not keep the process alive.
        /// </summary>
        private static Task RunStaAsync(Action action)
        {
            var completion = new TaskCompletionSource<bool>();
            // Both cultures are read on the calling thread before the new thread starts, then
            // applied inside it.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo language = CultureInfo.CurrentUICulture;
            var thread = new Thread(() =>
            {
                try
                {
                    // A second STA owns its COM/WPF apartment, but it must still render
                    // numbers, dates and labels in the user's selected language.
                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = language;
                    action();
                    completion.SetResult(true);
                }
                catch (Exception ex) { completion.SetException(ex); }
            })
            { IsBackground = true, Name = "Almefen Report PDF" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }

        /// <summary>
        /// IsBusy stays true for as long as the modal preview is open, so the other commands remain
        /// disabled meanwhile.
        /// </summary>
        private async Task PreviewAsync()
        {
            if (IsBusy || result == null) return;
            IsBusy = true;
            try
            {
                // The snapshot is opened off the UI thread but disposed only after the window
                // closes, since the preview reads from it while shown.
                using (IReportSnapshot snapshot = await Task.Run(() => repository.Open(Kind, result.Filter)))
                {
                    ReportResult current = snapshot.Read(new PageRequest(1, 1));
                    var window = new ReportPreviewWindow(snapshot, Info(current))
                    { Owner = System.Windows.Application.Current.MainWindow };
                    window.ShowDialog();
                }
            }
            catch (Exception ex) { Status = CatalogUi.Failure(logger, ex); }
            finally { IsBusy = false; }
        }
    }

    /// <summary>
    /// One editable conversion line. Quantity is kept as raw text and is the only member that
    /// raises change notifications; Source, Remaining and Tracking are plain settable values.
    /// </summary>
    public sealed class SalesConversionRow : ViewModelBase
    {
        private string quantity;
        public SalesLine Source { get; set; }
        public decimal Remaining { get; set; }
        public string Quantity { get => quantity; set => SetProperty(ref quantity, value); }
        public StockInputLineViewModel Tracking { get; set; }
    }
}
