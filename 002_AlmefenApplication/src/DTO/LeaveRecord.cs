/*
 * One leave entry for an employee. A new entry spans today only, counts 1 day and starts in State
 * "Requested".
 */
namespace Almefen.Application.DTO
{
    public sealed class LeaveRecord : BusinessRecord
    {
        public string? EmployeeId { get; set; }
        public System.DateTime Start { get; set; } = System.DateTime.Today;
        public System.DateTime End { get; set; } = System.DateTime.Today;
        /// <summary>
        /// Days is stored separately and is not derived from Start and End, so the two can
        /// disagree.
        /// </summary>
        public decimal Days { get; set; } = 1;
        public string Type { get; set; } = "Congé annuel";
        public string State { get; set; } = "Requested";
        public string Notes { get; set; } = "";
    }
}
