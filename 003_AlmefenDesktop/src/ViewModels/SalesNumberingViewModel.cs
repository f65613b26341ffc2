/*
 * Edits the prefix and padding width of each sales numbering kind, loading rows and users together
 * off the UI thread. Edits are compared with a snapshot taken whenever a row is copied into the
 * fields. While they differ, switching rows and reloading are refused. Saving validates the input,
 * writes it with the chosen user's id, then reloads while keeping the same kind and user selected.
 */
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Almefen.Desktop.ViewModels;

public sealed class SalesNumberingViewModel : SalesPageBase
{
    /// <summary>
    /// Stays false until a reload succeeds, which keeps IsDirty false while the first load fills in
    /// the selection.
    /// </summary>
    private bool ready;
    private string baseline;
    private SalesNumberingDisplay selected;
    public ObservableCollection<SalesNumberingDisplay> Rows { get; } = new();
    /// <summary>
    /// A refused change re-raises the notification so a bound list returns to the old row. An
    /// accepted change copies the row into the edit fields.
    /// </summary>
    public SalesNumberingDisplay Selected { get => selected; set { if (IsDirty && value != selected) { Status = Text.Get("InventorySaveOrCancel"); RaisePropertyChanged(nameof(Selected)); return; } if (SetProperty(ref selected, value)) LoadSelection(); } }
    public string Prefix { get; set; } = "";
    public string Padding { get; set; } = "5";
    public System.Collections.Generic.IReadOnlyList<StockChoice> Users { get; private set; }
    public StockChoice SelectedUser { get; set; }
    /// <summary>
    /// Prefix "INV" with padding "5" gives "INV|5", which is compared with baseline.
    /// </summary>
    private string Snapshot() => Prefix + "|" + Padding;
    public bool IsDirty => ready && Selected != null && baseline != Snapshot();
    public ICommand SaveCommand { get; }
    public ICommand ResetCommand { get; }
    public SalesNumberingViewModel(NavigationRoute route, ISalesRepository sales, IStockRepository stock, IAppLogger logger)
        : base(route, sales, stock, logger) { SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => IsEditable && Selected != null); ResetCommand = new RelayCommand(_ => LoadSelection(), _ => IsEditable); }

    private void LoadSelection()
    {
        // With no row selected, the fields fall back to an empty prefix and width 5, and the
        // baseline is reset so they count as unchanged.
        Prefix = Selected?.Prefix ?? ""; int value = Selected?.Padding ?? 5; Padding = value.ToString(CultureInfo.InvariantCulture); baseline = Snapshot(); RaisePropertyChanged(nameof(Prefix)); RaisePropertyChanged(nameof(Padding));
    }

    public override async Task ReloadAsync()
    {
        if (IsBusy || IsDirty) return;
        IsBusy = true;
        SalesKind? kind = Selected?.Kind;
        long? user = SelectedUser?.Id;
        try
        {
            var loaded = await Task.Run(() => (Sales.Numbering(), Stock.Options()));
            Rows.Clear(); foreach (var item in loaded.Item1) Rows.Add(new SalesNumberingDisplay { Kind = item.Kind, Prefix = item.Prefix, Padding = item.Padding });
            Users = loaded.Item2.Users; RaisePropertyChanged(nameof(Users));
            SelectedUser = Users.FirstOrDefault(u => u.Id == user);
            RaisePropertyChanged(nameof(SelectedUser));
            // Rows are new objects after every load, so the setter always refreshes the fields.
            // The previous kind is kept if it is still present, otherwise the first row is used.
            Selected = Rows.FirstOrDefault(r => r.Kind == kind) ?? Rows.FirstOrDefault();
            ready = true;
        }
        catch (System.Exception failure) { Status = CatalogUi.Failure(Logger, failure); }
        finally { IsBusy = false; }
    }

    public async Task<bool> SaveAsync()
    {
        if (!IsEditable || Selected == null) return false;
        IsBusy = true;
        try
        {
            if (SelectedUser == null) throw new System.ArgumentException("StockUserRequired");
            // NumberStyles.None accepts digits only, so "05" passes while "-1" or " 5" fail.
            if (!int.TryParse(Padding, NumberStyles.None, CultureInfo.InvariantCulture, out int digits)) throw new System.ArgumentException("SalesNumberingInvalid");
            var value = new SalesNumbering { Kind = Selected.Kind, Prefix = Prefix, Padding = digits };
            await Task.Run(() => Sales.SaveNumbering(value, SelectedUser.Id));
            // The baseline is reset and IsBusy cleared first, because ReloadAsync returns early
            // while dirty or busy. The saved status is set after the reload.
            baseline = Snapshot(); IsBusy = false; await ReloadAsync(); Status = Text.Get("CatalogSaved"); return true;
        }
        catch (System.Exception failure) { Status = CatalogUi.Failure(Logger, failure); return false; }
        finally { IsBusy = false; }
    }
}
