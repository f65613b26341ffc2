/*
 * Wraps a sales link record, turning its source flag and kind into localized labels.
 */
using Almefen.Application.DTO;
using Almefen.Desktop.Resources;
namespace Almefen.Desktop.ViewModels;
public sealed class SalesLinkDisplay
{
    public SalesLinkRecord Link { get; set; } = null!;
    public string Direction => Text.Get(Link.IsSource ? "SalesSourceDoc" : "SalesDerivedDoc");
    public string Kind => Text.Get("SalesKind_" + Link.Kind);
}
