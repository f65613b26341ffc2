/*
 * Data carriers for consolidating several companies' accounts: per-company snapshots of current
 * and previous balances plus ledger, manual adjustments built from AccountingLine values, a
 * consolidation record that refers to snapshots by Id, and the combined report. DeclarationArchive
 * and DeclarationReceipt carry a filed declaration's review, digests and proof of submission. None
 * of these types checks its data.
 */
using System;
using System.Collections.Generic;

namespace Almefen.Application.DTO;

public sealed class CompanyFinancialSnapshot
{
    public string Id { get; set; } public string CompanyId { get; set; } public string CompanyName { get; set; }
    public string Currency { get; set; }
    public int Year { get; set; } public DateTime CapturedAt { get; set; } public string Digest { get; set; }
    public List<BalanceRow> Current { get; set; } = new();
    public List<BalanceRow> Previous { get; set; } = new();
    public List<LedgerRow> Ledger { get; set; } = new();
}
public sealed class ConsolidationAdjustment
{
    /// <summary>
    /// Each adjustment gets a fresh 32-character hex GUID as Id, is dated today and applies to
    /// "Both" by default.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Date { get; set; } = DateTime.Today;
    public string Label { get; set; } = "";
    public string EvidenceReference { get; set; } = "";
    public string Target { get; set; } = "Both";
    public List<AccountingLine> Lines { get; set; } = new();
}
public sealed class ConsolidationRecord : BusinessRecord
{
    public string ArchiveId { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// New records default to the year before the current one and start in the "Draft" state.
    /// </summary>
    public int Year { get; set; } = DateTime.Today.Year - 1;
    public string State { get; set; } = "Draft";
    public string Notes { get; set; } = "";
    /// <summary>
    /// Snapshots are referenced here by their Id strings, while ConsolidationReport.Sources holds
    /// the snapshot objects themselves.
    /// </summary>
    public List<string> SnapshotIds { get; set; } = new();
    public List<ConsolidationAdjustment> Adjustments { get; set; } = new();
}
public sealed class ConsolidationReport
{
    public int Year { get; set; }
    public List<CompanyFinancialSnapshot> Sources { get; set; } = new();
    public List<BalanceRow> Current { get; set; } = new();
    public List<BalanceRow> Previous { get; set; } = new();
    public List<LedgerRow> Ledger { get; set; } = new();
    public List<StatementRow> Balance { get; set; } = new();
    public List<StatementRow> Income { get; set; } = new();
}
public sealed class DeclarationArchive
{
    public string Id { get; set; }
    public string Kind { get; set; }
    public int Year { get; set; }
    public string Period { get; set; }
    public string State { get; set; }
    public string AccountantName { get; set; }
    public DateTime ReviewedOn { get; set; }
    public string SourceDigest { get; set; }
    public string FilesDigest { get; set; }
    public DateTime CreatedAt { get; set; }
    public string ReceiptReference { get; set; }
    public DateTime? SubmittedOn { get; set; }
}
public sealed class DeclarationReceipt
{
    public string Reference { get; set; } = "";
    public DateTime SubmittedOn { get; set; } = DateTime.Today;
    public string FileName { get; set; } = "";
    public byte[] Bytes { get; set; }
}
