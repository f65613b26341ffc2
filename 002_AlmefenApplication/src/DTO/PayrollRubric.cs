/*
 * One extra pay line, which by default counts as Cotisable and Taxable and as monthly.
 */
namespace Almefen.Application.DTO
{
    public sealed class PayrollRubric
    {
        public string Name { get; set; } = "";
        public decimal Amount { get; set; }
        public bool Cotisable { get; set; } = true;
        public bool Taxable { get; set; } = true;
        public bool NonMonthly { get; set; }
    }
}
