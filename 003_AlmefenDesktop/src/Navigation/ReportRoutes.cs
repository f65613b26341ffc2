/*
 * Maps a report section name from navigation to a ReportKind. Matching is exact and
 * case-sensitive, so "best" gives BestSellers and "value" gives StockValue, but "Best" is
 * rejected.
 */
using System;
using Almefen.Application.DTO;

namespace Almefen.Desktop.Navigation;

internal static class ReportRoutes
{
    /// <summary>
    /// Any section not listed, including an empty string or null, falls through to the discard arm
    /// and throws ArgumentException with the message "ReportFilterInvalid".
    /// </summary>
    public static ReportKind Kind(string section) => section switch
    {
        "overview" => ReportKind.Overview,
        "sales" => ReportKind.Sales,
        "purchases" => ReportKind.Purchases,
        "margin" => ReportKind.Margin,
        "profit" => ReportKind.Profit,
        "products" => ReportKind.ByProduct,
        "categories" => ReportKind.ByCategory,
        "customers" => ReportKind.ByCustomer,
        "sellers" => ReportKind.BySeller,
        "best" => ReportKind.BestSellers,
        "slow" => ReportKind.SlowSellers,
        "stock" => ReportKind.Stock,
        "value" => ReportKind.StockValue,
        "movements" => ReportKind.StockMovements,
        "out" => ReportKind.StockOut,
        "minimum" => ReportKind.StockMinimum,
        "receivables" => ReportKind.Receivables,
        "payables" => ReportKind.Payables,
        "expenses" => ReportKind.Expenses,
        "cash" => ReportKind.Cash,
        "tax" => ReportKind.Tax,
        "payments" => ReportKind.Payments,
        _ => throw new ArgumentException("ReportFilterInvalid")
    };
}
