/*
 * Hosts the sales editor. It closes only when neither the model nor any line is busy, and confirms
 * unsaved changes first. Focus moves to the product search when the model asks or a point-of-sale
 * session opens.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views;

public partial class SalesEditorWindow : Window
{
    public SalesEditorWindow(SalesEditorViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        StockWindowBehavior.Attach(this, model.LoadAsync,
            () => model.IsBusy || model.Lines.AnyBusy(), () => model.IsDirty);
        // Deferred to idle priority so focus lands after pending layout, and skipped once the
        // window is hidden.
        model.SearchFocusRequested += (_, __) => Dispatcher.BeginInvoke(() =>
        {
            if (IsVisible)
            {
                ProductSearch.Focus();
                ProductSearch.SelectAll();
            }
        }, DispatcherPriority.ApplicationIdle);
        Loaded += (_, __) =>
        {
            if (model.IsPos) ProductSearch.Focus();
        };
    }
}

internal static class SalesWindowRows
{
    public static bool AnyBusy(this IEnumerable<SalesLineViewModel> lines)
        => lines.Any(l => l.IsBusy || l.Tracking.IsBusy);
}
