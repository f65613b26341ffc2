/*
 * Code-behind for the catalog import window. It blocks closing while the view model is busy, and
 * it lets the user pick a CSV or XLSX file that is handed to the view model's asynchronous load.
 */
using System.ComponentModel;
using System.Windows;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views
{
    public partial class CatalogImportWindow : Window
    {
        public CatalogImportWindow()
        {
            InitializeComponent();
            Closing += delegate(object sender, CancelEventArgs e)
            {
                // Cancels the close while an import is in progress.
                if (DataContext is CatalogImportViewModel value && value.IsBusy) e.Cancel = true;
            };
        }

        private void CloseWindow(object sender, RoutedEventArgs args) { Close(); }

        private async void ChooseSheet(object sender, RoutedEventArgs args)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "CSV, XLSX|*.csv;*.xlsx" };
            // Loads only when the dialog is confirmed and the DataContext is the import view
            // model; the await keeps the UI thread free.
            if (dialog.ShowDialog(this) == true && DataContext is CatalogImportViewModel value) await value.LoadAsync(dialog.FileName);
        }
    }
}
