/*
 * Declares the SAP Business One provider contract and a PO matching type. Every call takes
 * SAPB1ConnectionSettings, so connection details travel with each request rather than being held
 * by the contract. The async interface repeats each of the fifteen synchronous members one for
 * one, adding a trailing CancellationToken, and also inherits the synchronous ones.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Connector.Interfaces
{
    #region SAP B1 Base
    /// <summary>
    /// ThreeWayMatch starts at 1, so default(SAP_POType), which is 0, has no name. Unknown and
    /// UnknownReceiptHistory equal ThreeWayMatch, and PO equals TwoWayMatch, so a test for Unknown
    /// is also true for a three-way value.
    /// </summary>
    public enum SAP_POType { ThreeWayMatch = 1, TwoWayMatch = 2,
        // Other spellings read by callers: GR-based lines (receipt history) and plain PO lines.
        Unknown = ThreeWayMatch, UnknownReceiptHistory = ThreeWayMatch, PO = TwoWayMatch }
    #endregion

    #region SAP B1 Provider
    public interface ISAPB1Provider
    {
        SAPB1_BaseResult TestConnection(SAPB1ConnectionSettings settings);

        SAPB1_CatalogResult GetVendorsCatalog(SAPB1ConnectionSettings settings);

        SAPB1_CatalogResult GetCustomersCatalog(SAPB1ConnectionSettings settings);

        SAPB1_BusinessPartnersResult GetBusinessPartners(SAPB1ConnectionSettings settings);

        SAPB1_CatalogResult GetAccountsCatalog(SAPB1ConnectionSettings settings);

        /// <summary>
        /// checkDuplicateMinDate is nullable, so callers may post without a date bound for the
        /// duplicate search; the AR posts below take the same parameter.
        /// </summary>
        SAPB1_PostInvoiceResult PostAPInvoice(SAPB1ConnectionSettings settings, SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate);

        /// <summary>
        /// Credit memos reuse the invoice input type, SAPB1APInvoice here and SAPB1ARInvoice on the
        /// AR side, and share the invoice result type.
        /// </summary>
        SAPB1_PostInvoiceResult PostAPCreditMemo(SAPB1ConnectionSettings settings, SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate);

        SAPB1_GoodsReceiptResult PostGoodsReceipt(SAPB1ConnectionSettings settings, SAPB1GoodsReceipt goodsReceipt);

        SAPB1_CatalogResult GetInventoryItemsCatalog(SAPB1ConnectionSettings settings);

        SAPB1_CatalogResult GetTaxCodeCatalog(SAPB1ConnectionSettings settings);

        SAPB1_CatalogResult GetBranchesCatalog(SAPB1ConnectionSettings settings);

        SAPB1_PostInvoiceResult PostARInvoice(SAPB1ConnectionSettings settings, SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate);

        SAPB1_PostInvoiceResult PostARCreditMemo(SAPB1ConnectionSettings settings, SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate);

        /// <summary>
        /// The purchase order search and the goods receipt search both take one
        /// SAPB1FindDocumentRequest, so the same request can drive both lookups.
        /// </summary>
        SAPB1_FindPurchaseOrderResult FindPurchaseOrder(SAPB1ConnectionSettings settings, SAPB1FindDocumentRequest request);

        SAPB1_FindGRForPurchaseOrderResult FindGRForPurchaseOrder(SAPB1ConnectionSettings settings, SAPB1FindDocumentRequest request);
    }

    /// <summary>
    /// The async forms mirror the member list above in the same order.
    /// </summary>
    public interface ISAPB1ProviderAsync : ISAPB1Provider
    {
        Task<SAPB1_BaseResult> TestConnectionAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken);

        Task<SAPB1_CatalogResult> GetVendorsCatalogAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken);

        Task<SAPB1_CatalogResult> GetCustomersCatalogAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken);

        Task<SAPB1_BusinessPartnersResult> GetBusinessPartnersAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken);

        Task<SAPB1_CatalogResult> GetAccountsCatalogAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken);

        Task<SAPB1_PostInvoiceResult> PostAPInvoiceAsync(SAPB1ConnectionSettings settings, SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate, CancellationToken cancellationToken);

        Task<SAPB1_PostInvoiceResult> PostAPCreditMemoAsync(SAPB1ConnectionSettings settings, SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate, CancellationToken cancellationToken);

        Task<SAPB1_GoodsReceiptResult> PostGoodsReceiptAsync(SAPB1ConnectionSettings settings, SAPB1GoodsReceipt goodsReceipt, CancellationToken cancellationToken);

        Task<SAPB1_CatalogResult> GetInventoryItemsCatalogAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken);

        Task<SAPB1_CatalogResult> GetTaxCodeCatalogAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken);

        Task<SAPB1_CatalogResult> GetBranchesCatalogAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken);

        Task<SAPB1_PostInvoiceResult> PostARInvoiceAsync(SAPB1ConnectionSettings settings, SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate, CancellationToken cancellationToken);

        Task<SAPB1_PostInvoiceResult> PostARCreditMemoAsync(SAPB1ConnectionSettings settings, SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate, CancellationToken cancellationToken);

        Task<SAPB1_FindPurchaseOrderResult> FindPurchaseOrderAsync(SAPB1ConnectionSettings settings, SAPB1FindDocumentRequest request, CancellationToken cancellationToken);

        Task<SAPB1_FindGRForPurchaseOrderResult> FindGRForPurchaseOrderAsync(SAPB1ConnectionSettings settings, SAPB1FindDocumentRequest request, CancellationToken cancellationToken);
    }
    #endregion
}
