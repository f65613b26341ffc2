/*
 * Wraps one company financial snapshot as a selectable list item whose label joins company name,
 * year and local capture time as yyyy-MM-dd HH:mm.
 */
namespace Almefen.Desktop.ViewModels;

public sealed class SnapshotChoice : ViewModelBase
{
    private bool selected;

    public Almefen.Application.DTO.CompanyFinancialSnapshot Snapshot { get; }
    public bool Selected { get => selected; set => SetProperty(ref selected, value); }
    public string Label => Snapshot.CompanyName + " · " + Snapshot.Year + " · " +
        Snapshot.CapturedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public SnapshotChoice(Almefen.Application.DTO.CompanyFinancialSnapshot snapshot) => Snapshot = snapshot;
}
