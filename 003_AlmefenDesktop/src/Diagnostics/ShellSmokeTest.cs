/*
 * Checks the main shell window in order. It tests RelayCommand's preview and permission behaviour
 * on its own, then notifications, theme persistence and company draft retention. It then visits
 * every module and route, tests module search, keyboard shortcuts and back navigation, and shrinks
 * the window to a compact size. Window content is rendered to PNG files by Save. The notification
 * popup is rendered from its own child element, because a WPF Popup shows its content outside the
 * window's visual tree. The run ends by requiring that the listener collected no WPF binding
 * errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Themes;
using Almefen.Desktop.Views;

namespace Almefen.Desktop.Diagnostics;

internal static class ShellSmokeTest
{
    public static async Task RunAsync(MainWindow window,
        MainWindowViewModel shell, ThemeService themes, IInterfacePreferencesStore store,
        string renderDirectory, BindingErrorListener bindings)
    {
        int writes = 0, prompts = 0;
        // The command's predicate always returns false, so any execution must come through the
        // preview path, which counts prompts instead of writes.
        var guarded = new RelayCommand(_ => writes++, _ => false) { PreviewAction = _ => prompts++ };
        // With a PreviewAction set, CanExecute must be true even though the predicate is false,
        // and Execute must run only the preview.
        Require(guarded.CanExecute(null), "Preview action must remain clickable.");
        guarded.Execute(null);
        Require(writes == 0 && prompts == 1, "Preview executed a business action.");
        // A permission check returning false must block both CanExecute and the preview.
        guarded.PermissionCheck = _ => false;
        guarded.Execute(null);
        Require(prompts == 1 && !guarded.CanExecute(null), "Preview bypassed user permissions.");
        // With both hooks cleared, the false predicate applies again and Execute must not write.
        guarded.PermissionCheck = null;
        guarded.PreviewAction = null;
        guarded.Execute(null);
        Require(writes == 0 && !guarded.CanExecute(null), "Normal command predicate was lost.");
        // Created before the first Save, which opens files in this directory.
        Directory.CreateDirectory(renderDirectory);
        await Idle();

        // The shell must start with 18 modules and the dashboard as its page.
        Require(shell.Modules.Count == 18 && shell.CurrentPage is DashboardPageViewModel,
            "Initial dashboard is missing.");
        await shell.RefreshNotificationsAsync();
        // Compared against the localized prefix, so the check holds in any interface language.
        Require(shell.NotificationsStatus.StartsWith(Text.Get("NotificationsChecked")),
            "Notification collection failed.");
        Require(window.FindName("NotificationBell") is Button, "Notification bell is missing.");
        shell.ToggleNotificationsCommand.Execute(null);
        await Idle();
        Require(shell.IsNotificationsOpen, "Notification panel did not open.");
        Save(window, Path.Combine(renderDirectory, "notifications-light.png"));
        // Rendered separately, because the popup's content is not part of window.Content.
        var popup = (System.Windows.Controls.Primitives.Popup)window.FindName("NotificationsPopup")!;
        Require(popup.IsOpen && popup.DataContext == shell, "Notification popup lost its bindings.");
        var popupRoot = (FrameworkElement)popup.Child;
        popupRoot.UpdateLayout();
        // The bitmap size is rounded up from the laid-out size, at 96 DPI.
        var popupBitmap = new RenderTargetBitmap((int)Math.Ceiling(popupRoot.ActualWidth),
            (int)Math.Ceiling(popupRoot.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        popupBitmap.Render(popupRoot);
        var popupEncoder = new PngBitmapEncoder();
        popupEncoder.Frames.Add(BitmapFrame.Create(popupBitmap));
        using (var stream = File.Create(Path.Combine(renderDirectory, "notifications-panel-light.png")))
            popupEncoder.Save(stream);
        shell.MarkNotificationsReadCommand.Execute(null);
        // The read state must survive a fresh refresh, not just the local flag.
        Require(shell.UnreadNotificationCount == 0, "Notifications were not marked read.");
        await shell.RefreshNotificationsAsync();
        Require(shell.UnreadNotificationCount == 0, "Read notifications reappeared as unread.");
        shell.IsNotificationsOpen = false;
        Save(window, Path.Combine(renderDirectory, "shell-light.png"));

        shell.ToggleThemeCommand.Execute(null);
        await Idle();
        // Dark mode must be both applied and persisted in the preferences store.
        Require(shell.IsDark && store.Load().Theme == ThemeMode.Dark,
            "Dark theme was not applied and persisted.");
        Save(window, Path.Combine(renderDirectory, "shell-dark.png"));
        shell.NavigateCommand.Execute("settings/company");
        await Idle();
        Require(shell.CurrentPage is CompanyEditorViewModel && shell.CompanyEditor.IsConfigured,
            "Saved company form is missing.");
        Save(window, Path.Combine(renderDirectory, "company-dark.png"));
        // An unsaved edit must survive navigating away and back; ReloadAsync then discards it and
        // must leave the editor clean.
        shell.CompanyEditor.SetValue("TradeName", "Modification temporaire");
        shell.NavigateCommand.Execute("dashboard/home");
        shell.NavigateCommand.Execute("settings/company");
        Require(shell.CompanyEditor.GetValue("TradeName") == "Modification temporaire",
            "Navigation discarded the company draft.");
        Require(await shell.CompanyEditor.ReloadAsync(), "Company reload failed.");
        Require(!shell.CompanyEditor.IsDirty, "Company reset did not clear the draft.");
        shell.NavigateCommand.Execute("settings/license");
        await Idle();
        Require(shell.CurrentPage is LicensePageViewModel, "License page missing.");
        Save(window, Path.Combine(renderDirectory, "license-dark.png"));
        shell.NavigateCommand.Execute("settings/updates");
        await Idle();
        Require(shell.CurrentPage is UpdatesPageViewModel, "Updates page missing.");
        Save(window, Path.Combine(renderDirectory, "updates-dark.png"));
        // Every module and each of its routes is visited. Settled waits for catalog forms to load
        // before the route checks.
        foreach (var module in shell.Modules)
        {
            shell.NavigateModuleCommand.Execute(module);
            await Idle();
            Require(shell.SelectedModule.Id == module.Id
                && shell.CurrentPage.Route.ModuleId == module.Id,
                "Sidebar route did not synchronize.");
            foreach (var route in module.Routes)
            {
                shell.NavigateCommand.Execute(route.Id);
                await Settled(shell);
                await Idle();
                Require(shell.SelectedRoute.Id == route.Id && shell.CurrentPage.Route.Id == route.Id,
                    "Context route did not synchronize.");
                // A title still starting with "Route_" is treated as a missing localized title.
                Require(!route.Title.StartsWith("Route_", StringComparison.Ordinal), "A route is missing its localized title.");
            }
        }
        shell.NavigateCommand.Execute("settings/interface");
        await Idle();
        Save(window, Path.Combine(renderDirectory, "interface-dark.png"));
        var context = (ComboBox)window.FindName("ContextSelector")!;
        context.IsDropDownOpen = true;
        await Idle();
        // With the settings module current, the context selector must open with 16 entries.
        Require(context.IsDropDownOpen && context.Items.Count == 16,
            "Settings context menu did not open.");
        context.IsDropDownOpen = false;
        // "parametres", typed without an accent, must match only the settings module.
        shell.SearchQuery = "parametres";
        Require(shell.SearchResults.Count == 1 && shell.SearchResults[0].Id == "settings",
            "Accent-insensitive module search failed.");
        await Idle();
        Save(window, Path.Combine(renderDirectory, "module-search-dark.png"));
        shell.OpenSearchResultCommand.Execute(null);
        // Opening the result must land on settings/company and close the search.
        Require(shell.SelectedRoute.Id == "settings/company" && !shell.IsSearchOpen,
            "Enter command did not navigate to the matching module.");
        shell.SearchQuery = "no-such-module";
        Require(shell.HasNoSearchResults, "Empty search results are not explicit.");
        shell.EscapeCommand.Execute(null);
        Require(!shell.IsSearchOpen, "Escape did not clear search.");
        shell.SearchCommand.Execute(null);
        Require(((TextBox)window.FindName("ModuleSearch")!).IsKeyboardFocusWithin,
            "Search shortcut did not focus the input.");
        // Every key binding on the window must be wired to a command.
        foreach (var binding in window.InputBindings.OfType<KeyBinding>())
            Require(binding.Command is not null, "A keyboard binding has no command.");
        shell.NavigateCommand.Execute("sales/new");
        shell.NavigateCommand.Execute("customers/list");
        // Back from customers/list must return to sales/new.
        shell.BackCommand.Execute(null);
        Require(shell.SelectedRoute.Id == "sales/new", "Back navigation failed.");
        shell.SetThemeCommand.Execute("Light");
        // The light theme must be active and stored as the preference.
        Require(themes.Mode == ThemeMode.Light && store.Load().Theme == ThemeMode.Light,
            "Light preference was not restored.");
        await Idle();
        Save(window, Path.Combine(renderDirectory, "sales-light.png"));
        // At 1000 x 640 the dashboard must overflow, so scrolling to the end must move the offset
        // above zero.
        window.Width = 1000;
        window.Height = 640;
        shell.NavigateCommand.Execute("dashboard/home");
        await Idle();
        Save(window, Path.Combine(renderDirectory, "shell-compact.png"));
        var scroll = (ScrollViewer)window.FindName("PageScroll")!;
        scroll.ScrollToEnd();
        await Idle();
        Require(scroll.VerticalOffset > 0, "Compact dashboard cannot scroll to its remaining content.");
        Save(window, Path.Combine(renderDirectory, "shell-compact-bottom.png"));
        // Any binding error recorded during the run fails it, with all messages joined in the
        // exception text.
        Require(bindings.Errors.Count == 0,
            "WPF binding errors: " + string.Join(" | ", bindings.Errors));
        await Settled(shell);
    }

    /// <summary>
    /// Polls HasBusyCatalogForms up to 1000 times at 20 ms, about 20 seconds, before failing.
    /// </summary>
    private static async Task Settled(MainWindowViewModel shell)
    {
        for (int attempt = 0; attempt < 1000 && shell.HasBusyCatalogForms; attempt++)
            await Task.Delay(20);
        Require(!shell.HasBusyCatalogForms, "A page did not finish loading.");
    }

    /// <summary>
    /// Yields to the dispatcher at ApplicationIdle, so pending layout and render work finishes
    /// first.
    /// </summary>
    private static async Task Idle() => await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Renders window.Content at 96 DPI, with its size rounded up, and writes a PNG. A zero-sized
    /// visual throws, and FileMode.Create overwrites any existing file.
    /// </summary>
    private static void Save(MainWindow window, string path)
    {
        var element = (FrameworkElement)window.Content;
        element.UpdateLayout();
        int width = (int)Math.Ceiling(element.ActualWidth);
        int height = (int)Math.Ceiling(element.ActualHeight);
        Require(width > 0 && height > 0, "The WPF visual has no renderable size.");
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        encoder.Save(stream);
    }
}
