/*
 * Implements IInfVProvider by running every operation through ProcessWithResult. ProcessWithResult
 * opens a database connection from the settings, passes the database name to a lambda as the
 * instance name, lets the lambda fill a fresh result object, and closes the connection. Any
 * exception is recorded in the result's ErrorMessage and Exception fields instead of propagating.
 * Catalog loads browse a business object and copy chosen columns into a new "CATALOG" table.
 * CreateInvoice validates the invoice, optionally looks for duplicates using the Extensions filter
 * helpers, builds one payable row plus one line row per item, and saves them. FindPurchaseOrder is
 * the only call given up to three attempts.
 */
using Connector.Data;
using Connector.Interfaces;
using Bridevel;
using Bridevel.Data;
using Bridevel.Vmfg.Financials;
using Bridevel.Vmfg.Inventory;
using Bridevel.Vmfg.Purchasing;
using Bridevel.Vmfg.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using DataColumn = Bridevel.Data.DataColumn;
using DataRow = Bridevel.Data.DataRow;
using DataTable = System.Data.DataTable;

namespace InfVx86Connector
{
    /// <summary>
    /// Has no fields, so calls share no state other than the connection each one opens and closes
    /// itself.
    /// </summary>
    internal class InfVProviderService : IInfVProvider
    {
        #region API implementation

        /// <summary>
        /// The action is empty, so success only means the connection opened without error. The null
        /// title leaves ErrorMessage as the bare exception message.
        /// </summary>
        public InfVTestConnectionResult TestConnection(InfVConnectionSettings settings)
        {
            return ProcessWithResult<InfVTestConnectionResult>(null, settings, (instanceName, result) =>
            {

            });
        }

        public InfVCatalogResult LoadCatalog(InfVCatalogType catalogType, InfVConnectionSettings settings)
        {
            return ProcessWithResult<InfVCatalogResult>("LoadCatalog", settings, (instanceName, result) =>
            {
                // Each loader returns a Bridevel table that ServerDataTable.FromDataTable
                // converts. An unknown type throws, and ProcessWithResult reports it as
                // "LoadCatalog: invalid catalog type".
                switch (catalogType)
                {
                    case InfVCatalogType.Vendor:
                        result.Data = ServerDataTable.FromDataTable(LoadVendors(instanceName));
                        break;
                    case InfVCatalogType.Account:
                        result.Data = ServerDataTable.FromDataTable(LoadAccounts(instanceName));
                        break;
                    case InfVCatalogType.Terms:
                        result.Data = ServerDataTable.FromDataTable(LoadTerms(instanceName));
                        break;
                    case InfVCatalogType.Site:
                        result.Data = ServerDataTable.FromDataTable(LoadSites(instanceName));
                        break;
                    case InfVCatalogType.Part:
                        result.Data = ServerDataTable.FromDataTable(LoadParts(instanceName));
                        break;
                    default:
                        throw new Exception($"invalid catalog type");
                }
            });
        }

        /// <summary>
        /// Lists only active vendors (ACTIVE_FLAG = 'Y') and reads the result table by the name
        /// "VENDOR". Rows.Add takes values by position, so the values must follow the column order
        /// Id, Vendor, Term ID.
        /// </summary>
        DataTable LoadVendors(string instanceName)
        {
            var ds = new Vendor(instanceName).Browse("ID, NAME, DEF_TERMS_ID", "ACTIVE_FLAG = 'Y'", "");
            var vendorTable = ds.Tables["VENDOR"];
            
            var catalogTable = new Bridevel.Data.DataTable("CATALOG");
            catalogTable.Columns.Add(new DataColumn("Id", typeof(string)));
            catalogTable.Columns.Add(new DataColumn("Vendor", typeof(string)));
            catalogTable.Columns.Add(new DataColumn("Term ID", typeof(string)));
            foreach (Bridevel.Data.DataRow vendorRow in vendorTable.Rows)
            {
                var vendorId = vendorRow["ID"].ToString();
                var vendorName = vendorRow["NAME"].ToString();
                var termId = vendorRow["DEF_TERMS_ID"].ToString();
                catalogTable.Rows.Add(vendorId, vendorName, termId);
            }
            return catalogTable;
        }

