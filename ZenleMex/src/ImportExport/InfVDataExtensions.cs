/*
 * Uses a purchase-order lookup result to decide whether an order line can still be invoiced and
 * whether a receipt already appears on an invoice line.
 */
using System;
using System.Linq;
using Connector.Interfaces;

namespace ZenleMex.ImportExport
{
    public static class InfVDataExtensions
    {
        public static bool CanBeInvoiced(this InfVFindPurchaseOrderResult data, InfVPurchaseOrderItem item)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            // Sums Qty over this order's invoice lines for the item's line number that have
            // PayStatus "P", and a null list counts as 0. For example, an item Qty of 10 with paid
            // lines of 4 and 6 gives 10, so the result is false.
            var invoicedQty = data.InvoicesLines?.Where(m => m.PurchaseOrderID == data.PurchaseOrder.OrderID &&
                        m.PurchaseOrderLineNo == item.LineNo &&
                        m.PayStatus == "P").Sum(m => m.Qty) ?? 0;
            return (item.Qty > 0 && item.Qty > invoicedQty);
        }

        public static bool IsReceiptInvoiced(this InfVFindPurchaseOrderResult data, InfVPurchaseReceiptItem receipt)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (receipt == null)
                throw new ArgumentNullException("receipt");
            // Matches on order id, line number and receiver id. Any pay status counts, and a null
            // list gives false.
            return data.InvoicesLines?.Any(i => i.PurchaseOrderID == data.PurchaseOrder.OrderID &&
                i.PurchaseOrderLineNo == receipt.PurchaseOrderLineNo &&
                i.ReceiverID == receipt.ReceiverID) ?? false;
        }
    }
}
