/*
 * One attendance entry for an employee on a single date. A new entry defaults to today with 8
 * hours and no overtime or unpaid hours.
 */
namespace Almefen.Application.DTO
{
    public sealed class AttendanceRecord : BusinessRecord
    {
        public string? EmployeeId { get; set; }
        public System.DateTime Date { get; set; } = System.DateTime.Today;
        public decimal Hours { get; set; } = 8;
        public decimal Overtime { get; set; }
        public decimal UnpaidHours { get; set; }
        public string Notes { get; set; } = "";
    }
}
