/*
 * The accountant review of a payroll rule and the stored approval it leads to. The approval keeps
 * the evidence name and a digest string in place of the evidence bytes.
 */
namespace Almefen.Application.DTO
{
    public sealed class PayrollReview
    {
        public string AccountantName { get; set; } = "";
        public string ProfessionalRegistration { get; set; } = "";
        public System.DateTime ReviewedOn { get; set; } = System.DateTime.Today;
        public string Opinion { get; set; } = "";
        public string EvidenceName { get; set; } = "";
        /// <summary>
        /// Optional raw evidence file, null when none is attached.
        /// </summary>
        public byte[]? Evidence { get; set; }
    }

    public sealed class PayrollRuleApproval
    {
        public string Id { get; set; }
        public string RuleId { get; set; }
        /// <summary>
        /// The approval names a specific revision of the rule as well as its id.
        /// </summary>
        public int RuleRevision { get; set; }
        public string AccountantName { get; set; }
        public string ProfessionalRegistration { get; set; }
        public System.DateTime ReviewedOn { get; set; }
        public string Opinion { get; set; }
        public string EvidenceName { get; set; }
        public string EvidenceSha256 { get; set; }
    }
}
