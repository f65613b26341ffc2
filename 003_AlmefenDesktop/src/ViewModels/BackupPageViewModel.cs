/*
 * Drives a backup page that edits backup options, saves them, creates archives, inspects an
 * archive and prepares a restore, with every service call run on a background task. A shared busy
 * flag gates the commands and public operations so one runs at a time, and changing it re-queries
 * command availability. Edits to tracked settings mark the page dirty unless a reload is copying
 * stored values in, and ReloadAsync refuses to overwrite unsaved edits. Restore calls InspectAsync
 * first, then asks for confirmation, then prepares the restore and raises RestoreReady. Failures
 * go through Fail, which logs them and turns the exception message into status text.
 */
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace Almefen.Desktop.ViewModels
{
    public sealed class BackupPageViewModel : PageViewModel
    {
        private readonly IBackupService service;
        private readonly IAppLogger logger;
        /// <summary>
        /// When set, this disables directory browsing, saving and creating, makes ReloadAsync do
        /// nothing, and is passed to Inspect and PrepareRestore.
        /// </summary>
        private readonly bool firstRun;
        private readonly Func<bool> canRestore;
        private string directory = "";
        private string password = "";
        private string archive = "";
        private string status = "";
        private string details = "";
        /// <summary>
        /// These defaults of one day and 30 kept backups hold until ReloadAsync replaces them with
        /// stored settings.
        /// </summary>
        private int days = 1;
        private int retain = 30;
        private bool busy;
        private bool dirty;
        /// <summary>
        /// This is true only while ReloadAsync copies stored settings into the properties, so Track
        /// does not count those assignments as user edits.
        /// </summary>
        private bool loading;
        private bool automatic;
        private bool onClose;
        private bool encrypted;

        public BackupPageViewModel(NavigationRoute route, IBackupService service, IAppLogger logger,
            bool firstRun = false, Func<bool> canRestore = null) : base(route)
        {
            this.service = service; this.logger = logger; this.firstRun = firstRun;
            // Without a supplied predicate, restore is gated only by busy and a non-blank archive
            // path.
            this.canRestore = canRestore ?? (() => true);
            BrowseDirectoryCommand = new RelayCommand(_ =>
            {
                // The dialog opens at the current Directory and is disposed after use; a cancelled
                // dialog leaves Directory unchanged.
                using (var dialog = new FolderBrowserDialog { Description = Almefen.Desktop.Resources.Text.Get("BackupChooseDirectory"), SelectedPath = Directory, ShowNewFolderButton = true })
                    if (dialog.ShowDialog() == DialogResult.OK) Directory = dialog.SelectedPath;
            }, _ => !busy && !firstRun);
            BrowseArchiveCommand = new RelayCommand(_ =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Almefen (*.s2backup)|*.s2backup", CheckFileExists = true };
                if (dialog.ShowDialog() == true) Archive = dialog.FileName;
            }, _ => !busy);
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => !busy && !firstRun);
            CreateCommand = new RelayCommand(async _ => await CreateAsync(), _ => !busy && !firstRun);
            // Inspect and Restore stay available on first run, unlike Save and Create, but they
            // need a non-blank Archive.
            InspectCommand = new RelayCommand(async _ => await InspectAsync(), _ => !busy && !string.IsNullOrWhiteSpace(Archive));
            RestoreCommand = new RelayCommand(async _ => await RestoreAsync(true),
                _ => !busy && !string.IsNullOrWhiteSpace(Archive) && this.canRestore());
        }

        public event EventHandler RestoreReady;

        public bool IsFirstRun => firstRun;
        public bool IsConfiguredMode => !firstRun;
        /// <summary>
        /// Invalidating requery makes WPF re-run the CanExecute predicates, all of which read busy,
        /// so the buttons update as soon as work starts or ends.
        /// </summary>
        public bool IsBusy { get => busy; private set { SetProperty(ref busy, value); RaisePropertyChanged("IsEditable"); CommandManager.InvalidateRequerySuggested(); } }
        public bool IsEditable => !busy;
        public bool IsDirty { get => dirty; private set => SetProperty(ref dirty, value); }
        public string Directory
        {
            get => directory;
            set { if (SetProperty(ref directory, value)) Track(); }
        }
        public bool Automatic { get => automatic; set { if (SetProperty(ref automatic, value)) Track(); } }
        public bool OnClose { get => onClose; set { if (SetProperty(ref onClose, value)) Track(); } }
        public bool Encrypted { get => encrypted; set { if (SetProperty(ref encrypted, value)) Track(); } }
        public int IntervalDays { get => days; set { if (SetProperty(ref days, value)) Track(); } }
        public int RetainCount { get => retain; set { if (SetProperty(ref retain, value)) Track(); } }
        /// <summary>
        /// Password is not tracked, so typing it never marks the page dirty; a null value is stored
        /// as an empty string.
        /// </summary>
        public string Password { get => password; set => SetProperty(ref password, value ?? ""); }
        /// <summary>
        /// Picking a different archive drops the details shown for the previously inspected one.
        /// </summary>
        public string Archive { get => archive; set { if (SetProperty(ref archive, value)) { details = ""; RaisePropertyChanged("Details"); } } }
        public string Status { get => status; private set => SetProperty(ref status, value); }
        public string Details => details;
        public IReadOnlyList<BackupHistoryItem> History { get; private set; } = new BackupHistoryItem[0];

        public ICommand BrowseDirectoryCommand { get; }
        public ICommand BrowseArchiveCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand CreateCommand { get; }
        public ICommand InspectCommand { get; }
        public ICommand RestoreCommand { get; }

        private void Track()
        {
            if (!loading) IsDirty = true;
        }

        public async Task ReloadAsync()
        {
            // A reload is skipped while dirty because copying stored settings in would discard the
            // user's unsaved edits.
            if (busy || dirty || firstRun) return;
            IsBusy = true;
            try
            {
                var settings = await Task.Run(() => service.Settings());
                // The flag is raised only after the await, and finally clears it again in case a
                // setter throws.
                loading = true;
                Directory = settings.Directory; Automatic = settings.Automatic; OnClose = settings.OnClose;
                Encrypted = settings.Encrypted; IntervalDays = settings.IntervalDays; RetainCount = settings.RetainCount;
                loading = false;
                // History loads inside the same busy window; if it fails, Fail reports it but the
                // settings already applied stay on screen.
                await LoadHistory();
            }
            catch (Exception error) { Fail(error); }
            finally { loading = false; IsBusy = false; }
        }

        private async Task LoadHistory()
        {
            var records = await Task.Run(() => service.History());
            // Each status becomes a resource key by prefixing, so a status of "Ok" is looked up as
            // "BackupStatusOk"; a non-null error is itself used as a key and a null one shows as
            // empty.
            History = records.Select(r => new BackupHistoryItem
            {
                Path = r.Path, DateUtc = r.DateUtc,
                Status = Almefen.Desktop.Resources.Text.Get("BackupStatus" + r.Status),
                Error = r.Error == null ? "" : Almefen.Desktop.Resources.Text.Get(r.Error)
            }).ToArray();
            RaisePropertyChanged("History");
        }

        public async Task<bool> SaveAsync()
        {
            if (busy) return false;
            IsBusy = true;
            // The password is captured before the background task, and finally clears the Password
            // field whether the save succeeds or fails.
            var secret = Password;
            try
            {
                var settings = new BackupSettings
                {
                    Directory = Directory, Automatic = Automatic, OnClose = OnClose,
                    Encrypted = Encrypted, IntervalDays = IntervalDays, RetainCount = RetainCount
                };
                await Task.Run(() => service.SaveSettings(settings, secret));
                IsDirty = false;
                Status = Almefen.Desktop.Resources.Text.Get("BackupSettingsSaved");
                return true;
            }
            catch (Exception error) { Fail(error); return false; }
            finally { secret = null; Password = ""; IsBusy = false; }
        }

        public async Task<bool> CreateAsync()
        {
            if (busy) return false;
            IsBusy = true;
            // The password reaches the service only when encryption is on; otherwise null is
            // passed, yet the field is still cleared afterwards.
            var secret = Encrypted ? Password : null;
            var target = Directory;
            try
            {
                Status = Almefen.Desktop.Resources.Text.Get("BackupCreating");
                var result = await Task.Run(() => service.Create(target, secret));
                Status = Almefen.Desktop.Resources.Text.Get("BackupCreated") + "\n" + result.Path;
                await LoadHistory();
                return true;
            }
            catch (Exception error) { Fail(error); return false; }
            finally { secret = null; Password = ""; IsBusy = false; }
        }

        public async Task<BackupInspection> InspectAsync()
        {
            if (busy) return null;
            IsBusy = true;
            // Unlike the other operations, inspection leaves Password in place so RestoreAsync can
            // reuse it after calling InspectAsync.
            var secret = Password;
            var file = Archive;
            try
            {
                Status = Almefen.Desktop.Resources.Text.Get("BackupVerifying");
                var inspection = await Task.Run(() => service.Inspect(file, secret, firstRun));
                ShowInspection(inspection);
                Status = Almefen.Desktop.Resources.Text.Get("BackupVerified");
                return inspection;
            }
            catch (Exception error) { Fail(error); return null; }
            finally { secret = null; IsBusy = false; }
        }

        private void ShowInspection(BackupInspection inspection)
        {
            // Yields two lines: company and date, then version, schema version and file count.
            details = inspection.Company + " · " + inspection.DateUtc + "\nAlmefen " + inspection.ApplicationVersion +
                      " · " + Almefen.Desktop.Resources.Text.Get("BackupSchema") + " " + inspection.SchemaVersion +
                      " · " + inspection.Files + " " + Almefen.Desktop.Resources.Text.Get("BackupFiles");
            RaisePropertyChanged("Details");
        }

        public async Task<bool> RestoreAsync(bool confirm)
        {
            if (busy || !canRestore()) return false;
            // InspectAsync sets and clears busy on its own, which is why IsBusy is raised only
            // after inspection and confirmation.
            var inspection = await InspectAsync();
            if (inspection == null) return false;
            // No is the default button, and any answer but Yes aborts with nothing prepared.
            if (confirm && System.Windows.MessageBox.Show(
                Almefen.Desktop.Resources.Text.Get("BackupRestoreWarning") + "\n\n" + Details,
                Almefen.Desktop.Resources.Text.Get("BackupRestore"), MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return false;
            IsBusy = true;
            var secret = Password;
            var file = Archive;
            // The main window is disabled during preparation, and finally restores its earlier
            // enabled state rather than forcing it on.
            var owner = System.Windows.Application.Current.MainWindow;
            var wasEnabled = owner.IsEnabled;
            owner.IsEnabled = false;
            try
            {
                Status = Almefen.Desktop.Resources.Text.Get("BackupPreparingRestore");
                var preparation = await Task.Run(() => service.PrepareRestore(file, secret, firstRun));
                IsDirty = false;
                Status = Almefen.Desktop.Resources.Text.Get("BackupRestartRequired") + "\n" + preparation.SafetyBackup;
                // Busy is cleared before raising RestoreReady so handlers see an idle page; the
                // event fires only after a successful preparation.
                IsBusy = false;
                if (RestoreReady != null) RestoreReady(this, EventArgs.Empty);
                return true;
            }
            catch (Exception error) { Fail(error); return false; }
            finally
            {
                secret = null; Password = ""; IsBusy = false;
                owner.IsEnabled = wasEnabled;
            }
        }

        private void Fail(Exception error)
        {
            logger.Error("Backup operation failed.", error);
            var message = error.Message;
            // The exception message is tried as a resource key; the lookup is shown when it
            // differs from the message, when the message starts with "Backup", or when it is
            // "SecurityDenied", and any other message falls back to the generic BackupFailed text.
            var localized = Almefen.Desktop.Resources.Text.Get(message);
            Status = localized != message || message.StartsWith("Backup", StringComparison.Ordinal) ||
                     message == "SecurityDenied"
                ? localized
                : Almefen.Desktop.Resources.Text.Get("BackupFailed");
        }
    }
}
