/*
 * Holds either one purchase order line or one grouped receipt row. FindPOByNumber fills the order,
 * price and GL fields, while GetReceiptPOItems fills only the item, line, shipped, invoiced and
 * ShippementDoc fields. The merge then copies receipt quantities onto the matching order line.
 */
namespace ZenleMex.ImportExport
{
    public class GPPOLineItem
    {
        public int LineId { get; set; }
        public int LineNo { get; set; }
        public string ItemId { get; set; }
        public string ItemDescription { get; set; }
        public decimal ItemOrdered { get; set; }
        public decimal ItemCanceled { get; set; }
        public decimal ItemRemain { get; set; }
        public decimal ItemQty { get; set; }
        public decimal ItemPrice { get; set; }
        public decimal ItemTotal { get; set; }
        public decimal ItemInvoiced { get; set; }
        public decimal ItemShipped { get; set; }
        public bool ItemIsNonInv { get; set; }
        public string VendorItemNum { get; set; }
        public string ItemGLCode { get; set; }
        public string ShippementDoc { get; set; }
    }
}
