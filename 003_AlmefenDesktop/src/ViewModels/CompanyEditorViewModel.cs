/*
 * Provides the company settings editor. Load turns a stored Company, or a default one when none
 * exists, into CompanyField lines read by reflection, plus the profile, fiscal regime, tax switch
 * and logo. Edits to any of these call MarkDirty, which enables Save and Reset. SaveAsync
 * validates by rebuilding a Company from the fields, saves it or runs initial setup on a worker
 * thread, then reloads the returned company so the form shows the persisted state. ProfileChoice
 * wraps an activity profile with localized title and details for the picker.
 */
using System.Globalization;
using System.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Domain.BusinessRules;
using Almefen.Domain.Entities;
namespace Almefen.Desktop.ViewModels
{
    /// <summary>One editable company information line.</summary>
    public sealed class CompanyField : ViewModelBase
    {
        private readonly string prefix;
        private string value;
        private string error;

        public string Key { get; }
        /// <summary>
        /// The label is a text resource looked up by prefix plus key; with the default prefix, key
        /// NIF reads Company_NIF.
        /// </summary>
        public string Label => Resources.Text.Get(prefix + Key);

        public string Value { get => value; set => SetProperty(ref this.value, value); }
        public string Error { get => error; set => SetProperty(ref error, value); }

        public CompanyField(string key, string value, string prefix = "Company_")
        {
            Key = key;
            // A null value is stored as an empty string so BuildDraft can trim every field;
            // assigning the backing field raises no change event.
            this.value = value ?? "";
            this.prefix = prefix;
        }
    }

    public sealed class ProfileChoice
    {
        public ActivityProfile Profile { get; }
        public string Title => Resources.Text.Get("Profile_" + Profile.Code);
        /// <summary>
        /// With no attributes, a profile coded wholesale shows WholesaleDetails and any other shows
        /// GeneralDetails; otherwise the localized attribute names are joined with ' · '.
        /// </summary>
        public string Details => Profile.Attributes.Count == 0
            ? Resources.Text.Get(Profile.Code == "wholesale" ? "WholesaleDetails" : "GeneralDetails")
            : string.Join(" · ", Profile.Attributes.Select(a => Resources.Text.Get("Attribute_" + a.Code)));

        public ProfileChoice(ActivityProfile profile) => Profile = profile;
    }

    public sealed partial class CompanyEditorViewModel : PageViewModel
    {
        private readonly ICompanyRepository repository;
        private readonly IAppLogger logger;
        private readonly string workspace;
        private Company persisted;
        private ProfileChoice selectedProfile;
        private bool taxEnabled;
        private bool busy;
        private bool dirty;
        private string logoSource;
        private string logoPath;
        private System.Windows.Media.Imaging.BitmapSource logo;

