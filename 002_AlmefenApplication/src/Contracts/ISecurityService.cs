/*
 * Declares login and logout around the Current account, and permission checks where Has returns a
 * bool and Demand returns nothing. It also covers listed or paged reads and saves of users, roles
 * and audit records.
 */
namespace Almefen.Application.Contracts
{
    using System.Collections.Generic;
    using Almefen.Application.DTO;

    /// <summary>
    /// Contrato de seguridad y auditoría.
    /// </summary>
    public interface ISecurityService
    {
        UserAccount Current { get; }
        bool Login(string username, string password);
        void Logout();
        bool Has(string permission);
        void Demand(string permission);
        Page<UserAccount> Users(string query, PageRequest page);
        /// <summary>
        /// The new password travels as its own argument, separate from the account DTO.
        /// </summary>
        UserAccount SaveUser(UserAccount account, string newPassword);
        void ChangePassword(string oldPassword, string newPassword);
        IReadOnlyList<RoleDefinition> Roles();
        RoleDefinition SaveRole(RoleDefinition role);
        Page<AuditRecord> Audit(AuditFilter filter, PageRequest page);
    }
}
