/*
 * Employee data stored as a BusinessRecord, so it takes that base's generated string id and its
 * save counter. Text fields start empty rather than null, BranchId may stay null, and Active
 * starts true. BirthDate has no initial value, so an unset date is DateTime's default.
 */
namespace Almefen.Application.DTO
{
    public sealed class EmployeeRecord : BusinessRecord
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string LastName { get; set; } = "";
        public string FirstName { get; set; } = "";
        public System.DateTime BirthDate { get; set; }
        public string NationalId { get; set; } = "";
        public string SocialNumber { get; set; } = "";
        public string Address { get; set; } = "";
        public string Job { get; set; } = "";
        public string BankAccount { get; set; } = "";
        public int Dependants { get; set; }
        public long? BranchId { get; set; }
        /// <summary>
        /// Payroll is calculated for active employees only; Disabled selects the IRG rule for
        /// disabled workers.
        /// </summary>
        public bool Active { get; set; } = true;
        public bool Disabled { get; set; }
    }
}
