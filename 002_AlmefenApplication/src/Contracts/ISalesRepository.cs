/*
 * Declares the store for sales and purchase documents. It covers paged search, fetch by kind and
 * id, draft creation and save, and the Validate, Convert and Cancel state changes, each returning
 * a long. It also serves lookups for linked documents, parties, products, purchase prices and
 * numbering. Save, Validate and Cancel take an operation key string, and Validate and Cancel also
 * take the expected int revision and the acting user id.
 */
namespace Almefen.Application.Contracts
{
    using System.Collections.Generic;
    using Almefen.Application.DTO;

    /// <summary>Almefen · contrato de lectura/escritura de ventas.</summary>
    public interface ISalesRepository
    {
        Page<SalesDocument> Search(SalesKind kind, SalesFilter filter, PageRequest page);
        SalesDocument Get(SalesKind kind, long id);
        SalesDocument NewDraft(SalesKind kind);
        SalesDocument Save(string operationKey, SalesDocument draft);
        long Validate(string operationKey, SalesKind kind, long id, int revision, long userId);
        long Convert(SalesConversion request);
        long Cancel(string operationKey, SalesKind kind, long id, int revision, long userId, string reason);
        IReadOnlyDictionary<long, decimal> Remaining(SalesKind source, long id, SalesKind target);
        IReadOnlyList<SalesLinkRecord> Related(SalesKind kind, long id);
        IReadOnlyList<SalesChoice> Customers();
        IReadOnlyList<SalesChoice> Suppliers();
        Page<PurchasePriceRecord> PurchasePrices(SalesFilter filter, PageRequest page);
        /// <summary>
        /// The kind defaults to Invoice when omitted, so callers working on any other document kind
        /// must pass it explicitly.
        /// </summary>
        IReadOnlyList<SalesProduct> FindProducts(string query, SalesKind kind = SalesKind.Invoice);
        SalesProduct Product(long variantId, long unitId, SalesKind kind = SalesKind.Invoice);
        IReadOnlyList<SalesNumbering> Numbering();
        void SaveNumbering(SalesNumbering setting, long userId);
    }
}
