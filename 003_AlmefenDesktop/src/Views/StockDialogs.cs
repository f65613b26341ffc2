/*
 * Opens the stock windows as modal dialogs owned by the main window, each with a view model built
 * on the shared repository and logger; stock operations and tracking edits return whether the
 * model saved.
 */
using System.Windows;
using Almefen.Application.Contracts;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views;

internal sealed class StockDialogs : IStockDialogs
{
    private readonly IStockRepository repository;
    private readonly IAppLogger logger;

    public StockDialogs(IStockRepository repository, IAppLogger logger)
    {
        this.repository = repository;
        this.logger = logger;
    }

    public bool Operate(bool transfer)
    {
        var model = new StockOperationViewModel(transfer, repository, logger);
        new StockOperationWindow { Owner = System.Windows.Application.Current.MainWindow, DataContext = model }.ShowDialog();
        return model.WasSaved;
    }

    /// <summary>
    /// Inventory counting returns nothing, so callers cannot tell whether a count was saved.
    /// </summary>
    public void Inventory(long id)
        => new InventoryCountWindow { Owner = System.Windows.Application.Current.MainWindow, DataContext = new InventoryCountViewModel(id, repository, logger) }.ShowDialog();

    public bool Tracking(bool serial, long variantId, long? id)
    {
        var model = new StockTrackingEditorViewModel(serial, variantId, id, repository, logger);
        new StockTrackingWindow { Owner = System.Windows.Application.Current.MainWindow, DataContext = model }.ShowDialog();
        // Read after ShowDialog returns, so it covers everything saved before the window closed.
        return model.WasSaved;
    }
}
