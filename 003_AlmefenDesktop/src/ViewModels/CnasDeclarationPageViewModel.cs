/*
 * Backs the CNAS declaration page. It loads payroll declaration rows for a date range and the
 * archive history, and prepares a draft declaration for a year through the human resources
 * service. It also lets the user attach review evidence, archive the draft, export an archive or
 * record a receipt against it. Unsaved work is found by comparing a JSON snapshot of Draft and
 * Review with Baseline, which is retaken after each reset, prepare and archive. The archive
 * commands depend on SelectedArchive, and the constructor runs SearchCommand once so data is
 * loaded on open.
 */
using System.Linq;

namespace Almefen.Desktop.ViewModels;
public sealed class CnasDeclarationPageViewModel : EnterprisePageViewModel
{
    private readonly Almefen.Application.Contracts.IHumanResourcesService service;
    private Almefen.Application.DTO.DeclarationArchive selectedArchive;
    private Almefen.Application.DTO.CnasDeclaration draft = new Almefen.Application.DTO.CnasDeclaration { Year = System.DateTime.Today.Year - 1 };
    /// <summary>
    /// Declaration year used by Prepare and Reset; it starts at the previous calendar year, like
    /// the initial draft.
    /// </summary>
    public int Year
    {
        get;
        set;
    } = System.DateTime.Today.Year - 1;
    public Almefen.Application.DTO.CnasDeclaration Draft { get => draft; private set => SetProperty(ref draft, value); }
    /// <summary>
    /// Review has a plain setter, so code that replaces it or changes it in place raises
    /// PropertyChanged by hand.
    /// </summary>
    public Almefen.Application.DTO.PayrollReview Review { get; private set; } = new Almefen.Application.DTO.PayrollReview();
    public Almefen.Application.DTO.DeclarationReceipt Receipt { get; } = new Almefen.Application.DTO.DeclarationReceipt();
    public System.Collections.ObjectModel.ObservableCollection<Almefen.Application.DTO.DeclarationArchive> Archives { get; } = new System.Collections.ObjectModel.ObservableCollection<Almefen.Application.DTO.DeclarationArchive>();
    public Almefen.Application.DTO.DeclarationArchive SelectedArchive
    {
        get => selectedArchive;
        set
        {
            SetProperty(ref selectedArchive, value);
            // Re-queries CanExecute so the export and receipt commands enable or disable with the
            // selection.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }
    /// <summary>
    /// Any difference in the serialized Draft or Review, including attached evidence bytes, counts
    /// as unsaved work.
    /// </summary>
    public override bool IsDirty => Baseline != Snapshot();
    private string Snapshot() => Newtonsoft.Json.JsonConvert.SerializeObject(new { Draft, Review });
    /// <summary>
    /// From and Until default to the first and last day of the current month; for a 30-day month
    /// Until is day 30, and DaysInMonth also covers February in leap years.
    /// </summary>
    public System.Nullable<System.DateTime> From { get; set; } = new System.Nullable<System.DateTime>
    (new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1));
    public System.Nullable<System.DateTime> Until { get; set; } = new System.Nullable<System.DateTime>
    (new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month,
        System.DateTime.DaysInMonth(System.DateTime.Today.Year, System.DateTime.Today.Month)));
    public System.Collections.ObjectModel.ObservableCollection<Almefen.Application.DTO.PayrollDeclarationRow> PeriodRows { get; }
        = new System.Collections.ObjectModel.ObservableCollection<Almefen.Application.DTO.PayrollDeclarationRow>();
    public System.Windows.Input.ICommand ResetCommand { get; }
    public System.Windows.Input.ICommand ReviewPackageCommand { get; }
    public System.Windows.Input.ICommand SearchCommand { get; }
    public System.Windows.Input.ICommand PrepareCommand { get; }
    public System.Windows.Input.ICommand AttachReviewCommand { get; }
    public System.Windows.Input.ICommand ArchiveCommand { get; }
    public System.Windows.Input.ICommand ExportArchiveCommand { get; }
    public System.Windows.Input.ICommand RecordReceiptCommand { get; }
    public System.Windows.Input.ICommand OpenPortalCommand { get; }
    public System.Windows.Input.ICommand CsvCommand { get; }
    public CnasDeclarationPageViewModel(
        Almefen.Desktop.Navigation.NavigationRoute route,
        Almefen.Application.Contracts.IHumanResourcesService service,
        Almefen.Application.Contracts.IAppLogger logger)
        : base(route, logger)
    {
        this.service = service;
        Baseline = Snapshot();
        ResetCommand = new Almefen.Desktop.Commands.RelayCommand(_ =>
        {
            // Confirmation is asked only when there is unsaved work; any answer but Yes keeps the
            // current draft.
            if (IsDirty &&
                System.Windows.MessageBox.Show(Almefen.Desktop.Resources.Text.Get("DeclarationDiscardConfirm"),
                Almefen.Desktop.Resources.Text.Get("ApplicationName"), System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            // The new draft takes the Year property, not the old draft's year, and the baseline is
            // retaken so the fresh state counts as clean.
            Draft = new Almefen.Application.DTO.CnasDeclaration { Year = Year };
            Review = new Almefen.Application.DTO.PayrollReview();
            RaisePropertyChanged(nameof(Review));
            Baseline = Snapshot();
        });
        ReviewPackageCommand = new Almefen.Desktop.Commands.RelayCommand(_ => Run(() =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "ZIP|*.zip",
                FileName = "CNAS-" + Draft.Year + "-dossier-comptable.zip"
            };
            if (dialog.ShowDialog() == true)
            {
                System.IO.File.WriteAllBytes(dialog.FileName, service.CnasReviewPackage(Draft));
            }
        }));
        SearchCommand = new Almefen.Desktop.Commands.RelayCommand(_ => Run(() =>
        {
            ReloadHistory();
            // History is reloaded first; a cleared date leaves From or Until null, which throws
            // with the PayrollPeriodInvalid key before the service is called.
            Replace(PeriodRows, service.PayrollDeclaration(
                From ?? throw new System.ArgumentException("PayrollPeriodInvalid"),
                Until ?? throw new System.ArgumentException("PayrollPeriodInvalid")));
        }));
        PrepareCommand = new Almefen.Desktop.Commands.RelayCommand(_ =>
        {
            // Preparing replaces the whole draft, so it runs only when CanReplace() returns true;
            // the prepared draft becomes the new baseline.
            if (CanReplace())
            {
                Run(() =>
                {
                    Draft = service.PrepareCnasDas(Year);
                    Baseline = Snapshot();
                });
            }
        });
        AttachReviewCommand = new Almefen.Desktop.Commands.RelayCommand(_ => Run(() =>
        {
            var file = OpenEvidence();
            if (file == null)
            {
                return;
            }

            // Evidence is written into the existing Review object, so the snapshot changes and
            // IsDirty becomes true.
            Review.Evidence = System.IO.File.ReadAllBytes(file);
            Review.EvidenceName = System.IO.Path.GetFileName(file);
            RaisePropertyChanged(nameof(Review));
        }));
        ArchiveCommand = new Almefen.Desktop.Commands.RelayCommand(_ => Run(() =>
        {
            // The returned archive is selected and the baseline retaken; ReloadHistory then swaps
            // in the fresh list and reselects the same Id.
            SelectedArchive = service.ArchiveCnasDas(Draft, Review);
            Baseline = Snapshot();
            ReloadHistory();
            RaisePropertyChanged(nameof(SelectedArchive));
        }));
        // Enabled only while an archive is selected; the file name uses that archive's year and
        // the ZIP bytes come from the service by archive Id.
        ExportArchiveCommand = new Almefen.Desktop.Commands.RelayCommand(_ => Run(() =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Archive ZIP|*.zip",
                FileName = "CNAS-DAS-" + SelectedArchive.Year + ".zip"
            };
            if (dialog.ShowDialog() == true)
            {
                System.IO.File.WriteAllBytes(dialog.FileName, service.SocialDeclarationFiles(SelectedArchive.Id));
            }
        }), _ => SelectedArchive != null);
        // Enabled only for a selected archive in the Reviewed state; the file is read into the
        // shared Receipt object, sent to the service, and history is reloaded so the new state
        // shows.
        RecordReceiptCommand = new Almefen.Desktop.Commands.RelayCommand(_ => Run(() =>
        {
            var file = OpenEvidence();
            if (file == null)
            {
                return;
            }

            Receipt.Bytes = System.IO.File.ReadAllBytes(file);
            Receipt.FileName = System.IO.Path.GetFileName(file);
            service.RecordSocialReceipt(SelectedArchive.Id, Receipt);
            ReloadHistory();
        }), _ => SelectedArchive != null && SelectedArchive.State == "Reviewed");
        // Opens the declaration portal address through the shell, which hands it to the default
        // browser.
        OpenPortalCommand = new Almefen.Desktop.Commands.RelayCommand(_ => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://teledeclaration.cnas.dz/index.jsp") { UseShellExecute = true }));
        CsvCommand = new Almefen.Desktop.Commands.RelayCommand(_ => Run(() =>
        {
            // When a security service is present the ExportReports permission is demanded first;
            // with none, the check is skipped.
            Almefen.Desktop.Security.SecurityAccess.Service?.Demand("ExportReports");
            EnterpriseExport.Export(Title, PeriodRows, new[]
            {
                "EmployeeCode", "EmployeeName", "NationalId", "SocialNumber", "Gross", "ContributionBase",
                "EmployeeContribution", "EmployerContribution", "AdditionalEmployerContribution", "SocialTotal", "Taxable", "Irg", "Net"
            }, false);
        }));

        // Loads history and the current month's rows as soon as the page is built.
        SearchCommand.Execute(null);
    }

    /// <summary>
    /// Keeps the selection across a reload by Id; if that archive is no longer listed,
    /// SelectedArchive becomes null and the archive commands disable.
    /// </summary>
    private void ReloadHistory()
    {
        var selected = SelectedArchive?.Id;
        Replace(Archives, service.SocialDeclarations());
        SelectedArchive = Archives.FirstOrDefault(a => a.Id == selected);
    }

    /// <summary>
    /// Returns null when the dialog is cancelled; a chosen file of 0 bytes or over 8,000,000 bytes
    /// throws with the DeclarationReviewInvalid key, so 8,000,001 bytes is refused.
    /// </summary>
    private static string OpenEvidence()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Justificatif (*.pdf;*.txt)|*.pdf;*.txt",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        var length = new System.IO.FileInfo(dialog.FileName).Length;
        if (length < 1 || length > 8_000_000) { throw new System.ArgumentException("DeclarationReviewInvalid"); }
        return dialog.FileName;
    }
}
