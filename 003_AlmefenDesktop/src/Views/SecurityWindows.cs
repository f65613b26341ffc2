/*
 * Two dialogs built entirely in code over ISecurityService. LoginWindow closes with a true dialog
 * result once Login returns true. PasswordWindow checks that the new password matches its
 * confirmation before calling ChangePassword. Both copy the control values on the UI thread and
 * run the service call with Task.Run. On failure they log the exception and show a fixed message
 * instead of the exception text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Almefen.Application.Contracts;

namespace Almefen.Desktop.Views;

/// <summary>
/// Sign-in window: the dialog result is true once the security service accepted the account.
/// A refused sign-in leaves the window open with a message; the lockout is the service's.
/// </summary>
public sealed class LoginWindow : Window
{
    private readonly ISecurityService security;
    private readonly IAppLogger logger;
    private readonly TextBox username = new TextBox();
    private readonly PasswordBox password = new PasswordBox();
    private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// IsDefault makes the Enter key press this button.
    /// </summary>
    private readonly Button submit = new Button { Content = "Se connecter", IsDefault = true, Margin = new Thickness(0, 12, 0, 0) };

    public LoginWindow(ISecurityService security, IAppLogger logger)
    {
        this.security = security ?? throw new ArgumentNullException(nameof(security));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        Title = "Almefen"; Width = 380; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new StackPanel { Margin = new Thickness(16), Children = { new TextBlock { Text = "Identifiant" }, username, new TextBlock { Text = "Mot de passe" }, password, status, submit } };
        // Setting DialogResult to true closes a window opened with ShowDialog. A false result
        // keeps the window open.
        submit.Click += async (_, __) => { if (await AuthenticateAsync()) DialogResult = true; };
        Loaded += (_, __) => username.Focus();
    }

    /// <summary>
    /// With AuthenticateAsync, this lets code sign in without user clicks.
    /// </summary>
    public void SetCredentials(string user, string secret) { username.Text = user; password.Password = secret; }

    public async Task<bool> AuthenticateAsync()
    {
        // The values are copied first because WPF controls can only be read on their own thread,
        // not inside Task.Run.
        string user = username.Text, secret = password.Password;
        // The button stays disabled until the finally block runs on every path, so a second click
        // cannot start a second Login.
        submit.IsEnabled = false;
        try
        {
            if (await Task.Run(() => security.Login(user, secret))) return true;
            status.Text = "Identifiant ou mot de passe incorrect.";
            // Only the password is cleared; the user name stays for a retry.
            password.Clear();
            return false;
        }
        catch (Exception ex)
        {
            logger.Error("Login failed.", ex);
            status.Text = "Connexion impossible.";
            return false;
        }
        finally { submit.IsEnabled = true; }
    }
}

/// <summary>Changes the signed-in user's password; the old one is checked by the security service.</summary>
public sealed class PasswordWindow : Window
{
    public PasswordWindow(ISecurityService security, IAppLogger logger)
    {
        var current = new PasswordBox(); var next = new PasswordBox(); var confirm = new PasswordBox();
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var save = new Button { Content = "Enregistrer", IsDefault = true, Margin = new Thickness(0, 12, 0, 0) };
        Title = "Mot de passe"; Width = 380; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new StackPanel { Margin = new Thickness(16), Children = { new TextBlock { Text = "Mot de passe actuel" }, current,
            new TextBlock { Text = "Nouveau mot de passe" }, next, new TextBlock { Text = "Confirmation" }, confirm, status, save } };
        save.Click += async (_, __) =>
        {
            // A mismatch stops here without calling the service.
            if (next.Password != confirm.Password) { status.Text = "La confirmation ne correspond pas."; return; }
            string old = current.Password, value = next.Password;
            // DialogResult is set only when ChangePassword returns without throwing.
            try { await Task.Run(() => security.ChangePassword(old, value)); DialogResult = true; }
            catch (Exception ex) { logger.Error("Password change failed.", ex); status.Text = "Le mot de passe n'a pas été changé."; }
        };
    }
}
