/*
 * Drives the backup settings page through the shell view model: it saves settings, creates a
 * backup, checks the history and inspection results, captures screenshots in light and dark
 * themes, then restores the archive into a new sibling workspace folder. VerifyReplacementAsync is
 * a separate pass. It prepares a restore from the first successful history record, finishes the
 * replacement through RestoreCoordinator.Recover, then logs in and reads the company from the
 * restored database. Each check goes through Require, which throws InvalidOperationException, so
 * the first failed check stops the run. RunAsync touches WPF controls and must run on the UI
 * dispatcher thread.
 */
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Views;
using Almefen.Infrastructure.Backup;
using Almefen.Infrastructure.Repositories;
using Almefen.Infrastructure.SQLite;
using Almefen.Infrastructure.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.IO;
using System.Threading.Tasks;

namespace Almefen.Desktop.Diagnostics;

internal static class BackupSmokeTest
{
    /// <summary>Exercises settings, backup, history, inspection, restore staging and both screen themes.</summary>
    public static async Task RunAsync(MainWindow window,MainWindowViewModel shell,IBackupService service,
        string workspace,string directory)
    {
        shell.NavigateCommand.Execute("settings/backup");
        BackupPageViewModel page=(BackupPageViewModel)shell.CurrentPage;
        // Polls up to 1000 times at 20 ms, about 20 seconds, while the page loads its settings,
        // and exits early once IsBusy clears.
        for(int attempt=0;attempt<1000 && page.IsBusy;attempt++) await Task.Delay(20);
        Require(!page.IsBusy,"Backup settings loading timed out.");
        // For a workspace C:\w\ws this gives C:\w\ws-archives, a folder beside the workspace
        // rather than inside it.
        string archiveDirectory=Path.Combine(Path.GetDirectoryName(workspace)!,Path.GetFileName(workspace)+"-archives");
        Directory.CreateDirectory(archiveDirectory);
        page.Directory=archiveDirectory;page.RetainCount=7;page.Automatic=true;
        Require(await page.SaveAsync(),"Backup settings failed: "+page.Status);Require(await page.CreateAsync(),"Backup creation failed: "+page.Status);
        // Exactly one history record with Status "Success" is expected, so the history must hold
        // no earlier backups.
        IReadOnlyList<BackupHistoryRecord> history=service.History();Require(history.Count==1 && history[0].Status=="Success","Verified backup history missing.");
        // Inspection runs on the archive path taken from history, and a null result counts as a
        // failure.
        page.Archive=history[0].Path;Require(await page.InspectAsync() is not null,"Backup inspection failed: "+page.Status);
        ((ScrollViewer)window.FindName("PageScroll")).ScrollToTop();await Idle();
        FirstRunSmokeTest.Capture(window,Path.Combine(directory,"backup-settings-light.png"));
        // The switch to the dark theme and the scroll to the bottom of PageScroll both happen
        // before the second capture. Idle lets layout and rendering settle first.
        shell.SetThemeCommand.Execute("Dark");((ScrollViewer)window.FindName("PageScroll")).ScrollToBottom();await Idle();
        FirstRunSmokeTest.Capture(window,Path.Combine(directory,"backup-history-dark.png"));
        shell.SetThemeCommand.Execute("Light");
        // The restore goes into a new "-restored" sibling folder, not over the running workspace.
        // Success is judged only by Data/almefen.db existing there.
        string newWorkspace=Path.Combine(Path.GetDirectoryName(workspace)!,Path.GetFileName(workspace)+"-restored");
        VerifiedWorkspaceBackup.RestoreToNewWorkspace(page.Archive,newWorkspace);
        Require(File.Exists(Path.Combine(newWorkspace,"Data","almefen.db")),"New workspace restore missing.");
        shell.NavigateCommand.Execute("dashboard/home");
    }

    /// <summary>
    /// Queues an empty action at ApplicationIdle priority, so the task completes only after pending
    /// higher-priority work such as layout and render.
    /// </summary>
    private static Task Idle()=>System.Windows.Application.Current.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ApplicationIdle).Task;

    /// <summary>Recovers an interrupted replacement after SQLite has closed, then proves the restored database opens.</summary>
    public static async Task VerifyReplacementAsync(IBackupService service,IApplicationPaths paths)
    {
        // First throws InvalidOperationException when no successful record exists.
        string archive=service.History().First(record=>record.Status=="Success").Path;
        // PrepareRestore runs on a thread-pool thread with null as its second argument, and the
        // SafetyBackup file it reports must exist afterwards.
        RestorePreparation preparation=await Task.Run(()=>service.PrepareRestore(archive,null));
        Require(File.Exists(preparation.SafetyBackup),"Safety backup was not retained.");
        // Recover must return true for the workspace directory, and the safety backup must still
        // be in place after it.
        Require(await Task.Run(()=>RestoreCoordinator.Recover(paths.WorkspaceDirectory)),"Workspace replacement did not finish.");
        Require(File.Exists(preparation.SafetyBackup),"Safety backup moved or disappeared after replacement.");
        // A new factory and security service are built from paths after the replacement. The test
        // account must then log in, and the company legal name must equal the expected value.
        var factory=new SqliteConnectionFactory(paths);var authentication=new SecurityService(factory);
        Require(await Task.Run(()=>authentication.Login("smoke-admin","Une phrase de passe de test")),"Restored account could not reconnect.");
        Require(new CompanyRepository(factory,paths).Get().LegalName=="Entreprise de vérification WPF","Restored company is missing.");
        authentication.Logout();
    }

    private static void Require(bool value,string message){if(!value) throw new InvalidOperationException(message);}
}
