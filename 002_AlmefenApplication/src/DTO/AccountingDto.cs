/*
 * Plain data carriers for the accounting side: chart accounts, journal entries with their debit
 * and credit lines, fiscal years, and the rows of balances, ledgers and financial statements. Only
 * BalanceRow computes anything; every other member is a settable property with at most a default.
 */
using System;
using System.Collections.Generic;

namespace Almefen.Application.DTO;

public sealed class AccountingAccount { public string Code { get; set; } public string Name { get; set; } public bool Posting { get; set; } = true; public bool Archived { get; set; } public int Revision { get; set; } }
public sealed class AccountingLine
{
    public long Id { get; set; } public string Account { get; set; } public string Label { get; set; } = "";
    public string Auxiliary { get; set; } = ""; public string Match { get; set; } = "";
    public decimal Debit { get; set; } public decimal Credit { get; set; }
}
public sealed class AccountingEntry
{
    /// <summary>
    /// A new entry starts dated today, in journal "OD" and in the "Draft" state, with an empty line
    /// list; Source and ReversalOf stay null unless set.
    /// </summary>
    public long Id { get; set; } public int Revision { get; set; } public DateTime Date { get; set; } = DateTime.Today;
    public string Journal { get; set; } = "OD"; public string Reference { get; set; } = ""; public string Label { get; set; } = "";
    public string State { get; set; } = "Draft"; public string Source { get; set; } public long? ReversalOf { get; set; }
    public long? BranchId { get; set; }
    public List<AccountingLine> Lines { get; set; } = new();
}
public sealed class AccountingYear { public int Year { get; set; } public bool Closed { get; set; } }
/// <summary>
/// Balance is derived on each read, never stored: Opening 100, Debit 50 and Credit 30 give 120, so
/// a debit-heavy account is positive and a credit-heavy one negative.
/// </summary>
public sealed class BalanceRow { public string Code { get; set; } public string Name { get; set; } public decimal Opening { get; set; } public decimal Debit { get; set; } public decimal Credit { get; set; } public decimal Balance => Opening + Debit - Credit; }
public sealed class LedgerRow { public string Source { get; set; } public long Id { get; set; } public long EntryId { get; set; } public DateTime Date { get; set; } public string Journal { get; set; } public string Reference { get; set; } public string Account { get; set; } public string Auxiliary { get; set; } public string Label { get; set; } public decimal Debit { get; set; } public decimal Credit { get; set; } public string Match { get; set; } }
public sealed class StatementRow { public string Section { get; set; } public string Label { get; set; } public string Notes { get; set; } = ""; public decimal Gross { get; set; } public decimal Depreciation { get; set; } public decimal Current { get; set; } public decimal Previous { get; set; } }
