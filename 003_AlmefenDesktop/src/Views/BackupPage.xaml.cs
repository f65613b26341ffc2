/*
 * Code-behind for the backup page that connects a password box to the page's view model. On Loaded
 * it subscribes to the view model's property changes, and on Unloaded it unsubscribes and blanks
 * the password on both sides. Keystrokes are copied into the model, and the box is emptied
 * whenever the model's password becomes empty.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views
{
    public partial class BackupPage : UserControl
    {
        /// <summary>
        /// Set only between Loaded and Unloaded; null outside that span or when DataContext is not
        /// a BackupPageViewModel.
        /// </summary>
        private BackupPageViewModel model;

        public BackupPage()
        {
            InitializeComponent();
            Loaded += delegate
            {
                model = DataContext as BackupPageViewModel;
                if (model != null) model.PropertyChanged += Changed;
            };
            Unloaded += delegate
            {
                if (model != null)
                {
                    model.PropertyChanged -= Changed;
                    // Blanks the stored password so it does not outlive the page.
                    model.Password = "";
                }
                Secret.Clear();
                model = null;
            };
        }

        private void Changed(object sender, PropertyChangedEventArgs args)
        {
            // Clears the box when the model empties its password, so the two sides stay in step.
            if (args.PropertyName == "Password" && model.Password.Length == 0) Secret.Clear();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs args)
        {
            // Copies the PasswordBox text into the view model on every change.
            if (DataContext is BackupPageViewModel value) value.Password = Secret.Password;
        }
    }
}
