/*
 * Builds the payment dialog for a customer receivable or a supplier payable. The dialog hosts a
 * finance page view model for the matching navigation entry, placed in a scrolling content control
 * and styled from application resources. Loading is deferred to a delegate handed to
 * StockWindowBehavior.Attach: it reloads the model, fetches the invoice off the UI thread and
 * starts the payment. Load failures are logged and shown in a message box instead of propagating.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Resources;
using Almefen.Desktop.ViewModels;
using Almefen.Desktop.Navigation;

namespace Almefen.Desktop.Views
{
    public sealed class FinanceDialogs
    {
        private readonly IFinanceRepository repository;
        private readonly IAppLogger logger;
        public FinanceDialogs(IFinanceRepository repository, IAppLogger logger)
        {
            this.repository = repository;
            this.logger = logger;
        }
        /// <summary>
        /// Blocks until the payment window closes.
        /// </summary>
        public void Pay(FinanceSide side, long id) => CreatePaymentWindow(side, id).ShowDialog();
        /// <summary>
        /// Returns the window without showing it, so callers inside the assembly can show it
        /// themselves.
        /// </summary>
        internal Window CreatePaymentWindow(FinanceSide side, long id)
        {
            // The side picks which navigation entry the view model is built for.
            var model = new FinancePageViewModel(new NavigationCatalog().Find(side == FinanceSide.Customer ? "customers/receivables" : "suppliers/payables"), repository, logger);
            // Uses the last active application window as owner, or the main window if none is
            // active.
            var owner = System.Windows.Application.Current.Windows.Cast<Window>().LastOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;
            var window = new Window
            {
                Title = Text.Get("FinPay"),
                Width = 1140,
                Height = 820,
                MinWidth = 900,
                MinHeight = 650,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                DataContext = model
            };
            window.SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
            var root = new Grid { Margin = new Thickness(24) };
            root.SetResourceReference(Panel.BackgroundProperty, "Background");
            root.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new ContentControl { Content = model }
            });
            window.Content = root;
            StockWindowBehavior.Attach(window, async delegate
            {
                try
                {
                    await model.ReloadAsync();
                    // The repository call runs on a worker thread; the surrounding awaits resume
                    // on the UI thread.
                    var invoice = await Task.Run(() => repository.Invoice(side, id));
                    await model.BeginPaymentAsync(invoice);
                }
                catch (Exception e)
                {
                    logger.Error("Payment form loading failed.", e);
                    MessageBox.Show(CatalogUi.Message(e.Message), Text.Get("ApplicationName"));
                }
            }, () => model.IsBusy, () => model.IsDirty);
            return window;
        }
    }
}
