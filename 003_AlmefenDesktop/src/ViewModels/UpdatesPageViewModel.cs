/*
 * Checks for a published update and prepares its installation. CheckAsync asks UpdateClient for a
 * manifest and keeps it in available, which drives HasUpdate, Proposed, Notes and whether install
 * is enabled. InstallAsync downloads the package and copies the running installation into a runner
 * folder beside it. It writes a recovery journal and script there, starts the copied updater, and
 * closes the main window.
 */
using Almefen.Application.Contracts;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Licensing.Updates;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Almefen.Desktop.ViewModels;

/// <summary>Gestion des mises à jour publiées.</summary>
public sealed class UpdatesPageViewModel : PageViewModel
{
    private readonly UpdateClient client;
    private readonly string workspace;
    private readonly IAppLogger logger;
    private readonly Func<bool> canInstall;
    /// <summary>
    /// Null until a check finds an update. Item1 is the manifest, and Item2 is passed with it to
    /// DownloadAsync.
    /// </summary>
    private Tuple<UpdateManifest, string> available;
    private bool busy;

    public string Installed => client.CurrentVersion + " · " + client.Architecture;
    public string Proposed => available?.Item1.Version ?? "";
    public string Notes => available?.Item1.Notes ?? "";
    public bool IsBusy { get => busy; private set { SetProperty(ref busy, value); CommandManager.InvalidateRequerySuggested(); } }
    public bool HasUpdate => available != null;
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public ICommand CheckCommand { get; }
    public ICommand InstallCommand { get; }
    private string status = "";

    public UpdatesPageViewModel(NavigationRoute route, string version, string workspace, IAppLogger logger, Func<bool> canInstall) : base(route)
    {
        client = new UpdateClient(AppDomain.CurrentDomain.BaseDirectory, version);
        this.workspace = workspace;
        this.logger = logger;
        this.canInstall = canInstall;
        CheckCommand = new RelayCommand(async _ => await CheckAsync(), _ => !busy);
        InstallCommand = new RelayCommand(async _ => await InstallAsync(), _ => !busy && HasUpdate && canInstall());
    }

    /// <summary>
    /// With silent set, a failed check is still logged but leaves Status unchanged. A successful
    /// check always sets Status.
    /// </summary>
    public async Task CheckAsync(bool silent = false)
    {
        if (busy)
            return;
        IsBusy = true;
        try
        {
            available = await client.CheckAsync();
            RaisePropertyChanged(nameof(HasUpdate));
            RaisePropertyChanged(nameof(Proposed));
            RaisePropertyChanged(nameof(Notes));
            Status = Text.Get(HasUpdate ? "UpdateAvailable" : "UpdateCurrent");
        }
        catch (Exception exception)
        {
            logger.Error("Update check failed.", exception);
            if (!silent)
                Status = Text.Get("UpdateCheckFailed");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task InstallAsync()
    {
        if (!canInstall() || MessageBox.Show(Text.Get("UpdateConfirm"), Text.Get("ApplicationName"), MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            return;
        IsBusy = true;
        Status = Text.Get("UpdateDownloading");
        try
        {
            var package = await client.DownloadAsync(available.Item1, available.Item2);
            var target = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // Creates and then removes a uniquely named folder next to the installation folder. If
            // that parent cannot be written, this throws and preparation stops before any copy is
            // made.
            var probe = target + ".update-probe-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(probe);
            Directory.Delete(probe, false);
            var runner = Path.Combine(Path.GetDirectoryName(package), "runner");
            // The updater is later started from this copy rather than from target.
            await Task.Run(() => UpdateInstaller.CopyDirectory(target, runner));
            var recovery = Path.Combine(Path.GetDirectoryName(package), "recovery.json");
            // recovery.json and Recover-Update.ps1 are written beside the package. The script
            // reads the journal and runs the copied updater with --recover and the same target,
            // workspace and stage.
            File.WriteAllText(recovery, UpdateContract.Write(new UpdateJournal { Target = target, Workspace = workspace, Stage = package }));
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(package), "Recover-Update.ps1"),
                "$ErrorActionPreference='Stop'\r\n" +
                "$plan=Get-Content -LiteralPath (Join-Path $PSScriptRoot 'recovery.json') -Raw|ConvertFrom-Json\r\n" +
                "& (Join-Path $PSScriptRoot 'runner/Almefen.Updater.exe') '--recover' $plan.Target $plan.Workspace $plan.Stage '2147483647' '0'\r\n" +
                "if($LASTEXITCODE -ne 0){throw 'La récupération a échoué. Conservez le journal et les copies de sécurité.'}\r\n");
            IsBusy = false;
            // canInstall is checked a second time after preparation. If it now returns false, the
            // prepared files stay in place and no updater is started.
            if (!canInstall())
            {
                Status = Text.Get("UpdateInstallFailed");
                return;
            }
            using (var current = Process.GetCurrentProcess())
            {
                var updater = Path.Combine(runner, "Almefen.Updater.exe");
                // The concatenation yields --install followed by the quoted target, workspace and
                // package paths, then this process's id and its start time in UTC ticks.
                var arguments = new[] { "--install \"", target, "\" \"", workspace, "\" \"", package, "\" ", current.Id.ToString(), " ", current.StartTime.ToUniversalTime().Ticks.ToString() };
                Process.Start(new ProcessStartInfo(updater, string.Concat(arguments))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = runner
                });
            }
            IsBusy = false;
            // The window closes only once Process.Start has returned. A start failure goes to the
            // catch, and the window stays open.
            System.Windows.Application.Current.MainWindow.Close();
        }
        catch (Exception exception)
        {
            logger.Error("Update installation preparation failed.", exception);
            Status = Text.Get("UpdateInstallFailed");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
