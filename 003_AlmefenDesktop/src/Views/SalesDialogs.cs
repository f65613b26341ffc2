/*
 * Opens the modal sales windows: print preview, the document or point-of-sale editor, and
 * conversion between kinds. Each method builds a view model over the shared repositories and
 * logger, shows its window as an owned dialog, and returns the model's changed or saved flag. A
 * missing finance repository or printing service means no payment or print callback reaches the
 * editor. A disabled Pos feature passes a point-of-sale model to ProPreview.Protect.
 */
using System.Windows;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Security;
using Almefen.Desktop.ViewModels;
using Almefen.Domain.Enums;

namespace Almefen.Desktop.Views;

public sealed class SalesDialogs : ISalesDialogs
{
    private readonly FinanceDialogs? finance;
    private readonly IFeatureService? features;
    private readonly ISalesRepository sales;
    private readonly IStockRepository stock;
    private readonly IAppLogger logger;
    private readonly IPrintingService? printing;
    private readonly string? workspace;

    public SalesDialogs(ISalesRepository sales, IStockRepository stock, IAppLogger logger,
        IFinanceRepository? finance = null, IPrintingService? printing = null, string? workspace = null,
        IFeatureService? features = null)
    {
        this.features = features;
        this.printing = printing;
        this.workspace = workspace;
        this.finance = finance == null ? null : new FinanceDialogs(finance, logger);
        this.sales = sales;
        this.stock = stock;
        this.logger = logger;
    }

    public void Print(SalesKind kind, long id)
    {
        // Without a printing service no preview can be shown, so callers get an exception.
        if (printing == null) throw new InvalidOperationException("PrintUnavailable");
        // Prefers the active window as owner, so the preview stays above the dialog that asked for
        // it; falls back to the main window.
        var open = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? System.Windows.Application.Current.MainWindow;
        new CommercialPreviewWindow(sales, printing, kind, id, workspace, logger) { Owner = open }.ShowDialog();
    }

    public bool Edit(SalesKind kind, long? id, bool pos)
    {
        var model = new SalesEditorViewModel(kind, id, pos, sales, stock, logger,
            finance == null ? null : finance.Pay, printing == null ? null : Print);
        if (pos && features != null && !features.IsEnabled(Feature.Pos)) ProPreview.Protect(model);
        Window window = pos
            ? new PosWindow(model, workspace)
            : new SalesEditorWindow(model);
        window.Owner = System.Windows.Application.Current.MainWindow;
        window.ShowDialog();
        // ShowDialog blocks until the window closes, so WasChanged reflects the whole editing
        // session.
        return model.WasChanged;
    }

    public bool Convert(SalesKind source, long id, SalesKind target)
    {
        var model = new SalesConversionViewModel(source, id, target, sales, stock, logger);
        new SalesConversionWindow(model) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
        return model.WasSaved;
    }
}
