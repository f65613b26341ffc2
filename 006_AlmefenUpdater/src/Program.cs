/*
 * Installs a signed update package into an installation folder, or with --recover only calls
 * UpdateInstaller.Recover and relaunches the app. It first waits for the launching process to
 * exit, then takes exclusive lock files beside the install and data folders and calls Recover
 * before anything else. For --install it verifies the manifest, prepares a journal and installs.
 * It then starts the new executable with a health-signal path and commits only if that file
 * appears while the process still runs. Any failure recovers, relaunches the app, returns exit
 * code 2 and writes update-error.txt beside the package folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Almefen.Licensing;
using Almefen.Licensing.Updates;

namespace Almefen.Updater;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--version")
        {
            Console.WriteLine("Almefen.Updater " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString(3));
            return 0;
        }

        try
        {
            // Expects exactly six arguments: mode, install folder, data folder, package folder,
            // process id, and process start time in UTC ticks.
            if (args.Length != 6 || (args[0] != "--install" && args[0] != "--recover")) throw new ArgumentException("Arguments invalides.");
            // Trimming the trailing separator makes the lock a sibling file: C:\App\ becomes
            // C:\App, so the lock is C:\App.update.lock.
            var installDir = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar);
            var dataDir = Path.GetFullPath(args[2]);
            var packageDir = Path.GetFullPath(args[3]);
            var pid = int.Parse(args[4]);
            var startTimestamp = long.Parse(args[5]);
            try
            {
                // GetProcessById throws ArgumentException when no such process runs, and that
                // exception is swallowed, so an already-exited launcher counts as done.
                using var original = Process.GetProcessById(pid);
                var actualStart = original.StartTime.ToUniversalTime();
                // Matching start ticks ensures a reused process id does not make the updater wait
                // on an unrelated process.
                if (actualStart.Ticks != startTimestamp) throw new InvalidOperationException("Le processus d'origine a changé.");
                if (!original.WaitForExit(120000)) throw new InvalidOperationException("Fermez le logiciel avant de poursuivre.");
            }
            catch (ArgumentException) { }

            // FileShare.None makes both locks exclusive, so if another holder has either file
            // open, this throws into the outer catch.
            using var updateLock = new FileStream(installDir + ".update.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            using var instanceLock = new FileStream(dataDir + ".instance.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            UpdateInstaller.Recover(installDir, dataDir);
            if (args[0] == "--recover")
            {
                // The instance lock is released so the launched app can take it.
                instanceLock.Dispose();
                Process.Start(new ProcessStartInfo(Path.Combine(installDir, "Almefen.Desktop.exe")) { UseShellExecute = true });
                return 0;
            }

            var currentVersion = FileVersionInfo.GetVersionInfo(Path.Combine(installDir, "Almefen.Desktop.exe")).FileVersion;
            var currentArchitecture = Environment.Is64BitProcess ? "x64" : "x86";
            // manifest.json is read from the parent of the package folder.
            var manifest = UpdateContract.Verify(
                UpdateContract.Read<SignedLicense>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(packageDir)!, "manifest.json"))),
                PublisherTrust.LoadDeploymentKeys(Path.Combine(installDir, "publisher-public-keys.json")),
                currentArchitecture,
                currentVersion,
                true);
            var journal = UpdateInstaller.Prepare(installDir, dataDir, packageDir, manifest);
            Process? health = null;
            try
            {
                UpdateInstaller.Install(journal);
                // The lock is released before the health check so the new version can start.
                instanceLock.Dispose();
                var healthSignal = Path.Combine(Path.GetDirectoryName(packageDir)!, "health-" + Guid.NewGuid().ToString("N"));
                health = Process.Start(new ProcessStartInfo(Path.Combine(installDir, "Almefen.Desktop.exe"), "--update-health \"" + healthSignal + "\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = installDir
                });
                // Polls every 250 ms for up to three minutes and stops early if the signal file
                // appears or the process exits.
                var sw = Stopwatch.StartNew();
                while (!File.Exists(healthSignal) && !health.HasExited && sw.Elapsed < TimeSpan.FromMinutes(3)) Thread.Sleep(250);
                // A health process that has exited counts as failure even if it wrote the signal
                // file.
                if (!File.Exists(healthSignal) || health.HasExited) throw new InvalidOperationException("Le démarrage de la nouvelle version a échoué.");
                UpdateInstaller.Commit(journal);
                // The .commit marker is written only after Commit has returned.
                File.WriteAllText(healthSignal + ".commit", "ok");
                return 0;
            }
            catch
            {
                // The new instance is stopped, with a wait of up to 30 seconds, before the
                // instance lock is taken again.
                if (health != null && !health.HasExited) { health.Kill(); health.WaitForExit(30000); }
                instanceLock.Dispose();
                // The lock is held only for the Recover call and released before the relaunch.
                using (new FileStream(dataDir + ".instance.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    UpdateInstaller.Recover(installDir, dataDir);
                Process.Start(new ProcessStartInfo(Path.Combine(installDir, "Almefen.Desktop.exe")) { UseShellExecute = true });
                // Rethrowing reaches the outer catch, which logs the error and returns 2.
                throw;
            }
            finally { health?.Dispose(); }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Almefen : mise à jour interrompue. " + ex.Message);
            // The error log is written only when there are six arguments, since its location comes
            // from args[3]. Write failures are ignored so the exit code is still returned.
            if (args.Length == 6)
            {
                try
                {
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[3]))!, "update-error.txt"), DateTime.UtcNow.ToString("O") + Environment.NewLine + ex);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
            }
            return 2;
        }
    }
}
