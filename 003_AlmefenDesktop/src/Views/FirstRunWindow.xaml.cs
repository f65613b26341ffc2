/*
 * Code-behind for the first-run window. It links the view model's completion event to closing the
 * window, and it moves that subscription whenever the DataContext changes. Closing is refused
 * while the editor is busy. After closing, the event is detached and both password fields are
 * wiped in the model and in the boxes. Password boxes push their text into the model on each
 * change.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views
{
    public partial class FirstRunWindow : Window
    {
        public FirstRunWindow()
        {
            InitializeComponent();
            DataContextChanged += delegate(object s, DependencyPropertyChangedEventArgs e)
            {
                // Detaches from the old model first so a replaced model cannot close this window.
                if (e.OldValue is FirstRunViewModel oldModel) oldModel.CompletionRequested -= Complete;
                if (e.NewValue is FirstRunViewModel model) model.CompletionRequested += Complete;
            };
            Closing += delegate(object sender, CancelEventArgs e)
            {
                if (DataContext is FirstRunViewModel value && value.Editor.IsBusy) e.Cancel = true;
            };
            Closed += delegate
            {
                if (DataContext is FirstRunViewModel value)
                {
                    value.CompletionRequested -= Complete;
                    // Blanks both password values held by the model once the window is closed.
                    value.Password = value.Confirmation = "";
                }
                AccountPassword.Clear();
                AccountConfirmation.Clear();
            };
        }

        private void Complete(object sender, EventArgs args) { Close(); }

        /// <summary>
        /// Hands this window to the application, which runs the restore-from-backup flow.
        /// </summary>
        private void RestoreBackup(object sender, RoutedEventArgs args)
        {
            ((App)System.Windows.Application.Current).OpenFirstRunRestore(this);
        }

        private void PasswordChanged(object sender, RoutedEventArgs args)
        {
            // Copies each password change into the view model.
            if (DataContext is FirstRunViewModel value) value.Password = AccountPassword.Password;
        }

        private void ConfirmationChanged(object sender, RoutedEventArgs args)
        {
            // The confirmation box is mirrored the same way, into the model's Confirmation.
            if (DataContext is FirstRunViewModel value) value.Confirmation = AccountConfirmation.Password;
        }
    }
}