        /// <summary>
        /// Same pattern as LoadVendors: active accounts only, with ID placed in the "GL Code"
        /// column.
        /// </summary>
        DataTable LoadAccounts(string instanceName)
        {
            var ds = new Bridevel.Vmfg.Financials.Account(instanceName).Browse("ID, DESCRIPTION", "ACTIVE_FLAG = 'Y'", "");
            var accountTable = ds.Tables["ACCOUNT"];

            var catalogTable = new Bridevel.Data.DataTable("CATALOG");
            catalogTable.Columns.Add(new DataColumn("GL Code", typeof(string)));
            catalogTable.Columns.Add(new DataColumn("Name", typeof(string)));
            foreach (Bridevel.Data.DataRow accountRow in accountTable.Rows)
            {
                var accountId = accountRow["ID"].ToString();
                var accountName = accountRow["DESCRIPTION"].ToString();
                catalogTable.Rows.Add(accountId, accountName);
            }
            return catalogTable;
        }

        /// <summary>
        /// The terms ID goes into the "Name" column. That value is what CreateInvoice later passes
        /// to FindTerms as TermID.
        /// </summary>
        DataTable LoadTerms(string instanceName)
        {
            var ds = new Terms(instanceName).Browse("ID, DESCRIPTION", "ACTIVE_FLAG = 'Y'", "");
            var termTable = ds.Tables["TERMS"];

            var catalogTable = new Bridevel.Data.DataTable("CATALOG");
            catalogTable.Columns.Add(new DataColumn("Name", typeof(string)));
            catalogTable.Columns.Add(new DataColumn("Description", typeof(string)));
            foreach (Bridevel.Data.DataRow accountRow in termTable.Rows)
            {
                var termName = accountRow["ID"].ToString();
                var termDescription = accountRow["DESCRIPTION"].ToString();
                catalogTable.Rows.Add(termName, termDescription);
            }
            return catalogTable;
        }

        /// <summary>
        /// Has no filter, so every site is listed. A null SITE_NAME becomes an empty string.
        /// GetDefaultSiteId takes the first row of this table.
        /// </summary>
        DataTable LoadSites(string instanceName)
        {
            var ds = new Site(instanceName).Browse("ID, SITE_NAME", "", "");
            var siteTable = ds.Tables["SITE"];

            var catalogTable = new Bridevel.Data.DataTable("CATALOG");
            catalogTable.Columns.Add(new DataColumn("Id", typeof(string)));
            catalogTable.Columns.Add(new DataColumn("Name", typeof(string)));
            foreach (Bridevel.Data.DataRow accountRow in siteTable.Rows)
            {
                var id = accountRow["ID"].ToString();
                var name = accountRow["SITE_NAME"]?.ToString() ?? "";
                catalogTable.Rows.Add(id, name);
            }
            return catalogTable;
        }

        /// <summary>
        /// Lists every part, with no active filter, and turns a null DESCRIPTION into an empty
        /// string.
        /// </summary>
        DataTable LoadParts(string instanceName)
        {
            var ds = new Part(instanceName).Browse("ID, DESCRIPTION", "", "");
            var partTable = ds.Tables["PART"];

            var catalogTable = new Bridevel.Data.DataTable("CATALOG");
            catalogTable.Columns.Add(new DataColumn("Id", typeof(string)));
            catalogTable.Columns.Add(new DataColumn("Description", typeof(string)));
            foreach (Bridevel.Data.DataRow accountRow in partTable.Rows)
            {
                var id = accountRow["ID"].ToString();
                var description = accountRow["DESCRIPTION"]?.ToString() ?? "";
                catalogTable.Rows.Add(id, description);
            }
            return catalogTable;
        }

