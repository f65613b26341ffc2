/*
 * Walks the first-run setup window through each step as a smoke test, driving FirstRunViewModel
 * commands and editor fields, saving screenshots into the given directory and throwing
 * InvalidOperationException at the first unmet expectation. It checks two refusals, an invalid
 * company and a missing administrator, then completes setup. It confirms through the repository
 * and a new CompanyEditorViewModel that the company was stored with the entered values. Capture
 * renders a window's content to a PNG and is also used by the finance smoke test.
 */
using Almefen.Application.Contracts;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Views;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Almefen.Desktop.Diagnostics;

internal static class FirstRunSmokeTest
{
    public static async Task RunAsync(FirstRunWindow window, FirstRunViewModel setup, ICompanyRepository repository,
        string directory)
    {
        Directory.CreateDirectory(directory);
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        // No company may exist before CompleteAsync, so the earlier steps must not persist
        // anything.
        Require(repository.Get() == null, "First run created a company before confirmation.");
        Capture(window, Path.Combine(directory, "setup-welcome.png"));

        // The first Next leaves the welcome step. The second must be refused because the company
        // fields are still empty, which leaves Step at 1 with a status message.
        setup.NextCommand.Execute(null);
        setup.NextCommand.Execute(null);
        Require(setup.Step == 1 && !string.IsNullOrEmpty(setup.Editor.Status),
            "Invalid company advanced to activity selection.");

        setup.Editor.SetValue("LegalName", "Entreprise de vérification WPF");
        setup.Editor.SetValue("NIF", "001234567890123");
        setup.Editor.SetValue("DefaultTaxRate", "19,125");
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        Capture(window, Path.Combine(directory, "setup-company.png"));
        setup.NextCommand.Execute(null);
        Require(setup.Step == 2, "Valid company did not advance.");
        // Profile index 5 is the one expected to persist as "clothing" below, so reordering
        // Profiles breaks that check.
        setup.Editor.SelectedProfile = setup.Editor.Profiles[5];
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        Capture(window, Path.Combine(directory, "setup-activity.png"));
        // The second Next, at step 3, must be refused with an error because no administrator has
        // been entered yet.
        setup.NextCommand.Execute(null);
        setup.NextCommand.Execute(null);
        Require(setup.Step == 3 && !string.IsNullOrEmpty(setup.Error), "Missing administrator did not block setup.");

        // The passwords are set on the PasswordBox controls found by name rather than through
        // view-model properties.
        setup.Username = "smoke-admin";
        setup.DisplayName = "Administrateur de vérification";
        ((PasswordBox)window.FindName("AccountPassword")).Password = "Une phrase de passe de test";
        ((PasswordBox)window.FindName("AccountConfirmation")).Password = "Une phrase de passe de test";
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        Capture(window, Path.Combine(directory, "setup-account.png"));
        setup.NextCommand.Execute(null);
        Require(setup.Step == 4, "Administrator validation failed.");
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        Capture(window, Path.Combine(directory, "setup-backup.png"));

        Require(await setup.CompleteAsync(), "Company setup failed: " + setup.Editor.Status);
        var company = repository.Get();
        // The tax rate entered as "19,125" must come back as exactly 19.125m.
        Require(company != null && company.ActivityProfile == "clothing" && company.NIF == "001234567890123"
            && company.DefaultTaxRate == 19.125m, "Company did not persist exactly.");
        // A fresh editor on the same route and repository must report IsConfigured, so reopening
        // the application would not show the assistant again.
        var reopened = new CompanyEditorViewModel(setup.Editor.Route, repository,
            new Infrastructure.Logging.FileAppLogger(Path.Combine(directory, "diagnostics")),
            directory);
        Require(reopened.IsConfigured, "Persisted company would reopen the initial assistant.");
    }

    /// <summary>
    /// Sizes the bitmap to the content's rounded-up actual size at 96 DPI, draws the content
    /// through a VisualBrush, and writes a PNG, overwriting any existing file at path.
    /// </summary>
    internal static void Capture(System.Windows.Window window, string path)
    {
        var content = (FrameworkElement)window.Content;
        content.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth),
            (int)Math.Ceiling(content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Right-to-left content is mirrored about its horizontal midpoint before it is drawn.
            if (content.FlowDirection == System.Windows.FlowDirection.RightToLeft)
                context.PushTransform(new ScaleTransform(-1, 1, content.ActualWidth / 2, 0));
            context.DrawRectangle(new VisualBrush(content), null,
                new System.Windows.Rect(0, 0, content.ActualWidth, content.ActualHeight));
        }
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        encoder.Save(stream);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
