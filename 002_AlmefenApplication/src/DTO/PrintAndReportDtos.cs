/*
 * Declares enums for print paper sizes, light or dark theme, the report catalog, and the type of a
 * report value: text, date, money or quantity.
 */
namespace Almefen.Application.DTO
{
    public enum PrintPaper { A4, A5, Ticket80, Ticket58 }
    public enum ThemeMode { Light, Dark }
    public enum ReportKind { Overview, Sales, Purchases, Margin, Profit, ByProduct, ByCategory, ByCustomer, BySeller, BestSellers, SlowSellers, Stock, StockValue, StockMovements, StockOut, StockMinimum, Receivables, Payables, Expenses, Cash, Tax, Payments }
    public enum ReportValueKind { Text, Date, Money, Quantity }
}
