/*
 * Runs one of three security screens, chosen by the route id suffix: user accounts, roles with
 * their permissions, or the audit log. Each reload fetches one 25-row page through the security
 * service off the UI thread. Roles are filtered and paged locally, while users and audit rows are
 * paged by the service. Users and roles share one editor whose fields mark the page dirty through
 * Track. While the page is dirty, search, paging, new and edit are disabled and reloads are
 * skipped. Saving writes the entity, invalidates cached access checks, closes the editor and
 * reloads.
 */
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Security;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Almefen.Desktop.ViewModels;

/// <summary>
/// One checkbox or three-way row in the editor. A change to Selected or Mode calls Changed, which
/// the page wires to its dirty tracking.
/// </summary>
public sealed class SecurityChoice : ViewModelBase
{
    private bool selected; private int mode;
    public long Id { get; set; }
    public string Code { get; set; }
    public string Label { get; set; }
    public bool Selected { get => selected; set { if (SetProperty(ref selected, value)) Changed?.Invoke(); } }
    /// <summary>
    /// Mode indexes Modes: 0 is inherited, 1 is allowed and 2 is refused.
    /// </summary>
    public int Mode { get => mode; set { if (SetProperty(ref mode, value)) Changed?.Invoke(); } }
    public Action Changed { get; set; }
    public string[] Modes => new[] { Text.Get("SecurityInherited"), Text.Get("SecurityAllowed"), Text.Get("SecurityRefused") };
}

public sealed class SecurityPageViewModel : PageViewModel
{
    private readonly ISecurityService security;
    private readonly IAppLogger logger;
    /// <summary>
    /// page is the requested page, and shownPage is the last one loaded successfully, which is
    /// restored when a reload fails.
    /// </summary>
    private int page;
    private int shownPage = 1;
    private long total;
    private bool busy;
    private bool dirty;
    /// <summary>
    /// Set while the editor is being filled or cleared, so the property setters do not mark the
    /// page dirty.
    /// </summary>
    private bool loading;
    private string query = "";
    private string status;
    private string username;
    private string displayName;
    private string password;
    private string roleName;
    private bool active;
    private UserAccount edit;
    private RoleDefinition editRole;
    private AuditRecord selectedAudit;
    public bool CanManageEntities => !IsAudit;
    public bool IsUsers => Route.Id.EndsWith("users");
    public bool IsRoles => Route.Id.EndsWith("permissions");
    public bool IsAudit => Route.Id.EndsWith("audit");
    /// <summary>
    /// Requery is forced so command buttons re-evaluate CanExecute as soon as the busy state
    /// changes.
    /// </summary>
    public bool IsBusy { get => busy; private set { SetProperty(ref busy, value); RaisePropertyChanged(nameof(IsEditable)); CommandManager.InvalidateRequerySuggested(); } }
    public bool IsEditable => !busy;
    public bool IsDirty { get => dirty; private set { SetProperty(ref dirty, value); CommandManager.InvalidateRequerySuggested(); } }
    public bool HasEditor => edit != null || editRole != null;
    public string Query { get => query; set => SetProperty(ref query, value ?? ""); }
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public string Username { get => username; set { if (SetProperty(ref username, value)) Track(); } }
    public string DisplayName { get => displayName; set { if (SetProperty(ref displayName, value)) Track(); } }
    public bool IsActive { get => active; set { if (SetProperty(ref active, value)) Track(); } }
    public string NewPassword { get => password; set { if (SetProperty(ref password, value)) Track(); } }
    public string RoleName { get => roleName; set { if (SetProperty(ref roleName, value)) Track(); } }
    public string From { get; set; }
    public string Until { get; set; }
    public IReadOnlyList<UserAccount> Users { get; private set; }
    public IReadOnlyList<RoleDefinition> Roles { get; private set; }
    public IReadOnlyList<AuditRecord> AuditRows { get; private set; }
    public IReadOnlyList<SecurityChoice> RoleChoices { get; private set; }
    public IReadOnlyList<SecurityChoice> Rights { get; private set; }
    public UserAccount SelectedUser { get; set; }
    public RoleDefinition SelectedRole { get; set; }
    public AuditRecord SelectedAudit { get => selectedAudit; set => SetProperty(ref selectedAudit, value); }
    /// <summary>
    /// Empty when the current user holds the ViewPurchasePrice right; otherwise a hint text is
    /// shown.
    /// </summary>
    public string AuditPrivacyHint => SecurityAccess.Has("ViewPurchasePrice") ? "" : Text.Get("SecurityAuditHidden");
    public string PageLabel => Text.Get("ReportPage") + " " + page + " · " + total;
    public ICommand SearchCommand { get; }
    public ICommand PreviousCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    public SecurityPageViewModel(NavigationRoute route, ISecurityService security, IAppLogger logger) : base(route)
    {
        this.security = security; this.logger = logger; page = 1;
        SearchCommand = new RelayCommand(ExecuteSearch, CanSearch);
        PreviousCommand = new RelayCommand(ExecutePrevious, CanPrevious);
        NextCommand = new RelayCommand(ExecuteNext, CanNext);
        NewCommand = new RelayCommand(ExecuteNew, CanNew);
        EditCommand = new RelayCommand(ExecuteEdit, CanEdit);
        SaveCommand = new RelayCommand(ExecuteSave, CanSave);
        CancelCommand = new RelayCommand(ExecuteCancel, CanCancel);
    }