        public event System.EventHandler Saved;
        public System.Collections.ObjectModel.ObservableCollection<CompanyField> Fields { get; } = new System.Collections.ObjectModel.ObservableCollection<CompanyField>();
        public System.Collections.Generic.IReadOnlyList<ProfileChoice> Profiles { get; } = ActivityProfiles.All.Select(p => new ProfileChoice(p)).ToList().AsReadOnly();
        public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> FiscalRegimes =>
            new System.Collections.Generic.KeyValuePair<string, string>[] {
                new System.Collections.Generic.KeyValuePair<string,string>("Real",Resources.Text.Get("FiscalReal")),
                new System.Collections.Generic.KeyValuePair<string,string>("IFU",Resources.Text.Get("FiscalIfu"))
            };
        private string fiscalRegime = "Real";
        public string FiscalRegime
        {
            get => fiscalRegime;
            set
            {
                // Only an actual change runs the steps below, so setting the same regime again
                // leaves IsDirty as it was.
                if (SetProperty(ref fiscalRegime, value))
                {
                    // IFU forces tax off and the default rate to 0; the rate change also marks the
                    // form dirty through the field's handler.
                    if (value == "IFU")
                    {
                        TaxEnabled = false;
                        var rate = Fields.FirstOrDefault(f => f.Key == "DefaultTaxRate");
                        if (rate != null) { rate.Value = "0"; }
                    }

                    RaisePropertyChanged(nameof(CanEnableTax));
                    RaisePropertyChanged(nameof(FiscalHint));
                    MarkDirty();
                }
            }
        }
        public bool CanEnableTax => FiscalRegime != "IFU";
        public string FiscalHint => Resources.Text.Get(FiscalRegime == "IFU" ? "FiscalIfuHint" : "FiscalRealHint");
        public ProfileChoice SelectedProfile { get => selectedProfile; set { if (SetProperty(ref selectedProfile, value)) { MarkDirty(); RaisePropertyChanged(nameof(ProfileDetails)); } } }
        public string ProfileDetails => SelectedProfile?.Details;
        /// <summary>
        /// The stored value is ANDed with CanEnableTax, so under IFU tax stays false whatever the
        /// binding sends.
        /// </summary>
        public bool TaxEnabled { get => taxEnabled; set { if (SetProperty(ref taxEnabled, value && CanEnableTax)) { MarkDirty(); } } }
        /// <summary>
        /// Each command's CanExecute reads IsEditable, so a busy change re-queries them.
        /// </summary>
        public bool IsBusy { get => busy; private set { SetProperty(ref busy, value); RaisePropertyChanged(nameof(IsEditable)); System.Windows.Input.CommandManager.InvalidateRequerySuggested(); } }
        public bool IsEditable => !IsBusy;
        public bool IsDirty { get => dirty; private set => SetProperty(ref dirty, value); }
        public bool IsConfigured => persisted != null;
        public string Status { get => status; private set => SetProperty(ref status, value); }
        private string status = "";
        public System.Windows.Media.Imaging.BitmapSource Logo { get => logo; private set => SetProperty(ref logo, value); }
        public string SaveLabel => Resources.Text.Get("CompanySave");
        public string TaxLabel => Resources.Text.Get("CompanyTaxEnabled");
        public string ProfileLabel => Resources.Text.Get("CompanyActivity");
        public string LogoLabel => Resources.Text.Get("CompanyLogo");
        public string ChooseLogoLabel => Resources.Text.Get("CompanyChooseLogo");
        public string RemoveLogoLabel => Resources.Text.Get("CompanyRemoveLogo");
        public string ResetLabel => Resources.Text.Get("CompanyReset");
        public string CurrencyHint => Resources.Text.Get("CompanyCurrencyHint");
        public System.Windows.Input.ICommand SaveCommand { get; }
        public System.Windows.Input.ICommand ChooseLogoCommand { get; }
        public System.Windows.Input.ICommand RemoveLogoCommand { get; }
        public System.Windows.Input.ICommand ResetCommand { get; }

        public CompanyEditorViewModel(NavigationRoute route, ICompanyRepository repository, IAppLogger logger, string workspace) : base(route)
        {
            this.repository = repository;
            this.logger = logger;
            this.workspace = workspace;
            Load(repository.Get());
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => IsEditable && IsDirty);
            ChooseLogoCommand = new RelayCommand(_ => ChooseLogo(), _ => IsEditable);
            // Clears the stored path as well as any pending source, so the next save sends a
            // company with no logo.
            RemoveLogoCommand = new RelayCommand(_ => { logoSource = null; logoPath = null; Logo = null; MarkDirty(); }, _ => IsEditable);
            ResetCommand = new RelayCommand(async _ => await ReloadAsync(), _ => IsEditable && IsDirty);
        }

        /// <summary>
        /// Both accessors throw InvalidOperationException for a key that Load did not create.
        /// </summary>
        public string GetValue(string key) => Fields.First(f => f.Key == key).Value;

        public void SetValue(string key, string value) => Fields.First(f => f.Key == key).Value = value;

