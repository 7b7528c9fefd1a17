/*
 * Runs connection tests, catalog loads, document posting and document lookups against an SAP
 * Business One company, and every public method passes its work as a lambda to Process. Process
 * creates a fresh result and a new SAPCompanyProvider over a new Company object, resets the shared
 * time-mark list and stopwatch, runs the lambda, and turns any exception into ErrorMessage and
 * Exception text. It then disconnects if the company is connected, adds an "end" mark and attaches
 * all marks to the result. Each lambda begins with Connect, so a successful connection records the
 * "connected" mark first. The invoice and credit memo posting methods can first search for a
 * duplicate and skip posting when one is found.
 */
using Connector.Data;
using Connector.Interfaces;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;

namespace SAPB1Connector
{
    /// <summary>
    /// Carries a message and optionally an inner exception; when any exception reaches Process, the
    /// message of the exception and of its direct inner exception are joined with "; ".
    /// </summary>
    public class SAPB1Exception : Exception
    {
        public SAPB1Exception(string message) : base(message) { }
        public SAPB1Exception(string message, Exception ex) : base(message, ex) { }
    }

    class SAPB1SharedProviderService : ISAPB1Provider
    {
        /// <summary>
        /// Recreated at the start of every Process call; AddTimeMark writes into the current list,
        /// so it must only run inside a Process call.
        /// </summary>
        private List<SAPB1_TimeMark> timeMarks;
        /// <summary>
        /// Restarted in Process, so each mark's Elapsed is measured from the start of the current
        /// call, not from construction of the service.
        /// </summary>
        private Stopwatch timeStopwatch;

        #region Catalogs

        public SAPB1_BaseResult TestConnection(SAPB1ConnectionSettings settings)
        {
            return Process<SAPB1_BaseResult>((companyProvider, result) =>
            {
                // Any connection failure is thrown and caught by Process, which fills
                // ErrorMessage; success leaves it null.
                Connect(companyProvider, settings);
                result.ErrorMessage = null;
            });
        }

        public SAPB1_CatalogResult GetVendorsCatalog(SAPB1ConnectionSettings settings)
        {
            // Passes the character code 'S' to LoadBusinessPartners; the customers catalog below
            // differs only in passing 'C'.
            return GetSingleCatalog(settings, companyProvider => companyProvider.LoadBusinessPartners('S'));
        }

        public SAPB1_CatalogResult GetCustomersCatalog(SAPB1ConnectionSettings settings)
        {
            return GetSingleCatalog(settings, companyProvider => companyProvider.LoadBusinessPartners('C'));
        }

        public SAPB1_BusinessPartnersResult GetBusinessPartners(SAPB1ConnectionSettings settings)
        {
            return Process<SAPB1_BusinessPartnersResult>((companyProvider, result) =>
            {
                Connect(companyProvider, settings);

                // The two loads run in sequence on one connection, and each is followed by its own
                // mark, so the timings show each load separately.
                result.Customers = companyProvider.LoadBusinessPartners(SAPbobsCOM.BoCardTypes.cCustomer).FromDataTable();
                AddTimeMark("catalog cCustomer");

                result.Suppliers = companyProvider.LoadBusinessPartners(SAPbobsCOM.BoCardTypes.cSupplier).FromDataTable();
                AddTimeMark("catalog cSupplier");
            });
        }

        public SAPB1_CatalogResult GetAccountsCatalog(SAPB1ConnectionSettings settings)
        {
            return GetSingleCatalog(settings, companyProvider => companyProvider.LoadChartOfAccounts());
        }

        public SAPB1_CatalogResult GetInventoryItemsCatalog(SAPB1ConnectionSettings settings)
        {
            return GetSingleCatalog(settings, companyProvider => companyProvider.LoadInventoryItems());
        }

        public SAPB1_CatalogResult GetTaxCodeCatalog(SAPB1ConnectionSettings settings)
        {
            return GetSingleCatalog(settings, companyProvider => companyProvider.LoadTaxCodes());
        }

        public SAPB1_CatalogResult GetBranchesCatalog(SAPB1ConnectionSettings settings)
        {
            return GetSingleCatalog(settings, companyProvider => companyProvider.LoadBranches());
        }
        
        /// <summary>
        /// Shared by the single-table catalog methods: connects, runs the supplied loader, converts
        /// the DataTable with FromDataTable and records one "catalog" mark.
        /// </summary>
        private SAPB1_CatalogResult GetSingleCatalog(SAPB1ConnectionSettings settings, Func<SAPCompanyProvider, System.Data.DataTable> getCatalogDataAction)
        {
            return Process<SAPB1_CatalogResult>((companyProvider, result) =>
            {
                Connect(companyProvider, settings);
                result.Table = getCatalogDataAction(companyProvider).FromDataTable();
                AddTimeMark("catalog");
            });
        }

