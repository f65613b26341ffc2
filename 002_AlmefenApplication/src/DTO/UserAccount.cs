/*
 * Holds user, role and audit data plus the fixed list of permission code strings. A user points at
 * roles by id and carries a string-keyed map of boolean overrides. A role lists permission
 * strings. AuditFilter holds a date range and query text for audit listings.
 */
using System;
using System.Collections.Generic;

namespace Almefen.Application.DTO
{
    public sealed class UserAccount
    {
        public long Id { get; set; }
        public int Revision { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// New accounts start active.
        /// </summary>
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// RoleIds and Overrides start empty rather than null, so a fresh object can be enumerated
        /// without checks.
        /// </summary>
        public IReadOnlyList<long> RoleIds { get; set; } = Array.Empty<long>();
        public IReadOnlyDictionary<string, bool> Overrides { get; set; } = new Dictionary<string, bool>();
    }

    public sealed class RoleDefinition
    {
        public long Id { get; set; }
        public int Revision { get; set; }
        public string Name { get; set; }
        public IReadOnlyList<string> Permissions { get; set; } = Array.Empty<string>();
    }

    public sealed class AuditRecord
    {
        public long Id { get; set; }
        /// <summary>
        /// Date is a string here, while AuditFilter uses DateTime bounds.
        /// </summary>
        public string Date { get; set; }
        public long? UserId { get; set; }
        public string Actor { get; set; }
        public string Action { get; set; }
        public string Entity { get; set; }
        public string EntityId { get; set; }
        public string Before { get; set; }
        public string After { get; set; }
        public string Workstation { get; set; }
    }

    public sealed class AuditFilter
    {
        public DateTime From { get; set; }
        public DateTime Until { get; set; }
        public string Query { get; set; } = "";
    }

    public static class PermissionCodes
    {
        /// <summary>
        /// Array.AsReadOnly wraps an array that no other code holds, so the 38 codes cannot be
        /// changed through this list. readonly keeps the field pointing at that wrapper.
        /// </summary>
        public static readonly IReadOnlyList<string> All = Array.AsReadOnly(new[]
        {
            "ViewCatalog", "ManageCatalog", "ViewCustomers", "ManageCustomers",
            "ViewSuppliers", "ManageSuppliers", "ViewSales", "CreateSale", "ChangeSalePrice",
            "ApplyDiscount", "CancelSale", "DeleteDocument", "ViewPurchases", "ManagePurchases",
            "ViewPurchasePrice", "ViewStock", "ManageStock", "ViewFinance", "ManagePayments",
            "ManageCash", "ManageExpenses", "ViewReports", "ExportReports", "ViewProfit",
            "ManageUsers", "ViewAudit", "EditSettings", "RestoreBackup", "ViewAccounting",
            "ManageAccounting", "CloseAccounting", "ViewHR", "ManageHR", "ManagePayroll",
            "ViewOrganization", "ManageOrganization", "ViewSharedAgenda", "ManageSharedAgenda"
        });
    }
}
