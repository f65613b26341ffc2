using System;
using Almefen.Application.DTO;

namespace Almefen.Desktop.Navigation;

/// <summary>
/// Maps the short section names used in report routes to report kinds; the names are matched
/// exactly, so casing or spaces must agree with the callers.
/// </summary>
internal static class ReportRoutes
{
    public static ReportKind Kind(string section) => section switch
    {
        "overview" => ReportKind.Overview,
        "sales" => ReportKind.Sales,
        "purchases" => ReportKind.Purchases,
        "margin" => ReportKind.Margin,
        "profit" => ReportKind.Profit,
        "products" => ReportKind.Products,
        "categories" => ReportKind.Categories,
        "customers" => ReportKind.Customers,
        "sellers" => ReportKind.Sellers,
        "best" => ReportKind.BestProducts,
        "slow" => ReportKind.SlowProducts,
        "stock" => ReportKind.StockLevel,
        "value" => ReportKind.StockValue,
        "movements" => ReportKind.StockMovements,
        "out" => ReportKind.Rupture,
        "minimum" => ReportKind.BelowMinimum,
        "receivables" => ReportKind.CustomerBalances,
        "payables" => ReportKind.SupplierBalances,
        "expenses" => ReportKind.Expenses,
        "cash" => ReportKind.CashFlow,
        "tax" => ReportKind.TaxSummary,
        "payments" => ReportKind.PaymentModes,
        _ => throw new ArgumentException("ReportFilterInvalid")
    };
}
