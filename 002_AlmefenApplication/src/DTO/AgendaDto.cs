/*
 * Groups agenda, backup, bank, notification and catalog data carriers with one piece of logic,
 * BankStatementCsv, which turns semicolon-separated statement text into BankStatementLine values.
 * The parser walks the text character by character into rows of cells, drops blank rows, checks
 * the header, then validates and converts each data row. A problem at any stage ends in the same
 * ArgumentException message. BankReconciliation derives its Difference from values set on it and
 * from its Statement's Closing. Catalog records nest domain entities and attribute entries without
 * checks of their own.
 */
using System.Collections.Generic;
using System.Linq;

namespace Almefen.Application.DTO;

/// <summary>
/// Each new item gets a fresh 32-character hex GUID as Id, is due today and has priority 1.
/// </summary>
public sealed class AgendaItem { public string Id { get; set; } = System.Guid.NewGuid().ToString("N"); public string Location { get; set; } = ""; public string Title { get; set; } = ""; public string Notes { get; set; } = ""; public System.DateTime Due { get; set; } = System.DateTime.Today; public int Priority { get; set; } = 1; public long Revision { get; set; } public long OwnerId { get; set; } public long? AssigneeId { get; set; } public bool Shared { get; set; } public System.DateTime? Start { get; set; } public System.DateTime? ReminderAt { get; set; } public bool Completed { get; set; } }
public sealed class AgendaBook { public int Version { get; set; } = 1; public List<AgendaItem> Items { get; set; } = new(); }
public sealed class BackupSettings
{
    public string Directory { get; set; } = ""; public bool Automatic { get; set; }
    public int IntervalDays { get; set; } = 1;
    public int RetainCount { get; set; } = 30;
    public bool OnClose { get; set; }
    public bool Encrypted { get; set; }
    public System.DateTime? LastSuccessUtc { get; set; }
}
public sealed class BackupResult { public string? Id { get; set; } public string? Path { get; set; } public System.DateTime DateUtc { get; set; } public bool Encrypted { get; set; } }
public sealed class BackupInspection
{
    public string? Id { get; set; } public string? Company { get; set; }
    public string? ApplicationVersion { get; set; }
    public int SchemaVersion { get; set; }
    public string? DateUtc { get; set; }
    public int Files { get; set; }
    public bool Encrypted { get; set; }
}
public sealed class BackupHistoryRecord
{
    public string? Id { get; set; } public string? Path { get; set; }
    public string? DateUtc { get; set; }
    public string? Status { get; set; }
    public string? Error { get; set; }
}
public sealed class RestorePreparation
{
    public BackupInspection? Backup { get; set; }
    public string? SafetyBackup { get; set; }
}
public sealed class BankAccountRecord { public long Id { get; set; } public string Name { get; set; } public string Account { get; set; } public string Rib { get; set; } = ""; }
public sealed class BankStatementRecord
{
    public long Id { get; set; } public long BankId { get; set; }
    public string Reference { get; set; }
    public System.DateTime From { get; set; }
    public System.DateTime Until { get; set; }
    public decimal Opening { get; set; }
    public decimal Closing { get; set; }
    public bool Finalized { get; set; }
    public bool ConfirmPriorCleared { get; set; }
    public List<BankStatementLine> Lines { get; set; } = new();
}
public sealed class BankStatementLine { public long Id { get; set; } public System.DateTime Date { get; set; } public string Reference { get; set; } = ""; public string Label { get; set; } = ""; public decimal Amount { get; set; } public string Match { get; set; } = ""; }
public sealed class BankReconciliation
{
    public BankStatementRecord Statement { get; set; }
    public decimal BookBalance { get; set; }
    public decimal OutstandingBook { get; set; }
    public decimal UnmatchedBank { get; set; }
    /// <summary>
    /// Difference reads Statement.Closing, so Statement must be set first; with BookBalance 1000,
    /// Closing 900, OutstandingBook 150 and UnmatchedBank 50 it is 1000 - 900 - 150 + 50 = 0.
    /// </summary>
    public decimal Difference => BookBalance - Statement.Closing - OutstandingBook + UnmatchedBank;
    public IReadOnlyList<LedgerRow> BookLines { get; set; }
}
public static class BankStatementCsv
{
    public static List<BankStatementLine> Read(string text)
{
        // Null input, or input over eight million characters, is refused before any parsing.
        if (text is null || text.Length > 8000000) throw new System.ArgumentException("BankCsvInvalid");
        var rows = new List<List<string>>();
        var row = new List<string>(); var cell = new System.Text.StringBuilder();
        // quoted is true inside a quoted cell; closed marks that a quoted cell has just ended, so
        // only a separator or a line break may follow it.
        bool quoted = false, closed = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // A doubled quote inside quotes is one literal quote and skips its partner;
                    // any single quote ends the quoted part. Separators and line breaks inside
                    // quotes stay in the cell.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else { quoted = false; closed = true; }
                }
                else cell.Append(c);
                continue;
            }
            if (c == '"')
            {
                // A quote may only open an empty cell, so a"b is rejected, and so is a second
                // quoted part after one has closed.
                if (cell.Length != 0 || closed) throw new System.ArgumentException("BankCsvInvalid");
                quoted = true;
            }
            else if (c == ';')
            {
                row.Add(cell.ToString()); cell.Clear(); closed = false;
            }
            else if (c == '\r' || c == '\n')
            {
                // CRLF is consumed as one break, and a lone CR or LF also ends the row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString());
                // Rows whose cells are all empty, such as blank lines, are dropped rather than
                // turned into empty statement lines.
                if (row.Any(f => f.Length > 0)) rows.Add(row);
                row = new(); cell.Clear(); closed = false;
            }
            else
            {
                if (closed) throw new System.ArgumentException("BankCsvInvalid");
                cell.Append(c);
            }
        }
        // An unterminated quote fails; the final row is kept even without a trailing line break.
        if (quoted) throw new System.ArgumentException("BankCsvInvalid");
        row.Add(cell.ToString());
        if (row.Any(f => f.Length > 0)) rows.Add(row);
        // At most 20001 rows are allowed with the header included, so up to 20000 lines; empty
        // input has no rows and fails. The header must read date, reference, label, amount in that
        // order, ignoring case, surrounding spaces and a leading byte-order mark.
        if (rows.Count < 1 || rows.Count > 20001
            || !rows[0].Select(f => f.TrimStart('\ufeff').Trim().ToLowerInvariant()).SequenceEqual(new[] { "date", "reference", "label", "amount" }))
            throw new System.ArgumentException("BankCsvInvalid");
        var result = new List<BankStatementLine>();
        foreach (var r in rows.Skip(1))
        {
            // Each data row needs exactly four cells, a date in yyyy-MM-dd form and a nonzero
            // amount with at most two decimals. A comma is read as the decimal point and only a
            // leading sign is allowed, so -12,50 gives -12.50, while 1 234 or 1.234 fail.
            if (r.Count != 4 || !System.DateTime.TryParseExact(r[0], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d)
                || !decimal.TryParse(r[3].Replace(',', '.'), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out var amount)
                || amount == 0m || decimal.Round(amount, 2) != amount) throw new System.ArgumentException("BankCsvInvalid");
            // Match keeps its empty default; a file with only a header returns an empty list.
            result.Add(new BankStatementLine { Date = d, Reference = r[1], Label = r[2], Amount = amount });
        }
        return result;
    }
}
public sealed class BusinessNotification
{
    public string Key { get; set; }
    public string TextKey { get; set; }
    public long Count { get; set; }
    public string Route { get; set; }
    public string Icon { get; set; }
    public string Color { get; set; }
    public bool Urgent { get; set; }
}
public sealed class CatalogRecord
{
    public Almefen.Domain.Entities.Product Product { get; set; } = new();
    public List<VariantRecord> Variants { get; set; } = new();
    public List<AttributeEntry> Attributes { get; set; } = new();
    public List<Almefen.Domain.Entities.UnitConversion> Conversions { get; set; } = new();
    public List<Almefen.Domain.Entities.ProductImage> Images { get; set; } = new();
    public string ImageSourcePath { get; set; }
}
public sealed class VariantRecord
{
    public Almefen.Domain.Entities.ProductVariant Variant { get; set; } = new();
    public List<AttributeEntry> Attributes { get; set; } = new();
    public List<Almefen.Domain.Entities.Barcode> Barcodes { get; set; } = new();
    public List<Almefen.Domain.Entities.ProductPrice> Prices { get; set; } = new();
}
public sealed class AttributeEntry { public long DefinitionId { get; set; } public string Value { get; set; } }
public sealed class CatalogLookup
{
    public long Id { get; set; } public string Code { get; set; } public string Name { get; set; } public long? ParentId { get; set; }
    public int QuantityDecimals { get; set; } public Almefen.Domain.Enums.AttributeDataType DataType { get; set; } public string Configuration { get; set; } public long Revision { get; set; }
    public bool IsArchived { get; set; } public override string ToString() => Name;
}
public sealed class CatalogFilter { public string Query { get; set; } public long? CategoryId { get; set; } public bool IncludeArchived { get; set; } }