        #endregion

        #region Documents

        public SAPB1_PostInvoiceResult PostAPInvoice(SAPB1ConnectionSettings settings, SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate)
        {
            return Process<SAPB1_PostInvoiceResult>((companyProvider, result) =>
            {
                Connect(companyProvider, settings);

                // The duplicate search runs only when a minimum date is given; it gets the vendor,
                // invoice number, posting date and the absolute total from CalculateInvoiceTotal.
                if (checkDuplicateMinDate != null)
                {
                    int? duplicateDocNum = companyProvider.FindDupticateAPInvoice(checkDuplicateMinDate.Value, invoice.VendorId, invoice.InvoiceNumber, invoice.PostingDate, CalculateInvoiceTotal(invoice));
                    if (duplicateDocNum != null)
                    {
                        // A found duplicate sets both the flag and ErrorMessage; the ErrorMessage
                        // check below then skips posting, so the result carries no DocumentId.
                        result.IsDuplicate = true;
                        result.ErrorMessage = string.Format("Duplicate invoice document No {0} found", duplicateDocNum.Value);
                    }
                }

                // The result is new for this call, so ErrorMessage can only have been set by the
                // duplicate check above.
                if (result.ErrorMessage == null)
                {
                    var doc = companyProvider.Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oPurchaseInvoices)
                        as SAPbobsCOM.Documents;

                    // The id returned by FillAndAddDocument is kept as a string and then used to
                    // look up the document number.
                    result.DocumentId = companyProvider.FillAndAddDocument(doc, invoice);

                    FillResultDocumentNumber(result, result.DocumentId, SAPbobsCOM.BoObjectTypes.oPurchaseInvoices, companyProvider);
                }
            });
        }

