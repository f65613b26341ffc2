using Almefen.Application.DTO;
using Almefen.Domain.Entities;

namespace Almefen.Desktop.ViewModels;

/// <summary>
/// Modal dialog port for the catalog context. The ViewModel stays pure (DEVELOPER_STANDARD sec. 12)
/// and asks this seam, implemented by the active window, to open blocking dialogs.
/// Each method returns true when the operator confirmed and the change was therefore persisted.
/// </summary>
public interface ICatalogDialogs
{
    /// <summary>
    /// A null id opens the dialog for a new item; a value edits that existing item.
    /// </summary>
    bool Edit(long? id);
    bool Import();
}

/// <summary>
/// Modal dialog port for the partners context (DEVELOPER_STANDARD sec. 12).
/// The ViewModel stays pure (no WPF reference) and asks this seam, implemented by the active window, to
/// open blocking dialogs; every method returns true when the operator confirmed and the write happened.
/// </summary>
public interface IPartnerDialogs
{
    /// <summary>
    /// A null id creates a partner of the given kind; a value edits the existing one.
    /// </summary>
    bool Edit(PartnerKind kind, long? id);
}

/// <summary>
/// Modal dialog port for the stock context (DEVELOPER_STANDARD sec. 12). The ViewModel stays pure
/// (no WPF reference) and asks this seam, implemented by the active window, to open blocking dialogs.
/// The document methods return true when the stock was really moved; Tracking returns true when the
/// operator saved the serial/lot.
/// </summary>
public interface IStockDialogs
{
    /// <summary>
    /// True opens a transfer between locations, false a single stock operation.
    /// </summary>
    bool Operate(bool transfer);
    void Inventory(long id);
    /// <summary>
    /// Serial selects serial-number tracking, otherwise lot tracking; a null id creates a new entry
    /// for the variant.
    /// </summary>
    bool Tracking(bool serial, long variantId, long? id);
}

/// <summary>
/// Modal dialog port for sales (DEVELOPER_STANDARD sec. 12). The ViewModel stays pure (no WPF reference)
/// and asks this seam, implemented by the active window, to open blocking dialogs. The methods return
/// true when the operator confirmed and the change had been applied.
/// </summary>
public interface ISalesDialogs
{
    /// <summary>
    /// A null id starts a new document; pos selects the point-of-sale form.
    /// </summary>
    bool Edit(SalesKind kind, long? id, bool pos);
    /// <summary>
    /// Returns true only when a target document of the given kind was created from the source.
    /// </summary>
    bool Convert(SalesKind source, long id, SalesKind target);
    void Print(SalesKind kind, long id);
}

/// <summary>
/// Lets a ViewModel ask the shell whether any visible editable field currently has a failing validation
/// rule (DEVELOPER_STANDARD sec. 12). The ViewModel stays pure: the active window keeps the flag current.
/// </summary>
public interface IInputValidationState
{
    /// <summary>
    /// The window sets this flag; a ViewModel should read it before saving and not rely on its own
    /// checks alone.
    /// </summary>
    bool HasInputErrors { get; set; }
}
