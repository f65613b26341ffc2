/*
 * Works through the administration pages via the shell. It creates a seller account with a role
 * and password, then creates a role granting ViewSales. Last, it checks the audit list's page size
 * and that the first entry's After text holds no PasswordHash. Each page is awaited until IsBusy
 * clears, captures scroll the page to the top first, and any failed check throws
 * InvalidOperationException.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Almefen.Desktop.Views;

namespace Almefen.Desktop.Diagnostics;

internal static class SecuritySmokeTest
{
    public static async Task RunAsync(MainWindow window, ViewModels.MainWindowViewModel shell, string directory)
    {
        shell.NavigateCommand.Execute("administration/users");
        var users = (ViewModels.SecurityPageViewModel)shell.CurrentPage;
        await Wait(() => users.IsBusy);
        // The administrator the smoke run signed in as must already be listed.
        Require(users.Users.Any(u => u.Username == "smoke-admin"), "Authenticated administrator is missing.");
        // NewCommand clears the editor before the new account's fields are filled in.
        users.NewCommand.Execute(null);
        users.Username = "smoke-seller";
        users.DisplayName = "Vendeur de vérification";
        users.RoleChoices.Single(r => r.Label == "Vendeur").Selected = true;
        users.NewPassword = "Une phrase de passe pour le vendeur";
        await Capture(window, directory, "security-user-editor-light.png");
        // Scrolled to the bottom and captured directly, since Capture would scroll back to the
        // top.
        var scroll = (ScrollViewer)window.FindName("PageScroll")!;
        scroll.ScrollToBottom();
        await Idle();
        FirstRunSmokeTest.Capture(window, Path.Combine(directory, "security-user-permissions-light.png"));
        Require(await users.SaveAsync(), "User creation failed: " + users.Status);
        Require(users.Users.Any(u => u.Username == "smoke-seller"), "Created account did not persist.");
        // After a save, the password field must be empty and the form clean.
        Require(users.NewPassword.Length == 0 && !users.IsDirty, "Saved password remained in the form.");
        shell.NavigateCommand.Execute("administration/permissions");
        var roles = (ViewModels.SecurityPageViewModel)shell.CurrentPage;
        await Wait(() => roles.IsBusy);
        // Exactly five roles must exist before the new role is added.
        Require(roles.Roles.Count == 5, "Default roles are missing.");
        roles.NewCommand.Execute(null);
        roles.RoleName = "Consultation de vérification";
        roles.Rights.Single(r => r.Code == "ViewSales").Selected = true;
        await Capture(window, directory, "security-role-editor-light.png");
        Require(await roles.SaveAsync(), "Role creation failed: " + roles.Status);
        await Capture(window, directory, "security-roles-light.png");
        shell.SetThemeCommand.Execute("Dark");
        shell.NavigateCommand.Execute("administration/audit");
        var audit = (ViewModels.SecurityPageViewModel)shell.CurrentPage;
        await Wait(() => audit.IsBusy);
        // The first audit page must hold between 1 and 25 rows.
        Require(audit.AuditRows.Count > 0 && audit.AuditRows.Count <= 25, "Audit paging failed.");
        audit.SelectedAudit = audit.AuditRows.First();
        // A null After is treated as empty text.
        Require(!(audit.SelectedAudit.After ?? "").Contains("PasswordHash"), "Audit exposes password data.");
        await Capture(window, directory, "security-audit-dark.png");
        shell.SetThemeCommand.Execute("Light");
        shell.NavigateCommand.Execute("dashboard/home");
    }

    private static async Task Wait(System.Func<bool> busy)
    {
        // Polls up to 1000 times at 20 ms, about 20 seconds, without an idle wait between polls.
        for (int i = 0; i < 1000 && busy(); i++) await Task.Delay(20);
        Require(!busy(), "Security page did not finish loading.");
        await Idle();
    }

    private static Task Idle() => System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { },
        System.Windows.Threading.DispatcherPriority.ApplicationIdle).Task;

    /// <summary>
    /// Scrolls the page to the top and waits for idle, so every capture starts from the same
    /// position.
    /// </summary>
    private static async Task Capture(MainWindow window, string directory, string name)
    {
        var scroll = (ScrollViewer)window.FindName("PageScroll")!;
        scroll.ScrollToTop();
        await Idle();
        FirstRunSmokeTest.Capture(window, Path.Combine(directory, name));
    }

    private static void Require(bool value, string message)
    {
        if (!value) throw new System.InvalidOperationException(message);
    }
}