        public SAPB1_PostInvoiceResult PostAPCreditMemo(SAPB1ConnectionSettings settings, SAPB1APInvoice invoice, DateTime? checkDuplicateMinDate)
        {
            return Process<SAPB1_PostInvoiceResult>((companyProvider, result) =>
            {
                Connect(companyProvider, settings);

                if (checkDuplicateMinDate != null)
                {
                    int? duplicateDocNum = companyProvider.FindDupticateAPCreditMemo(checkDuplicateMinDate.Value, invoice.VendorId, invoice.InvoiceNumber, invoice.PostingDate, CalculateInvoiceTotal(invoice));
                    if (duplicateDocNum != null)
                    {
                        result.IsDuplicate = true;
                        result.ErrorMessage = string.Format("Duplicate credit memo document No {0} found", duplicateDocNum.Value);
                    }
                }

                if (result.ErrorMessage == null)
                {
                    var doc = companyProvider.Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oPurchaseCreditNotes)
                        as SAPbobsCOM.Documents;

                    result.DocumentId = companyProvider.FillAndAddDocument(doc, invoice);

                    FillResultDocumentNumber(result, result.DocumentId, SAPbobsCOM.BoObjectTypes.oPurchaseCreditNotes, companyProvider);
                }
            });
        }

        /// <summary>
        /// Sets DocNum only when documentId parses as an integer and a document with that key
        /// loads; otherwise DocNum is left unchanged and no error is added.
        /// </summary>
        private void FillResultDocumentNumber(SAPB1_PostInvoiceResult result, string documentId, SAPbobsCOM.BoObjectTypes bObjectType, SAPCompanyProvider companyProvider)
        {
            int docEntry;
            if (int.TryParse(documentId, out docEntry))
            {
                // A new business object is created for the read instead of reusing the one that
                // was just posted.
                var doc = companyProvider.Company.GetBusinessObject(bObjectType)
                        as SAPbobsCOM.Documents;
                if (doc.GetByKey(docEntry))
                {
                    result.DocNum = doc.DocNum;
                }

            }
        }

        /// <summary>
        /// Unlike the invoice methods, no duplicate search runs and no document number is looked
        /// up; only DocumentId is returned.
        /// </summary>
        public SAPB1_GoodsReceiptResult PostGoodsReceipt(SAPB1ConnectionSettings settings, SAPB1GoodsReceipt goodsReceipt)
        {
            return Process<SAPB1_GoodsReceiptResult>((companyProvider, result) =>
            {
                Connect(companyProvider, settings);

                var doc = companyProvider.Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oInventoryGenEntry)
                    as SAPbobsCOM.Documents;

                result.DocumentId = companyProvider.FillAndAddDocument(doc, goodsReceipt);
            });
        }

        public SAPB1_PostInvoiceResult PostARInvoice(SAPB1ConnectionSettings settings, SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate)
        {
            return Process<SAPB1_PostInvoiceResult>((companyProvider, result) =>
            {
                Connect(companyProvider, settings);

                if (checkDuplicateMinDate != null)
                {
                    // Uses the customer id and the customer reference number where the A/P methods
                    // use the vendor id and invoice number.
                    int? duplicateDocNum = companyProvider.FindDupticateARInvoice(checkDuplicateMinDate.Value, invoice.CustomerId, invoice.CustomerRefNo, invoice.PostingDate, CalculateInvoiceTotal(invoice));
                    if (duplicateDocNum != null)
                    {
                        result.IsDuplicate = true;
                        result.ErrorMessage = string.Format("Duplicate A/R Invoice document No {0} found", duplicateDocNum.Value);
                    }
                }

                if (result.ErrorMessage == null)
                {
                    var doc = companyProvider.Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oInvoices)
                        as SAPbobsCOM.Documents;

                    result.DocumentId = companyProvider.FillAndAddDocument(doc, invoice);

                    FillResultDocumentNumber(result, result.DocumentId, SAPbobsCOM.BoObjectTypes.oInvoices, companyProvider);
                }
            });
        }

        public SAPB1_PostInvoiceResult PostARCreditMemo(SAPB1ConnectionSettings settings, SAPB1ARInvoice invoice, DateTime? checkDuplicateMinDate)
        {
            return Process<SAPB1_PostInvoiceResult>((companyProvider, result) =>
            {
                Connect(companyProvider, settings);

                if (checkDuplicateMinDate != null)
                {
                    int? duplicateDocNum = companyProvider.FindDupticateARCreditMemo(checkDuplicateMinDate.Value, invoice.CustomerId, invoice.CustomerRefNo, invoice.PostingDate, CalculateInvoiceTotal(invoice));
                    if (duplicateDocNum != null)
                    {
                        result.IsDuplicate = true;
                        result.ErrorMessage = string.Format("Duplicate A/R Credit Memo document No {0} found", duplicateDocNum.Value);
                    }
                }

                if (result.ErrorMessage == null)
                {
                    var doc = companyProvider.Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oCreditNotes)
                                   as SAPbobsCOM.Documents;

                    result.DocumentId = companyProvider.FillAndAddDocument(doc, invoice);

                    FillResultDocumentNumber(result, result.DocumentId, SAPbobsCOM.BoObjectTypes.oCreditNotes, companyProvider);
                }
            });
        }

        /// <summary>
        /// The result depends on the match count: exactly one loads the order into PurchaseOrder,
        /// more than one sets IsMultipleDocFound with no document, and zero sets no flag and no
        /// error.
        /// </summary>
        public SAPB1_FindPurchaseOrderResult FindPurchaseOrder(SAPB1ConnectionSettings settings, SAPB1FindDocumentRequest request)
        {
            return Process<SAPB1_FindPurchaseOrderResult>((companyProvider, result) =>
            {
                Connect(companyProvider, settings);

                var orderEntries = companyProvider.FindPurchaseOrders(request);

                if (orderEntries.Count == 1)
                {
                    var po = companyProvider.Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oPurchaseOrders)
                        as SAPbobsCOM.Documents;

                    if (po.GetByKey(orderEntries.First()))
                    {
                        result.IsSingleDocFound = true;
                        result.PurchaseOrder = new SAPB1_PurchaseOrder();

                        companyProvider.FillResultDocument(result.PurchaseOrder, po);
                    }
                    else
                    {
                        // The key was returned by the search but could not be loaded, which is
                        // reported as an error instead of treated as not found.
                        result.ErrorMessage = string.Format("Document not found by key {0}", orderEntries.First());
                    }
                }
                else if (orderEntries.Count > 1)
                {
                    result.IsMultipleDocFound = true;
                }
            });
        }

        public SAPB1_FindGRForPurchaseOrderResult FindGRForPurchaseOrder(SAPB1ConnectionSettings settings, SAPB1FindDocumentRequest request)
        {
            return Process<SAPB1_FindGRForPurchaseOrderResult>((companyProvider, result) =>
            {
                Connect(companyProvider, settings);

                var docEntries = companyProvider.FindGRsForPurchaseOrder(request);

                List<SAPB1_PurchaseOrder> resultData = new List<SAPB1_PurchaseOrder>();

                // Goods receipts are loaded in ascending key order, so the output array is ordered
                // by document entry.
                foreach (int docEntry in docEntries.OrderBy(m => m))
                {
                    var doc = companyProvider.Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.oPurchaseDeliveryNotes)
                        as SAPbobsCOM.Documents;

                    if (doc.GetByKey(docEntry))
                    {
                        var gr = new SAPB1_PurchaseOrder();

                        companyProvider.FillResultDocument(gr, doc);

                        resultData.Add(gr);
                    }
                    else
                    {
                        // A missing key does not stop the loop; later receipts are still loaded,
                        // and the last missing key is the one that remains in the message.
                        result.ErrorMessage = string.Format("Document not found by key {0}", docEntry);
                    }
                }

                // Any load failure or an empty search result leaves GoodsReceipts null, even when
                // some receipts were loaded.
                result.GoodsReceipts = result.ErrorMessage == null && resultData.Any() ? resultData.ToArray() : null;
            });
        }

        #endregion

        #region Utility

        public SAPB1_LoadTableResult LoadTable(SAPB1ConnectionSettings settings, string table, params string[] fields)
        {
            return Process<SAPB1_LoadTableResult>((companyProvider, result) =>
            {
                Connect(companyProvider, settings);
                // The table name and field list are passed to the company provider unchanged.
                result.Rows = companyProvider.LoadTable(table, fields);
            });
        }

        #endregion

        #region helpers

        private void AddTimeMark(string label)
        {
            if (label == null) throw new ArgumentNullException("label");

            timeMarks.Add(new SAPB1_TimeMark() { Label = label, Elapsed = timeStopwatch.Elapsed });
        }

        /// <summary>
        /// Catches every exception from the action, so callers get failures only through
        /// ErrorMessage and Exception on the result.
        /// </summary>
        private T Process<T>(Action<SAPCompanyProvider, T> action) where T : SAPB1_BaseResult, new()
        {
            T result = new T();
            timeMarks = new List<SAPB1_TimeMark>();
            timeStopwatch = Stopwatch.StartNew();

            var companyProvider = new SAPCompanyProvider(new SAPbobsCOM.Company());
            try
            {
                action(companyProvider, result);
            }
            catch (Exception e)
            {
                // Keeps only the top-level message and one inner message; e.ToString below keeps
                // the full chain and stack trace.
                result.ErrorMessage = e.Message + (e.InnerException != null ? "; " + e.InnerException.Message : "");
                result.Exception = e.ToString();
            }
            finally
            {
                // Disconnect is attempted only when the connection was made, so a failed Connect
                // does not lead to a second error here.
                if (companyProvider.Company.Connected)
                {
                    try
                    {
                        companyProvider.Company.Disconnect();
                    }
                    catch (Exception e)
                    {
                        // An error from the action takes priority; a disconnect failure is
                        // recorded only when the action succeeded.
                        if (result.ErrorMessage == null)
                        {
                            result.ErrorMessage = "Disconnect error: " + e.Message + (e.InnerException != null ? "; " + e.InnerException.Message : "");
                            result.Exception = e.ToString();
                        }
                    }
                }
            }

            // Added after the finally block, so "end" is the last mark whether the action
            // succeeded or failed.
            AddTimeMark("end");

            result.TimeMarks = timeMarks.ToArray();

            return result;
        }

        /// <summary>
        /// The "connected" mark is added only after ConnectWithSettings returns, so it is missing
        /// when the connection fails.
        /// </summary>
        private void Connect(SAPCompanyProvider companyProvider, SAPB1ConnectionSettings settings)
        {
            companyProvider.ConnectWithSettings(settings);
            AddTimeMark("connected");
        }

        /// <summary>
        /// Without a header Total, each line uses its Total or else Price times Qty; lines where
        /// both give null are dropped, and absolute values are summed and then discounted. Example:
        /// a line of Price 10 and Qty 3 gives 30, a line with Total -20 gives 20; the sum 50 with
        /// DiscountPercent 10 gives 50 * 90 / 100 = 45. A header Total is returned as its absolute
        /// value.
        /// </summary>
        private static decimal CalculateInvoiceTotal(SAPB1APInvoice invoice)
        {
            if (invoice.Total == null)
            {
                return invoice.Items
                    .Select(m => m.Total ?? ((m.Price * m.Qty)))
                    .Where(m => m.HasValue).Select(m => Math.Abs(m.Value))
                    .Sum() * (100 - (invoice.DiscountPercent ?? 0)) / 100;
            }
            else
            {
                return Math.Abs(invoice.Total.Value);
            }
        }

        /// <summary>
        /// Same as the A/P total, except that a line's own Total is ignored and only Price times
        /// Qty is used.
        /// </summary>
        private static decimal CalculateInvoiceTotal(SAPB1ARInvoice invoice)
        {
            if (invoice.Total == null)
            {
                return invoice.Items
                    .Select(m => (m.Price * m.Qty))
                    .Where(m => m.HasValue).Select(m => Math.Abs(m.Value))
                    .Sum() * (100 - (invoice.DiscountPercent ?? 0)) / 100;
            }
            else
            {
                return Math.Abs(invoice.Total.Value);
            }
        }
        #endregion
    }
}
