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

    /// <summary>
    /// The first company and its administrator account; BackupDirectory is optional.
    /// </summary>
    public sealed class InitialCompanySetup
    {
        public Almefen.Domain.Entities.Company Company { get; set; } = null!;
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Password { get; set; }
        public string BackupDirectory { get; set; }
    }
}
