/*
 * Holds one purchase order item together with its GRDoc number strings.
 */
using System.Collections.Generic;

namespace SAPConnector
{
    internal class POItemWithGRDoc
    {
        public Connector.Interfaces.SAP_PurchaseOrderItem POItem { get; set; } = null;
        /// <summary>
        /// Starts null until assigned.
        /// </summary>
        public List<string> GRDocNumbers { get; set; }
    }
}
