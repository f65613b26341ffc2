/*
 * Binds a sales conversion model to its window and loads it when shown. Closing is blocked while
 * the model or any row's tracking is busy, and the window closes on the model's request.
 */
using System.Windows;
using System.Windows.Threading;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views;

public partial class SalesConversionWindow : Window
{
    public SalesConversionWindow(SalesConversionViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        StockWindowBehavior.Attach(this, model.LoadAsync,
            () => model.IsBusy || model.Rows.Any(r => r.Tracking.IsBusy), () => false);
        model.CloseRequested += (_, __) => Dispatcher.BeginInvoke(Close, DispatcherPriority.Normal);
    }
}