    /// <summary>
    /// Only user edits made while an editor is open count. Programmatic loads run with loading set.
    /// </summary>
    private void Track() { if (!loading && HasEditor) IsDirty = true; }

    public async Task ReloadAsync()
    {
        // Unsaved edits block reloading, so the lists under the editor stay as they are.
        if (busy || dirty) return;
        IsBusy = true;
        try
        {
            if (IsUsers)
            {
                var result = await Task.Run(() => security.Users(Query, new PageRequest(page, 25)));
                // Roles are fetched as well because the user editor builds its role checkboxes
                // from them.
                Users = result.Items; total = result.Total; Roles = await Task.Run(() => security.Roles());
            }
            else if (IsRoles)
            {
                // Roles are filtered with a case-insensitive substring match on the name, then
                // sliced. For example, page 2 takes items 25 to 49.
                var roles = (await Task.Run(() => security.Roles())).Where(r => r.Name.IndexOf(Query, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
                total = roles.Count; Roles = roles.Skip((page - 1) * 25).Take(25).ToArray();
            }
            else
            {
                // Both bounds must be in exact yyyy-MM-dd form. A missing or malformed bound fails
                // the reload before the service is called.
                if (!DateTime.TryParseExact(From, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from) ||
                    !DateTime.TryParseExact(Until, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var until)) throw new ArgumentException("SecurityFilterInvalid");
                var result = await Task.Run(() => security.Audit(new AuditFilter { From = from, Until = until, Query = Query }, new PageRequest(page, 25)));
                AuditRows = result.Items; total = result.Total;
            }
            // Reaching this point marks the requested page as shown and clears any earlier error
            // status.
            shownPage = page; Status = ""; RaisePropertyChanged(nameof(Users)); RaisePropertyChanged(nameof(Roles)); RaisePropertyChanged(nameof(AuditRows)); RaisePropertyChanged(nameof(PageLabel));
        }
        catch (Exception failure) { page = shownPage; Status = CatalogUi.Failure(logger, failure); }
        finally { IsBusy = false; }
    }

    private void Begin(UserAccount account, RoleDefinition role)
    {
        loading = true;
        try
        {
            if (IsUsers)
            {
                // A null account starts a new, empty user.
                edit = account ?? new UserAccount(); editRole = null;
                Username = edit.Username ?? ""; DisplayName = edit.DisplayName ?? ""; IsActive = edit.IsActive; NewPassword = "";
                RoleChoices = Roles.Select(r => new SecurityChoice { Id = r.Id, Label = r.Name, Selected = edit.RoleIds.Contains(r.Id), Changed = Track }).ToArray();
                // A stored override of true becomes Mode 1 and false becomes Mode 2. Codes without
                // an entry stay inherited at 0.
                Rights = PermissionCodes.All.Select(p => new SecurityChoice { Code = p, Label = Text.Get("Permission_" + p), Mode = edit.Overrides.TryGetValue(p, out bool allowed) ? (allowed ? 1 : 2) : 0, Changed = Track }).ToArray();
            }
            else
            {
                edit = null; editRole = role ?? new RoleDefinition(); RoleName = editRole.Name ?? "";
                Rights = PermissionCodes.All.Select(p => new SecurityChoice { Code = p, Label = Text.Get("Permission_" + p), Selected = editRole.Permissions.Contains(p), Changed = Track }).ToArray();
            }
            RaisePropertyChanged(nameof(RoleChoices)); RaisePropertyChanged(nameof(Rights)); RaisePropertyChanged(nameof(HasEditor));
            // A new entity is dirty at once so it can be saved unchanged, while an existing one
            // starts clean.
            IsDirty = account == null && role == null;
        }
        finally { loading = false; }
    }
    /// <summary>
    /// Closing the editor discards unsaved field values and clears the password without marking the
    /// page dirty.
    /// </summary>
    private void Clear() { loading = true; edit = null; editRole = null; NewPassword = ""; IsDirty = false; loading = false; RaisePropertyChanged(nameof(HasEditor)); }

    public async Task<bool> SaveAsync()
    {
        if (busy || !HasEditor) return false;
        // The finally block clears the password whether the save succeeds or fails. It reloads
        // only when the editor is no longer dirty, that is after a successful save, and it
        // restores the save status if the reload clears it.
        IsBusy = true;
        try
        {
            if (IsUsers)
            {
                // Only non-inherited rows become overrides, with Mode 1 stored as true and Mode 2
                // as false.
                var value = new UserAccount { Id = edit.Id, Revision = edit.Revision, Username = Username, DisplayName = DisplayName, IsActive = IsActive, RoleIds = RoleChoices.Where(r => r.Selected).Select(r => r.Id).ToArray(), Overrides = Rights.Where(r => r.Mode != 0).ToDictionary(r => r.Code, r => r.Mode == 1) };
                // The password is passed through a local copy, which is nulled after the call.
                string secret = NewPassword; await Task.Run(() => security.SaveUser(value, secret)); secret = null;
            }
            else
            {
                var value = new RoleDefinition { Id = editRole.Id, Revision = editRole.Revision, Name = RoleName, Permissions = Rights.Where(r => r.Selected).Select(r => r.Code).ToArray() };
                await Task.Run(() => security.SaveRole(value));
            }
            // Cached access checks are invalidated so they are recomputed against the rights just
            // written.
            SecurityAccess.Invalidate(); Clear(); Status = Text.Get("SecuritySaved"); return true;
        }
        catch (Exception failure) { Status = CatalogUi.Failure(logger, failure); return false; }
        finally { loading = true; NewPassword = ""; loading = false; IsBusy = false; if (!dirty) { string shown = Status; await ReloadAsync(); if (string.IsNullOrEmpty(Status)) Status = shown; } }
    }

    private async void ExecuteSearch(object parameter) { page = 1; await ReloadAsync(); }
    private bool CanSearch(object parameter) => !busy && !dirty;
    private async void ExecutePrevious(object parameter) { page--; await ReloadAsync(); }
    private bool CanPrevious(object parameter) => !busy && !dirty && page > 1;
    private async void ExecuteNext(object parameter) { page++; await ReloadAsync(); }
    /// <summary>
    /// Computed in long. With page 2, a total of 60 gives 50 &lt; 60, so Next is enabled; with a
    /// total of 50 it is not.
    /// </summary>
    private bool CanNext(object parameter) => !busy && !dirty && page * 25L < total;
    private void ExecuteNew(object parameter) => Begin(null, null);
    private bool CanNew(object parameter) => !busy && !dirty && !IsAudit;
    private void ExecuteEdit(object parameter) => Begin(IsUsers ? SelectedUser : null, IsRoles ? SelectedRole : null);
    private bool CanEdit(object parameter) => !busy && !dirty && (IsUsers ? SelectedUser != null : SelectedRole != null);
    private async void ExecuteSave(object parameter) { await SaveAsync(); }
    private bool CanSave(object parameter) => !busy && dirty && HasEditor;
    private void ExecuteCancel(object parameter) => Clear();
    /// <summary>
    /// Cancel stays available while dirty, unlike the commands that open the editor.
    /// </summary>
    private bool CanCancel(object parameter) => !busy && HasEditor;
}