        private void MarkDirty()
        {
            IsDirty = true;
            // Clears any earlier saved or error message once the user edits again.
            Status = "";
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        private void Load(Company company)
        {
            persisted = company;
            // With no stored company a default supplies currency DZD with 2 decimals, the general
            // profile and tax on; persisted stays null, so IsConfigured is false.
            var draft = company ?? new Company { Currency = "DZD", CurrencyDecimals = 2, ActivityProfile = "general", TimeZoneId = "W. Central Africa Standard Time", TaxEnabled = true };
            Fields.Clear();
            foreach (var key in new[] { "LegalName","TradeName","Address","Wilaya","Commune","Phone","Email","Website","RC","NIF","NIN","NIS","AI","Currency","CurrencyDecimals","DefaultTaxRate" })
            {
                // Each key must name a Company property; values are formatted in the current
                // culture, so a rate of 19.5 shows as 19,5 under a comma-decimal culture, which
                // BuildDraft reads back.
                var field = new CompanyField(key, System.Convert.ToString(typeof(Company).GetProperty(key).GetValue(draft), CultureInfo.CurrentCulture));
                // Later edits to a field clear its error and mark the form dirty; the value set in
                // the constructor does not trigger this.
                field.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(CompanyField.Value)) { field.Error = ""; MarkDirty(); } };
                Fields.Add(field);
            }
            // Backing fields are set directly so loading does not call MarkDirty, and the change
            // events are raised by hand; an unknown profile code falls back to the first profile.
            selectedProfile = Profiles.FirstOrDefault(p => p.Profile.Code == draft.ActivityProfile) ?? Profiles[0];
            taxEnabled = draft.TaxEnabled;
            fiscalRegime = draft.FiscalRegime;
            RaisePropertyChanged(nameof(FiscalRegime));
            RaisePropertyChanged(nameof(CanEnableTax));
            RaisePropertyChanged(nameof(FiscalHint));
            // logoSource only holds a newly chosen file not yet saved, so it is cleared on every
            // load.
            logoPath = draft.LogoPath; logoSource = null; Logo = null;
            if (logoPath != null)
            {
                // The stored path uses '/' and is relative to the workspace; a preview that cannot
                // be read is logged and the logo left empty instead of failing the load.
                try { Logo = LoadImage(System.IO.Path.Combine(workspace, logoPath.Replace('/', System.IO.Path.DirectorySeparatorChar))); }
                catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.NotSupportedException || ex is System.ArgumentException || ex is System.FormatException) { LogError("Company logo preview failed.", ex); }
            }
            RaisePropertyChanged(nameof(Fields)); RaisePropertyChanged(nameof(SelectedProfile)); RaisePropertyChanged(nameof(ProfileDetails)); RaisePropertyChanged(nameof(TaxEnabled)); RaisePropertyChanged(nameof(IsConfigured));
            // A company never saved starts dirty so Save is enabled at once; a loaded one starts
            // clean.
            IsDirty = company == null;
        }

        private Company BuildDraft()
        {
            // A new company gets Id and Revision 0; otherwise both come from the persisted record,
            // as does the time zone.
            var draft = new Company { Id = persisted?.Id ?? 0, Revision = persisted?.Revision ?? 0, FiscalRegime = FiscalRegime,
                ActivityProfile = SelectedProfile?.Profile.Code,
                TimeZoneId = persisted?.TimeZoneId ?? "W. Central Africa Standard Time", TaxEnabled = TaxEnabled, LogoPath = logoPath };
            foreach (var field in Fields)
            {
                var value = field.Value.Trim();
                // Parse failures throw ArgumentException with the field key as message, which
                // ValidateInformation maps back to the field. NumberStyles.None takes digits only,
                // so '2' parses but '-2' or '2.0' does not; the rate allows a decimal point but no
                // sign, with a comma read as a point, so '19,5' gives 19.5.
                if (field.Key == nameof(Company.CurrencyDecimals)) { if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var decimals)) { throw new System.ArgumentException(field.Key); } draft.CurrencyDecimals = decimals; }
                else if (field.Key == nameof(Company.DefaultTaxRate)) { if (!decimal.TryParse(value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var rate)) { throw new System.ArgumentException(field.Key); } draft.DefaultTaxRate = rate; }
                else { typeof(Company).GetProperty(field.Key).SetValue(draft, field.Key == nameof(Company.Currency) ? value.ToUpperInvariant() : value); }
            }
            return draft;
        }

        /// <summary>
        /// Builds the draft and applies the company rules; the field named by the first failure
        /// gets the error text, and false is returned.
        /// </summary>
        public bool ValidateInformation()
        {
            foreach (var field in Fields) { field.Error = ""; }
            try { Almefen.Domain.BusinessRules.CompanyRules.Validate(BuildDraft()); Status = ""; return true; }
            catch (System.ArgumentException ex)
            {
                // A message naming no field leaves every field clear and only sets Status.
                var field = Fields.FirstOrDefault(f => f.Key == ex.Message);
                if (field != null) { field.Error = Resources.Text.Get("CompanyFieldInvalid"); }
                Status = Resources.Text.Get("CompanyFieldInvalid");
                return false;
            }
        }

        public async System.Threading.Tasks.Task<bool> SaveAsync(InitialCompanySetup setup = null)
        {
            // The guard blocks a second save while one runs; invalid input returns false before
            // the repository is touched.
            if (IsBusy || !ValidateInformation()) { return false; }
            // Snapshot the validated source before leaving the UI thread.
            var draft = BuildDraft(); var source = logoSource; IsBusy = true;
            try
            {
                // With a setup object the validated company is attached to it and Initialize is
                // called instead of Save.
                if (setup != null) { setup.Company = draft; }
                // Loading the returned company resets persisted, the fields and IsDirty to the
                // saved state.
                Load(await System.Threading.Tasks.Task.Run(() => setup == null
                    ? repository.Save(draft, source)
                    : repository.Initialize(setup, source)));
                Status = Resources.Text.Get("CompanySaved"); Saved?.Invoke(this, System.EventArgs.Empty); return true;
            }
            catch (System.Exception ex)
            {
                LogError("Company save failed.", ex);
                // Known exception messages map to specific text keys; any other failure shows
                // CompanySaveFailed.
                var key = ex.Message == "CompanyConflict" ? "CompanyConflict"
                    : ex.Message == "CurrencyLocked" ? "CompanyCurrencyLocked"
                    : ex.Message == "ProfileConflict" ? "CompanyProfileConflict" : "CompanySaveFailed";
                Status = Resources.Text.Get(key);
                return false;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Discards edits by reloading the stored company on a worker thread; Status is cleared on
        /// success.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ReloadAsync()
        {
            if (IsBusy) { return false; }
            IsBusy = true;
            try { Load(await System.Threading.Tasks.Task.Run(() => repository.Get())); Status = ""; return true; }
            catch (System.Exception ex) { LogError("Company reload failed.", ex); Status = Resources.Text.Get("CompanyReloadFailed"); return false; }
            finally { IsBusy = false; }
        }

        private void ChooseLogo()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "PNG / JPEG|*.png;*.jpg;*.jpeg", CheckFileExists = true };
            if (dialog.ShowDialog() != true) { return; }
            // The image is decoded before logoSource is set, so a rejected file leaves the
            // previous choice in place.
            try { Logo = LoadImage(dialog.FileName); logoSource = dialog.FileName; MarkDirty(); }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.ArgumentException || ex is System.NotSupportedException || ex is System.FormatException)
            { LogError("Selected logo could not be read.", ex); Status = Resources.Text.Get("CompanyLogoInvalid"); }
        }

        private void LogError(string message, System.Exception exception)
        {
            // Failures of the logger itself, IO or access errors, are swallowed so logging cannot
            // turn a handled error into a crash.
            try { logger.Error(message, exception); }
            catch (System.IO.IOException) { } catch (System.UnauthorizedAccessException) { }
        }

        private static System.Windows.Media.Imaging.BitmapSource LoadImage(string path)
        {
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                // 5 * 1024 * 1024 is 5,242,880 bytes; a larger file throws LogoSize before
                // decoding.
                if (stream.Length > 5 * 1024 * 1024) { throw new System.ArgumentException("LogoSize"); }
                // OnLoad reads all pixels now, so the frame stays valid after the stream is
                // disposed.
                var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                // Only PNG and JPEG decoders are accepted, whatever the file extension; others
                // throw LogoFormat.
                if (!(decoder is System.Windows.Media.Imaging.PngBitmapDecoder) && !(decoder is System.Windows.Media.Imaging.JpegBitmapDecoder)) { throw new System.ArgumentException("LogoFormat"); }
                var frame = decoder.Frames[0];
                // A frame of 4096 x 3000 passes; 4097 x 10 throws LogoSize.
                if (frame.PixelWidth > 4096 || frame.PixelHeight > 4096) { throw new System.ArgumentException("LogoSize"); }
                // Freezing makes the bitmap read-only and usable across threads.
                frame.Freeze();
                return frame;
            }
        }
    }
}
