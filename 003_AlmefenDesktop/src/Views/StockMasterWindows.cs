/*
 * Gives the stock operation and tracking editor windows a shared lifecycle through
 * StockWindowBehavior: load the view model once the window is loaded, refuse to close while busy,
 * and ask before discarding unsaved edits. The view model is read from DataContext at each call,
 * so it may be set after construction. Each window follows the model's CloseRequested event,
 * moving the subscription when DataContext changes and dropping it on close.
 */
using System.Windows;
using Almefen.Desktop.Resources;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views;

public partial class StockOperationWindow : Window
{
    public StockOperationWindow()
    {
        InitializeComponent();
        StockWindowBehavior.Attach(this,
            async () => { if (DataContext is StockOperationViewModel model) await model.LoadAsync(); },
            () => DataContext is StockOperationViewModel { IsBusy: true, WasSaved: false },
            () => DataContext is StockOperationViewModel { IsDirty: true });
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is StockOperationViewModel old) old.CloseRequested -= CloseEditor;
            if (e.NewValue is StockOperationViewModel model) model.CloseRequested += CloseEditor;
        };
        Closed += (_, __) => { if (DataContext is StockOperationViewModel model) model.CloseRequested -= CloseEditor; };
    }

    private void CloseEditor(object? sender, EventArgs args) => Close();
}

public partial class StockTrackingWindow : Window
{
    public StockTrackingWindow()
    {
        InitializeComponent();
        StockWindowBehavior.Attach(this,
            async () => { if (DataContext is StockTrackingEditorViewModel model) await model.LoadAsync(); },
            () => DataContext is StockTrackingEditorViewModel { IsBusy: true, WasSaved: false },
            () => DataContext is StockTrackingEditorViewModel { IsDirty: true });
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is StockTrackingEditorViewModel old) old.CloseRequested -= CloseEditor;
            if (e.NewValue is StockTrackingEditorViewModel model) model.CloseRequested += CloseEditor;
        };
        Closed += (_, __) => { if (DataContext is StockTrackingEditorViewModel model) model.CloseRequested -= CloseEditor; };
    }

    private void CloseEditor(object? sender, EventArgs args) => Close();
}

internal static class StockWindowBehavior
{
    /// <summary>
    /// load runs on each Loaded event; busy and dirty are evaluated at every close attempt.
    /// </summary>
    public static void Attach(Window window, Func<Task> load, Func<bool> busy, Func<bool> dirty)
    {
        window.Loaded += async (_, __) => await load();
        window.Closing += (_, e) =>
        {
            if (busy())
            {
                e.Cancel = true;
                return;
            }
            // In diagnostic mode the unsaved-changes prompt is skipped; any answer but Yes keeps
            // the window open.
            if (!((App)System.Windows.Application.Current).IsDiagnostic && dirty()
                && System.Windows.MessageBox.Show(Text.Get("CatalogCloseWarning"),
                    Text.Get("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                    != MessageBoxResult.Yes)
                e.Cancel = true;
        };
    }
}
