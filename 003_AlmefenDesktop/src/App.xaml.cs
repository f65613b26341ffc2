/*
 * Runs the WPF desktop application's lifecycle from startup to exit. Startup sets cultures and
 * error handlers, builds the composition, allows a single instance, and hands off to an updater if
 * an interrupted update journal is found. It then recovers any pending restore, initializes
 * storage, answers an optional update health probe, runs first-run setup and login, and finally
 * shows the main shell. In smoke-test mode it runs scripted checks and exits with a code: 0 for
 * success, 1 when already running, 2 for startup failure or health timeout, 3 for an unhandled UI
 * error and 4 for a failed smoke run. Otherwise a one-minute timer drives notifications,
 * reminders, automatic backups, license refresh and a daily update check. Closing goes through
 * CloseWithBackup, and the fields restarting, closeApproved, closingBackup and automaticBackup
 * coordinate these paths.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Almefen.Desktop.Composition;
using Almefen.Desktop.Diagnostics;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Themes;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Views;
using Almefen.Infrastructure.Backup;

namespace Almefen.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Stays null until construction succeeds, so every handler that can run earlier checks it for
    /// null first.
    /// </summary>
    AppComposition? composition;
    MainWindowViewModel? shell;
    /// <summary>
    /// Created only outside smoke-test mode, so every use is null-conditional.
    /// </summary>
    DispatcherTimer? backupTimer;
    /// <summary>
    /// restarting is set by RestartAfterRestore; closeApproved lets the second close pass;
    /// closingBackup marks a closing backup in progress.
    /// </summary>
    bool restarting, closeApproved, closingBackup;
    /// <summary>
    /// Holds the in-flight automatic backup; while it is non-null no new one starts, and
    /// FinishClose awaits it before the closing backup.
    /// </summary>
    Task<string>? automaticBackup;
    /// <summary>
    /// When true, CloseWithBackup allows closing at once with no backup.
    /// </summary>
    internal bool IsDiagnostic { get; private set; }

    /// <summary>
    /// Because this is async void, the outer try/catch must handle every failure; each await
    /// resumes on the dispatcher thread, so UI calls after it remain valid.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        IsDiagnostic = e.Args.Contains("--smoke-test");
        // Sets defaults for threads created later: fr-DZ formatting and French UI text until the
        // saved language is applied.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("fr-DZ");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("fr");
        DispatcherUnhandledException += OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        try
        {
            // Always created but attached to the binding trace only in smoke-test mode; smoke runs
            // fail if it has recorded any errors.
            var bindings = new BindingErrorListener();
            if (e.Args.Contains("--smoke-test"))
            {
                System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Add(bindings);
                System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level = System.Diagnostics.SourceLevels.Error;
            }
            composition = new AppComposition(e.Args.Contains("--smoke-test"), e.Args.Contains("--license-lifetime-only"));
            // The saved language preference is the default; the smoke-test arguments below may
            // replace it only with fr, ar or en.
            var uiLanguage = composition.InterfacePreferences.Load().Language;
            var languageIndex = Array.IndexOf(e.Args, "--ui-language");
            if (composition.IsSmokeTest && languageIndex >= 0 && languageIndex + 1 < e.Args.Length
                && new[] { "fr", "ar", "en" }.Contains(e.Args[languageIndex + 1]))
            {
                uiLanguage = e.Args[languageIndex + 1];
            }
            // Checked after --ui-language, so it wins when both are given; later it also makes the
            // setup window capture a screenshot and exit.
            var languagePreview = Array.IndexOf(e.Args, "--language-preview");
            if (composition.IsSmokeTest && languagePreview >= 0 && languagePreview + 1 < e.Args.Length
                && new[] { "fr", "ar", "en" }.Contains(e.Args[languagePreview + 1]))
            {
                uiLanguage = e.Args[languagePreview + 1];
            }
            // Sets both the default for new threads and the current thread, so text resolved from
            // now on uses the chosen language.
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(uiLanguage);
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(uiLanguage);
            // Arabic switches the shared LanguageFlow resource to right-to-left; every other
            // language is left-to-right.
            Resources["LanguageFlow"] = uiLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // A second instance reports that the application is already running and exits with
            // code 1 before touching any data.
            if (!composition.InstanceLock.IsAcquired)
            {
                MessageBox.Show(Text.Get("AlreadyRunning"), Text.Get("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown(1);
                return;
            }
            // The journal sits beside the install folder, not inside it: for an install folder
            // ending in \Almefen\, the path ends in \Almefen.update-journal.json.
            var updateTarget = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var journalPath = updateTarget + ".update-journal.json";
            // Skipped in smoke tests and when started with --update-health.
            if (!composition.IsSmokeTest && !e.Args.Contains("--update-health") && File.Exists(journalPath))
            {
                var journal = Almefen.Licensing.Updates.UpdateContract.Read<Almefen.Licensing.Updates.UpdateJournal>(File.ReadAllText(journalPath));
                // Any state other than Committed or RolledBack counts as an interrupted update.
                // The app copies its own folder to a fresh runner directory, starts the updater
                // from that copy with --recover, and then quits, so the updater never runs from
                // the folder it changes.
                if (journal.State != "Committed" && journal.State != "RolledBack")
                {
                    // A journal written for another workspace is rejected and leads to the startup
                    // error path with exit code 2.
                    if (journal.Workspace != composition.Paths.WorkspaceDirectory) throw new InvalidDataException("UpdateInvalid");
                    var runner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Almefen", "Updates", Guid.NewGuid().ToString("N"), "runner");
                    await Task.Run(() => Almefen.Licensing.Updates.UpdateInstaller.CopyDirectory(updateTarget, runner));
                    using (var process = System.Diagnostics.Process.GetCurrentProcess())
                    {
                        var updater = Path.Combine(runner, "Almefen.Updater.exe");
                        // Passes the process id with its UTC start time in ticks; together they
                        // identify this exact process, not just a reused id.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updater,
                            "--recover \"" + updateTarget + "\" \"" + composition.Paths.WorkspaceDirectory + "\" \"" + runner + "\" " + process.Id + " " + process.StartTime.ToUniversalTime().Ticks)
                        { UseShellExecute = false, CreateNoWindow = true });
                    }
                    Shutdown();
                    return;
                }
            }
            // Existence is checked before Recover runs, so the warning appears only when a restore
            // was pending and Recover returned false.
            var hadPendingRestore = File.Exists(RestoreCoordinator.JournalPath(composition.Paths.WorkspaceDirectory));
            var restored = await Task.Run(() => RestoreCoordinator.Recover(composition.Paths.WorkspaceDirectory));
            if (hadPendingRestore && !restored && !composition.IsSmokeTest)
            {
                MessageBox.Show(Text.Get("BackupRestoreRolledBack"), Text.Get("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Storage initialization runs off the UI thread and must finish before any view model
            // reads data.
            await Task.Run(() => composition.Startup.Initialize(composition.Version));
            // Health probe mode: the path must lie under LocalAppData\Almefen\Updates\ and its
            // file name must start with health-. The trailing separator stops a sibling folder
            // such as UpdatesX from matching. After writing ready, the app polls every 250 ms for
            // up to one minute for the .commit file; if none appears it exits with code 2, and if
            // one appears startup continues normally.
            var healthIndex = Array.IndexOf(e.Args, "--update-health");
            if (healthIndex >= 0)
            {
                if (healthIndex + 1 >= e.Args.Length) throw new InvalidDataException("UpdateInvalid");
                var health = Path.GetFullPath(e.Args[healthIndex + 1]);
                var healthRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Almefen", "Updates") + Path.DirectorySeparatorChar;
                if (!health.StartsWith(healthRoot, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(health).StartsWith("health-", StringComparison.Ordinal))
                    throw new InvalidDataException("UpdateInvalid");
                File.WriteAllText(health, "ready");
                var healthWatch = System.Diagnostics.Stopwatch.StartNew();
                while (!File.Exists(health + ".commit") && healthWatch.Elapsed < TimeSpan.FromMinutes(1))
                {
                    await Task.Delay(250);
                }
                if (!File.Exists(health + ".commit"))
                {
                    Shutdown(2);
                    return;
                }
            }
            var catalog = new NavigationCatalog();
            var themes = new ThemeService(Resources, composition.InterfacePreferences);
            var companyEditor = new CompanyEditorViewModel(catalog.Find("settings/company"), composition.Company, composition.Logger, composition.Paths.WorkspaceDirectory);
            // Runs only while no company is configured yet.
            if (!companyEditor.IsConfigured)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var setup = new FirstRunViewModel(companyEditor);
                var setupWindow = new FirstRunWindow { DataContext = setup };
                MainWindow = setupWindow;
                // In smoke mode the window is shown without a dialog, because ShowDialog would
                // block the scripted run.
                if (composition.IsSmokeTest)
                {
                    setupWindow.Show();
                    if (languagePreview >= 0)
                    {
                        // Waiting until the dispatcher reaches ApplicationIdle lets layout and
                        // rendering finish before the capture.
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                        var previewIndex = Array.IndexOf(e.Args, "--render-dir");
                        // With no valid --render-dir value, images go to the Preview folder inside
                        // the workspace.
                        var previewDirectory = previewIndex >= 0 && previewIndex + 1 < e.Args.Length
                            ? Path.GetFullPath(e.Args[previewIndex + 1])
                            : Path.Combine(composition.Paths.WorkspaceDirectory, "Preview");
                        Directory.CreateDirectory(previewDirectory);
                        // The file name carries the language, for example setup-language-ar.png,
                        // and the run ends with code 0 without reaching login.
                        FirstRunSmokeTest.Capture(setupWindow, Path.Combine(previewDirectory, "setup-language-" + uiLanguage + ".png"));
                        Shutdown(0);
                        return;
                    }
                    try
                    {
                        var renderIndex = Array.IndexOf(e.Args, "--render-dir");
                        var firstRenderDirectory = renderIndex >= 0 && renderIndex + 1 < e.Args.Length
                            ? Path.GetFullPath(e.Args[renderIndex + 1])
                            : Path.Combine(composition.Paths.WorkspaceDirectory, "Preview");
                        await FirstRunSmokeTest.RunAsync(setupWindow, setup, composition.Company, firstRenderDirectory);
                    }
                    catch (Exception error)
                    {
                        LogError("First run smoke test failed.", error);
                        Shutdown(4);
                        return;
                    }
                    setupWindow.Close();
                }
                else
                {
                    setupWindow.ShowDialog();
                }
                // Closing setup without finishing it ends the application quietly with code 0.
                if (!companyEditor.IsConfigured)
                {
                    Shutdown(0);
                    return;
                }
            }
            var login = new LoginWindow(composition.Security, composition.Logger);
            MainWindow = login;
            if (composition.IsSmokeTest)
            {
                login.Show();
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                var renderIndex = Array.IndexOf(e.Args, "--render-dir");
                if (renderIndex >= 0 && renderIndex + 1 < e.Args.Length)
                {
                    FirstRunSmokeTest.Capture(login, Path.Combine(Path.GetFullPath(e.Args[renderIndex + 1]), "security-login-light.png"));
                }
                // Fixed diagnostic credentials; if they fail, the exception reaches the outer
                // catch and the run exits with code 2.
                login.SetCredentials("smoke-admin", "Une phrase de passe de test");
                if (!await login.AuthenticateAsync())
                {
                    throw new InvalidOperationException("Diagnostic authentication failed.");
                }
            }
            else if (login.ShowDialog() != true)
            {
                Shutdown(0);
                return;
            }
            // The static service must be set before the handler below runs; from then on, each
            // Window that loads passes its DataContext to Protect, including the main window.
            Security.SecurityAccess.Service = composition.Security;
            Resources["SecurityAccess"] = new Security.SecurityAccess();
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, args) =>
                Security.SecurityAccess.Protect(((Window)sender).DataContext)));
            var catalogDialogs = new CatalogDialogs(composition.Catalog, composition.CatalogImport, composition.Company, composition.Logger, composition.Paths.WorkspaceDirectory);
            shell = new MainWindowViewModel(composition.Version, composition.Paths.WorkspaceDirectory, themes, composition.Logger,
                companyEditor, composition.Catalog, catalogDialogs, composition.Partners, new PartnerDialogs(composition.Partners, composition.Company, composition.Logger),
                composition.Stock, new StockDialogs(composition.Stock, composition.Logger),
                composition.Sales, new SalesDialogs(composition.Sales, composition.Stock, composition.Logger, composition.Finance, composition.Printing, composition.Paths.WorkspaceDirectory, composition.Features),
                composition.Finance, composition.Reports, composition.Security, composition.Backup, composition.License, composition.Features, composition.Printing, composition.InterfacePreferences,
                composition.Agenda, composition.Accounting, composition.HumanResources, composition.Organization, composition.Notifications);
            // MainWindow is assigned before the shutdown mode changes, so closing this window, and
            // not a dialog, ends the application.
            var window = new MainWindow { DataContext = shell };
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            // The Loaded handler only logs outside smoke-test mode; in smoke-test mode it runs the
            // scripted suite.
            window.Loaded += async (sender, args) =>
            {
                composition.Logger.Information("WPF main window loaded.");
                if (!composition.IsSmokeTest) return;
                try
                {
                    var renderIndex = Array.IndexOf(e.Args, "--render-dir");
                    var renderDirectory = renderIndex >= 0 && renderIndex + 1 < e.Args.Length
                        ? Path.GetFullPath(e.Args[renderIndex + 1])
                        : Path.Combine(composition.Paths.WorkspaceDirectory, "Preview");
                    // The three partial runs are tested in this order, so only the first flag
                    // present takes effect; each checks the binding errors itself and exits with
                    // 0.
                    if (e.Args.Contains("--license-lifetime-only"))
                    {
                        await LifetimeLicenseSmokeTest.RunAsync(window, shell, composition, renderDirectory);
                        if (bindings.Errors.Count > 0) throw new InvalidOperationException("WPF binding errors: " + string.Join(" | ", bindings.Errors));
                        Shutdown(0);
                        return;
                    }
                    if (e.Args.Contains("--notifications-only"))
                    {
                        await NotificationSmokeTest.RunAsync(window, shell, composition, renderDirectory, themes);
                        if (bindings.Errors.Count > 0) throw new InvalidOperationException("WPF binding errors: " + string.Join(" | ", bindings.Errors));
                        Shutdown(0);
                        return;
                    }
                    if (e.Args.Contains("--enterprise-only"))
                    {
                        await EnterpriseModuleSmokeTest.RunAsync(window, shell, composition, renderDirectory, false);
                        if (bindings.Errors.Count > 0) throw new InvalidOperationException("WPF binding errors: " + string.Join(" | ", bindings.Errors));
                        Shutdown(0);
                        return;
                    }
                    // Full run: the modules run in sequence against the same shell, and any
                    // exception stops the run with code 4. The replacement check runs last, after
                    // the shell test has already received the binding listener.
                    await CatalogSmokeTest.RunAsync(window, shell, composition.Catalog, composition.CatalogImport, composition.Company, composition.Logger, composition.Paths.WorkspaceDirectory, renderDirectory);
                    await PartnerSmokeTest.RunAsync(window, shell, composition.Partners, composition.Company, composition.Logger, renderDirectory);
                    await StockSmokeTest.RunAsync(window, shell, composition.Stock, composition.Catalog, composition.Logger, renderDirectory);
                    await SalesSmokeTest.RunAsync(window, shell, composition.Sales, composition.Stock, composition.Catalog, composition.Logger, renderDirectory);
                    await PurchaseSmokeTest.RunAsync(window, shell, composition.Sales, composition.Stock, composition.Logger, renderDirectory);
                    await FinanceSmokeTest.RunAsync(window, shell, composition.Finance, composition.Sales, composition.Stock, composition.Logger, renderDirectory);
                    await InterfaceRevisionSmokeTest.RunAsync(window, shell, composition.Sales, composition.Stock, composition.Logger, composition.Paths.WorkspaceDirectory, renderDirectory);
                    await PrintingSmokeTest.RunAsync(window, shell, composition.Sales, composition.Printing, composition.Logger, composition.Paths.WorkspaceDirectory, renderDirectory);
                    composition.Logger.Information("Commercial A4/A5, 80/58 mm, custom templates, Arabic, PDF and pagination verified.");
                    await EnterpriseModuleSmokeTest.RunAsync(window, shell, composition, renderDirectory, true);
                    await ReportSmokeTest.RunAsync(window, shell, composition.Reports, renderDirectory);
                    composition.Logger.Information("Report routes, preview and exports verified.");
                    await SecuritySmokeTest.RunAsync(window, shell, renderDirectory);
                    composition.Logger.Information("User creation, role permissions and audit verified.");
                    await BackupSmokeTest.RunAsync(window, shell, composition.Backup, composition.Paths.WorkspaceDirectory, renderDirectory);
                    composition.Logger.Information("Backup settings, verified archive, history and new workspace restore verified.");
                    await ShellSmokeTest.RunAsync(window, shell, themes, composition.InterfacePreferences, renderDirectory, bindings);
                    composition.Logger.Information("Shell navigation, themes, keyboard commands and bindings verified.");
                    await BackupSmokeTest.VerifyReplacementAsync(composition.Backup, composition.Paths);
                    composition.Logger.Information("Verified safety backup, workspace replacement and restored account reconnection.");
                    Shutdown(0);
                }
                catch (Exception error)
                {
                    LogError("Shell smoke test failed.", error);
                    Shutdown(4);
                }
            };
            window.Show();
            if (!composition.IsSmokeTest)
            {
                // Ticks run on the UI thread. nextUpdateCheck starts at MinValue, so the first
                // tick checks for updates at once and later ticks check at most once a day.
                backupTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
                var nextUpdateCheck = DateTimeOffset.MinValue;
                backupTimer.Tick += async (s, a) =>
                {
                    await shell.RefreshNotificationsAsync();
                    shell.CheckAgendaReminders();
                    // RunAutomaticBackup returns at once if a backup is running, restarting or
                    // closing, so frequent ticks cannot stack backups.
                    await RunAutomaticBackup();
                    await composition.License.TryRefreshDueAsync();
                    if (DateTimeOffset.UtcNow >= nextUpdateCheck)
                    {
                        nextUpdateCheck = DateTimeOffset.UtcNow.AddDays(1);
                        await shell.GetUpdates().CheckAsync(true);
                        if (shell.GetUpdates().HasUpdate)
                        {
                            shell.Notify(Text.Get("UpdateAvailable"));
                        }
                    }
                };
                backupTimer.Start();
                // Runs the same refresh and backup right away instead of waiting a minute for the
                // first tick.
                await shell.RefreshNotificationsAsync();
                shell.CheckAgendaReminders();
                await RunAutomaticBackup();
            }
        }
        catch (Exception error)
        {
            LogError("Startup failed.", error);
            if (!e.Args.Contains("--smoke-test"))
            {
                MessageBox.Show(Text.Get("StartupError"), Text.Get("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Shutdown(2);
        }
    }

    /// <summary>
    /// Marking the exception handled stops WPF's default crash; the app still shuts down with code
    /// 3. composition may be null if startup failed early.
    /// </summary>
    void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogError("Unhandled UI error.", e.Exception);
        e.Handled = true;
        if (composition == null || !composition.IsSmokeTest)
        {
            MessageBox.Show(Text.Get("UnexpectedError"), Text.Get("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        Shutdown(3);
    }

    /// <summary>
    /// Process-level errors are only logged; ExceptionObject may not be an Exception, and then null
    /// is logged.
    /// </summary>
    void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        LogError("Unhandled process error.", e.ExceptionObject as Exception);
    }

    /// <summary>
    /// While a restore journal exists but the workspace folder is gone, errors go to Trace instead
    /// of the logger. A failure inside logging is also sent to Trace, so LogError never throws from
    /// a handler.
    /// </summary>
    void LogError(string message, Exception? exception)
    {
        try
        {
            if (composition != null && File.Exists(RestoreCoordinator.JournalPath(composition.Paths.WorkspaceDirectory)) && !Directory.Exists(composition.Paths.WorkspaceDirectory))
            {
                System.Diagnostics.Trace.WriteLine(exception);
                return;
            }
            composition?.Logger.Error(message, exception);
        }
        catch (Exception logError)
        {
            System.Diagnostics.Trace.WriteLine(logError);
        }
    }

    /// <summary>
    /// Steps: stop the timer, log out unless restarting, log the exit code under the same workspace
    /// rule as LogError, dispose, and relaunch if restarting. Each of the first two steps catches
    /// its own errors so disposal always runs.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        backupTimer?.Stop();
        try
        {
            if (!restarting)
            {
                composition?.Security.Logout();
            }
        }
        catch (Exception error)
        {
            System.Diagnostics.Trace.WriteLine(error);
        }
        try
        { if (composition != null && (!File.Exists(RestoreCoordinator.JournalPath(composition.Paths.WorkspaceDirectory)) || Directory.Exists(composition.Paths.WorkspaceDirectory))) composition.Logger.Information("Application exit: " + e.ApplicationExitCode); }
        catch (Exception logError)
        {
            System.Diagnostics.Trace.WriteLine(logError);
        }
        composition?.Dispose();
        shell?.Dispose();
        base.OnExit(e);
        // The relaunch starts the executing assembly's file through the shell; smoke runs never
        // relaunch.
        if (restarting && composition is { IsSmokeTest: false })
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                System.Reflection.Assembly.GetExecutingAssembly().Location)
            {
                UseShellExecute = true
            });
        }
    }

    /// <summary>
    /// Setting restarting makes automatic and closing backups skip, makes OnExit skip logout, and
    /// makes OnExit start a new instance.
    /// </summary>
    internal void RestartAfterRestore()
    {
        restarting = true;
        backupTimer?.Stop();
        Shutdown(0);
    }

    /// <summary>
    /// A non-null result is a resource key shown as a notification; null means there is nothing to
    /// report. Skipped while catalog forms are busy.
    /// </summary>
    async Task RunAutomaticBackup()
    {
        if (restarting || closingBackup || automaticBackup != null || shell?.HasBusyCatalogForms == true) return;
        automaticBackup = Task.Run(() => composition!.Backup.RunAutomatic(false));
        try
        {
            var message = await automaticBackup;
            if (message != null)
            {
                shell?.Notify(Text.Get(message));
            }
        }
        finally
        {
            automaticBackup = null;
        }
    }

    /// <summary>
    /// true lets the close proceed. The first call starts the closing backup and returns false;
    /// calls during the backup also return false. Once FinishClose sets closeApproved and closes
    /// the window again, the call returns true.
    /// </summary>
    internal bool CloseWithBackup(Window window)
    {
        if (IsDiagnostic || restarting || closeApproved) return true;
        if (closingBackup) return false;
        closingBackup = true;
        backupTimer?.Stop();
        shell?.Notify(Text.Get("BackupCreating"));
        // Disabling the window blocks edits while the backup runs; FinishClose enables it again.
        window.IsEnabled = false;
        // Not awaited: FinishClose handles its own errors and closes the window itself.
        _ = FinishClose(window);
        return false;
    }

    async Task FinishClose(Window window)
    {
        try
        {
            // Waits for any running automatic backup so the closing backup never overlaps it.
            if (automaticBackup != null) await automaticBackup;
            var message = await Task.Run(() => composition!.Backup.RunAutomatic(true));
            if (message != null) MessageBox.Show(Text.Get(message), Text.Get("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception error)
        {
            LogError("Closing backup failed.", error);
        }
        finally
        {
            closeApproved = true;
            window.IsEnabled = true;
            window.Close();
        }
    }

    /// <summary>
    /// Opens the backup page as a modal window owned by the first-run window; composition must
    /// already exist.
    /// </summary>
    internal void OpenFirstRunRestore(Window owner)
    {
        var catalog = new NavigationCatalog();
        var model = new BackupPageViewModel(catalog.Find("settings/backup"), composition!.Backup, composition.Logger, true);
        var view = new BackupPage { DataContext = model };
        var host = new System.Windows.Controls.ScrollViewer { Content = view, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Padding = new Thickness(24) };
        // Resource references, not fixed values, keep the background and window style in step with
        // theme changes.
        host.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Background");
        var window = new Window { Title = Text.Get("BackupRestore"), Owner = owner, Width = 880, Height = 650, Content = host, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        window.SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
        // Closing is refused while the model is busy, so a running backup or restore cannot be cut
        // off.
        window.Closing += (_, e) => { if (model.IsBusy) e.Cancel = true; };
        // A finished restore shuts the application down and relaunches it through OnExit.
        model.RestoreReady += (_, _) => RestartAfterRestore();
        window.ShowDialog();
    }
}
