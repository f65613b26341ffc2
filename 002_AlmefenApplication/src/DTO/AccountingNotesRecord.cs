/*
 * Holds one year's accounting notes as five free-text sections. Each section starts empty, and
 * Year is taken from today's date when the object is created.
 */
namespace Almefen.Application.DTO
{
    public sealed class AccountingNotesRecord
    {
        public int Year { get; set; } = System.DateTime.Today.Year;
        public int Revision { get; set; }
        public string Policies { get; set; } = "";
        public string Commitments { get; set; } = "";
        public string RelatedParties { get; set; } = "";
        public string Events { get; set; } = "";
        public string Other { get; set; } = "";
    }
}
