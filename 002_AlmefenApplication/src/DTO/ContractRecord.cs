/*
 * Employment contract record built on BusinessRecord. A new contract starts today with no End
 * date, and its PayrollRegime default "General" matches the default Regime of PayrollRule.
 */
namespace Almefen.Application.DTO
{
    public sealed class ContractRecord : BusinessRecord
    {
        public string? EmployeeId { get; set; }
        public string Type { get; set; } = "CDI";
        public string PayrollRegime { get; set; } = "General";
        public System.DateTime Start { get; set; } = System.DateTime.Today;
        public System.DateTime? End { get; set; }
        public decimal BaseSalary { get; set; }
        /// <summary>
        /// The 173.33 default equals the PaidHours default of PayrollInput.
        /// </summary>
        public decimal HoursPerMonth { get; set; } = 173.33m;
        public decimal LeaveDaysPerMonth { get; set; } = 2.5m;
        public string Notes { get; set; } = "";
    }
}
