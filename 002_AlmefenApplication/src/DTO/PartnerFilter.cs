namespace Almefen.Application.DTO
{
    public sealed class PartnerFilter
    {
        public string Query { get; set; } = "";
        /// <summary>
        /// Archived partners are left out unless IncludeArchived is set.
        /// </summary>
        public bool IncludeArchived { get; set; }
    }
}
