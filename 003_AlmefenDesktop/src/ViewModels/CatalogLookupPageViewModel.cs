/*
 * Edits one kind of catalog lookup. The repository's items are kept in memory, filtered by a text
 * query and shown 25 to a page. A separate Draft copy is edited and saved. SetDraft copies an item
 * into Draft and takes a JSON snapshot of the editable state, and IsDirty compares that snapshot
 * with the current one. IsBusy guards every repository call, and SaveAsync clears it before it
 * reloads.
 */
using Newtonsoft.Json;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Domain.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Almefen.Desktop.ViewModels;

/// <summary>
/// Pairs an attribute data type with a display name looked up under "AttributeType_" plus the enum
/// name, for example "AttributeType_Choice".
/// </summary>
public sealed class AttributeTypeChoice {
    public AttributeDataType Value { get; }
    public string Name => Text.Get("AttributeType_" + Value);
    public AttributeTypeChoice(AttributeDataType value) => Value = value;
}

/// <summary>One page of an editable lookup (category, unit, attribute), with
/// Add/Edit/Cancel/Save over the draft.</summary>
public sealed class CatalogLookupPageViewModel : PageViewModel, IInputValidationState {
    private readonly Application.Contracts.ICatalogRepository repository;
    private readonly Application.Contracts.IAppLogger logger;
    /// <summary>
    /// Every loaded lookup of this Kind; Rows holds only the current page of it.
    /// </summary>
    private List<CatalogLookup> all = [];
    private string? original;
    private string status = "";
    private bool hasInputErrors;
    private bool busy;
    public CatalogLookupKind Kind { get; }
    /// <summary>Units and attribute definitions carry a code.</summary>
    public bool HasCode => Kind == CatalogLookupKind.Unit || IsAttribute;
    public bool IsUnit => Kind == CatalogLookupKind.Unit;
    public bool IsCategory => Kind == CatalogLookupKind.Category;
    public bool IsAttribute => Kind == CatalogLookupKind.AttributeDefinition;
    public ObservableCollection<CatalogLookup> Rows { get; } = [];
    public ObservableCollection<CatalogLookup> Parents { get; } = [];
    public IReadOnlyList<AttributeTypeChoice> Types { get; } = Enum.GetValues(typeof(AttributeDataType))
        .Cast<AttributeDataType>().Select(t => new AttributeTypeChoice(t)).ToList().AsReadOnly();
    public CatalogLookup? Selected { get; set; }
    public CatalogLookup Draft { get; private set; } = null!;
    public CatalogLookup? SelectedParent { get; set; }
    public AttributeTypeChoice? SelectedType { get; set; }
    public string Choices { get; set; } = "";
    public string Query { get; set; } = "";
    public int PageNumber { get; private set; } = 1;
    /// <summary>
    /// The page count is a ceiling division by 25 with a floor of one: 51 matches give (51 + 24) /
    /// 25 = 3, and 0 matches still show page 1.
    /// </summary>
    public string PageLabel => string.Format(Text.Get("CatalogPageLabel"), PageNumber, Math.Max(1, (Filtered().Count + 24) / 25), Filtered().Count);
    /// <summary>
    /// Input errors count as dirty, so a draft with invalid fields blocks New and Edit and enables
    /// Cancel.
    /// </summary>
    public bool IsDirty => HasInputErrors || original != Snapshot();
    public bool HasInputErrors {
        get => hasInputErrors;
        set {
            SetProperty(ref hasInputErrors, value);
            // Setting the flag either way overwrites Status, so the error message goes away once
            // the errors do.
            Status = value ? Text.Get("CatalogInputErrors") : "";
            CommandManager.InvalidateRequerySuggested();
        }
    }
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
    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand PreviousCommand { get; }
    public CatalogLookupPageViewModel(NavigationRoute route, CatalogLookupKind kind, Application.Contracts.ICatalogRepository repository,
        Application.Contracts.IAppLogger logger) : base(route) {
        Kind = kind;
        this.repository = repository;
        this.logger = logger;
        SetDraft(new CatalogLookup());
        // New and Edit stay disabled while the draft differs from its snapshot, so unsaved edits
        // are never replaced silently.
        NewCommand = new RelayCommand(_ => SetDraft(new CatalogLookup()), _ => !IsBusy && !IsDirty);
        EditCommand = new RelayCommand(_ => SetDraft(Selected!), _ => !IsBusy && Selected is not null && !IsDirty);
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => !IsBusy && !HasInputErrors);
        // Cancel restores the loaded item with the draft's Id. When no loaded item has that Id, as
        // for an unsaved new entry, it starts a blank lookup.
        CancelCommand = new RelayCommand(_ => SetDraft(all.FirstOrDefault(i => i.Id == Draft.Id) ?? new CatalogLookup()), _ => !IsBusy && IsDirty);
        SearchCommand = new RelayCommand(_ => { PageNumber = 1; ShowPage(); }, _ => !IsBusy);
        // More pages exist while the rows up to this page are fewer than the matches: page 2 with
        // 51 matches gives 50 < 51.
        NextCommand = new RelayCommand(_ => { PageNumber++; ShowPage(); }, _ => !IsBusy && (PageNumber * 25) < Filtered().Count);
        PreviousCommand = new RelayCommand(_ => { PageNumber--; ShowPage(); }, _ => !IsBusy && PageNumber > 1);
    }
    /// <summary>
    /// Matches the trimmed query case-insensitively anywhere in name and code joined by a space,
    /// and a blank query keeps every item. The list is rebuilt on every call.
    /// </summary>
    private List<CatalogLookup> Filtered() => all.Where(i => string.IsNullOrWhiteSpace(Query) || (i.Name + " " + i.Code).IndexOf(Query.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
    private void ShowPage() {
        var filtered = Filtered();
        // Clamps the page to the last one that still exists when a narrower query or a reload
        // shrinks the list.
        PageNumber = Math.Min(PageNumber, Math.Max(1, (filtered.Count + 24) / 25));
        Rows.Clear();
        foreach (var item in filtered.Skip((PageNumber - 1) * 25).Take(25)) Rows.Add(item);
        RaisePropertyChanged(nameof(PageLabel));
    }
    /// <summary>
    /// Parent and type are captured by id and value and the choices text is included, so changing
    /// any selector marks the draft dirty.
    /// </summary>
    private string Snapshot() => JsonConvert.SerializeObject(new { Draft, P = SelectedParent?.Id ?? 0, T = SelectedType?.Value ?? 0, Choices });
    public void SetDraft(CatalogLookup item) {
        // Draft is a new object from a JSON round trip, so editing it leaves the listed row
        // unchanged.
        Draft = JsonConvert.DeserializeObject<CatalogLookup>(JsonConvert.SerializeObject(item))!;
        // Falls back to the first parent, which is the "none" entry once ReloadAsync has filled
        // the list.
        SelectedParent = Parents.FirstOrDefault(p => p.Id == Draft.ParentId) ?? Parents.FirstOrDefault();
        SelectedType = Types.First(t => t.Value == Draft.DataType);
        try {
            // Configuration holds a JSON string array shown as semicolon-joined text; unreadable
            // JSON shows as no choices.
            Choices = Draft.Configuration is null ? "" : string.Join(";", JsonConvert.DeserializeObject<string[]>(Draft.Configuration)!);
        } catch (JsonException) {
            Choices = "";
        }
        original = Snapshot();
        Status = "";
        foreach (var name in new[] { nameof(Draft), nameof(SelectedParent), nameof(SelectedType), nameof(Choices) }) RaisePropertyChanged(name);
    }
    public async Task ReloadAsync() {
        if (IsBusy) return;
        IsBusy = true;
        try {
            var loaded = await Task.Run(() => repository.Lookups(Kind, true));
            all = loaded.ToList();
            Parents.Clear();
            // The leading entry stands for no parent, and archived lookups are not offered as
            // parents.
            Parents.Add(new CatalogLookup { Name = Text.Get("CatalogNone") });
            foreach (var item in all.Where(i => !i.IsArchived)) Parents.Add(item);
            // A clean draft is reset from itself so SelectedParent resolves against the rebuilt
            // parent list. A dirty draft keeps the user's edits.
            if (!IsDirty) SetDraft(Draft);
            ShowPage();
        } catch (Exception exception) {
            Status = CatalogUi.Failure(logger, exception);
        } finally {
            IsBusy = false;
        }
    }
    public async Task<bool> SaveAsync() {
        if (IsBusy || HasInputErrors) return false;
        IsBusy = true;
        try {
            // Works on a copy, so a failed save leaves Draft and its selectors untouched.
            var item = JsonConvert.DeserializeObject<CatalogLookup>(JsonConvert.SerializeObject(Draft))!;
            // Only categories store a parent, and only when the chosen entry has a positive id.
            item.ParentId = IsCategory && SelectedParent?.Id > 0 ? SelectedParent.Id : null;
            item.DataType = SelectedType!.Value;
            // Choice attributes store the text as a trimmed JSON array, so "a; b" becomes
            // ["a","b"]. Every other case clears the configuration.
            item.Configuration = IsAttribute && item.DataType == AttributeDataType.Choice
                ? JsonConvert.SerializeObject((Choices ?? "").Split(';').Select(v => v.Trim()).ToArray())
                : null;
            var saved = await Task.Run(() => repository.SaveLookup(Kind, item));
            SetDraft(saved);
            // ReloadAsync returns at once while IsBusy is set, so the flag is cleared first.
            IsBusy = false;
            await ReloadAsync();
            // Set after the reload, because the reload's SetDraft clears Status.
            Status = Text.Get("CatalogSaved");
            return true;
        } catch (Exception exception) {
            Status = CatalogUi.Failure(logger, exception);
            return false;
        } finally {
            IsBusy = false;
        }
    }
}
