/*
 * Keeps the password box and the view model's NewPassword in step: typing copies the password into
 * the model, and when the model clears NewPassword the box is cleared too.
 */
using System.ComponentModel;
using System.Windows;
using Almefen.Desktop.Resources;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views;

public partial class SecurityPage : System.Windows.Controls.UserControl
{
    public SecurityPage()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is SecurityPageViewModel oldModel) oldModel.PropertyChanged -= Changed;
            if (e.NewValue is SecurityPageViewModel model) model.PropertyChanged += Changed;
            // A new model never inherits the previous model's typed password.
            AccountPassword.Clear();
        };
        Unloaded += (_, __) =>
        {
            if (DataContext is SecurityPageViewModel model) model.PropertyChanged -= Changed;
        };
        Loaded += (_, __) =>
        {
            if (DataContext is SecurityPageViewModel model)
            {
                // Removing before adding keeps a single subscription when Loaded fires again after
                // Unloaded.
                model.PropertyChanged -= Changed;
                model.PropertyChanged += Changed;
            }
        };
    }

    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SecurityPageViewModel.NewPassword)
            && ((SecurityPageViewModel)sender!).NewPassword.Length == 0) AccountPassword.Clear();
    }

    /// <summary>
    /// Wired to the PasswordBox, whose Password is copied into the model on each change.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SecurityPageViewModel model)
            model.NewPassword = AccountPassword.Password;
    }
}
