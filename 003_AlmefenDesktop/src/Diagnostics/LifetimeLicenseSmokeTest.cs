/*
 * Checks that a lifetime Pro license unlocks everything. The license state must be ProLifetime,
 * and no module or route in the shell may still carry a Pro padlock. The run then opens the
 * license page, checks its lifetime display and captures it in the light and dark themes. Last, it
 * visits five routes, waiting for catalog forms to finish, and fails if a route did not become the
 * current page or still shows a Pro preview.
 */
using System.IO;
using Almefen.Desktop.Composition;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Views;
using Almefen.Licensing.Entitlements;

namespace Almefen.Desktop.Diagnostics;

internal static class LifetimeLicenseSmokeTest
{
    internal static async Task RunAsync(
        MainWindow window,
        MainWindowViewModel shell,
        AppComposition app,
        string directory)
    {
        Directory.CreateDirectory(directory);
        if (app.License.Rights.State != LicenseState.ProLifetime ||
            shell.Modules.Any(m => m.IsProLocked || m.Routes.Any(r => r.IsProLocked)))
            throw new InvalidOperationException("Lifetime did not remove Pro padlocks.");
        shell.NavigateCommand.Execute("settings/license");
        // Yielding at ApplicationIdle lets binding and layout of the new page finish before its
        // state is read.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // A lifetime license has no PaidUntil date, yet the page must still show non-empty
        // paid-until text, hide registration and report IsLifetime.
        if (shell.CurrentPage is not LicensePageViewModel page ||
            string.IsNullOrWhiteSpace(page.PaidUntil) ||
            app.License.PaidUntil.HasValue ||
            page.ShowRegistration ||
            !page.IsLifetime)
            throw new InvalidOperationException("Lifetime license display wrong.");
        FirstRunSmokeTest.Capture(
            window,
            Path.Combine(directory, "license-lifetime-light.png"));
        shell.SetThemeCommand.Execute("Dark");
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        FirstRunSmokeTest.Capture(
            window,
            Path.Combine(directory, "license-lifetime-dark.png"));
        foreach (var route in new[] {
            "pos/sale",
            "accounting/entries",
            "hr/employees",
            "organization/companies",
            "agenda/shared"
        })
        {
            shell.NavigateCommand.Execute(route);
            // Waits up to 500 rounds of 20 ms, about 10 seconds, while catalog forms are busy; on
            // timeout the loop just ends and the route check below still runs.
            for (var i = 0; i < 500 && shell.HasBusyCatalogForms; i++)
                await Task.Delay(20);
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            if (shell.CurrentPage.Route.Id != route || shell.IsProPreview)
                throw new InvalidOperationException("Lifetime module still locked: " + route);
        }
    }
}
