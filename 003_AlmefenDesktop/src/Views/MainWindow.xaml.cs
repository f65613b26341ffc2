using System.Windows;

namespace Almefen.Desktop.Views;

/// <summary>The shell window: the module search, context and notifications above the current page.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