        public InfVCreateInvoiceResult CreateInvoice(InfVInvoice invoice, bool checkForDuplicate, InfVConnectionSettings settings)
        {
            return ProcessWithResult<InfVCreateInvoiceResult>("CreateInvoice", settings, (instanceName, result) =>
            {
                // Thrown inside the lambda, so a null invoice comes back as an error in the result
                // rather than as an exception to the caller.
                if (invoice == null)
                {
                    throw new ArgumentNullException(nameof(invoice));
                }

                CheckRequired("VendorID", invoice.VendorID);
                CheckRequired("InvoiceID", invoice.InvoiceID);
                CheckRequired("PayableAccount", invoice.PayableAccount);

                // When matches exist, the method returns early with DuplicateInvoices set and
                // VoucherId left unset, and nothing is saved. Because VendorID and InvoiceID are
                // already required, the duplicate filter is never empty here.
                if (checkForDuplicate)
                {
                    var duplicates = CheckForDuplicateInvoice(invoice, instanceName);
                    if (duplicates != null)
                    {
                        result.DuplicateInvoices = duplicates;
                        return;
                    }
                }

                // Captured once so that every date field written below comes from the same moment.
                var now = DateTime.Now;
                // An empty voucher ID is replaced with the literal below. This also changes the
                // caller's invoice object. The saved ID is read back from the row after Save.
                if (string.IsNullOrEmpty(invoice.VoucherID))
                {
                    invoice.VoucherID = "<1>";
                }

                var instance = new SFPayables(instanceName);
                instance.Load("");

                var pr = instance.NewPayableRow(invoice.VoucherID);
                pr["VENDOR_ID"] = invoice.VendorID;
                pr["INVOICE_ID"] = invoice.InvoiceID;
                pr["TYPE"] = "I";
                // Without an invoice date, the date part of now is used, with no time.
                pr["INVOICE_DATE"] = invoice.InvoiceDate ?? now.Date;
                if (invoice.PaymentDate.HasValue)
                {
                    pr["PAYMENT_DATE"] = invoice.PaymentDate.Value;
                }
                pr["CREATE_DATE"] = now.Date;
                pr["POSTING_DATE"] = invoice.PostingDate ?? now.Date;
                pr["USER_ID"] = "LORLEREX";
                // Posted maps to "P"; every other status maps to "H".
                pr["PAY_STATUS"] = invoice.PayStatus == InfVInvoicePayStatus.Posted ? "P" : "H";
                pr["TOTAL_AMOUNT"] = invoice.Total ?? 0m;
                pr["PAID_AMOUNT"] = 0m;
                pr["DISCOUNT_TAKEN"] = invoice.DiscountTaken ?? 0m;
                // termRow is null when TermID is empty, and a TermID that is not found throws.
                // Each ?? below supplies the default used when a Parse* call returns null: type
                // "A", days 0, percent 0.
                var termRow = FindTerms(invoice.TermID, instanceName);
                pr["TERMS_NET_TYPE"] = (termRow.ParseTermsNetType()) ?? "A";
                pr["TERMS_NET_DAYS"] = (termRow.ParseTermsNetDays()) ?? 0m;
                // Optional term fields are written only when a value exists, so the row otherwise
                // keeps whatever value NewPayableRow gave it.
                if (termRow.ParseTermsNetDate() != null)
                {
                    pr["TERMS_NET_DATE"] = termRow.ParseTermsNetDate().Value;
                }

                pr["TERMS_DISC_TYPE"] = (termRow.ParseTermsDiscType()) ?? "A";
                pr["TERMS_DISC_DAYS"] = (termRow.ParseTermsDiscDays()) ?? 0m;
                if (termRow.ParseTermsDiscDate() != null)
                {
                    pr["TERMS_DISC_DATE"] = termRow.ParseTermsDiscDate().Value;
                }
                pr["TERMS_DISC_PERCENT"] = termRow.ParseTermsDiscPercent() ?? 0m;
                if (termRow.ParseTermsDescription() != null)
                {
                    pr["TERMS_DESCRIPTION"] = termRow.ParseTermsDescription();
                }
                if (termRow.ParseTermsID() != null)
                {
                    pr["TERMS_ID"] = termRow.ParseTermsID();
                }
                pr["REPORT_1099_MISC"] = "N";
                pr["SELL_RATE"] = 1m;
                pr["BUY_RATE"] = 1m;
                // Without a SiteID, the first site from LoadSites is used. If no site exists, an
                // exception is thrown before anything is saved.
                pr["SITE_ID"] = invoice.SiteID ?? GetDefaultSiteId(instanceName);
                pr["PAYB_GL_ACCT_ID"] = invoice.PayableAccount;
                pr["MARKED_FOR_PURGE"] = "N";
                pr["WITHHELD_AMOUNT"] = 0m;
                pr["WH_ALLOWED_AMOUNT"] = 0m;
                pr["CURRENCY_ID"] = invoice.CurrencyID ?? "US";
                pr["USER_EXCH_RATE"] = "N";
                pr["POSTING_CANDIDATE"] = "Y";
                // Unlike the date-only fields above, this keeps the full timestamp.
                pr["STATUS_EFF_DATE"] = now;
                pr["LANDED_COST_INV"] = "N";

                for (var i = 0; i < invoice.Items.Count; i++)
                {
                    var item = invoice.Items[i];
                    // Only PurchaseOrderLineNo decides whether a line is treated as a PO line. QTY
                    // and the PO line number are written only in that case. PURC_ORDER_ID also
                    // needs a non-empty PurchaseOrderID.
                    var hasPO = item.PurchaseOrderLineNo != null;
                    var pl = instance.NewPayableLineRow(invoice.VoucherID, i + 1);
                    pl["REFERENCE"] = item.Reference ?? "";
                    if (hasPO)
                    {
                        if (item.Qty.HasValue)
                        {
                            pl["QTY"] = item.Qty.Value;
                        }
                    }
                    pl["AMOUNT"] = item.Amount ?? 0m;
                    pl["FIXED_CHARGE"] = item.FixedCharge ?? 0m;
                    pl["DISC_ALLOWED"] = item.SalesDiscountAllowed ?? "Y";
                    pl["GL_ACCOUNT_ID"] = item.GLAccountID ?? "";
                    pl["COST_CATEGORY"] = "M";
                    if (hasPO && !string.IsNullOrEmpty(item.PurchaseOrderID))
                    {
                        pl["PURC_ORDER_ID"] = item.PurchaseOrderID;
                    }

                    if (hasPO)
                    {
                        pl["PURC_ORDER_LINE_NO"] = item.PurchaseOrderLineNo.Value;
                    }

                    // Receiver and duty fields are written whenever they are present, whether or
                    // not the line has a PO.
                    if (!string.IsNullOrEmpty(item.ReceiverID))
                    {
                        pl["RECEIVER_ID"] = item.ReceiverID;
                    }

                    if (item.ReceiverLineNo != null)
                    {
                        pl["RECEIVER_LINE_NO"] = item.ReceiverLineNo;
                    }

                    if (!string.IsNullOrEmpty(item.DutyGLAccountID))
                    {
                        pl["DUTY_GL_ACCT_ID"] = item.DutyGLAccountID;
                    }
                }

                // Saves the payable row and all its line rows through the same SFPayables
                // instance.
                instance.Save();
                // The voucher ID is read from the saved row; a null value gives an empty string.
                result.VoucherId = (pr["VOUCHER_ID"])?.ToString() ?? "";
            });
        }

