/*
 * Answers report queries from SQLite without writing anything. Build turns each ReportKind into a
 * Definition: SQL text, a sort order, typed columns, a currency-check query and a basis key. Each
 * definition is assembled from shared row sources for document headers, document lines, expenses,
 * payments and stock. Open validates and copies the filter, and the Snapshot it returns opens one
 * connection and transaction, registers S2ReportCost, loads the company row, rejects foreign
 * currencies, and computes the row count and column totals. Read then pages rows in that same
 * transaction. Amounts are stored as integers and decoded with FixedPoint, using the company's
 * currency decimals for money and six decimals for quantities.
 */
namespace Almefen.Infrastructure.Repositories;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.ValueObjects;
using Almefen.Infrastructure.SQLite;

/// <summary>Strictly read-only SQL aggregations over one snapshot.</summary>
public sealed class ReportRepository : IReportRepository
{
    private const string Period = "h.DocumentDate>=@from AND h.DocumentDate<=@until";
    private readonly SqliteConnectionFactory factory;

    /// <summary>Creates report access.</summary>
    public ReportRepository(SqliteConnectionFactory factory) => this.factory = factory ?? throw new ArgumentNullException(nameof(factory));

    /// <summary>Returns today in the persisted company time zone without mutable state.</summary>
    public DateTime Today()
    {
        using SQLiteConnection connection = factory.Open(true);
        using SQLiteCommand command = SqliteCommands.Create(connection, "SELECT TimeZoneId FROM Company WHERE Id=1");
        // Reads only the time-zone id from the Company row with Id 1, the same row Snapshot loads,
        // using its own short-lived connection.
        string zone = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture)!;
        // Converts the current UTC instant into the company zone and drops the time, so "today"
        // follows the company's clock rather than the server's.
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(zone)).Date;
    }

    /// <summary>
    /// Scalar SQL function bound as S2ReportCost with three arguments: a six-decimal unit cost, a
    /// six-decimal quantity and the target money scale.
    /// </summary>
    private sealed class CostFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // Both inputs are micros, so a cost of 2.5 arrives as 2500000 and a quantity of 3 as
            // 3000000, and the product is 7.5.
            decimal cost = FixedPoint.Decode(Convert.ToInt64(args[0]), FixedPoint.PriceDecimals), quantity = FixedPoint.Decode(Convert.ToInt64(args[1]), FixedPoint.QuantityDecimals);
            int scale = Convert.ToInt32(args[2]);
            // Rounds away from zero at the requested scale, so 0.125 at scale 2 becomes 0.13 and
            // -0.125 becomes -0.13. Lines applies the credit-note sign outside this call, so a
            // credit note's cost mirrors its invoice's cost exactly.
            return FixedPoint.EncodeExact(decimal.Round(cost * quantity, scale, MidpointRounding.AwayFromZero), scale);
        }
    }

    /// <summary>
    /// Most cases set Sql, Order, Columns, CurrencySql and Basis, then fall through to
    /// CheckCurrency. The four stock kinds and Movements return early, so their currency check
    /// stays off and they need no CurrencySql. Sort orders end in a key that separates rows, so
    /// LIMIT/OFFSET paging stays stable.
    /// </summary>
    private static Definition Build(ReportKind kind)
    {
        // Line-level and header-level row sources for sales (Invoice minus CreditNote) and
        // purchases (supplier tables). Only the VAT case uses purchaseLines.
        string lines = Lines(false), purchaseLines = Lines(true);
        string sales = Headers(false), purchases = Headers(true);
        Definition definition;
        switch (kind)
        {
            case ReportKind.Sales:
            case ReportKind.Purchases:
            {
                string headers = kind == ReportKind.Purchases ? purchases : sales;
                // Kind carries the source table name, and Name comes from the party JSON snapshot
                // or ''. CurrencySql reuses the same headers, so every listed document is checked.
                definition = D($"SELECT DocumentDate AS Date,Kind,Number AS Reference,COALESCE(json_extract(PartySnapshot,'$.Name'),'') AS Name,Net,Tax,Total FROM ({headers})", "Date,Kind,Reference", Text("Date"), Text("Kind"), Text("Reference"), Text("Name"), Money("Net"), Money("Tax"), Money("Total"));
                definition.CurrencySql = headers;
                break;
            }
            case ReportKind.Margin:
                // One row per document. _Key joins Kind and Id because invoice and credit-note ids
                // come from different tables and can be equal. It is not a listed column, so it
                // orders rows but is neither shown nor searched.
                definition = D($"SELECT Kind||':'||Id AS _Key,DocumentDate AS Date,Number AS Reference,SUM(Net) AS Net,SUM(Cost) AS Cost,SUM(Net-Cost) AS Margin FROM ({lines}) GROUP BY Kind,Id,DocumentDate,Number", "Date,Reference,_Key", Text("Date"), Text("Reference"), Money("Net"), Money("Cost"), Money("Margin"));
                definition.CurrencySql = sales;
                definition.Basis = "ReportBasisMargin";
                break;
            case ReportKind.Profit:
                // Produces a single row, and each subquery re-runs the line or expense source. For
                // example, Net 1000 and Cost 600 give Margin 400, and Expenses 150 then give
                // Profit 250. Money totals over this one row equal the row itself.
                definition = D($"SELECT 'ReportMeasure_Profit' AS Name,COALESCE((SELECT SUM(Net) FROM ({lines})),0) AS Net,COALESCE((SELECT SUM(Cost) FROM ({lines})),0) AS Cost,COALESCE((SELECT SUM(Net-Cost) FROM ({lines})),0) AS Margin,COALESCE((SELECT SUM(Amount) FROM ({ExpenseRows})),0) AS Expenses,COALESCE((SELECT SUM(Net-Cost) FROM ({lines})),0)-COALESCE((SELECT SUM(Amount) FROM ({ExpenseRows})),0) AS Profit", "Name", Text("Name"), Money("Net"), Money("Cost"), Money("Margin"), Money("Expenses"), Money("Profit"));
                // Profit mixes sales and expenses, so the currency check covers both sources.
                definition.CurrencySql = $"SELECT Currency,CurrencyDecimals FROM ({sales}) UNION ALL {CurrencyExpenses()}";
                definition.Basis = "ReportBasisProfit";
                break;
            case ReportKind.ByProduct:
            case ReportKind.BestSellers:
                // ByProduct and BestSellers share this SQL and both sort by Net descending.
                // Grouping is by variant and unit, and MIN picks one reference and name among
                // possibly differing line snapshots.
                definition = D($"SELECT MIN(Reference) AS Reference,MIN(Name) AS Name,Unit,SUM(Quantity) AS Quantity,SUM(Net) AS Net,SUM(Cost) AS Cost,SUM(Net-Cost) AS Margin FROM ({lines}) GROUP BY ProductVariantId,Unit", "Net DESC,Reference,Name,Unit", Text("Reference"), Text("Name"), Text("Unit"), Quantity("Quantity"), Money("Net"), Money("Cost"), Money("Margin"));
                definition.CurrencySql = sales;
                definition.Basis = "ReportBasisMargin";
                break;
            case ReportKind.ByCategory:
                // Products without a category have a NULL CategoryId and the name '', and GROUP BY
                // places all of them in one row.
                definition = D($"SELECT Category AS Name,SUM(Net) AS Net,SUM(Cost) AS Cost,SUM(Net-Cost) AS Margin FROM ({lines}) GROUP BY CategoryId,Category", "Net DESC,Name", Text("Name"), Money("Net"), Money("Cost"), Money("Margin"));
                definition.CurrencySql = sales;
                definition.Basis = "ReportBasisCategory";
                break;
            case ReportKind.ByCustomer:
                // Totals documents per customer within the period, not outstanding debt. A NULL
                // PartyId becomes key 0, and MAX picks one name among the party snapshots.
                definition = D($"SELECT COALESCE(PartyId,0) AS _Key,COALESCE(MAX(Party),'') AS Name,SUM(Net) AS Net,SUM(Tax) AS Tax,SUM(Total) AS Total FROM ({lines}) GROUP BY PartyId", "Total DESC,Name,_Key", Text("Name"), Money("Net"), Money("Tax"), Money("Total"));
                definition.CurrencySql = sales;
                break;
            case ReportKind.BySeller:
                // The inner join with User leaves out lines whose UserId has no User row.
                definition = D($"SELECT s.UserId AS _Key,u.DisplayName AS Name,SUM(s.Net) AS Net,SUM(s.Tax) AS Tax,SUM(s.Total) AS Total FROM ({lines}) s JOIN User u ON u.Id=s.UserId GROUP BY s.UserId,u.DisplayName", "Total DESC,Name,_Key", Text("Name"), Money("Net"), Money("Tax"), Money("Total"));
                definition.CurrencySql = sales;
                definition.Basis = "ReportBasisSeller";
                break;
            case ReportKind.SlowSellers:
                // Starts from every non-archived variant and left-joins period sales, so unsold
                // variants appear with zero. The ascending Net order lists the weakest sellers
                // first.
                definition = D($"SELECT v.Reference,v.Designation AS Name,u.Code AS Unit,COALESCE(a.Quantity,0) AS Quantity,COALESCE(a.Net,0) AS Net FROM ProductVariant v JOIN Product p ON p.Id=v.ProductId JOIN Unit u ON u.Id=p.UnitId LEFT JOIN (SELECT ProductVariantId,SUM(Quantity) AS Quantity,SUM(Net) AS Net FROM ({lines}) GROUP BY ProductVariantId) a ON a.ProductVariantId=v.Id WHERE v.IsArchived=0 AND p.IsArchived=0", "Net,Reference", Text("Reference"), Text("Name"), Text("Unit"), Quantity("Quantity"), Money("Net"));
                definition.CurrencySql = sales;
                definition.Basis = "ReportBasisSlow";
                break;
            case ReportKind.Stock:
            case ReportKind.StockValue:
            case ReportKind.StockOut:
            case ReportKind.StockMinimum:
            {
                // Filters the aggregated stock rows. Quantity and Minimum are both micros, so they
                // compare directly.
                string condition = kind == ReportKind.StockMinimum ? " WHERE Quantity<Minimum" : kind == ReportKind.StockOut ? " WHERE Quantity<=0" : "";
                // Shows current stock with no date filter. Value uses @scale, the company's
                // decimals.
                definition = D($"SELECT * FROM ({StockRows}){condition}", "Reference,Warehouse,Id", Text("Reference"), Text("Name"), Text("Category"), Text("Warehouse"), Text("Unit"), Quantity("Quantity"), Quantity("Minimum"), Money("Value"));
                definition.Basis = "ReportBasisCurrentStock";
                return definition;
            }
            case ReportKind.StockMovements:
                // Uses the half-open UTC window from Command rather than the date strings. The
                // display keeps the first 19 characters of OccurredAt and appends ' UTC'.
                definition = D("SELECT m.Id,substr(m.OccurredAt,1,19)||' UTC' AS Date,v.Reference,v.Designation AS Name,w.Name AS Warehouse,u.Code AS Unit,m.Type AS Kind,m.QuantityMicros AS Quantity,COALESCE(m.Reason,'') AS Reason FROM StockMovement m JOIN ProductVariant v ON v.Id=m.ProductVariantId JOIN Product p ON p.Id=v.ProductId JOIN Unit u ON u.Id=p.UnitId JOIN Warehouse w ON w.Id=m.WarehouseId WHERE m.OccurredAt>=@utcFrom AND m.OccurredAt<@utcUntil", "Date,Id", Text("Date"), Text("Reference"), Text("Name"), Text("Warehouse"), Text("Unit"), Text("Kind"), Quantity("Quantity"), Text("Reason"));
                definition.Basis = "ReportBasisMovements";
                return definition;
            case ReportKind.Receivables:
            case ReportKind.Payables:
            {
                // Lists the current open documents from the balance source: only rows whose
                // remaining amount is not zero, with no period filter. Net is the total minus
                // credits.
                string balance = kind == ReportKind.Payables ? "SupplierInvoiceBalance" : "CustomerInvoiceBalance";
                definition = D($"SELECT Id,DocumentDate AS Date,Number AS Reference,COALESCE(json_extract(PartySnapshot,'$.Name'),'') AS Name,DueDate AS Due,TotalMinor-CreditMinor AS Net,PaidMinor AS Paid,RemainingMinor AS Remaining FROM {balance} WHERE RemainingMinor<>0", "Date,Reference,Id", Text("Date"), Text("Reference"), Text("Name"), Text("Due"), Money("Net"), Money("Paid"), Money("Remaining"));
                definition.CurrencySql = $"SELECT Currency,CurrencyDecimals FROM {balance}";
                definition.Basis = "ReportBasisCurrentDebt";
                break;
            }
            case ReportKind.Expenses:
                // Reversed expenses arrive negated from ExpenseRows, so the Amount total is net of
                // reversals.
                definition = D($"SELECT Id,DocumentDate AS Date,Reference,Description AS Name,Category,Method,Amount FROM ({ExpenseRows})", "Date,Id", Text("Date"), Text("Reference"), Text("Name"), Text("Category"), Text("Method"), Money("Amount"));
                definition.CurrencySql = CurrencyExpenses();
                definition.Basis = "ReportBasisExpense";
                break;
            case ReportKind.Payments:
                // Customer and supplier payments share one list, told apart by Kind, and the
                // Amount total adds both directions.
                definition = D($"SELECT Id,Kind,DocumentDate AS Date,Reference,Name,Method,Amount FROM ({PaymentRows})", "Date,Kind,Id", Text("Date"), Text("Kind"), Text("Reference"), Text("Name"), Text("Method"), Money("Amount"));
                definition.CurrencySql = $"SELECT Currency,CurrencyDecimals FROM ({PaymentRows})";
                definition.Basis = "ReportBasisPayments";
                break;
            case ReportKind.Cash:
                // Takes the register name from the session snapshot and falls back to the live
                // register name. The session id serves as Reference.
                definition = D("SELECT m.Id,substr(m.OccurredAt,1,19)||' UTC' AS Date,COALESCE(json_extract(s.RegisterSnapshot,'$.Name'),r.Name) AS Name,m.CashSessionId AS Reference,COALESCE(json_extract(m.PaymentMethodSnapshot,'$.Name'),'') AS Method,m.Reason,m.AmountMinor AS Amount FROM CashMovement m JOIN CashSession s ON s.Id=m.CashSessionId JOIN CashRegister r ON r.Id=s.CashRegisterId WHERE m.OccurredAt>=@utcFrom AND m.OccurredAt<@utcUntil", "Date,Id", Text("Date"), Text("Reference"), Text("Name"), Text("Method"), Text("Reason"), Money("Amount"));
                // Currency comes from each session that has a movement in the same UTC window.
                definition.CurrencySql = "SELECT s.Currency,s.CurrencyDecimals FROM CashMovement m JOIN CashSession s ON s.Id=m.CashSessionId WHERE m.OccurredAt>=@utcFrom AND m.OccurredAt<@utcUntil";
                definition.Basis = "ReportBasisCash";
                break;
            case ReportKind.Tax:
                // Output tax from sales lines and input tax from purchase lines, each grouped by
                // tax rate in micros.
                definition = D($"SELECT 'ReportMeasure_OutputTax' AS Name,Rate AS Rate,SUM(Net) AS Net,SUM(Tax) AS Tax FROM ({lines}) GROUP BY Rate UNION ALL SELECT 'ReportMeasure_InputTax',Rate,SUM(Net),SUM(Tax) FROM ({purchaseLines}) GROUP BY Rate", "Name,Rate", Text("Name"), Quantity("Rate"), Money("Net"), Money("Tax"));
                definition.CurrencySql = $"SELECT Currency,CurrencyDecimals FROM ({sales}) UNION ALL SELECT Currency,CurrencyDecimals FROM ({purchases})";
                definition.Basis = "ReportBasisTax";
                // Columns are Name, Rate, Net and Tax, so indexes 2 and 3 switch off the Net and
                // Tax totals, which would otherwise add output and input together.
                definition.Columns[3].Total = false;
                definition.Columns[2].Total = false;
                break;
            default:
                // Covers any defined kind not listed above. It produces four labelled measures, so
                // summing their Amounts would mix unlike figures, and that total is switched off.
                definition = D($"SELECT 'ReportMeasure_Sales' AS Name,COALESCE(SUM(Net),0) AS Amount FROM ({sales}) UNION ALL SELECT 'ReportMeasure_Purchases',COALESCE(SUM(Net),0) FROM ({purchases}) UNION ALL SELECT 'ReportMeasure_Margin',COALESCE(SUM(Net-Cost),0) FROM ({lines}) UNION ALL SELECT 'ReportMeasure_Expenses',COALESCE(SUM(Amount),0) FROM ({ExpenseRows})", "Name", Text("Name"), Money("Amount"));
                definition.Columns[1].Total = false;
                definition.CurrencySql = $"SELECT Currency,CurrencyDecimals FROM ({sales}) UNION ALL SELECT Currency,CurrencyDecimals FROM ({purchases}) UNION ALL {CurrencyExpenses()}";
                definition.Basis = "ReportBasisOverview";
                break;
        }
        // Set after the switch, so every case that breaks, rather than returns, is
        // currency-checked.
        definition.CheckCurrency = true;
        return definition;

        // Shared by Profit, Expenses and the default overview.
        string CurrencyExpenses() => $"SELECT Currency,CurrencyDecimals FROM ({ExpenseRows})";
    }
    /// <summary>Executes and decodes a report page inside a transaction.</summary>
    public ReportResult Run(ReportKind kind, ReportFilter filter, PageRequest page)
    {
        using IReportSnapshot snapshot = Open(kind, filter);
        // The snapshot is disposed after this single page. Count, totals and rows still come from
        // one transaction.
        return snapshot.Read(page);
    }
    /// <summary>Opens one read transaction for paging, totals and count.</summary>
    public IReportSnapshot Open(ReportKind kind, ReportFilter filter)
    {
        // Dates must be whole days with From not after Until, years must lie between 2000 and
        // 9998, and the query may be at most 256 characters. Every failure throws the same message
        // key.
        if (!Enum.IsDefined(typeof(ReportKind), kind) || filter == null || filter.From.TimeOfDay != TimeSpan.Zero || filter.Until.TimeOfDay != TimeSpan.Zero || filter.From > filter.Until || filter.From.Year < 2000 || filter.Until.Year > 9998 || (filter.Query ?? "").Length > 256) throw new ArgumentException("ReportFilterInvalid");
        // Copies the filter so later changes to the caller's object cannot affect the snapshot. A
        // null Query becomes an empty string.
        return new Snapshot(factory, kind, new ReportFilter { From = filter.From, Until = filter.Until, Query = filter.Query ?? "" });
    }
    /// <summary>
    /// Column helpers derive the label key as "ReportCol_" plus the key unless a label is given.
    /// Only Money columns are totalled by default.
    /// </summary>
    private static ReportColumn Text(string key, string? label = null) => new() { Key = key, LabelKey = label ?? "ReportCol_" + key, Kind = ReportValueKind.Text };
    private static ReportColumn Money(string key) => new() { Key = key, LabelKey = "ReportCol_" + key, Kind = ReportValueKind.Money, Total = true };
    private static ReportColumn Quantity(string key) => new() { Key = key, LabelKey = "ReportCol_" + key, Kind = ReportValueKind.Quantity };
    private static Definition D(string sql, string order, params ReportColumn[] columns) => new() { Sql = sql, Order = order, Columns = columns.ToList() };
    private static string Headers(bool purchase)
    {
        string table = purchase ? "SupplierInvoice" : "Invoice", credit = purchase ? "SupplierCreditNote" : "CreditNote";
        // Net is subtotal minus discount. Credit notes repeat the same columns negated, so an
        // invoice of 100 and a credit note of 30 sum to 70. Only documents in state 1 that are not
        // discarded count.
        return $"SELECT h.Id,'{table}' AS Kind,h.Number,h.DocumentDate,h.UserId,h.PartySnapshot,h.Currency,h.CurrencyDecimals,h.SubtotalMinor-h.DiscountMinor AS Net,h.TaxMinor AS Tax,h.TotalMinor AS Total FROM [{table}] h WHERE h.State=1 AND h.IsDiscarded=0 AND {Period} UNION ALL SELECT h.Id,'{credit}',h.Number,h.DocumentDate,h.UserId,h.PartySnapshot,h.Currency,h.CurrencyDecimals,-(h.SubtotalMinor-h.DiscountMinor),-h.TaxMinor,-h.TotalMinor FROM [{credit}] h WHERE h.State=1 AND h.IsDiscarded=0 AND {Period}";
    }
    private static string Lines(bool purchase)
    {
        string table = purchase ? "SupplierInvoice" : "Invoice", credit = purchase ? "SupplierCreditNote" : "CreditNote", party = purchase ? "SupplierId" : "CustomerId";
        // Both parts produce identical column lists, so UNION ALL aligns them. The sign flips
        // quantity, net, tax, total and cost for credit notes. Line tables are found as
        // {table}Line joined on {table}Id, and cost is rounded to each document's own decimals.
        static string part(string table, int sign, string party) => $"SELECT h.Id,'{table}' AS Kind,h.Number,h.DocumentDate,h.UserId,h.[{party}] AS PartyId,COALESCE(json_extract(h.PartySnapshot,'$.Name'),'') AS Party,l.ProductVariantId,p.CategoryId,COALESCE(cat.Name,'') AS Category,l.ReferenceSnapshot AS Reference,l.DesignationSnapshot AS Name,u.Code AS Unit,h.Currency,h.CurrencyDecimals,{sign}*l.BaseQuantityMicros AS Quantity,{sign}*(l.SubtotalMinor-l.DiscountMinor) AS Net,{sign}*l.TaxMinor AS Tax,{sign}*l.TotalMinor AS Total,{sign}*S2ReportCost(l.UnitCostMicros,l.BaseQuantityMicros,h.CurrencyDecimals) AS Cost,l.TaxRateMicros AS Rate FROM [{table}] h JOIN [{table}Line] l ON l.[{table}Id]=h.Id JOIN ProductVariant v ON v.Id=l.ProductVariantId JOIN Product p ON p.Id=v.ProductId JOIN Unit u ON u.Id=p.UnitId LEFT JOIN Category cat ON cat.Id=p.CategoryId WHERE h.State=1 AND h.IsDiscarded=0 AND {Period}";
        return part(table, 1, party) + " UNION ALL " + part(credit, -1, party);
    }
    /// <summary>
    /// A row with ReversalOfId set is negated, so an expense of 50 and its reversal of 50 sum to 0.
    /// </summary>
    private static string ExpenseRows => $"SELECT e.Id,e.DocumentDate,e.Reference,e.Description,e.CategorySnapshot AS Category,COALESCE(json_extract(e.PaymentMethodSnapshot,'$.Name'),'') AS Method,e.Currency,e.CurrencyDecimals,CASE WHEN e.ReversalOfId IS NULL THEN e.AmountMinor ELSE -e.AmountMinor END AS Amount FROM Expense e WHERE e.DocumentDate>=@from AND e.DocumentDate<=@until";
    private static string PaymentRows
    {
        // Applies the same reversal sign rule to both payment tables, joined with UNION ALL.
        get { static string part(string table) => $"SELECT p.Id,'{table}' AS Kind,p.DocumentDate,p.Reference,COALESCE(json_extract(p.PartySnapshot,'$.Name'),'') AS Name,COALESCE(json_extract(p.PaymentMethodSnapshot,'$.Name'),'') AS Method,p.Currency,p.CurrencyDecimals,CASE WHEN p.ReversalOfId IS NULL THEN p.AmountMinor ELSE -p.AmountMinor END AS Amount FROM [{table}] p WHERE p.DocumentDate>=@from AND p.DocumentDate<=@until"; return part("CustomerPayment") + " UNION ALL " + part("SupplierPayment"); }
    }
    private static string StockRows => "SELECT v.Id,p.CategoryId,v.Reference,v.Designation AS Name,COALESCE(cat.Name,'') AS Category,u.Code AS Unit,w.Name AS Warehouse,COALESCE(SUM(b.QuantityMicros),0) AS Quantity,p.MinimumStockMicros AS Minimum,S2ReportCost(p.PurchasePriceMicros,COALESCE(SUM(b.QuantityMicros),0),@scale) AS Value FROM ProductVariant v JOIN Product p ON p.Id=v.ProductId JOIN Unit u ON u.Id=p.UnitId LEFT JOIN Category cat ON cat.Id=p.CategoryId CROSS JOIN Warehouse w LEFT JOIN StockBalance b ON b.ProductVariantId=v.Id AND b.WarehouseId=w.Id GROUP BY v.Id,p.CategoryId,v.Reference,v.Designation,cat.Name,u.Code,w.Id,w.Name,p.MinimumStockMicros,p.PurchasePriceMicros HAVING Quantity<>0 OR (v.IsArchived=0 AND p.IsArchived=0 AND w.IsArchived=0)";
    /// <summary>
    /// Holds the connection and transaction until Dispose. Count and totals are fixed in the
    /// constructor, so every Read from one snapshot reports the same figures. On any constructor
    /// failure it disposes itself and rethrows.
    /// </summary>
    private sealed class Snapshot : IReportSnapshot
    {
        /// <summary>
        /// Both fields become null after Dispose, and Read uses that to refuse work.
        /// </summary>
        private SQLiteConnection? c;
        private SQLiteTransaction? t;
        private readonly ReportKind kind;
        private readonly ReportFilter filter;
        private readonly string company, currency, zone;
        private readonly int scale;
        private readonly Definition definition;
        private readonly long count;
        private readonly IReadOnlyList<decimal?> totals;
        private readonly DateTime generated = DateTime.UtcNow;
        public Snapshot(SqliteConnectionFactory factory, ReportKind kind, ReportFilter filter)
        {
            this.kind = kind; this.filter = filter;
            try
            {
                c = factory.Open(true);
                // Must be bound on this connection before any query that calls S2ReportCost.
                c.BindFunction(new SQLiteFunctionAttribute { Name = "S2ReportCost", Arguments = 3, FuncType = FunctionType.Scalar }, new CostFunction());
                // Every command built by Command passes t, so the company row, the currency check,
                // the count, the totals and each page are read inside this one transaction.
                t = c.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                using (SQLiteCommand command = SqliteCommands.Create(c, "SELECT LegalName,Currency,CurrencyDecimals,TimeZoneId FROM Company WHERE Id=1", t))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    // Reports need the Company row. Its decimals (scale) decode Money values and
                    // feed @scale.
                    if (!reader.Read()) throw new InvalidOperationException("CompanyRequired");
                    company = Convert.ToString(reader[0], CultureInfo.InvariantCulture)!;
                    currency = Convert.ToString(reader[1], CultureInfo.InvariantCulture)!;
                    scale = Convert.ToInt32(reader[2], CultureInfo.InvariantCulture);
                    zone = Convert.ToString(reader[3], CultureInfo.InvariantCulture)!;
                }
                definition = Build(kind);
                // A single row whose currency or decimals differ from the company's aborts the
                // whole report, so mixed currencies are never summed.
                if (definition.CheckCurrency)
                {
                    using SQLiteCommand command = Command("SELECT COUNT(*) FROM (" + definition.CurrencySql + ") WHERE Currency<>@currency OR CurrencyDecimals<>@scale");
                    if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0) throw new InvalidOperationException("ReportCurrencyConflict");
                }
                // Uses the same search filter as Read, so the count matches the rows paging can
                // reach.
                using (SQLiteCommand command = Command("SELECT COUNT(*) FROM (" + definition.Sql + ") r " + Search()))
                {
                    count = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                // Parallel to Columns. Columns that are not totalled stay null.
                decimal?[] values = definition.Columns.Select(column => default(decimal?)).ToArray();
                List<ReportColumn> measured = definition.Columns.Where(column => column.Total).ToList();
                if (measured.Count > 0)
                {
                    using SQLiteCommand command = Command("SELECT " + string.Join(",", measured.Select(column => "COALESCE(SUM([" + column.Key + "]),0) AS [" + column.Key + "]")) + " FROM (" + definition.Sql + ") r " + Search());
                    using SQLiteDataReader reader = command.ExecuteReader();
                    // An aggregate query without GROUP BY always returns exactly one row.
                    reader.Read();
                    // Money totals use the company scale, and any other totalled column is decoded
                    // as six-decimal.
                    for (int i = 0; i < definition.Columns.Count; i++) if (definition.Columns[i].Total) values[i] = FixedPoint.Decode(Convert.ToInt64(reader[definition.Columns[i].Key], CultureInfo.InvariantCulture), definition.Columns[i].Kind == ReportValueKind.Money ? scale : 6);
                }
                totals = values;
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// ORs a LIKE over every Text or Date column, and every definition has at least one Text
        /// column. NULLs compare as '', so an empty query ('%%') matches all rows.
        /// </summary>
        private string Search() => "WHERE " + string.Join(" OR ", definition.Columns.Where(x => x.Kind == ReportValueKind.Text || x.Kind == ReportValueKind.Date).Select(x => "COALESCE(CAST([" + x.Key + "] AS TEXT),'') LIKE @query ESCAPE '\\'"));
        private SQLiteCommand Command(string sql)
        {
            SQLiteCommand command = SqliteCommands.Create(c!, sql, t);
            SqliteCommands.Add(command, "@from", filter.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            SqliteCommands.Add(command, "@until", filter.Until.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Escapes LIKE wildcards, so the query 50% binds as %50\%% and matches a literal
            // percent sign.
            SqliteCommands.Add(command, "@query", "%" + filter.Query.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
            // Every parameter is bound on every command, whether or not the SQL uses it.
            SqliteCommands.Add(command, "@scale", scale);
            SqliteCommands.Add(command, "@currency", currency);
            TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(zone);
            // The UTC window runs from local midnight of From to local midnight after Until. With
            // a zone two hours ahead of UTC, a one-day filter starts at 22:00 UTC on the previous
            // day.
            SqliteCommands.Add(command, "@utcFrom", SqliteCommands.Utc(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(filter.From, DateTimeKind.Unspecified), timeZone)));
            SqliteCommands.Add(command, "@utcUntil", SqliteCommands.Utc(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(filter.Until.AddDays(1), DateTimeKind.Unspecified), timeZone)));
            return command;
        }
        public ReportResult Read(PageRequest page)
        {
            if (c == null) throw new ObjectDisposedException(nameof(Snapshot));
            if (page == null) throw new ArgumentNullException(nameof(page));
            List<ReportRow> rows = [];
            using (SQLiteCommand command = Command("SELECT * FROM (" + definition.Sql + ") r " + Search() + " ORDER BY " + definition.Order + " LIMIT @size OFFSET @offset"))
            {
                // Size and offset are bound as parameters and applied after the definition's ORDER
                // BY.
                SqliteCommands.Add(command, "@size", page.Size);
                SqliteCommands.Add(command, "@offset", page.Offset);
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    List<object?> values = [];
                    foreach (ReportColumn column in definition.Columns)
                    {
                        // Reads by column key. Helper columns such as _Key, Id or CategoryId are
                        // fetched but never returned.
                        object value = reader[column.Key];
                        // DBNull becomes null. Money uses the company scale, Quantity uses six
                        // decimals, and anything else is returned as invariant text.
                        values.Add(value == DBNull.Value ? null : column.Kind == ReportValueKind.Money ? FixedPoint.Decode(Convert.ToInt64(value, CultureInfo.InvariantCulture), scale) : column.Kind == ReportValueKind.Quantity ? (object)FixedPoint.Decode(Convert.ToInt64(value, CultureInfo.InvariantCulture), 6) : Convert.ToString(value, CultureInfo.InvariantCulture));
                    }
                    rows.Add(new ReportRow { Values = values });
                }
            }
            // The page carries the count for the whole filtered set, not just this page, and the
            // returned filter is a fresh copy.
            return new ReportResult { Kind = kind, Filter = new ReportFilter { From = filter.From, Until = filter.Until, Query = filter.Query }, Company = company, Currency = currency, CurrencyDecimals = scale, GeneratedAt = generated, Columns = definition.Columns, Totals = totals, Rows = new Page<ReportRow>(rows, count), BasisKey = definition.Basis };
        }
        /// <summary>
        /// Drops the transaction without committing, then the connection. Nulling both makes
        /// repeated calls harmless and makes Read throw afterwards.
        /// </summary>
        public void Dispose() { t?.Dispose(); c?.Dispose(); t = null; c = null; }
    }
    /// <summary>
    /// Mutable holder filled by Build. Kinds that set no Basis keep ReportBasisCommercial, and
    /// CheckCurrency stays false unless Build reaches its end.
    /// </summary>
    private sealed class Definition
    {
        public string Sql = "", Order = "", CurrencySql = "", Basis = "ReportBasisCommercial";
        public bool CheckCurrency;
        public List<ReportColumn> Columns = [];
    }
}
