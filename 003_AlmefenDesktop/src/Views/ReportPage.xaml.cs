using System.Data;
using System.Windows.Controls;
using Almefen.Desktop.Resources;

namespace Almefen.Desktop.Views;

public partial class ReportPage : UserControl
{
    public ReportPage() => InitializeComponent();

    private void OnColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        var table = (Results.ItemsSource as DataView)?.Table;
        // Leaves the column unchanged when the source is not a DataView or lacks the column.
        if (table == null || !table.Columns.Contains(e.PropertyName)) return;
        e.Column.Header = table.Columns[e.PropertyName]!.Caption;
        e.Column.Width = new(e.PropertyName is "Name" or "Reason" ? 220 : 145);
    }
}
