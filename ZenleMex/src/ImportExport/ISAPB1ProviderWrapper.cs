/*
 * Disposable, synchronous contract for posting AP and AR invoices and credit memos, posting goods
 * receipts, finding purchase orders and their goods receipts, testing the connection, and reading
 * six catalogs. Because it is IDisposable, whoever gets it from the factory must dispose of it.
 */
using Connector.Interfaces;
using System;

namespace ZenleMex.ImportExport
{
    public interface ISAPB1ProviderWrapper : IDisposable
    {
        /// <summary>
        /// The four posting methods that take a nullable checkDuplicateMinDate share one shape; the
        /// AP and AR pairs differ only in their invoice type.
        /// </summary>
        SAPB1_PostInvoiceResult PostAPInvoice(SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate);
        SAPB1_PostInvoiceResult PostAPCreditMemo(SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate);
        SAPB1_GoodsReceiptResult PostGoodsReceipt(SAPB1GoodsReceipt goodsReceipt);
        SAPB1_PostInvoiceResult PostARInvoice(SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate);
        SAPB1_PostInvoiceResult PostARCreditMemo(SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate);
        SAPB1_FindPurchaseOrderResult FindPurchaseOrder(SAPB1FindDocumentRequest findRequest);
        SAPB1_FindGRForPurchaseOrderResult FindGRForPurchaseOrder(SAPB1FindDocumentRequest findRequest);
        SAPB1_BaseResult TestConnection();

        /// <summary>
        /// The six catalog getters take no arguments, and all of them return SAPB1_CatalogResult.
        /// </summary>
        SAPB1_CatalogResult GetAccountsCatalog();
        SAPB1_CatalogResult GetVendorsCatalog();
        SAPB1_CatalogResult GetInventoryItemsCatalog();
        SAPB1_CatalogResult GetCustomersCatalog();
        SAPB1_CatalogResult GetTaxCodeCatalog();
        SAPB1_CatalogResult GetBranchesCatalog();
    }
}
