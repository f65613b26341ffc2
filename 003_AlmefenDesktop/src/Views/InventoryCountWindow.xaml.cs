using System.Windows;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views;

/// <summary>The counting sheet of one inventory session; it loads on show and guards closing like the stock windows.</summary>
public partial class InventoryCountWindow : Window
{
    public InventoryCountWindow()
    {
        InitializeComponent();
        StockWindowBehavior.Attach(this,
            async () => { if (DataContext is InventoryCountViewModel model) await model.LoadAsync(); },
            () => DataContext is InventoryCountViewModel { IsBusy: true },
            () => DataContext is InventoryCountViewModel { IsDirty: true });
    }
}
