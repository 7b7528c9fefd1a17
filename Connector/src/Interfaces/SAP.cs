/*
 * Declares the SAP provider contract, in which every synchronous call takes SAPConnectionSettings
 * and returns an SAP_-prefixed result. The calls cover catalogs, invoice posting, purchase order
 * and goods receipt lookups, and payment status.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Connector.Interfaces
{
    #region SAP Provider
    public interface ISAPProvider
    {
        SAP_BaseResult TestConnection(SAPConnectionSettings settings);

        SAP_CatalogResult GetGLCodeCatalog(SAPConnectionSettings settings);

        SAP_CatalogResult GetVendorCatalog(SAPConnectionSettings settings);

        SAP_CatalogResult GetWBSCatalog(SAPConnectionSettings settings);

        SAP_CatalogResult GetCostCenterCatalog(SAPConnectionSettings settings);

        SAP_CatalogResult GetVendorPaymentTypeCatalog(SAPConnectionSettings settings);

        SAP_CatalogResult GetTaxJurisdictionCatalog(SAPConnectionSettings settings);

        SAP_PostInvoiceResult PostInvoice(SAPConnectionSettings settings, SAPInvoice invoice, bool requestLogging);

        /// <summary>
        /// The purchase order lookup and the goods receipt lookup are separate calls keyed by the
        /// same PO number string.
        /// </summary>
        SAP_PurchaseOrderResult GetPurchaseOrder(SAPConnectionSettings settings, string poNumber, bool matchMultipleGRDocs);

        SAP_GoodsReceiptResult GetGoodsReceiptForPO(SAPConnectionSettings settings, string poNumber);
        
        SAP_PaymentStatusResult GetPaymentStatus(SAPConnectionSettings settings, string accountingDocNumber, string companyCode);
    }

    /// <summary>
    /// Only connection testing has an async form here; every other SAP call stays synchronous
    /// through the inherited interface.
    /// </summary>
    public interface ISAPProviderAsync : ISAPProvider
    {
        Task<SAP_BaseResult> TestConnectionAsync(SAPConnectionSettings settings, CancellationToken cancellationToken);
    }
    #endregion
}
