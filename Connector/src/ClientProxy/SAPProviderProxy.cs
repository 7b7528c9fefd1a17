/*
 * Client-side wrapper for the SAP provider operations. Each method throws ArgumentNullException
 * for null connection settings, and PostInvoice also requires the invoice; the remaining string
 * and boolean arguments go through unchecked. The values are then packed in parameter order into
 * an object array and passed with an operation name to an inherited helper. Everything goes
 * through the synchronous CallService except TestConnectionAsync, the only asynchronous method
 * here, which uses CallServiceWithCancellationAsync with the caller's token.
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
    public class SAPProviderProxy : ConnectorClientBaseProxy<ISAPProvider>, ISAPProviderAsync, ISAPProvider
    {
        /// <summary>
        /// The client is passed to the base class, whose helpers every method below uses; this
        /// class adds no state.
        /// </summary>
        public SAPProviderProxy(ConnectorClient client)
            : base(client)
        {
        }

        /// <include file='../Connector/Interfaces/ISAPProvider.xml' path='//Function[@name="TestConnection"]/*' />
        public SAP_BaseResult TestConnection(SAPConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Connection testing is the one operation offered in both forms, and the same
            // operation name string is used in each.
            return CallService<SAP_BaseResult>("TestConnection", new object[] {settings});
        }
        /// <include file='../Connector/Interfaces/ISAPProvider.xml' path='//Function[@name="TestConnection"]/*' />
        public async Task<SAP_BaseResult> TestConnectionAsync(SAPConnectionSettings settings, CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Because this is an async method, a failed settings check ends in a faulted task
            // rather than an exception at the call.
            return await CallServiceWithCancellationAsync<SAP_BaseResult>(cancellationToken, "TestConnection", new object[] { settings});
        }


        /// <include file='../Connector/Interfaces/ISAPProvider.xml' path='//Function[@name="GetGLCodeCatalog"]/*' />
        public SAP_CatalogResult GetGLCodeCatalog(SAPConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Catalog requests carry only the settings, giving a one-element array, and each
            // returns SAP_CatalogResult.
            return CallService<SAP_CatalogResult>("GetGLCodeCatalog", new object[] {settings});
        }


        /// <include file='../Connector/Interfaces/ISAPProvider.xml' path='//Function[@name="GetVendorCatalog"]/*' />
        public SAP_CatalogResult GetVendorCatalog(SAPConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            return CallService<SAP_CatalogResult>("GetVendorCatalog", new object[] {settings});
        }



        /// <include file='../Connector/Interfaces/ISAPProvider.xml' path='//Function[@name="GetWBSCatalog"]/*' />
        public SAP_CatalogResult GetWBSCatalog(SAPConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // WBS and cost center catalogs follow the same pattern; the operation name is the only
            // difference between these calls.
            return CallService<SAP_CatalogResult>("GetWBSCatalog", new object[] {settings});
        }


        /// <include file='../Connector/Interfaces/ISAPProvider.xml' path='//Function[@name="GetCostCenterCatalog"]/*' />
        public SAP_CatalogResult GetCostCenterCatalog(SAPConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            return CallService<SAP_CatalogResult>("GetCostCenterCatalog", new object[] {settings});
        }


        /// <include file='../Connector/Interfaces/ISAPProvider.xml' path='//Function[@name="GetVendorPaymentTypeCatalog"]/*' />
        public SAP_CatalogResult GetVendorPaymentTypeCatalog(SAPConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            return CallService<SAP_CatalogResult>("GetVendorPaymentTypeCatalog", new object[] {settings});
        }




        /// <include file='../Connector/Interfaces/ISAPProvider.xml' path='//Function[@name="GetTaxJurisdictionCatalog"]/*' />
        public SAP_CatalogResult GetTaxJurisdictionCatalog(SAPConnectionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // Tax jurisdictions, like the other catalogs, have no Async form in this class.
            return CallService<SAP_CatalogResult>("GetTaxJurisdictionCatalog", new object[] {settings});
        }


        /// <include file='../Connector/Interfaces/ISAPProvider.xml' path='//Function[@name="PostInvoice"]/*' />
        public SAP_PostInvoiceResult PostInvoice(SAPConnectionSettings settings, SAPInvoice invoice, bool requestLogging)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // The invoice is checked after the settings, so when both are null the exception
            // reports settings.
            if (invoice == null)
            {
                throw new ArgumentNullException("invoice");
            }
           
            // requestLogging is boxed into the third array slot as given; this method does not act
            // on it itself.
            return CallService<SAP_PostInvoiceResult>("PostInvoice", new object[] {settings, invoice , requestLogging});
        }


        /// <include file='../Connector/Interfaces/ISAPProvider.xml' path='//Function[@name="GetPurchaseOrder"]/*' />
        public SAP_PurchaseOrderResult GetPurchaseOrder(SAPConnectionSettings settings, string poNumber, bool matchMultipleGRDocs)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // poNumber is not null-checked, so a null or empty string is forwarded unchanged
            // alongside matchMultipleGRDocs.
            return CallService<SAP_PurchaseOrderResult>("GetPurchaseOrder", new object[] { settings, poNumber, matchMultipleGRDocs });
        }

        /// <include file='../Connector/Interfaces/ISAPProvider.xml' path='//Function[@name="GetGoodsReceiptForPO"]/*' />
        public SAP_GoodsReceiptResult GetGoodsReceiptForPO(SAPConnectionSettings settings, string poNumber)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // Only the settings and the PO number are sent, in that order, giving a two-element
            // array.
            return CallService<SAP_GoodsReceiptResult>("GetGoodsReceiptForPO", new object[] { settings, poNumber });
        }



        /// <include file='../Connector/Interfaces/ISAPProvider.xml' path='//Function[@name="GetPaymentStatus"]/*' />
        public SAP_PaymentStatusResult GetPaymentStatus(SAPConnectionSettings settings, string accountingDocNumber, string companyCode)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // Both identifier strings are forwarded unchecked; the array order is settings,
            // accountingDocNumber, companyCode, matching the parameters.
            return CallService<SAP_PaymentStatusResult>("GetPaymentStatus", new object[] { settings, accountingDocNumber, companyCode });
        }




    }
}
