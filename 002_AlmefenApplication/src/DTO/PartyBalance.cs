/*
 * Balance types for customers or suppliers. PartyBalance sums invoiced, credited and paid amounts,
 * and PartyStatement wraps opening and closing balances around one page of dated entries.
 */
namespace Almefen.Application.DTO
{
    public sealed class PartyBalance
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool IsArchived { get; set; }
        public string Currency { get; set; }
        public int CurrencyDecimals { get; set; }
        public decimal Invoiced { get; set; }
        public decimal Credits { get; set; }
        public decimal Paid { get; set; }
        /// <summary>
        /// Advance is kept apart and plays no part in Balance.
        /// </summary>
        public decimal Advance { get; set; }
        /// <summary>
        /// Invoiced 5000 minus Credits 500 minus Paid 3000 gives 1500. Advance is not subtracted.
        /// </summary>
        public decimal Balance => Invoiced - Credits - Paid;
    }

    public sealed class PartyStatement
    {
        public string Name { get; set; }
        public string Currency { get; set; }
        public int CurrencyDecimals { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal ClosingBalance { get; set; }
        public Page<StatementEntry> Entries { get; set; }
    }

    public sealed class StatementEntry
    {
        public long Id { get; set; }
        public string Type { get; set; }
        public string Reference { get; set; }
        public System.DateTime Date { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Balance is a stored running value and is not computed from Amount here.
        /// </summary>
        public decimal Balance { get; set; }
    }
}
