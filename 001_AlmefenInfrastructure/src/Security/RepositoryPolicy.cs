/*
 * Lists the permission codes a repository call demands. Reading methods need the View code of
 * their area; any other method needs its Manage code. Sales calls on a purchase kind use the
 * purchase codes, and partner calls on a supplier use the supplier codes. The company's Initialize
 * demands nothing: no user exists before it, and it refuses itself once one does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;

namespace Almefen.Infrastructure.Security
{
    public static class RepositoryPolicy
    {
        static readonly string[] ReadPrefixes = { "Get", "List", "Find", "Search", "Options", "Page", "Load", "Read", "Statement", "History", "Product", "Warehouses", "Numbering", "Balance" };

        public static IReadOnlyList<string> Permissions(Type contract, string method, params object[] args)
        {
            bool read = ReadPrefixes.Any(p => method.StartsWith(p, StringComparison.Ordinal));
            if (contract == typeof(ICatalogRepository)) return new[] { read ? "ViewCatalog" : "ManageCatalog" };
            if (contract == typeof(IStockRepository)) return new[] { read ? "ViewStock" : "ManageStock" };
            if (contract == typeof(IReportRepository)) return new[] { "ViewReports" };
            if (contract == typeof(ICompanyRepository)) return read || method == "Initialize" ? new string[0] : new[] { "EditSettings" };
            if (contract == typeof(IFinanceRepository)) return new[] { read ? "ViewFinance" : method.IndexOf("Session", StringComparison.Ordinal) >= 0 ? "ManageCash" : method == "Spend" || method.IndexOf("Expense", StringComparison.Ordinal) >= 0 ? "ManageExpenses" : "ManagePayments" };
            if (contract == typeof(ISalesRepository))
            {
                bool purchase = args.OfType<SalesKind>().Any(DocumentKinds.IsPurchase) || args.OfType<SalesDocument>().Any(d => DocumentKinds.IsPurchase(d.Kind));
                return new[] { purchase ? (read ? "ViewPurchases" : "ManagePurchases") : (read ? "ViewSales" : "CreateSale") };
            }
            if (contract == typeof(IPartnerRepository))
            {
                bool supplier = args.Any(a => a != null && a.ToString() == "Supplier");
                return new[] { supplier ? (read ? "ViewSuppliers" : "ManageSuppliers") : (read ? "ViewCustomers" : "ManageCustomers") };
            }
            return new string[0];
        }
    }
}
