/*
 * Exposes SAP operations through ISAPProvider so that each call returns a result object instead of
 * throwing. Every public method passes its settings and a lambda to Process. Process builds a
 * fresh result, creates an SAPDataProvider from the settings, runs the lambda and records any
 * exception on the result. Each lambda calls one provider method and copies its output into the
 * result. Catalog calls wrap the returned DataTable with ServerDataTable.FromDataTable. No state
 * is kept between calls, because each call constructs its own provider.
 */
using System;
using Connector.Data;
using Connector.Interfaces;

namespace SAPConnector
{
    public class SAPSharedProviderService : ISAPProvider
    {
        public SAP_BaseResult TestConnection(SAPConnectionSettings settings)
        {
            // The string from CheckConnection becomes ErrorMessage directly; if the check throws
            // instead, Process fills the same field from the exception.
            return Process<SAP_BaseResult>(settings, (provider, result) =>
            {
                result.ErrorMessage = provider.CheckConnection();
            });
        }

        public SAP_CatalogResult GetGLCodeCatalog(SAPConnectionSettings settings)
        {
            return Process<SAP_CatalogResult>(settings, (provider, result) =>
            {
                // A null CompanyCode is passed on as an empty string, so the provider receives a
                // non-null code.
                result.Table = ServerDataTable.FromDataTable(provider.GetGLCodeTable(settings.CompanyCode ?? ""));
            });
        }

        public SAP_CatalogResult GetVendorCatalog(SAPConnectionSettings settings)
        {
            return Process<SAP_CatalogResult>(settings, (provider, result) =>
            {
                result.Table = ServerDataTable.FromDataTable(provider.GetVendorTable());
            });
        }

        public SAP_CatalogResult GetWBSCatalog(SAPConnectionSettings settings)
        {
            return Process<SAP_CatalogResult>(settings, (provider, result) =>
            {
                result.Table = ServerDataTable.FromDataTable(provider.GetWBSCatalog());
            });
        }

        public SAP_CatalogResult GetCostCenterCatalog(SAPConnectionSettings settings)
        {
            return Process<SAP_CatalogResult>(settings, (provider, result) =>
            {
                result.Table = ServerDataTable.FromDataTable(provider.GetCostCenterCatalog(settings.CompanyCode ?? ""));
            });
        }

        public SAP_CatalogResult GetVendorPaymentTypeCatalog(SAPConnectionSettings settings)
        {
            return Process<SAP_CatalogResult>(settings, (provider, result) =>
            {
                result.Table = ServerDataTable.FromDataTable(provider.GetVendorPaymentTypeCatalog(settings.ClientId));
            });
        }

        public SAP_CatalogResult GetTaxJurisdictionCatalog(SAPConnectionSettings settings)
        {
            return Process<SAP_CatalogResult>(settings, (provider, result) =>
            {
                result.Table = ServerDataTable.FromDataTable(provider.GetTaxJurisdictionCatalog(settings.ClientId));
            });
        }

        public SAP_PostInvoiceResult InvoiceDuplicateCheck(SAPConnectionSettings settings,
                                                                    SAPInvoice invoice)
        {
            // The lambda sets no result fields, so the caller learns the outcome only from
            // ErrorMessage and Exception, which are filled when CheckInvoiceDeduplication throws.
            return Process<SAP_PostInvoiceResult>(settings, (provider, result) =>
            {
                provider.CheckInvoiceDeduplication(invoice);
            });
        }

        public SAP_PostInvoiceResult PostInvoice(SAPConnectionSettings settings,
                                                                    SAPInvoice invoice,    bool requestLogging)
        {
            return Process<SAP_PostInvoiceResult>(settings, (provider, result) =>
            {
                // Copies the provider's outcome, including errors and messages, field by field
                // into the result that Process created, so provider-level errors arrive without an
                // exception.
                var r = provider.PostInvoice(invoice, requestLogging);
                result.NoFundsAvailable = r.NoFundsAvailable;
                result.Errors = r.Errors;
                result.Messages = r.Messages;
                result.DocumentNumber = r.DocumentNumber;
            });
        }

        public SAP_PurchaseOrderResult GetPurchaseOrder(SAPConnectionSettings settings, string poNumber, bool matchMultipleGRDocs)
        {
            return Process<SAP_PurchaseOrderResult>(settings, (provider, result) =>
            {
                var r = provider.GetPurchaseOrder(poNumber, matchMultipleGRDocs);
                result.PurchaseOrder = r.PurchaseOrder;
                result.Errors = r.Errors;
                result.Warnings = r.Warnings;
                result.TraceFileName = r.TraceFileName;
            });
        }

        public SAP_GoodsReceiptResult GetGoodsReceiptForPO(SAPConnectionSettings settings, string poNumber)
        {
            return Process<SAP_GoodsReceiptResult>(settings, (provider, result) =>
            {
                var r = provider.GetGoodsReceiptForPO(poNumber);
                // The null-conditional call leaves MaterialDocumentItems null when the provider
                // returns null, instead of throwing inside the lambda.
                result.MaterialDocumentItems = r?.ToArray();
            });
        }

        public SAP_PaymentStatusResult GetPaymentStatus(SAPConnectionSettings settings, string accountingDocNumber, string companyCode)
        {
            return Process<SAP_PaymentStatusResult>(settings, (provider, result) =>
            {
                var r = provider.CheckPaymentStatus(accountingDocNumber, companyCode);
                // There are three outcomes. A null response leaves the result untouched. A
                // document with no ClearingDate or no Amount is marked found but not paid. Only
                // when both are present are IsPaid and the clearing fields filled. For example, a
                // response with ClearingDate set and Amount null gives IsDocumentFound true and
                // leaves IsPaid unset.
                if (r == null)
                    return;
                result.IsDocumentFound = true;
                if (r.ClearingDate == null)
                    return;
                if(r.Amount == null)
                    return;
                result.IsPaid = true;
                result.ClearingDate = r.ClearingDate;
                result.ClearingEntryDate = r.ClearingEntryDate;
                result.ClearingDocument = r.ClearingDocument;
                result.PaidAmount = r.Amount;
            });
        }

        /// <summary>
        /// The result is created before the try, so it is returned even if building the provider
        /// fails. Because SAPDataProvider is constructed inside the try, errors from the connection
        /// settings also land in ErrorMessage. Fields the action set before throwing stay on the
        /// result. The message joins the outer exception's message and the first inner exception's
        /// message with "; ", as in "Timeout; Socket closed". Exception keeps the full ToString
        /// text, including the stack trace.
        /// </summary>
        private static T Process<T>(SAPConnectionSettings settings,
                                           Action<SAPDataProvider, T> action)
            where T : SAP_BaseResult, new()
        {
            var result = new T();
            try
            {
                var dp = new SAPDataProvider(settings);
                action(dp, result);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message + (ex.InnerException != null ? "; " + ex.InnerException.Message : "");
                result.Exception = ex.ToString();
            }
            return result;
        }
    }
}
