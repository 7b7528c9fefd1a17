/*
 * Client-side wrapper for the SAPB1 provider operations, declared abstract so it is only usable
 * through a derived type. Every method throws ArgumentNullException when the connection settings
 * are null, and the two Find methods also require the request. Other document objects and the
 * duplicate-check date are passed through unchecked. After validation the arguments are packed, in
 * parameter order, into an object array and sent with an operation name to CallService or, for the
 * Async forms, to CallServiceWithCancellationAsync with the caller's token. Each synchronous
 * method has an Async counterpart using the same operation name.
 */
using Connector.Client;
using Connector.Interfaces;

using System.Threading;

using System;
using System.Threading.Tasks;




namespace Connector.ClientProxy
{
    /// <summary>
    /// Helper proxy class. Allows to avoid including excess client interface into client code
    /// </summary>
    public abstract class SAPB1ProviderProxy : ConnectorClientBaseProxy<ISAPB1Provider>, ISAPB1ProviderAsync, ISAPB1Provider
    {
        /// <summary>
        /// The constructor is public, but because the class is abstract it only runs as part of
        /// constructing a derived instance; the client is handed to the base class for the call
        /// helpers.
        /// </summary>
        public SAPB1ProviderProxy(ConnectorClient client)
            : base(client)
        {
        }

        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="TestConnection"]/*' />
        public SAPB1_BaseResult TestConnection(SAPB1ConnectionSettings settings)
        {
            // A null settings object is rejected before any array is built, so the helper never
            // sees a call without connection settings.
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            return CallService<SAPB1_BaseResult>("TestConnection", new object[] {settings});
        }
        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="TestConnection"]/*' />
        public async Task<SAPB1_BaseResult> TestConnectionAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken)
        {
            // Inside this async method the ArgumentNullException is captured in the returned task
            // rather than thrown at the call, so callers see it only when they await.
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // The token is forwarded as the helper's first argument; what the helper does with it
            // decides how cancellation ends the returned task.
            return await CallServiceWithCancellationAsync<SAPB1_BaseResult>(cancellationToken, "TestConnection", new object[] { settings});
        }


        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetVendorsCatalog"]/*' />
        public SAPB1_CatalogResult GetVendorsCatalog(SAPB1ConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Catalog lookups take the settings as their only input, so the array holds a single
            // element.
            return CallService<SAPB1_CatalogResult>("GetVendorsCatalog", new object[] {settings});
        }
        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetVendorsCatalog"]/*' />
        public async Task<SAPB1_CatalogResult> GetVendorsCatalogAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            return await CallServiceWithCancellationAsync<SAPB1_CatalogResult>(cancellationToken, "GetVendorsCatalog", new object[] { settings});
        }


        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetCustomersCatalog"]/*' />
        public SAPB1_CatalogResult GetCustomersCatalog(SAPB1ConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Customers and vendors share the SAPB1_CatalogResult type; only the operation name
            // string tells the two requests apart.
            return CallService<SAPB1_CatalogResult>("GetCustomersCatalog", new object[] {settings});
        }
        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetCustomersCatalog"]/*' />
        public async Task<SAPB1_CatalogResult> GetCustomersCatalogAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // The cancellation token is a required parameter with no default, so callers must pass
            // one, even if it is CancellationToken.None.
            return await CallServiceWithCancellationAsync<SAPB1_CatalogResult>(cancellationToken, "GetCustomersCatalog", new object[] { settings});
        }



        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetBusinessPartners"]/*' />
        public SAPB1_BusinessPartnersResult GetBusinessPartners(SAPB1ConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Business partners come back in their own result type, SAPB1_BusinessPartnersResult,
            // unlike the catalog calls around it.
            return CallService<SAPB1_BusinessPartnersResult>("GetBusinessPartners", new object[] {settings});
        }
        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetBusinessPartners"]/*' />
        public async Task<SAPB1_BusinessPartnersResult> GetBusinessPartnersAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Awaiting the helper keeps this method's task faulted or cancelled in step with the
            // helper's task.
            return await CallServiceWithCancellationAsync<SAPB1_BusinessPartnersResult>(cancellationToken, "GetBusinessPartners", new object[] { settings});
        }


        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetAccountsCatalog"]/*' />
        public SAPB1_CatalogResult GetAccountsCatalog(SAPB1ConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Accounts use the same single-argument catalog shape; the operation name string here
            // is identical to the one in GetAccountsCatalogAsync.
            return CallService<SAPB1_CatalogResult>("GetAccountsCatalog", new object[] {settings});
        }
        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetAccountsCatalog"]/*' />
        public async Task<SAPB1_CatalogResult> GetAccountsCatalogAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Awaiting instead of returning the helper's task directly wraps it in this method's
            // own task, which is also where the exception from the settings check is stored.
            return await CallServiceWithCancellationAsync<SAPB1_CatalogResult>(cancellationToken, "GetAccountsCatalog", new object[] { settings});
        }

        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetTaxCodeCatalog"]/*' />
        public SAPB1_CatalogResult GetTaxCodeCatalog(SAPB1ConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Tax codes follow the catalog pattern: settings checked, then a one-element array
            // holding the settings.
            return CallService<SAPB1_CatalogResult>("GetTaxCodeCatalog", new object[] {settings});
        }

        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetTaxCodeCatalog"]/*' />
        public async Task<SAPB1_CatalogResult> GetTaxCodeCatalogAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            return await CallServiceWithCancellationAsync<SAPB1_CatalogResult>(cancellationToken, "GetTaxCodeCatalog", new object[] { settings});
        }

        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetBranchesCatalog"]/*' />
        public SAPB1_CatalogResult GetBranchesCatalog(SAPB1ConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Branches are fetched like the other catalogs; there is no filter parameter, so the
            // settings are the only value forwarded.
            return CallService<SAPB1_CatalogResult>("GetBranchesCatalog", new object[] {settings});
        }

        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetBranchesCatalog"]/*' />
        public async Task<SAPB1_CatalogResult> GetBranchesCatalogAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            return await CallServiceWithCancellationAsync<SAPB1_CatalogResult>(cancellationToken, "GetBranchesCatalog", new object[] { settings});
        }






        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="PostAPInvoice"]/*' />
        public SAPB1_PostInvoiceResult PostAPInvoice(SAPB1ConnectionSettings settings, SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate)
        {
            // Only the settings are validated. The invoice and the nullable checkDuplicateMinDate
            // are forwarded as given, so a null invoice or a date with no value still reaches the
            // helper as a null array element.
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Array order is settings, invoice, checkDuplicateMinDate; for example, a call with no
            // date produces the three elements settings, invoice and null.
            return CallService<SAPB1_PostInvoiceResult>("PostAPInvoice", new object[] {settings, invoice, checkDuplicateMinDate});
        }
        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="PostAPInvoice"]/*' />
        public async Task<SAPB1_PostInvoiceResult> PostAPInvoiceAsync(SAPB1ConnectionSettings settings, SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // The async form forwards the same three-element array as PostAPInvoice, so the helper
            // receives identical arguments whichever form is called.
            return await CallServiceWithCancellationAsync<SAPB1_PostInvoiceResult>(cancellationToken, "PostAPInvoice", new object[] { settings, invoice, checkDuplicateMinDate});
        }


        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="PostAPCreditMemo"]/*' />
        public SAPB1_PostInvoiceResult PostAPCreditMemo(SAPB1ConnectionSettings settings, SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Credit memos reuse SAPB1APInvoice as input and SAPB1_PostInvoiceResult as output;
            // only the operation name distinguishes them from PostAPInvoice.
            return CallService<SAPB1_PostInvoiceResult>("PostAPCreditMemo", new object[] {settings, invoice, checkDuplicateMinDate});
        }
        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="PostAPCreditMemo"]/*' />
        public async Task<SAPB1_PostInvoiceResult> PostAPCreditMemoAsync(SAPB1ConnectionSettings settings, SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            return await CallServiceWithCancellationAsync<SAPB1_PostInvoiceResult>(cancellationToken, "PostAPCreditMemo", new object[] { settings, invoice, checkDuplicateMinDate});
        }



        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="PostGoodsReceipt"]/*' />
        public SAPB1_GoodsReceiptResult PostGoodsReceipt(SAPB1ConnectionSettings settings, SAPB1GoodsReceipt goodsReceipt)
        {
            // Goods receipts take no duplicate-check date, so the array has two elements: the
            // settings and the receipt, which is not null-checked.
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            return CallService<SAPB1_GoodsReceiptResult>("PostGoodsReceipt", new object[] {settings, goodsReceipt});
        }
        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="PostGoodsReceipt"]/*' />
        public async Task<SAPB1_GoodsReceiptResult> PostGoodsReceiptAsync(SAPB1ConnectionSettings settings, SAPB1GoodsReceipt goodsReceipt, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Same forwarding as the synchronous form, with the caller's token placed ahead of the
            // operation name.
            return await CallServiceWithCancellationAsync<SAPB1_GoodsReceiptResult>(cancellationToken, "PostGoodsReceipt", new object[] { settings, goodsReceipt});
        }



        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetInventoryItemsCatalog"]/*' />
        public SAPB1_CatalogResult GetInventoryItemsCatalog(SAPB1ConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Inventory items are requested with the settings alone and returned as the shared
            // catalog result type.
            return CallService<SAPB1_CatalogResult>("GetInventoryItemsCatalog", new object[] {settings});
        }
        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="GetInventoryItemsCatalog"]/*' />
        public async Task<SAPB1_CatalogResult> GetInventoryItemsCatalogAsync(SAPB1ConnectionSettings settings, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // No request object is involved, so the settings are the only argument validated or
            // sent.
            return await CallServiceWithCancellationAsync<SAPB1_CatalogResult>(cancellationToken, "GetInventoryItemsCatalog", new object[] { settings});
        }





        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="PostARInvoice"]/*' />
        public SAPB1_PostInvoiceResult PostARInvoice(SAPB1ConnectionSettings settings, SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // The AR invoice path mirrors PostAPInvoice but takes SAPB1ARInvoice. The date
            // argument is boxed into the array, where a DateTime? without a value becomes null.
            return CallService<SAPB1_PostInvoiceResult>("PostARInvoice", new object[] {settings, invoice, checkDuplicateMinDate});
        }
        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="PostARInvoice"]/*' />
        public async Task<SAPB1_PostInvoiceResult> PostARInvoiceAsync(SAPB1ConnectionSettings settings, SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // The nullable date is passed through unchanged; no default date is substituted when
            // it has no value.
            return await CallServiceWithCancellationAsync<SAPB1_PostInvoiceResult>(cancellationToken, "PostARInvoice", new object[] { settings, invoice, checkDuplicateMinDate});
        }


        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="PostARCreditMemo"]/*' />
        public SAPB1_PostInvoiceResult PostARCreditMemo(SAPB1ConnectionSettings settings, SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // AR credit memos reuse the AR invoice type; the three arguments keep the same order
            // as in PostARInvoice.
            return CallService<SAPB1_PostInvoiceResult>("PostARCreditMemo", new object[] {settings, invoice, checkDuplicateMinDate});
        }
        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="PostARCreditMemo"]/*' />
        public async Task<SAPB1_PostInvoiceResult> PostARCreditMemoAsync(SAPB1ConnectionSettings settings, SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            return await CallServiceWithCancellationAsync<SAPB1_PostInvoiceResult>(cancellationToken, "PostARCreditMemo", new object[] { settings, invoice, checkDuplicateMinDate});
        }

        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="FindPurchaseOrder"]/*' />
        public SAPB1_FindPurchaseOrderResult FindPurchaseOrder(SAPB1ConnectionSettings settings, SAPB1FindDocumentRequest request)
        {
            // Find operations require both settings and request. Settings are checked first, so
            // with both null the exception names settings.
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            // The same SAPB1FindDocumentRequest type serves both FindPurchaseOrder and
            // FindGRForPurchaseOrder; only the operation name and result type differ.
            return CallService<SAPB1_FindPurchaseOrderResult>("FindPurchaseOrder", new object[] {settings, request});
        }
        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="FindPurchaseOrder"]/*' />
        public async Task<SAPB1_FindPurchaseOrderResult> FindPurchaseOrderAsync(SAPB1ConnectionSettings settings, SAPB1FindDocumentRequest request, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // The request check also runs inside the async method, so a null request faults the
            // returned task instead of throwing immediately.
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            // With both arguments validated, the array contains settings then request, the same
            // order as the synchronous FindPurchaseOrder.
            return await CallServiceWithCancellationAsync<SAPB1_FindPurchaseOrderResult>(cancellationToken, "FindPurchaseOrder", new object[] { settings, request});
        }


        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="FindGRForPurchaseOrder"]/*' />
        public SAPB1_FindGRForPurchaseOrderResult FindGRForPurchaseOrder(SAPB1ConnectionSettings settings, SAPB1FindDocumentRequest request)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            // The proxy does no conversion of its own: the helper's
            // SAPB1_FindGRForPurchaseOrderResult is returned as is.
            return CallService<SAPB1_FindGRForPurchaseOrderResult>("FindGRForPurchaseOrder", new object[] {settings, request});
        }
        /// <include file='../Connector/Interfaces/ISAPB1Provider.xml' path='//Function[@name="FindGRForPurchaseOrder"]/*' />
        public async Task<SAPB1_FindGRForPurchaseOrderResult> FindGRForPurchaseOrderAsync(SAPB1ConnectionSettings settings, SAPB1FindDocumentRequest request, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            // After both checks pass, the request is forwarded alongside the settings, with the
            // token ahead of the operation name.
            return await CallServiceWithCancellationAsync<SAPB1_FindGRForPurchaseOrderResult>(cancellationToken, "FindGRForPurchaseOrder", new object[] { settings, request});
        }



    }
}