        /// <summary>
        /// Builds a filter from whichever of VendorID, InvoiceID and Total are set. Example:
        /// VendorID "A'B", InvoiceID "7" and Total 12.50 give VENDOR_ID = 'A''B' AND INVOICE_ID =
        /// '7' AND TOTAL_AMOUNT = 12.50. Returns null when there is no filter or no match;
        /// otherwise returns the matching voucher IDs.
        /// </summary>
        string[] CheckForDuplicateInvoice(InfVInvoice invoice, string instanceName)
        {
            var instance = new SFPayables(instanceName);
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(invoice.VendorID))
            {
                sb.Append("VENDOR_ID = '" + invoice.VendorID.ToSqlParam() + "'");
            }
            if (!string.IsNullOrEmpty(invoice.InvoiceID))
            {
                sb.AppendAndIfRequired().Append("INVOICE_ID = '" + invoice.InvoiceID.ToSqlParam() + "'");
            }
            if (invoice.Total != null)
            {
                // Invariant culture keeps the decimal point as "." whatever the machine's culture
                // is.
                sb.AppendAndIfRequired().Append("TOTAL_AMOUNT = " + invoice.Total.Value.ToString("G", CultureInfo.InvariantCulture));
            }
            if (sb.Length == 0)
            {
                return null;
            }
            var ds = instance.Browse("VOUCHER_ID", sb.ToString(), "");
            var table = ds.Tables["PAYABLE"];
            var list = new List<string>();
            foreach (DataRow row in table.Rows)
            {
                list.Add((row["VOUCHER_ID"]).ToString());
            }
            if (!list.Any())
            {
                return null;
            }
            return list.ToArray();
        }

