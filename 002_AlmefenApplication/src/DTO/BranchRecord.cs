/*
 * Plain data carried for one branch: the id and revision, the text fields, an optional warehouse
 * link and an archived flag. The text fields start empty rather than null, so readers need no null
 * checks.
 */
namespace Almefen.Application.DTO
{
    public sealed class BranchRecord
    {
        public long Id { get; set; }
        public int Revision { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Address { get; set; } = "";
        public string Registration { get; set; } = "";
        public long? WarehouseId { get; set; }
        public bool Archived { get; set; }
    }
}
