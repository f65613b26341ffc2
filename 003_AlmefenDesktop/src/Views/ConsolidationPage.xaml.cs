/*
 * Code-behind for the consolidation page; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Almefen.Desktop.Views
{
    public partial class ConsolidationPage : UserControl
    {
        public ConsolidationPage() { InitializeComponent(); }
    }
}
