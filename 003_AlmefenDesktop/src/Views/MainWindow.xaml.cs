using System.Windows;
using Almefen.Desktop.ViewModels;

namespace Almefen.Desktop.Views;

/// <summary>The shell window: the module search, context and notifications above the current page.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The search shortcut asks the view to focus the module search box.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is MainWindowViewModel oldModel) oldModel.SearchFocusRequested -= FocusSearch;
            if (e.NewValue is MainWindowViewModel model) model.SearchFocusRequested += FocusSearch;
        };
        // The closing backup runs first; the App closes the window itself once it is done.
        Closing += (_, e) => { if (!((App)System.Windows.Application.Current).CloseWithBackup(this)) e.Cancel = true; };
    }

    private void FocusSearch(object? sender, System.EventArgs e)
    {
        ModuleSearch.Focus();
        ModuleSearch.SelectAll();
    }
}
