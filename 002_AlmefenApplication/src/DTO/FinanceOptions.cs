/*
 * Lookup data for finance screens. It holds the currency and its decimal count, a supplied current
 * date, and the choice lists for users, customers, suppliers, payment methods, cash registers,
 * expense categories and open cash sessions.
 */
using System.Collections.Generic;

namespace Almefen.Application.DTO
{
    public sealed class FinanceOptions
    {
        public string Currency { get; set; }
        public int CurrencyDecimals { get; set; }
        public System.DateTime Today { get; set; }
        /// <summary>
        /// Users reuses the StockChoice type, while customers and suppliers use SalesChoice. None
        /// of the lists has an initializer, so each stays null until filled.
        /// </summary>
        public IReadOnlyList<StockChoice> Users { get; set; }
        public IReadOnlyList<SalesChoice> Customers { get; set; }
        public IReadOnlyList<SalesChoice> Suppliers { get; set; }
        public IReadOnlyList<FinanceLookup> Methods { get; set; }
        public IReadOnlyList<FinanceLookup> Registers { get; set; }
        public IReadOnlyList<FinanceLookup> Categories { get; set; }
        public IReadOnlyList<CashSessionRecord> OpenSessions { get; set; }
    }

    /// <summary>
    /// One payment method, cash register or expense category; expense categories have no code.
    /// </summary>
    public sealed class FinanceLookup
    {
        public long Id { get; set; }
        public long Revision { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool AffectsCashRegister { get; set; }
        public bool IsArchived { get; set; }
    }
}
