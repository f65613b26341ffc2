/*
 * Report request and result shapes. ReportFilter gives a date range and a query. ReportResult
 * carries the company, currency formatting, generation time, column definitions, per-column totals
 * and one page of rows with untyped values. UsesPeriod tells whether a report kind uses that date
 * range.
 */
using System;
using System.Collections.Generic;

namespace Almefen.Application.DTO
{
    public static class ReportKinds
    {
        /// <summary>
        /// Returns false for exactly six kinds (Stock, StockValue, StockOut, StockMinimum,
        /// Receivables and Payables) and true for every other kind, including any added to the enum
        /// later.
        /// </summary>
        public static bool UsesPeriod(ReportKind kind) =>
            kind is not ReportKind.Stock and not ReportKind.StockValue and not ReportKind.StockOut
                and not ReportKind.StockMinimum and not ReportKind.Receivables
                and not ReportKind.Payables;
    }

    public sealed class ReportFilter
    {
        public DateTime From { get; set; }
        public DateTime Until { get; set; }
        public string Query { get; set; } = "";
    }

    public sealed class ReportColumn
    {
        public string Key { get; set; }
        public string LabelKey { get; set; }
        public ReportValueKind Kind { get; set; }
        public bool Total { get; set; }
    }

    public sealed class ReportRow
    {
        /// <summary>
        /// Values are typed object?, so a cell can hold any type or null.
        /// </summary>
        public IReadOnlyList<object?> Values { get; set; }
    }

    public sealed class ReportResult
    {
        public ReportKind Kind { get; set; }
        /// <summary>
        /// Filter must be assigned, because its null! initializer only silences the nullability
        /// check.
        /// </summary>
        public ReportFilter Filter { get; set; } = null!;
        public string Company { get; set; }
        public string Currency { get; set; }
        public int CurrencyDecimals { get; set; }
        public DateTime GeneratedAt { get; set; }
        public IReadOnlyList<ReportColumn> Columns { get; set; }
        /// <summary>
        /// Totals holds nullable decimals, so a null entry is an allowed value.
        /// </summary>
        public IReadOnlyList<decimal?> Totals { get; set; }
        public Page<ReportRow> Rows { get; set; }
        public string BasisKey { get; set; }
    }
}
