/*
 * Backs the print template page by listing the built-in standard templates followed by saved ones,
 * copying the selected template into editable text and flag properties, and writing them back
 * through the printing service. LoadFields stores a JSON snapshot of those properties as a
 * baseline, and IsDirty compares the current snapshot with it, so pending edits block switching
 * templates, creating one or changing the default. Saving, deleting and discarding a new template
 * clear the dirty state first and then call Reload, which rebuilds the list and reselects by Id.
 * Exceptions from actions become a Status message.
 */
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Domain.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace Almefen.Desktop.ViewModels
{
    public sealed class PrintingPageViewModel : PageViewModel
    {
        private readonly IPrintingService service;
        private readonly IFeatureService features;
        private readonly IAppLogger logger;
        /// <summary>
        /// Backing field that is sometimes assigned directly, so the setter's dirty guard and
        /// change check are skipped.
        /// </summary>
        private PrintTemplate selected;
        /// <summary>
        /// JSON of the editable fields at the last LoadFields; null turns off the comparison in
        /// IsDirty.
        /// </summary>
        private string baseline;
        /// <summary>
        /// True while the selected template exists only in Templates and has not yet been saved
        /// through the service.
        /// </summary>
        private bool newTemplate;

        public IReadOnlyList<PrintTemplate> Templates { get; private set; }

        public IReadOnlyList<PrintPaper> Papers => Enum.GetValues(typeof(PrintPaper)).Cast<PrintPaper>().ToArray();
        public PrintTemplate Selected
        {
            get => selected;
            set
            {
                // A dirty editor refuses a different template, and raising Selected anyway makes
                // bound controls read back the old value, which undoes the pick in the list.
                if (IsDirty && !ReferenceEquals(value, selected))
                {
                    Status = Text.Get("InventorySaveOrCancel");
                    RaisePropertyChanged(nameof(Selected));
                    return;
                }
                if (SetProperty(ref selected, value)) LoadFields();
            }
        }
        public bool CanCustomize => features.IsEnabled(Feature.PrintingCustomize);
        /// <summary>
        /// Standard templates are never editable, even with customization enabled.
        /// </summary>
        public bool IsEditable => CanCustomize && selected != null && !selected.IsStandard;

        public string Name { get; set; } = "";
        public PrintPaper Paper { get; set; }
        public string Margin { get; set; } = "10";
        public string Font { get; set; } = "11";
        public string Accent { get; set; } = "#1C2B42";
        public string Header { get; set; } = "";
        public string Footer { get; set; } = "";
        public bool ShowLogo { get; set; } = true;
        public bool ShowReference { get; set; } = true;
        private string status = "";
        public string Status { get => status; private set => SetProperty(ref status, value); }
        private string Snapshot() => JsonConvert.SerializeObject(new { Name, Paper, Margin, Font, Accent, Header, Footer, ShowLogo, ShowReference });
        /// <summary>
        /// A new template counts as dirty even if untouched, while for a saved one changing Margin
        /// from "10" to "12" makes the snapshot differ from the baseline.
        /// </summary>
        public bool IsDirty => IsEditable && (newTemplate || (baseline != null && baseline != Snapshot()));
        public ICommand NewCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand ResetCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand DefaultCommand { get; }

        public PrintingPageViewModel(NavigationRoute route, IPrintingService service,
            IFeatureService features, IAppLogger logger) : base(route)
        {
            this.service = service;
            this.features = features;
            this.logger = logger;
            // Raw JSON clone. Copy-on-save: standard is copied, never edited in place.
            NewCommand = new RelayCommand(_ => Run(() =>
            {
                if (IsDirty) throw new InvalidOperationException("InventorySaveOrCancel");
                var basedOn = selected ?? PrintTemplate.Standards[0];
                // Going through the setter with null first clears the fields; the clone is then
                // put straight into the backing field and its change notifications are raised by
                // hand.
                Selected = null;
                // The JSON round trip yields a separate object, so edits never reach the standard
                // or saved template it was based on.
                selected = JsonConvert.DeserializeObject<PrintTemplate>(JsonConvert.SerializeObject(basedOn));
                selected.Id = Guid.NewGuid().ToString("N");
                selected.Name = Text.Get("PrintNewTemplate");
                newTemplate = true;
                Templates = Templates.Concat(new[] { selected }).ToArray();
                RaisePropertyChanged(nameof(Templates));
                RaisePropertyChanged(nameof(Selected));
                LoadFields();
            }), _ => CanCustomize);
            SaveCommand = new RelayCommand(_ => Save(), _ => IsEditable);
            // Reset: unsaved means restore from the Template (unsaved new template is discarded, no file yet).
            ResetCommand = new RelayCommand(_ =>
            {
                if (newTemplate)
                {
                    newTemplate = false;
                    baseline = null;
                    selected = null;
                    Reload();
                }
                else LoadFields();
            }, null);
            DeleteCommand = new RelayCommand(_ => Run(() =>
            {
                // An unsaved new template has nothing stored, so it is only dropped from the list
                // by the reload.
                if (!newTemplate) service.Delete(selected.Id);
                newTemplate = false;
                baseline = null;
                selected = null;
                Reload();
            }), _ => IsEditable);
            DefaultCommand = new RelayCommand(_ => Run(() =>
            {
                service.SetDefault(selected.Id);
                Status = Text.Get("CatalogSaved");
            }), _ => selected != null && !IsDirty && (CanCustomize || selected.IsStandard));
            Reload();
        }

        private void Run(Action action)
        {
            // Messages thrown as text keys, such as "PrintTemplateInvalid", end up here and are
            // shown through Status.
            try { action(); }
            catch (Exception ex) { Status = CatalogUi.Failure(logger, ex); }
        }
        public void Reload()
        {
            Run(() =>
            {
                var settings = service.Load();
                Templates = PrintTemplate.Standards.Concat(settings.Templates).ToArray();
                RaisePropertyChanged(nameof(Templates));
                // Reselects the current template's Id, or the stored default Id when nothing is
                // selected, and falls back to the first standard template if neither is found.
                Selected = Templates.FirstOrDefault(t => t.Id == (selected?.Id ?? settings.DefaultId)) ?? Templates[0];
            });
        }
        private void LoadFields()
        {
            Name = selected?.Name ?? "";
            Paper = selected?.Paper ?? PrintPaper.A4;
            // Invariant formatting keeps values such as 10.5 as "10.5", so Save's invariant parse
            // reads them back.
            Margin = (selected?.MarginMm ?? 10).ToString(CultureInfo.InvariantCulture);
            Font = (selected?.FontSize ?? 11).ToString(CultureInfo.InvariantCulture);
            Accent = selected?.Accent ?? "#1C2B42";
            Header = selected?.Header ?? "";
            Footer = selected?.Footer ?? "";
            ShowLogo = selected?.ShowLogo ?? true;
            ShowReference = selected?.ShowReference ?? true;
            baseline = Snapshot();
            foreach (var p in new[] { nameof(Name), nameof(Paper), nameof(Margin), nameof(Font), nameof(Accent),
                nameof(Header), nameof(Footer), nameof(ShowLogo), nameof(ShowReference), nameof(IsEditable), nameof(IsDirty) }) RaisePropertyChanged(p);
            CommandManager.InvalidateRequerySuggested();
        }
        public void Save() => Run(() =>
        {
            // Either text failing to parse aborts the save before the service is called.
            if (!double.TryParse(Margin, NumberStyles.Float, CultureInfo.InvariantCulture, out var margin)
                || !double.TryParse(Font, NumberStyles.Float, CultureInfo.InvariantCulture, out var font))
                throw new ArgumentException("PrintTemplateInvalid");
            service.Save(new PrintTemplate
            {
                Id = selected.Id,
                Name = Name,
                Paper = Paper,
                MarginMm = margin,
                FontSize = font,
                Accent = Accent,
                Header = Header,
                Footer = Footer,
                ShowLogo = ShowLogo,
                ShowReference = ShowReference
            }, false);
            newTemplate = false;
            // Dirty state is cleared so that Reload's Selected assignment, which receives new
            // instances that never match by reference, is not refused.
            baseline = null;
            Reload();
            Status = Text.Get("CatalogSaved");
        });
    }
}
