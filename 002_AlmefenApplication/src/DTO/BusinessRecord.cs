namespace Almefen.Application.DTO
{
    /// <summary>
    /// A record stored as a JSON payload in the BusinessRecord table, keyed by kind and a
    /// 32-digit Guid id; Revision counts the saves.
    /// </summary>
    public abstract class BusinessRecord
    {
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
        public int Revision { get; set; }
    }
}
