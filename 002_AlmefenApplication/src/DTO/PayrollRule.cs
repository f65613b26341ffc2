/*
 * Payroll rule parameters: contribution rates, the accounts for the additional employer share, the
 * overtime and non-monthly rates, exemption and discount bounds, and the tax brackets with their
 * mode.
 */
namespace Almefen.Application.DTO
{
    public sealed class PayrollRule : BusinessRecord
    {
        public string Name { get; set; } = "Algérie — régime général";
        public string Regime { get; set; } = "General";
        public System.DateTime From { get; set; } = new System.DateTime(2022, 1, 1);
        public System.DateTime Until { get; set; } = new System.DateTime(2099, 12, 31);
        public decimal EmployeeRate { get; set; } = 9;
        public decimal EmployerRate { get; set; } = 26;
        public decimal AdditionalEmployerRate { get; set; }
        public string AdditionalEmployerAccount { get; set; } = "638";
        public string AdditionalLiabilityAccount { get; set; } = "438";
        public decimal OvertimeRate { get; set; } = 50;
        public decimal NonMonthlyTaxRate { get; set; } = 10;
        public decimal TaxExemption { get; set; } = 30000;
        public decimal DiscountRate { get; set; } = 40;
        public decimal DiscountMin { get; set; } = 1000;
        public decimal DiscountMax { get; set; } = 1500;
        public decimal FlatTaxRate { get; set; }
        /// <summary>
        /// Each instance gets its own arrays from these initializers. Rates has six default entries
        /// against five ascending Thresholds.
        /// </summary>
        public decimal[] Thresholds { get; set; } = { 20000, 40000, 80000, 160000, 320000 };
        public decimal[] Rates { get; set; } = { 0, 23, 27, 30, 33, 35 };
        /// <summary>
        /// TaxMode defaults to "Progressive", and FlatTaxRate and AdditionalEmployerRate default to
        /// 0.
        /// </summary>
        public string TaxMode { get; set; } = "Progressive";
        /// <summary>
        /// Confirmed is false on a new rule.
        /// </summary>
        public bool Confirmed { get; set; }
        public string Source { get; set; } = "https://www.mfdgi.gov.dz/fr/particuliers/irg-traitements-et-salaires";
    }
}
