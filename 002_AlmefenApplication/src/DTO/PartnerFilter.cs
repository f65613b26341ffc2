/*
 * Search input for partner lists: a query text and an IncludeArchived flag that is false by
 * default. PartnerHistoryEntry is one dated document in a partner's history, with its type,
 * number, state, amount and currency.
 */
namespace Almefen.Application.DTO
{
    public sealed class PartnerFilter
    {
        public string Query { get; set; } = "";
        public bool IncludeArchived { get; set; }
    }

    public sealed class PartnerHistoryEntry
    {
        public long Id { get; set; }
        public string DocumentType { get; set; }
        public string Number { get; set; }
        public System.DateTime Date { get; set; }
        public string State { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
    }
}
