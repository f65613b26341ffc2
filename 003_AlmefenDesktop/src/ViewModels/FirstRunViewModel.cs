/*
 * Drives a five-step setup wizard (Step 0 to 4) on top of a CompanyEditorViewModel. Next moves
 * forward, but it refuses to leave step 1 unless the editor's company information is valid and
 * refuses to leave step 3 unless the account fields are valid. Finish works only at step 4. It
 * checks the account again, builds an InitialCompanySetup and saves it through the editor. On
 * success it clears the passwords, sets Completed and raises CompletionRequested. Every command is
 * disabled while the editor is busy.
 */
namespace Almefen.Desktop.ViewModels;

using Almefen.Desktop.Commands;
using Almefen.Desktop.Resources;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

public sealed class FirstRunViewModel : ViewModelBase
{
    public CompanyEditorViewModel Editor { get; }
    public string Title => Text.Get("SetupTitle");
    public string Welcome => Text.Get("SetupWelcome");
    public string WelcomeDescription => Text.Get("SetupWelcomeDescription");
    public string NextLabel => Text.Get("SetupNext"); public string BackLabel => Text.Get("SetupBack"); public string FinishLabel => Text.Get("SetupFinish");
    /// <summary>
    /// The label is one-based, so Step 0 fills the format with 1 and Step 4 with 5.
    /// </summary>
    public string StepLabel => string.Format(Text.Get("SetupStep"), Step + 1);
    public string ActivityHint => Text.Get("SetupActivityHint");
    public string AccountTitle => Text.Get("SetupAccountTitle"); public string AccountHint => Text.Get("SetupAccountHint");
    public string UsernameLabel => Text.Get("SetupUsername"); public string DisplayNameLabel => Text.Get("SetupDisplayName");
    public string PasswordLabel => Text.Get("SetupPassword"); public string ConfirmationLabel => Text.Get("SetupConfirmation");
    public string BackupTitle => Text.Get("SetupBackupTitle"); public string BackupHint => Text.Get("SetupBackupHint");
    public string ChooseDirectoryLabel => Text.Get("SetupChooseDirectory"); public string ClearDirectoryLabel => Text.Get("SetupClearDirectory");
    private string username = ""; private string displayName = ""; private string password = ""; private string confirmation = ""; private string backupDirectory = "";
    public string Username { get => username; set { if (SetProperty(ref username, value)) Error = ""; } }
    public string DisplayName { get => displayName; set { if (SetProperty(ref displayName, value)) Error = ""; } }
    /// <summary>
    /// Password and Confirmation can only be read inside this class and raise no change
    /// notification; setting either one still clears Error.
    /// </summary>
    public string Password { private get => password; set { password = value; Error = ""; } }
    public string Confirmation { private get => confirmation; set { confirmation = value; Error = ""; } }
    public string BackupDirectory { get => backupDirectory; private set => SetProperty(ref backupDirectory, value); }
    private string error = ""; public string Error { get => error; private set => SetProperty(ref error, value); }
    public ICommand ChooseDirectoryCommand { get; }
    public ICommand ClearDirectoryCommand { get; }
    /// <summary>
    /// Besides notifying Step and StepLabel, the setter makes WPF requery CanExecute, so the
    /// enabled state of Next, Back and Finish follows the new step at once.
    /// </summary>
    private int step; public int Step { get => step; private set { SetProperty(ref step, value); RaisePropertyChanged(nameof(StepLabel)); CommandManager.InvalidateRequerySuggested(); } }
    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand FinishCommand { get; }
    public bool Completed { get; private set; }
    public event EventHandler? CompletionRequested;
    /// <summary>
    /// Next clears the old error first and only then validates. Next is available below step 4,
    /// Back above step 0, and Finish only at step 4.
    /// </summary>
    public FirstRunViewModel(CompanyEditorViewModel editor)
    { Editor = editor; NextCommand = new RelayCommand(_ => { Error = ""; if (Step == 1 && !Editor.ValidateInformation()) return; if (Step == 3 && !ValidateAccount()) return; Step++; }, _ => Step < 4 && !Editor.IsBusy); BackCommand = new RelayCommand(_ => Step--, _ => Step > 0 && !Editor.IsBusy); FinishCommand = new RelayCommand(async _ => await CompleteAsync(), _ => Step == 4 && !Editor.IsBusy);
      // If the folder dialog is cancelled, the current BackupDirectory is left unchanged.
      ChooseDirectoryCommand = new RelayCommand(_ => { using var d = new System.Windows.Forms.FolderBrowserDialog { Description = Text.Get("SetupChooseDirectory") }; if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) BackupDirectory = d.SelectedPath; }, _ => !Editor.IsBusy);
      // An empty directory means no backup directory; CompleteAsync sends it as null.
      ClearDirectoryCommand = new RelayCommand(_ => BackupDirectory = "", _ => !Editor.IsBusy); }
    /// <summary>
    /// Allows 3 to 64 ASCII letters, digits, underscores, dots or hyphens. For example, "a.b"
    /// passes, while "ab" and "jean dupont" fail.
    /// </summary>
    private const string UsernamePattern = "^[a-zA-Z0-9_.-]{3,64}$";
    /// <summary>
    /// The method stops at the first failing group and sets Error to that group's message. The
    /// username and display name are checked before the password, and a null Username is treated as
    /// empty.
    /// </summary>
    private bool ValidateAccount()
    { if (!Regex.IsMatch(Username ?? "", UsernamePattern) || string.IsNullOrWhiteSpace(DisplayName) || DisplayName.Length > 200) { Error = Text.Get("SetupAccountInvalid"); return false; }
      // The password must be 8 to 128 characters long and equal Confirmation exactly, since string
      // != is an ordinal, case-sensitive comparison.
      if (Password == null || Password.Length < 8 || Password.Length > 128 || Password != Confirmation) { Error = Text.Get("SetupPasswordInvalid"); return false; }
      return true; }
    /// <summary>
    /// It can be called directly and returns false without saving unless Step is 4 and the account
    /// is valid.
    /// </summary>
    public async Task<bool> CompleteAsync()
    { if (Step != 4 || !ValidateAccount()) return false; var request = new Almefen.Application.DTO.InitialCompanySetup { Username = Username, DisplayName = DisplayName, Password = Password, BackupDirectory = string.IsNullOrEmpty(BackupDirectory) ? null : BackupDirectory };
        // The finally block clears the password on the request whether SaveAsync returns true,
        // returns false or throws. Exceptions are not caught here and reach the caller.
        try
        { if (!await Editor.SaveAsync(request)) return false; Password = Confirmation = ""; Completed = true; CompletionRequested?.Invoke(this, EventArgs.Empty); return true; }
        finally { request.Password = null; } }
}
