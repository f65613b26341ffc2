/*
 * Fixed asset record with cost, residual value, an asset account, a depreciation account,
 * acquisition and in-service dates, and a useful life in Years (default 5). It also holds a
 * Cancelled flag, optional disposal data and an optional branch.
 */
namespace Almefen.Application.DTO
{
    public sealed class FixedAssetRecord : BusinessRecord
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public decimal Cost { get; set; }
        public decimal Residual { get; set; }
        public string Account { get; set; } = "218";
        public string DepreciationAccount { get; set; } = "281";
        public System.DateTime Acquired { get; set; } = System.DateTime.Today;
        public System.DateTime InService { get; set; } = System.DateTime.Today;
        public int Years { get; set; } = 5;
        public bool Cancelled { get; set; }
        public System.DateTime? DisposedAt { get; set; }
        /// <summary>
        /// Proceeds has no nullable marker, so an asset that has not been disposed of still reports
        /// 0.
        /// </summary>
        public decimal Proceeds { get; set; }
        public long? BranchId { get; set; }
    }
}
