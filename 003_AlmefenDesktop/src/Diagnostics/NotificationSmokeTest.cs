/*
 * Saves a two-line accounting entry, debit 100 on account 530 and credit 100 on account 700, so
 * that a refresh yields exactly one unread notification with text key AlertAccountingDraft. The
 * notification popup must then open bound to the shell view model and show its message in the
 * default UI culture. It is captured on its own and with the whole window in each theme. Marking
 * all read must survive a refresh and be written to a per-user JSON file, and opening the
 * notification must lead to accounting entries. A compact 1000×640 capture ends the run, and the
 * private Capture renders only the popup content to PNG.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Almefen.Desktop.Composition;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Themes;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Views;

namespace Almefen.Desktop.Diagnostics;

internal static class NotificationSmokeTest
{
    internal static async Task RunAsync(
        MainWindow window,
        MainWindowViewModel shell,
        AppComposition composition,
        string directory,
        ThemeService themes)
    {
        Directory.CreateDirectory(directory);
        composition.Accounting.Save(new Almefen.Application.DTO.AccountingEntry
        {
            Label = "TEST notifications",
            Date = DateTime.Today,
            Lines =
            [
                new Almefen.Application.DTO.AccountingLine { Account = "530", Debit = 100m },
                new Almefen.Application.DTO.AccountingLine { Account = "700", Credit = 100m }
            ]
        });
        await shell.RefreshNotificationsAsync();
        if (shell.UnreadNotificationCount != 1 ||
            shell.Notifications.Single().Alert.TextKey != "AlertAccountingDraft")
            throw new InvalidOperationException("Missing accounting notification.");
        shell.ToggleNotificationsCommand.Execute(null);
        // The 200 ms pause plus the idle yield gives the popup time to open and lay out before
        // IsOpen and its content are read.
        await Task.Delay(200);
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // FindName returns null if the window has no element with this name, and the cast then
        // passes null on; the popup's Child is captured separately because a WPF popup renders in
        // its own window, outside the main window's visual.
        var popup = (Popup)window.FindName("NotificationsPopup");
        if (!popup.IsOpen || !ReferenceEquals(popup.DataContext, shell))
            throw new InvalidOperationException("Notification popup binding missing.");
        // The expected text is the AlertAccountingDraft resource in DefaultThreadCurrentUICulture
        // with {0} replaced by 1; a message built by the asynchronous refresh in another culture
        // would not contain it.
        if (!shell.Notifications[0].Message.Contains(
                Text.Get("AlertAccountingDraft", CultureInfo.DefaultThreadCurrentUICulture).Replace("{0}", "1")))
            throw new InvalidOperationException(
                "Notification language changed after asynchronous refresh.");
        Capture(
            (System.Windows.FrameworkElement)popup.Child,
            Path.Combine(directory, "notifications-panel-light.png"));
        FirstRunSmokeTest.Capture(
            window,
            Path.Combine(directory, "notifications-shell-light.png"));
        shell.MarkNotificationsReadCommand.Execute(null);
        await shell.RefreshNotificationsAsync();
        if (shell.UnreadNotificationCount != 0)
            throw new InvalidOperationException("Read state lost on refresh.");
        // The file name holds the current user's Id, so read markers are stored per user, and the
        // notification's alert Key must appear in its text.
        var path = Path.Combine(
            composition.Paths.SettingsDirectory,
            "notifications-read-" + composition.Security.Current.Id + ".json");
        if (!File.Exists(path) ||
            !File.ReadAllText(path).Contains(shell.Notifications[0].Alert.Key))
            throw new InvalidOperationException("Read state was not persisted.");
        shell.OpenNotificationCommand.Execute(shell.Notifications[0]);
        if (shell.CurrentPage.Route.Id != "accounting/entries")
            throw new InvalidOperationException("Notification did not open accounting.");
        shell.NavigateCommand.Execute("dashboard/home");
        // Flips the theme used for the light captures above, so the next popup and shell captures
        // are the dark variants.
        shell.ToggleThemeCommand.Execute(null);
        shell.ToggleNotificationsCommand.Execute(null);
        await Task.Delay(200);
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        Capture(
            (System.Windows.FrameworkElement)popup.Child,
            Path.Combine(directory, "notifications-panel-dark.png"));
        FirstRunSmokeTest.Capture(
            window,
            Path.Combine(directory, "notifications-shell-dark.png"));
        // Closing the popup first keeps it out of the compact capture, and the window is shrunk to
        // 1000 by 640 to show the shell at a small size.
        shell.IsNotificationsOpen = false;
        window.Width = 1000;
        window.Height = 640;
        await Task.Delay(200);
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        FirstRunSmokeTest.Capture(
            window,
            Path.Combine(directory, "notifications-shell-compact.png"));
    }

    /// <summary>
    /// Renders one element to a 96 DPI Pbgra32 PNG sized to its actual size rounded up, so a width
    /// of 320.4 gives a 321-pixel bitmap.
    /// </summary>
    private static void Capture(
        System.Windows.FrameworkElement panel,
        string path)
    {
        // UpdateLayout makes ActualWidth and ActualHeight current before they size the bitmap and
        // the mirror transform.
        panel.UpdateLayout();
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(panel.ActualWidth),
            (int)Math.Ceiling(panel.ActualHeight),
            96,
            96,
            PixelFormats.Pbgra32);
        // A right-to-left element is not rendered directly: it is painted through a VisualBrush
        // into a DrawingVisual flipped horizontally about its centre line, ScaleTransform(-1, 1,
        // width / 2, 0), and that visual is rendered instead.
        if (panel.FlowDirection == System.Windows.FlowDirection.RightToLeft)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(
                    -1,
                    1,
                    panel.ActualWidth / 2,
                    0));
                dc.DrawRectangle(
                    new VisualBrush(panel),
                    null,
                    new System.Windows.Rect(
                        0,
                        0,
                        panel.ActualWidth,
                        panel.ActualHeight));
            }
            bitmap.Render(visual);
        }
        else
        {
            bitmap.Render(panel);
        }
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