        public InfVFindPurchaseOrderResult FindPurchaseOrder(InfVFindPurchaseOrderRequest request, InfVConnectionSettings settings)
        {
            return ProcessWithResult<InfVFindPurchaseOrderResult>("FindPurchaseOrder", settings, (instanceName, result) =>
            {
                // A null request and an empty PurchaseOrderID both end here, as an error in the
                // result.
                if (string.IsNullOrEmpty(request?.PurchaseOrderID))
                {
                    throw new Exception("PurchaseOrderID is not specified");
                }

                var po = new PurchaseOrder(instanceName);
                po.Load(request.PurchaseOrderID);
                // A missing order sets NotFound and is not treated as an error, so it is not
                // retried.
                if (po.IsEmpty())
                {
                    result.NotFound = true;
                    return;
                }
                result.PurchaseOrder = po.ParsePurchaseOrder();
                foreach (var lineItem in result.PurchaseOrder.Items)
                {
                    // FindPart returns null for an empty or unknown part ID, so
                    // ParsePartDescription receives that null.
                    lineItem.PartDescription = FindPart(lineItem.PartID, instanceName).ParsePartDescription();
                }

                // Browses only the receiver IDs for the order, then loads each receiver fully to
                // get its lines. With no lines, PurchaseReceipts is null rather than an empty
                // array.
                if (request.LoadPurchaseReceipts)
                {
                    var receiverDS = new Receiver(instanceName).Browse("ID", "PURC_ORDER_ID = '" + request.PurchaseOrderID.ToSqlParam() + "'", "");
                    var receiverTable = receiverDS.Tables["RECEIVER"];
                    var listReceiptLineItem = new List<InfVPurchaseReceiptItem>();
                    foreach (DataRow row in receiverTable.Rows)
                    {
                        var receiver = new Receiver(instanceName);
                        receiver.Load(row["ID"].ToString());
                        if (!receiver.IsEmpty())
                        {
                            listReceiptLineItem.AddRange(receiver.ParseReceiverLines());
                        }
                    }
                    result.PurchaseReceipts = listReceiptLineItem.Any() ? listReceiptLineItem.ToArray() : null;
                }

                if (request.LoadInvoicesLines)
                {
                    // The query takes the PO ID as a bound parameter and is disposed when the
                    // block ends.
                    using (var gq = new GeneralQuery(instanceName))
                    {
                        gq.Prepare("PAYABLE_LINE", "select VOUCHER_ID from VMFG.PAYABLE_LINE where PURC_ORDER_ID = ? ");
                        gq.Parameters[0] = request.PurchaseOrderID;
                        gq.Execute();
                        // A voucher with several lines for this order appears in several rows; the
                        // set makes sure each voucher is loaded once.
                        var voucherSet = new HashSet<string>();
                        foreach (DataRow row in gq.Tables["PAYABLE_LINE"].Rows)
                        {
                            voucherSet.Add(row["VOUCHER_ID"].ToString());
                        }
                        var listInvoiceItems = new List<InfVPayableItem>();
                        foreach (var voucher in voucherSet)
                        {
                            var payable = new SFPayables(instanceName);
                            payable.Load(voucher);
                            if (!payable.IsEmpty())
                            {
                                // A voucher can hold lines for other orders, so only lines whose
                                // PurchaseOrderID equals the requested one are kept.
                                listInvoiceItems.AddRange(payable.ParsePayableLines().Where(m => m.PurchaseOrderID == request.PurchaseOrderID));
                            }
                        }
                        result.InvoicesLines = listInvoiceItems.Any() ? listInvoiceItems.ToArray() : null;
                    }
                }
            }, maxActionCount: 3);
        }

        public InfVCheckInvoicePaymentResult CheckInvoicePayment(InfVCheckInvoicePaymentRequest request, InfVConnectionSettings settings)
        {
            return ProcessWithResult<InfVCheckInvoicePaymentResult>("CheckInvoicePayment", settings, (instanceName, result) =>
            {
                // With no vouchers, the result returns with Payments unset and no error.
                if (request.CheckVouchers == null)
                {
                    return;
                }

                var list = new List<InfVInvoicePayment>();
                foreach (var voucher in request.CheckVouchers)
                {
                    // An empty ID aborts the whole batch. Payments is assigned only after the
                    // loop, so results gathered for earlier vouchers are lost.
                    if (string.IsNullOrEmpty(voucher))
                    {
                        throw new Exception("voucher ID is not specified");
                    }
                    var payable = new SFPayables(instanceName);
                    payable.Load(voucher);
                    var item = new InfVInvoicePayment() { VoucherID = voucher };
                    // A voucher that is not found is reported per item through NotFound rather
                    // than as an error.
                    if (payable.IsEmpty())
                    {
                        item.NotFound = true;
                    }
                    else
                    {
                        item.PaymentInfo = payable.ParseInvoicePayment();
                    }
                    list.Add(item);
                }
                result.Payments = list.ToArray();
            });
        }

