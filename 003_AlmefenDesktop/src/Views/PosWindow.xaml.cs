using System.Windows;
using System.Windows.Threading;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views;

/// <summary>
/// Point-of-sale form: the editor's document on the right and product cards on the left. The cards
/// are the products found by an empty search once the document has loaded.
/// </summary>
public partial class PosWindow : Window
{
    public PosWindow(SalesEditorViewModel model, string workspace)
    {
        InitializeComponent();
        DataContext = model;
        StockWindowBehavior.Attach(this, async () => { await model.LoadAsync(); await model.SearchAsync(); },
            () => model.IsBusy || model.Lines.AnyBusy(), () => model.IsDirty);
        model.SearchFocusRequested += (_, __) => Dispatcher.BeginInvoke(() => { if (IsVisible) { ProductSearch.Focus(); ProductSearch.SelectAll(); } }, DispatcherPriority.ApplicationIdle);
    }
}
