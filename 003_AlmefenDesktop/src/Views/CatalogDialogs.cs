/*
 * Opens the catalog's modal dialogs: the product editor and the catalog import window. Each call
 * builds a fresh view model from the injected repositories, logger and workspace path. It shows
 * the window owned by the main window, waits for it to close, and then returns a flag the view
 * model set while the dialog was open.
 */
using System.Windows;
using Almefen.Application.Contracts;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views
{
    public sealed class CatalogDialogs : ICatalogDialogs
    {
        private readonly ICatalogRepository repository;
        private readonly ICatalogImportReader reader;
        private readonly ICompanyRepository company;
        private readonly IAppLogger logger;
        private readonly string workspace;

        public CatalogDialogs(ICatalogRepository repository, ICatalogImportReader reader, ICompanyRepository company,
                              IAppLogger logger, string workspace)
        {
            this.repository = repository;
            this.reader = reader;
            this.company = company;
            this.logger = logger;
            this.workspace = workspace;
        }

        /// <summary>
        /// Blocks until the editor closes; returns true only if the view model reports a save.
        /// </summary>
        public bool Edit(long? id)
        {
            var model = new ProductEditorViewModel(repository, company, logger, workspace, id);
            var window = new ProductWindow { Owner = System.Windows.Application.Current.MainWindow, DataContext = model };
            window.ShowDialog();
            return model.WasSaved;
        }

        /// <summary>
        /// Blocks until the import window closes; the result is the view model's Imported flag at
        /// that point.
        /// </summary>
        public bool Import()
        {
            var model = new CatalogImportViewModel(repository, reader, company, logger);
            var window = new CatalogImportWindow { Owner = System.Windows.Application.Current.MainWindow, DataContext = model };
            window.ShowDialog();
            return model.Imported;
        }
    }
}
