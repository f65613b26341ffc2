/*
 * Prepares a fiscal declaration form: the user picks a form code and year, and the accounting
 * service builds a draft whose fields are shown one page at a time. From the draft the user can
 * run controls, export a PDF preview or review package, archive it with review evidence, and later
 * record a receipt against an archived declaration. Dirtiness is tracked by comparing a JSON
 * snapshot of Draft and Review with Baseline, which is retaken after each load and archive. The
 * constructor loads the form list, selects the first form, prepares its draft and loads the
 * declaration history.
 */
namespace Almefen.Desktop.ViewModels;

using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

public sealed class FiscalFormPageViewModel : EnterprisePageViewModel
{
    private readonly IAccountingService service;
    private FiscalFormDraft draft;
    public FiscalFormDraft Draft { get => draft; private set => SetProperty(ref draft, value); }
    public IReadOnlyList<FiscalFormChoice> Forms { get; private set; } = Array.Empty<FiscalFormChoice>();
    /// <summary>
    /// The constructor replaces this default with the code of the first form the service returns.
    /// </summary>
    public string Code { get; set; } = "G2";
    /// <summary>
    /// Year and the period both default to the previous calendar year.
    /// </summary>
    private int year = DateTime.Today.Year - 1;
    public int Year
    {
        get => year;
        // SetProperty runs first, so an out-of-range year is still stored, but the period is reset
        // only for a changed year within 2002 to 2099. For example, 2023 gives 2023-01-01 to
        // 2023-12-31, while 1999 leaves the period as it was.
        set { if (!SetProperty(ref year, value) || value < 2002 || value > 2099) return; PeriodFrom = new DateTime(value, 1, 1); PeriodUntil = new DateTime(value, 12, 31); RaisePropertyChanged(nameof(PeriodFrom)); RaisePropertyChanged(nameof(PeriodUntil)); }
    }
    public DateTime? PeriodFrom { get; set; } = new DateTime(DateTime.Today.Year - 1, 1, 1);
    public DateTime? PeriodUntil { get; set; } = new DateTime(DateTime.Today.Year - 1, 12, 31);
    /// <summary>
    /// Changing the page re-runs the field filter; the null check covers the time before the first
    /// Load creates Fields.
    /// </summary>
    private int page = 1; public int Page { get => page; set { if (SetProperty(ref page, value)) Fields?.Refresh(); } }
    public IReadOnlyList<int> Pages { get; private set; } = Array.Empty<int>();
    public ICollectionView Fields { get; private set; } = null!;
    public ObservableCollection<FiscalControl> Controls { get; } = new ObservableCollection<FiscalControl>();
    public PayrollReview Review { get; private set; } = new PayrollReview();
    public DeclarationReceipt Receipt { get; } = new DeclarationReceipt();
    public ObservableCollection<DeclarationArchive> Archives { get; } = new ObservableCollection<DeclarationArchive>();
    private DeclarationArchive selectedArchive;
    public DeclarationArchive SelectedArchive { get => selectedArchive; set { SetProperty(ref selectedArchive, value); CommandManager.InvalidateRequerySuggested(); } }
    /// <summary>
    /// Draft and Review are serialized together, so an attached review file makes the page dirty as
    /// well as an edited field.
    /// </summary>
    public override bool IsDirty => Draft != null && Baseline != Snapshot();
    private string Snapshot() => JsonConvert.SerializeObject(new { Draft, Review });
    public ICommand ResetCommand { get; }
    public ICommand CheckCommand { get; }
    public ICommand ReviewPackageCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand PrepareCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand MarkPageReviewedCommand { get; }
    public ICommand AttachReviewCommand { get; }
    public ICommand ArchiveCommand { get; }
    public ICommand ExportArchiveCommand { get; }
    public ICommand RecordReceiptCommand { get; }
    public ICommand OpenPortalCommand { get; }

