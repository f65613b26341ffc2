using Almefen.Application.Contracts;
using Almefen.Domain.Entities;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views
{
    /// <summary>
    /// Opens the partner form modally over the main window, with a fresh view model for each call.
    /// </summary>
    public sealed class PartnerDialogs : IPartnerDialogs
    {
        private readonly IPartnerRepository repository;
        private readonly ICompanyRepository company;
        private readonly IAppLogger logger;

        public PartnerDialogs(IPartnerRepository repository, ICompanyRepository company, IAppLogger logger)
        {
            this.repository = repository;
            this.company = company;
            this.logger = logger;
        }

        /// <summary>True only when the view model reports a save; closing without saving returns false.</summary>
        public bool Edit(PartnerKind kind, long? id)
        {
            var model = new PartnerEditorViewModel(kind, id, repository, company, logger);
            new PartnerWindow { Owner = System.Windows.Application.Current.MainWindow, DataContext = model }.ShowDialog();
            return model.WasSaved;
        }
    }
}
