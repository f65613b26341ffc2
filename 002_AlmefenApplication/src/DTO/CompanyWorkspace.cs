namespace Almefen.Application.DTO
{
    public sealed class CompanyWorkspace
    {
        /// <summary>
        /// Id is null for a workspace that has no id yet.
        /// </summary>
        public string? Id { get; set; }
        public string Name { get; set; }
    }
}