    public FiscalFormPageViewModel(NavigationRoute route, IAccountingService service, IAppLogger logger) : base(route, logger)
    {
        this.service = service;
        // Confirmation is asked only when there are unsaved changes. Confirming drops the review
        // evidence and prepares the draft again from the current code, year and period.
        ResetCommand = new RelayCommand(_ => Run(() => { if (IsDirty && MessageBox.Show(Text.Get("DeclarationDiscardConfirm"), Text.Get("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return; Review = new PayrollReview(); RaisePropertyChanged(nameof(Review)); Load(); }));
        CheckCommand = new RelayCommand(_ => Run(Check), _ => Draft != null);
        ReviewPackageCommand = new RelayCommand(_ => Run(() => { var dialog = new SaveFileDialog { Filter = "ZIP|*.zip", FileName = Draft.Code + "-" + Draft.Year + "-dossier-comptable.zip" }; if (dialog.ShowDialog().GetValueOrDefault()) File.WriteAllBytes(dialog.FileName, service.FiscalReviewPackage(Draft)); }), _ => Draft != null);
        SearchCommand = new RelayCommand(_ => Run(() => ReloadHistory()));
        // Load runs only when CanReplace returns true.
        PrepareCommand = new RelayCommand(_ => { if (CanReplace()) Run(Load); });
        // After the PDF is written, it is opened with the shell's default application for that
        // file type.
        PreviewCommand = new RelayCommand(_ => Run(() => { var dialog = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = Code + "-" + Year + "-brouillon.pdf" }; if (dialog.ShowDialog().GetValueOrDefault()) { File.WriteAllBytes(dialog.FileName, service.PreviewFiscalForm(Draft)); Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true }); } }), _ => Draft != null);
        // Every field on the current page is marked reviewed. A field with an empty value is
        // flagged not applicable and any other field has the flag cleared. IsDirty is raised by
        // hand because it is computed.
        MarkPageReviewedCommand = new RelayCommand(_ => { foreach (var field in Draft.Fields.Where(f => f.Page == Page)) { field.Reviewed = true; field.NotApplicable = string.IsNullOrEmpty(field.Value); } Fields.Refresh(); RaisePropertyChanged(nameof(IsDirty)); }, _ => Draft != null);
        // The Evidence helper returns null when the dialog is cancelled, and then the review is
        // left untouched.
        AttachReviewCommand = new RelayCommand(_ => Run(() => { var path = Evidence(); if (path == null) return; Review.Evidence = System.IO.File.ReadAllBytes(path); Review.EvidenceName = System.IO.Path.GetFileName(path); RaisePropertyChanged(nameof(Review)); }));
        // The new archive becomes the selection, and Baseline is retaken so the page is no longer
        // dirty. ReloadHistory then keeps that selection by Id.
        ArchiveCommand = new RelayCommand(_ => Run(() => { SelectedArchive = service.ArchiveFiscalForm(Draft, Review); Baseline = Snapshot(); ReloadHistory(); RaisePropertyChanged(nameof(SelectedArchive)); }), _ => Draft != null);
        ExportArchiveCommand = new RelayCommand(_ => Run(() => { var dialog = new SaveFileDialog { Filter = "Archive ZIP|*.zip", FileName = SelectedArchive.Kind + "-" + SelectedArchive.Year + ".zip" }; if (dialog.ShowDialog().GetValueOrDefault()) System.IO.File.WriteAllBytes(dialog.FileName, service.FiscalDeclarationFiles(SelectedArchive.Id)); }), _ => SelectedArchive != null);
        // The command is enabled only when the selected archive's State is "Reviewed". The same
        // Receipt instance is refilled on each recording.
        RecordReceiptCommand = new RelayCommand(_ => Run(() => { var path = Evidence(); if (path == null) return; Receipt.Bytes = System.IO.File.ReadAllBytes(path); Receipt.FileName = System.IO.Path.GetFileName(path); service.RecordFiscalReceipt(SelectedArchive.Id, Receipt); ReloadHistory(); }), _ => SelectedArchive != null && SelectedArchive.State == "Reviewed");
        OpenPortalCommand = new RelayCommand(_ => Process.Start(new ProcessStartInfo("https://www.mfdgi.gov.dz/fr/") { UseShellExecute = true }));
        // Forms.First() throws if the service returns no forms.
        Run(() => { Forms = service.FiscalForms(); Code = Forms.First().Code; RaisePropertyChanged(nameof(Forms)); Load(); ReloadHistory(); });
    }

    private void Load()
    {
        // A cleared start or end date stops preparation, and the exception message is a resource
        // key.
        if (PeriodFrom == null || PeriodUntil == null) throw new ArgumentException("FiscalPeriodInvalid");
        Draft = service.PrepareFiscalForm(Code, Year, PeriodFrom, PeriodUntil);
        // Pages are the distinct page numbers in ascending order. First() throws if the draft has
        // no fields.
        Pages = Draft.Fields.Select(f => f.Page).Distinct().OrderBy(i => i).ToArray();
        Page = Pages.First();
        // The default view over the new field list shows only fields whose Page equals the current
        // page.
        Fields = CollectionViewSource.GetDefaultView(Draft.Fields);
        Fields.Filter = v => ((FiscalFormField)v).Page == Page;
        Baseline = Snapshot();
        RaisePropertyChanged(nameof(Fields)); RaisePropertyChanged(nameof(Pages)); RaisePropertyChanged(nameof(Code));
        // Controls are cleared because earlier results belong to the previous draft.
        Controls.Clear();
    }
    /// <summary>
    /// Each control message from the service is treated as a resource key and translated before
    /// display.
    /// </summary>
    private void Check() => Replace(Controls, service.FiscalControls(Draft).Select(c => new FiscalControl { Code = c.Code, Message = Text.Get(c.Message), Passed = c.Passed }));
    /// <summary>
    /// The previous selection is kept by Id; it becomes null if that archive is no longer listed.
    /// </summary>
    private void ReloadHistory()
    {
        var id = SelectedArchive?.Id;
        Replace(Archives, service.FiscalDeclarations());
        SelectedArchive = Archives.FirstOrDefault(a => a.Id == id);
    }
    private static string Evidence()
    {
        // Only .pdf and .txt files of 1 to 8,000,000 bytes are accepted, so an empty file raises
        // ArgumentException with a resource key.
        var dialog = new OpenFileDialog { Filter = "Justificatif (*.pdf;*.txt)|*.pdf;*.txt", CheckFileExists = true };
        if (!dialog.ShowDialog().GetValueOrDefault()) return null;
        var length = new FileInfo(dialog.FileName).Length;
        if (length < 1 || length > 8000000) throw new ArgumentException("DeclarationReviewInvalid");
        return dialog.FileName;
    }
}
