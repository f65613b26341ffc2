/*
 * Drives a page for editing consolidation records. The page keeps a working copy of the record in
 * Draft, separate from the list entry in Selected. It detects unsaved edits by comparing a JSON
 * snapshot of Draft and Review against a stored baseline. Selecting a record, New and Reset all go
 * through Load, which clears the calculated statements, rebuilds the snapshot choices and
 * recaptures the baseline. Save and Review swap in the record the service returns and reload the
 * list, keeping the selection by Id. A small converter turns declaration states into localized
 * text.
 */
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Almefen.Desktop.ViewModels
{
    public sealed class ConsolidationPageViewModel : EnterprisePageViewModel
    {
        private readonly IOrganizationService service;
        private ConsolidationRecord draft;
        public ConsolidationRecord Draft
        {
            get => draft;
            // IsEditable is derived from Draft, so its change notification has to be raised here
            // as well.
            private set { SetProperty(ref draft, value); RaisePropertyChanged(nameof(IsEditable)); }
        }
        /// <summary>
        /// Only a Draft whose State is "Draft" can be edited, and a null Draft counts as not
        /// editable; the edit and save commands use this as their enable condition.
        /// </summary>
        public bool IsEditable => Draft?.State == "Draft";
        public ObservableCollection<ConsolidationRecord> Records { get; } = new ObservableCollection<ConsolidationRecord>();
        private ConsolidationRecord selected;
        public ConsolidationRecord Selected
        {
            get => selected;
            // The setter does nothing while Loading is set, which lets ReloadRecords restore the
            // selection without reloading the editor. When the value changes, Load gets
            // Copy(value) rather than the list item, and a null selection starts an empty record.
            set { if (Loading || !CanReplace()) return; if (SetProperty(ref selected, value)) Load(value == null ? new ConsolidationRecord() : Copy(value)); }
        }
        private ConsolidationAdjustment adjustment;
        public ConsolidationAdjustment SelectedAdjustment { get => adjustment; set => SetProperty(ref adjustment, value); }
        public AccountingLine SelectedLine { get; set; }
        public ObservableCollection<SnapshotChoice> Snapshots { get; } = new ObservableCollection<SnapshotChoice>();
        public ObservableCollection<StatementRow> Balance { get; } = new ObservableCollection<StatementRow>();
        public ObservableCollection<StatementRow> Income { get; } = new ObservableCollection<StatementRow>();
        public IReadOnlyList<CompanyWorkspace> Companies { get; private set; } = new CompanyWorkspace[0];
        public string CompanyId { get; set; }
        public IReadOnlyList<KeyValuePair<string, string>> Targets => new[] { new KeyValuePair<string, string>("Both", Text.Get("ConsolidationBoth")), new KeyValuePair<string, string>("Balance", Text.Get("AccountingStatement_balance")), new KeyValuePair<string, string>("Income", Text.Get("AccountingStatement_income")) };
        public string Username { get; set; } = "";
        /// <summary>
        /// This defaults to the calendar year before today's year.
        /// </summary>
        public int CaptureYear { get; set; } = DateTime.Today.Year - 1;
        public PayrollReview Review { get; private set; } = new PayrollReview();
        public ICommand SearchCommand { get; }
        public ICommand CaptureCommand { get; }
        public ICommand NewCommand { get; }
        public ICommand ResetCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand CalculateCommand { get; }
        public ICommand AddAdjustmentCommand { get; }
        public ICommand RemoveAdjustmentCommand { get; }
        public ICommand AddLineCommand { get; }
        public ICommand RemoveLineCommand { get; }
        public ICommand AttachReviewCommand { get; }
        public ICommand ReviewCommand { get; }
        public ICommand ExportArchiveCommand { get; }
        public ICommand PdfBalanceCommand { get; }
        public ICommand PdfIncomeCommand { get; }
        public ICommand CsvBalanceCommand { get; }
        public ICommand CsvIncomeCommand { get; }
        public ConsolidationPageViewModel(Navigation.NavigationRoute route, IOrganizationService service, IAppLogger logger) : base(route, logger)
        {
            this.service = service;
            Load(new ConsolidationRecord());
            SearchCommand = new RelayCommand(_ => { if (CanReplace()) Run(Reload); });
            CaptureCommand = new RelayCommand(p =>
            {
                // The PasswordBox arrives as the command parameter. Its password is read only at
                // capture time and cleared in every path: when CanReplace refuses, after a
                // successful capture, and when the capture throws.
                var secret = p as System.Windows.Controls.PasswordBox;
                if (!CanReplace()) { secret?.Clear(); return; }
                Run(() => { try { service.CaptureFinancialSnapshot(CompanyId, CaptureYear, Username, secret?.Password); Reload(); } finally { secret?.Clear(); } });
            });
            // The backing field is cleared directly, which bypasses the guarded Selected setter.
            // Review is reset before Load so the new baseline already includes the empty review.
            NewCommand = new RelayCommand(_ => { if (CanReplace()) { selected = null; RaisePropertyChanged(nameof(Selected)); Review = new PayrollReview(); RaisePropertyChanged(nameof(Review)); Load(new ConsolidationRecord()); } });
            // Confirmation is asked only when IsDirty is true. Reset reloads a fresh copy of
            // Selected, so every edit to Draft and Review is discarded.
            ResetCommand = new RelayCommand(_ => { if (!IsDirty || MessageBox.Show(Text.Get("DeclarationDiscardConfirm"), Text.Get("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) { Review = new PayrollReview(); RaisePropertyChanged(nameof(Review)); Load(Selected == null ? new ConsolidationRecord() : Copy(Selected)); } });
            // The order of steps matters here. The baseline is recaptured before the list reload,
            // so IsDirty reads false. ReloadRecords then re-points selected at the list entry
            // whose Id matches the saved Draft.
            SaveCommand = new RelayCommand(_ => Run(() => { Draft = service.SaveConsolidation(Draft); selected = Draft; CaptureBaseline(); ReloadRecords(); RaisePropertyChanged(nameof(Selected)); }), _ => IsEditable);
            CalculateCommand = new RelayCommand(_ => Run(Calculate));
            // Each new adjustment is dated 31 December of Draft.Year and starts with two empty
            // lines. The list is replaced by a copy before Draft's change is raised, so the
            // property ends up holding a new instance.
            AddAdjustmentCommand = new RelayCommand(_ => { var item = new ConsolidationAdjustment { Date = new DateTime(Draft.Year, 12, 31), Lines = new List<AccountingLine> { new AccountingLine(), new AccountingLine() } }; Draft.Adjustments.Add(item); Draft.Adjustments = Draft.Adjustments.ToList(); RaisePropertyChanged(nameof(Draft)); SelectedAdjustment = item; }, _ => IsEditable);
            RemoveAdjustmentCommand = new RelayCommand(_ => { Draft.Adjustments.Remove(SelectedAdjustment); Draft.Adjustments = Draft.Adjustments.ToList(); SelectedAdjustment = null; RaisePropertyChanged(nameof(Draft)); }, _ => IsEditable && SelectedAdjustment != null);
            AddLineCommand = new RelayCommand(_ => { SelectedAdjustment.Lines.Add(new AccountingLine()); SelectedAdjustment.Lines = SelectedAdjustment.Lines.ToList(); RaisePropertyChanged(nameof(SelectedAdjustment)); }, _ => IsEditable && SelectedAdjustment != null);
            RemoveLineCommand = new RelayCommand(_ => { SelectedAdjustment.Lines.Remove(SelectedLine); SelectedAdjustment.Lines = SelectedAdjustment.Lines.ToList(); RaisePropertyChanged(nameof(SelectedAdjustment)); }, _ => IsEditable && SelectedAdjustment != null && SelectedLine != null);
            // Files larger than 8,000000 bytes are rejected by throwing. The file's bytes and name
            // go on Review, and Review is part of the IsDirty snapshot.
            AttachReviewCommand = new RelayCommand(_ => Run(() => { var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "PDF / TXT|*.pdf;*.txt", CheckFileExists = true }; if (!dialog.ShowDialog().GetValueOrDefault()) return; if (new System.IO.FileInfo(dialog.FileName).Length > 8000000) throw new ArgumentException("DeclarationReviewInvalid"); Review.Evidence = System.IO.File.ReadAllBytes(dialog.FileName); Review.EvidenceName = System.IO.Path.GetFileName(dialog.FileName); RaisePropertyChanged(nameof(Review)); }), _ => IsEditable);
            // The review is blocked while Draft differs from Selected, meaning the record has
            // unsaved edits; changes to Review alone do not block it. Revision must be above zero.
            // The statements are recalculated after the list reload.
            ReviewCommand = new RelayCommand(_ => Run(() => { if (JsonConvert.SerializeObject(Draft) != JsonConvert.SerializeObject(Selected)) throw new InvalidOperationException("InventorySaveOrCancel"); Draft = service.ReviewConsolidation(Draft.Id, Draft.Revision, Review); selected = Draft; CaptureBaseline(); ReloadRecords(); Calculate(); RaisePropertyChanged(nameof(Selected)); }), _ => IsEditable && Draft.Revision > 0);
            // This is enabled only when Draft has an ArchiveId. For Year 2023, the suggested file
            // name is consolidation-2023.zip.
            ExportArchiveCommand = new RelayCommand(_ => Run(() => { var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "ZIP|*.zip", FileName = "consolidation-" + Draft.Year + ".zip" }; if (dialog.ShowDialog().GetValueOrDefault()) System.IO.File.WriteAllBytes(dialog.FileName, service.ConsolidationFiles(Draft.ArchiveId)); }), _ => Draft?.ArchiveId != null);
            PdfBalanceCommand = new RelayCommand(_ => Run(() => Export(true, true))); PdfIncomeCommand = new RelayCommand(_ => Run(() => Export(false, true))); CsvBalanceCommand = new RelayCommand(_ => Run(() => Export(true, false))); CsvIncomeCommand = new RelayCommand(_ => Run(() => Export(false, false)));
            Run(Reload);
        }
        /// <summary>
        /// For example, ticking a snapshot rewrites Draft.SnapshotIds, which changes the serialized
        /// JSON, so IsDirty becomes true until the next CaptureBaseline.
        /// </summary>
        public override bool IsDirty => Baseline != JsonConvert.SerializeObject(new { Draft, Review });
        private void CaptureBaseline() { Baseline = JsonConvert.SerializeObject(new { Draft, Review }); RaisePropertyChanged(nameof(IsDirty)); }
        /// <summary>
        /// Draft must be assigned first, because LoadSnapshots reads Draft.SnapshotIds to pre-check
        /// each choice. The baseline is captured last, so the loaded state counts as clean.
        /// </summary>
        private void Load(ConsolidationRecord value) { Draft = value; SelectedAdjustment = null; Balance.Clear(); Income.Clear(); LoadSnapshots(); CaptureBaseline(); }
        private void ReloadRecords()
        {
            Loading = true;
            // The previous selection is restored by Id, and it becomes null if that record is no
            // longer returned.
            try { var id = selected?.Id; Replace(Records, service.Consolidations()); selected = Records.FirstOrDefault(r => r.Id == id); RaisePropertyChanged(nameof(Selected)); }
            finally { Loading = false; }
        }
        /// <summary>
        /// A company already chosen is kept; the service's current company is used only while
        /// CompanyId is null.
        /// </summary>
        private void Reload() { Companies = service.Companies(); CompanyId = CompanyId ?? service.CurrentCompanyId; RaisePropertyChanged(nameof(Companies)); RaisePropertyChanged(nameof(CompanyId)); ReloadRecords(); LoadSnapshots(); }
        private void LoadSnapshots()
        {
            // Each choice starts ticked when its snapshot Id is already in Draft.SnapshotIds.
            Replace(Snapshots, service.FinancialSnapshots().Select(s => new SnapshotChoice(s) { Selected = Draft.SnapshotIds.Contains(s.Id) }));
            // Any tick change rebuilds SnapshotIds from all ticked choices, in Snapshots order,
            // rather than adding or removing a single Id.
            foreach (var item in Snapshots) item.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(SnapshotChoice.Selected)) { Draft.SnapshotIds = Snapshots.Where(x => x.Selected).Select(x => x.Snapshot.Id).ToList(); RaisePropertyChanged(nameof(IsDirty)); } };
        }
        /// <summary>
        /// The current Draft is sent, including any unsaved edits, and the results replace both
        /// statement collections.
        /// </summary>
        private void Calculate() { var report = service.CalculateConsolidation(Draft); Replace(Balance, report.Balance); Replace(Income, report.Income); }
        /// <summary>
        /// The permission demand comes before any work. The statements are recalculated so the
        /// export reflects the current Draft. Balance and income exports use different column sets.
        /// </summary>
        private void Export(bool balance, bool pdf) { Security.SecurityAccess.Service?.Demand("ExportReports"); Calculate(); EnterpriseExport.Export(Text.Get(balance ? "ConsolidationBalance" : "ConsolidationIncome"), balance ? Balance : Income, balance ? new[] { "Label", "Gross", "Depreciation", "Current", "Previous" } : new[] { "Section", "Label", "Current", "Previous" }, pdf); }
    }
    public sealed class DeclarationStateConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// The resource key is "DeclarationState_" followed by the value. The converter works one
        /// way only, because ConvertBack throws.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Text.Get("DeclarationState_" + value);
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
