/*
 * Bundles one header with lists of line, distribution and tax-insert records into a single invoice
 * document object. The constructor prepares the lists, and callers then set the header and append
 * items. No code here links the parts or checks them against each other.
 */
using System.Collections.Generic;

namespace Connector.Interfaces
{
    public class GP_POPEnterMatchInvoiceType
    {
        /// <summary>
        /// The lists start empty, so callers can add items at once. The header stays null until it
        /// is assigned, and the public setters let any list be replaced, even with null.
        /// </summary>
        public GP_POPEnterMatchInvoiceType()
        {
            this.PopEnterMatchInvLine_Items = new List<GP_PopEnterMatchInvLine_ItemsTaPopEnterMatchInvLine>();
            this.PopDistribution_Items = new List<GP_PopDistribution_ItemsTaPopDistribution>();
            this.PopRcptLineTaxInsert_Items = new List<GP_PopRcptLineTaxInsert_ItemsTaPopRcptLineTaxInsert>();
        }
        public GP_PopEnterMatchInvHdr PopEnterMatchInvHdr { get; set; }

        public List<GP_PopEnterMatchInvLine_ItemsTaPopEnterMatchInvLine> PopEnterMatchInvLine_Items { get; set; }

        public List<GP_PopDistribution_ItemsTaPopDistribution> PopDistribution_Items { get; set; }

        public List<GP_PopRcptLineTaxInsert_ItemsTaPopRcptLineTaxInsert> PopRcptLineTaxInsert_Items { get; set; }

    }
}
