/*
 * Shows products 25 to a page, with the repository searching and paging by query, category and the
 * archived flag. Each ReloadAsync also rebuilds the category filter list and the unit codes shown
 * in the rows. When a requested page comes back empty, it falls back to the last page. New, Edit
 * and Import open dialogs and reload only when the dialog reports a change. The archive toggle
 * re-reads the product and refuses to save if its revision has moved.
 */
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Almefen.Desktop.ViewModels;

/// <summary>The paged product list, filters and archive command.</summary>
public sealed class ProductCatalogPageViewModel : PageViewModel {
    private readonly Application.Contracts.ICatalogRepository repository;
    private readonly Application.Contracts.IAppLogger logger;
    private readonly ICatalogDialogs dialogs;
    private string status = "";
    private bool busy;
    public ObservableCollection<ProductListRow> Rows { get; } = [];
    public ObservableCollection<CatalogLookup> Categories { get; } = [];
    public ProductListRow? Selected { get; set; }
    public string Query { get; set; } = "";
    public CatalogLookup? SelectedCategory { get; set; }
    public bool IncludeArchived { get; set; }
    public int PageNumber { get; private set; } = 1;
    public long Total { get; private set; }
    /// <summary>
    /// Ceiling division by 25 with a floor of one: a Total of 51 gives 3 pages, and a Total of 0
    /// still gives 1.
    /// </summary>
    public string PageLabel => string.Format(Text.Get("CatalogPageLabel"), PageNumber, Math.Max(1, (Total + 24) / 25), Total);
    public bool IsBusy {
        get => busy;
        private set {
            SetProperty(ref busy, value);
            RaisePropertyChanged(nameof(IsEditable));
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool IsEditable => !IsBusy;
    public string Status {
        get => status;
        private set => SetProperty(ref status, value);
    }
    public ICommand SearchCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand PreviousCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand ArchiveCommand { get; }
    public ICommand ImportCommand { get; }
    public ProductCatalogPageViewModel(NavigationRoute route, Application.Contracts.ICatalogRepository repository, Application.Contracts.IAppLogger logger,
        ICatalogDialogs dialogs) : base(route) {
        this.repository = repository;
        this.logger = logger;
        this.dialogs = dialogs;
        SearchCommand = new RelayCommand(async _ => {
            PageNumber = 1;
            await ReloadAsync();
        }, _ => !IsBusy);
        NextCommand = new RelayCommand(async _ => {
            PageNumber++;
            await ReloadAsync();
        }, _ => !IsBusy && (PageNumber * 25L) < Total);
        PreviousCommand = new RelayCommand(async _ => {
            PageNumber--;
            await ReloadAsync();
        }, _ => !IsBusy && PageNumber > 1);
        NewCommand = new RelayCommand(async _ => {
            // Passing null asks the dialog for a new product; the list reloads only when the
            // dialog returns true.
            if (dialogs.Edit(null)) await ReloadAsync();
        }, _ => !IsBusy);
        EditCommand = new RelayCommand(async _ => {
            if (dialogs.Edit(Selected!.Product.Id)) await ReloadAsync();
        }, _ => !IsBusy && Selected is not null);
        ImportCommand = new RelayCommand(async _ => {
            if (dialogs.Import()) {
                // An import can change which products match, so the list returns to its first
                // page.
                PageNumber = 1;
                await ReloadAsync();
            }
        }, _ => !IsBusy);
        ArchiveCommand = new RelayCommand(async _ => await ToggleArchiveAsync(),
            _ => !IsBusy && Selected is not null);
    }
    public async Task ReloadAsync() {
        if (IsBusy) return;
        IsBusy = true;
        Status = "";
        // The "all categories" placeholder has no positive id, so choosing it means no category
        // filter.
        var filter = new CatalogFilter { Query = Query, IncludeArchived = IncludeArchived, CategoryId = SelectedCategory?.Id > 0 ? SelectedCategory.Id : null };
        try {
            // The search and both lookup reads run off the UI thread and come back as one tuple.
            var (loaded, cats, units) = await Task.Run(() => (repository.Search(filter, new PageRequest(PageNumber, 25)),
                repository.Lookups(CatalogLookupKind.Category, true), repository.Lookups(CatalogLookupKind.Unit, true)));
            Total = loaded.Total;
            // A page past the end is replaced by the last page and everything is queried again.
            // For example, page 3 after the total falls to 30 becomes (30 + 24) / 25 = 2.
            if (PageNumber > 1 && loaded.Items.Count == 0) {
                PageNumber = (int)Math.Max(1, (Total + 24) / 25);
                (loaded, cats, units) = await Task.Run(() => (repository.Search(filter, new PageRequest(PageNumber, 25)),
                    repository.Lookups(CatalogLookupKind.Category, true), repository.Lookups(CatalogLookupKind.Unit, true)));
            }
            Rows.Clear();
            foreach (var product in loaded.Items)
                Rows.Add(new ProductListRow { Product = product, Unit = units.FirstOrDefault(u => u.Id == product.UnitId)?.Code });
            var categoryId = SelectedCategory?.Id;
            Categories.Clear();
            Categories.Add(new CatalogLookup { Name = Text.Get("CatalogAllCategories") });
            foreach (var category in cats) Categories.Add(category);
            // Restores the previously chosen category by id after the rebuild, or falls back to
            // the "all" entry at index 0.
            SelectedCategory = Categories.FirstOrDefault(c => c.Id == categoryId) ?? Categories[0];
            // The rows were replaced, so the old selection no longer refers to a shown row.
            Selected = null;
            RaisePropertyChanged(nameof(Selected));
            RaisePropertyChanged(nameof(SelectedCategory));
            RaisePropertyChanged(nameof(PageLabel));
            if (Total == 0) Status = Text.Get("CatalogEmpty");
        } catch (Exception exception) {
            Status = CatalogUi.Failure(logger, exception);
        } finally {
            IsBusy = false;
        }
    }
    public async Task<bool> ToggleArchiveAsync() {
        if (Selected is null || IsBusy) return false;
        var product = Selected.Product;
        IsBusy = true;
        try {
            await Task.Run(() => {
                var fresh = repository.Get(product.Id);
                // A product that is missing or changed since it was listed raises the
                // "CatalogConflict" code, which CatalogUi.Failure turns into a localized message.
                if (fresh is null || fresh.Product.Revision != product.Revision)
                    throw new InvalidOperationException("CatalogConflict");
                fresh.Product.IsArchived = !fresh.Product.IsArchived;
                repository.Save(fresh);
            });
            // Cleared before the reload, which would otherwise return at once while busy.
            IsBusy = false;
            await ReloadAsync();
            return true;
        } catch (Exception exception) {
            Status = CatalogUi.Failure(logger, exception);
            return false;
        } finally {
            IsBusy = false;
        }
    }
}
