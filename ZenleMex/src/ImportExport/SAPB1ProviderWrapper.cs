/*
 * Wraps an SAPB1 connector so callers need not pass connection settings: every method forwards its
 * arguments to the connector method of the same name, adding the settings fixed at construction,
 * and returns the connector's result unchanged. No method adds checks, retries or conversion of
 * its own. Disposal is tied to a separate proxy object rather than to the connector, so the
 * wrapper owns that proxy's lifetime.
 */
using Connector.Interfaces;
using System;

namespace ZenleMex.ImportExport
{
    public class SAPB1ProviderWrapper : ISAPB1ProviderWrapper, IDisposable
    {
        /// <summary>
        /// Passed as the first argument on every forwarded call; the wrapper never replaces or
        /// modifies it.
        /// </summary>
        private readonly SAPB1ConnectionSettings settings;
        private readonly ISAPB1ProviderAsync sapConnector;
        /// <summary>
        /// The only object released by Dispose; the connector itself is not disposed here.
        /// </summary>
        private readonly IDisposable proxy;

        /// <summary>
        /// All three dependencies are required; a null one fails construction at once with
        /// ArgumentNullException instead of failing later on the first forwarded call.
        /// </summary>
        public SAPB1ProviderWrapper(SAPB1ConnectionSettings settings, ISAPB1ProviderAsync sapConnector, IDisposable proxy)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.sapConnector = sapConnector ?? throw new ArgumentNullException(nameof(sapConnector));
            this.proxy = proxy ?? throw new ArgumentNullException(nameof(proxy));
        }

        /// <summary>
        /// The duplicate-check date is forwarded exactly as given, null included; the other posting
        /// methods below follow the same pattern.
        /// </summary>
        public SAPB1_PostInvoiceResult PostAPInvoice(SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate)
        {
            return sapConnector.PostAPInvoice(settings, invoice, checkDuplicateMinDate);
        }

        public SAPB1_PostInvoiceResult PostAPCreditMemo(SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate)
        {
            return sapConnector.PostAPCreditMemo(settings, invoice, checkDuplicateMinDate);
        }

        public SAPB1_GoodsReceiptResult PostGoodsReceipt(SAPB1GoodsReceipt goodsReceipt)
        {
            return sapConnector.PostGoodsReceipt(settings, goodsReceipt);
        }

        public SAPB1_PostInvoiceResult PostARInvoice(SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate)
        {
            return sapConnector.PostARInvoice(settings, invoice, checkDuplicateMinDate);
        }

        public SAPB1_PostInvoiceResult PostARCreditMemo(SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate)
        {
            return sapConnector.PostARCreditMemo(settings, invoice, checkDuplicateMinDate);
        }

        public SAPB1_FindPurchaseOrderResult FindPurchaseOrder(SAPB1FindDocumentRequest findRequest)
        {
            return sapConnector.FindPurchaseOrder(settings, findRequest);
        }

        public SAPB1_FindGRForPurchaseOrderResult FindGRForPurchaseOrder(SAPB1FindDocumentRequest findRequest)
        {
            return sapConnector.FindGRForPurchaseOrder(settings, findRequest);
        }

        public SAPB1_BaseResult TestConnection()
        {
            return sapConnector.TestConnection(settings);
        }

        public SAPB1_CatalogResult GetAccountsCatalog()
        {
            return sapConnector.GetAccountsCatalog(settings);
        }

        public SAPB1_CatalogResult GetVendorsCatalog()
        {
            return sapConnector.GetVendorsCatalog(settings);
        }

        public SAPB1_CatalogResult GetInventoryItemsCatalog()
        {
            return sapConnector.GetInventoryItemsCatalog(settings);
        }

        public SAPB1_CatalogResult GetCustomersCatalog()
        {
            return sapConnector.GetCustomersCatalog(settings);
        }

        public SAPB1_CatalogResult GetTaxCodeCatalog()
        {
            return sapConnector.GetTaxCodeCatalog(settings);
        }

        public SAPB1_CatalogResult GetBranchesCatalog()
        {
            return sapConnector.GetBranchesCatalog(settings);
        }

        /// <summary>
        /// Disposes only the proxy; each further call passes straight through to the proxy's own
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            proxy.Dispose();
        }
    }
}
