/*
 * Input for one employee's monthly payroll run. It sets the contract, the period and the hours,
 * plus bonuses, allowances, deductions and extra rubrics.
 */
using System.Collections.Generic;

namespace Almefen.Application.DTO
{
    public sealed class PayrollInput
    {
        public string? ContractId { get; set; }
        public string? EmployeeId { get; set; }
        public int Year { get; set; } = System.DateTime.Today.Year;
        /// <summary>
        /// Year and Month are read from the clock when the object is built.
        /// </summary>
        public int Month { get; set; } = System.DateTime.Today.Month;
        public decimal PaidHours { get; set; } = 173.33m;
        public decimal OvertimeHours { get; set; }
        public decimal MonthlyBonus { get; set; }
        public decimal NonMonthlyBonus { get; set; }
        public decimal ExemptAllowance { get; set; }
        public decimal Advance { get; set; }
        public decimal OtherDeduction { get; set; }
        /// <summary>
        /// Starts as an empty list, so extra rubrics are optional.
        /// </summary>
        public List<PayrollRubric> Rubrics { get; set; } = new();
    }
}
