/*
 * Receipt record referenced by voucher lines. Every numeric field is nullable, so the line's
 * variance and cost differences become null when a value they read is missing.
 */
namespace TalraVan.Models
{
    public class Receipt
    {
        public string PONbr { get; set; }
        public string POLineRef { get; set; }
        public string RcptNbr { get; set; }
        public string RcptLineRef { get; set; }
        public string InvtId { get; set; }
        public string SiteId { get; set; }
        public string UnitDesc { get; set; }
        public decimal? POQty { get; set; }
        public decimal? RcptQty { get; set; }
        public decimal? POUnitPrice { get; set; }
        public decimal? CuryPOUnitPrice { get; set; }
        public decimal? ExtCost { get; set; }
        public decimal? CuryExtCost { get; set; }
    }
}
