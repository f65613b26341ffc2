/*
 * One employee's line in a payroll declaration: identity numbers, gross pay, contribution base,
 * each contribution, taxable amount, Irg and net pay.
 */
namespace Almefen.Application.DTO
{
    public sealed class PayrollDeclarationRow
    {
        public string EmployeeId { get; set; }
        public string EmployeeCode { get; set; }
        public string EmployeeName { get; set; }
        public string SocialNumber { get; set; }
        public string NationalId { get; set; }
        public decimal Gross { get; set; }
        public decimal ContributionBase { get; set; }
        public decimal EmployeeContribution { get; set; }
        public decimal EmployerContribution { get; set; }
        public decimal AdditionalEmployerContribution { get; set; }
        public decimal Taxable { get; set; }
        public decimal Irg { get; set; }
        public decimal Net { get; set; }
        /// <summary>
        /// Adds only the employee and employer shares and leaves out
        /// AdditionalEmployerContribution. For example, 900 and 2600 give 3500.
        /// </summary>
        public decimal SocialTotal => EmployeeContribution + EmployerContribution;
    }
}
