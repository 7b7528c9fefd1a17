/*
 * Disposable synchronous SAP contract: post an invoice, look up a purchase order or its goods
 * receipt by number, and query payment status.
 */
using Connector.Interfaces;
using System;

namespace ZenleMex.ImportExport
{
    public interface ISAPProviderWrapper : IDisposable
    {
        SAP_PostInvoiceResult PostInvoice(SAPInvoice invoice, bool requestLogging);
        SAP_PurchaseOrderResult GetPurchaseOrder(string poNumber, bool matchMultipleGRDocs);
        SAP_GoodsReceiptResult GetGoodsReceiptForPO(string poNumber);
        SAP_PaymentStatusResult GetPaymentStatus(string accountingDocNumber, string companyCode);
    }
}
