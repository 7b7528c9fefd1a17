/*
 * Carries a purchase order header and its lines as FindPOByNumber assembles them; Status holds the
 * text name, and RemainingTotal holds the header's remaining subtotal.
 */
using System;
using System.Collections.Generic;

namespace ZenleMex.ImportExport
{
    public class GPPOInfo
    {
        public string PONumber { get; set; }
        public DateTime PODate { get; set; }
        public string VendorID { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Tax { get; set; }
        public decimal Freight { get; set; }
        public decimal RemainingTotal { get; set; }
        public string Status { get; set; }
        public List<GPPOLineItem> LineItems { get; set; }
    }
}
