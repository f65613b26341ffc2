/*
 * One payslip, holding the input it came from, the employee, the contract, the rule applied and
 * the company identity. It also stores each computed amount from base pay to EmployerCost.
 */
namespace Almefen.Application.DTO
{
    public sealed class PayrollRecord : BusinessRecord
    {
        /// <summary>
        /// Input and Rule have null! initializers and must be assigned before use. Employee and
        /// Contract may stay null.
        /// </summary>
        public PayrollInput Input { get; set; } = null!;
        public EmployeeRecord? Employee { get; set; }
        public ContractRecord? Contract { get; set; }
        public PayrollRule Rule { get; set; } = null!;
        public string CompanyName { get; set; }
        public string CompanyNif { get; set; }
        public string State { get; set; } = "Draft";
        /// <summary>
        /// These amounts are plain stored values. Nothing in this class recomputes them from Input
        /// or Rule.
        /// </summary>
        public decimal Base { get; set; }
        public decimal Overtime { get; set; }
        public decimal Gross { get; set; }
        public decimal ContributionBase { get; set; }
        public decimal EmployeeContribution { get; set; }
        public decimal EmployerContribution { get; set; }
        public decimal AdditionalEmployerContribution { get; set; }
        public decimal Taxable { get; set; }
        public decimal Irg { get; set; }
        public decimal Net { get; set; }
        public decimal EmployerCost { get; set; }
        /// <summary>
        /// The payslip starts in State "Draft". These optional links record a rule approval, the
        /// validation time, a corrected payslip and an accounting entry, and each stays null until
        /// set.
        /// </summary>
        public string? RuleApprovalId { get; set; }
        public System.DateTime? ValidatedAt { get; set; }
        public string? CorrectionOf { get; set; }
        public long? AccountingEntryId { get; set; }
    }
}