        /// <summary>
        /// An empty name returns null so that defaults apply. A name that is given but not found
        /// throws, which aborts CreateInvoice.
        /// </summary>
        DataRow FindTerms(string termsName, string instanceName)
        {
            if (!string.IsNullOrEmpty(termsName))
            {
                var terms = new Terms(instanceName);
                terms.Load(termsName);
                if (terms.Row == null)
                {
                    throw new Exception($"Terms '{termsName}' not found");
                }
                return terms.Row;
            }
            return null;
        }

        /// <summary>
        /// Unlike FindTerms, both an empty ID and an unknown ID return null.
        /// </summary>
        DataRow FindPart(string id, string instanceName)
        {
            if (!string.IsNullOrEmpty(id))
            {
                var part = new Part(instanceName);
                part.Load(id);
                if (part.Row == null)
                {
                    return null;
                }
                return part.Row;
            }
            return null;
        }

        /// <summary>
        /// Takes the first row in the order Browse returned it. It throws when the site table is
        /// empty.
        /// </summary>
        string GetDefaultSiteId(string instanceName)
        {
            var siteDT = LoadSites(instanceName);
            if (siteDT.Rows.Count == 0)
            {
                throw new Exception("No any SiteID found");
            }
            return siteDT.Rows[0]["Id"].ToString();
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Null and empty values both fail. The exception becomes the result's error message,
        /// prefixed with the operation title.
        /// </summary>
        void CheckRequired(string fieldName, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new Exception($"{fieldName} is required. Please check whether the mapping in TalroRio is correct and corresponding field is populated.");
            }
        }

        /// <summary>
        /// Runs the action once per attempt, each time with a new result object and a freshly
        /// opened connection. It stops at the first attempt whose result has no Exception, or after
        /// maxActionCount attempts. Example: with maxActionCount 3, two failures followed by a
        /// success return the third result; three failures return the third failure. Data the
        /// action set before throwing stays in the returned result.
        /// </summary>
        T ProcessWithResult<T>(string title, InfVConnectionSettings settings, Action<string, T> action, int maxActionCount = 1) where T : InfVResultBase, new()
        {
            int actionCount = 0;
            T result;
            do
            {
                ++actionCount;
                result = new T();
                try
                {
                    // Registered uses OpenLocal with the login credentials. Every other provider
                    // value opens directly, and any provider other than SQLServer is treated as
                    // ORACLE.
                    if (settings.Provider == InfVConnectionProvider.Registered)
                    {
                        Dbms.OpenLocal(settings.DatabaseName, settings.LoginUser, settings.LoginPassword);
                    }
                    else
                    {
                        var dbmsProvider = settings.Provider == InfVConnectionProvider.SQLServer ? "SQLSERVER" : "ORACLE";
                        // The connection string has the form "Server/DatabaseName", for example
                        // "host1/MFG".
                        var dbmsConnection = settings.Server + "/" + settings.DatabaseName;
                        // With no login user, the owner-only overload is used. Otherwise the login
                        // credentials are passed as well. A null password becomes an empty string.
                        if (string.IsNullOrEmpty(settings.LoginUser))
                        {
                            Dbms.OpenDirect(settings.DatabaseName, dbmsProvider, "", dbmsConnection, settings.OwnerUser, settings.OwnerPassword ?? "");
                        }
                        else
                        {
                            Dbms.OpenDirect(settings.DatabaseName, dbmsProvider, "", dbmsConnection, settings.OwnerUser, settings.OwnerPassword ?? "", settings.LoginUser, settings.LoginPassword ?? "");
                        }
                    }
                    try
                    {
                        // The database name is passed as the instance name, and every business
                        // object in the actions is constructed with it.
                        action(settings.DatabaseName, result);
                    }
                    finally
                    {
                        // Closing happens whether or not the action threw. Errors from Close are
                        // ignored, so they never replace the action's own outcome.
                        try
                        {
                            Dbms.Close(settings.DatabaseName);
                        }
                        catch { }
                    }
                }
                catch (Exception e)
                {
                    // A null title, as used by TestConnection, leaves the bare message. Otherwise
                    // the message becomes, for example, "CreateInvoice: VendorID is required...".
                    result.ErrorMessage = title == null ? e.Message : title + ": " + e.Message;
                    result.Exception = e.ToString();
                }
            } while (result.Exception != null && actionCount < maxActionCount);
            return result;
        }

        #endregion
    }
}
