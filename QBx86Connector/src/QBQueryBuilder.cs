/*
 * Turns connector DTOs into qbXML request strings and into the small info objects that the checks
 * compare with QuickBooks' answers. Each public builder ends in Message, which numbers the
 * requests, wraps them in QBXMLMsgsRq and adds the XML and qbxml declarations. The helpers E, Amt,
 * Price, Quan, Ref, Billable and Address return null for a missing value, and LINQ to XML ignores
 * null content, so optional elements are simply left out. Vendor credits and credit memos reuse
 * the bill and invoice content builders with a flag that makes amounts positive. Where a DTO has
 * no total, the info builders work one out through LineAmount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Connector.Interfaces;

namespace QBx86Connector
{
    /// <summary>
    /// The values a bill or vendor credit duplicate search matches on.
    /// </summary>
    internal class QBBillCheckDuplicateInfo
    {
        public string VendorName { get; set; }
        public string RefNumber { get; set; }
        /// <summary>
        /// Not nullable: BuildCheckDuplicateInfo puts 0 here when neither a total nor any line
        /// amount is known.
        /// </summary>
        public decimal TotalAmount { get; set; }
    }

    /// <summary>
    /// The values an invoice or credit memo duplicate search matches on.
    /// </summary>
    internal class QBInvoiceCheckDuplicateInfo
    {
        public string CustomerName { get; set; }
        public string RefNumber { get; set; }
        /// <summary>
        /// Null when the invoice has no TxnDate; it is copied straight from the invoice.
        /// </summary>
        public DateTime? TxnDate { get; set; }
        public decimal TotalAmount { get; set; }
    }

    /// <summary>
    /// The values a bill is looked for by when its paid status is checked. A null member takes no part.
    /// </summary>
    internal class QBBillPaidCheckInfo
    {
        /// <summary>
        /// BuildCheckBillPaidInfo sets TxnID to null when the id was looked for and not found, so
        /// the other members decide.
        /// </summary>
        public string TxnID { get; set; }
        public string VendorId { get; set; }
        public string VendorName { get; set; }
        public string RefNumber { get; set; }
        public DateTime? TxnDate { get; set; }
        /// <summary>
        /// Nullable, unlike the duplicate infos: a bill with neither a total nor any line amount
        /// keeps null here instead of 0.
        /// </summary>
        public decimal? TotalAmount { get; set; }
    }

    /// <summary>
    /// Builds the qbXML requests sent to QuickBooks from the connector DTOs, and the info objects the duplicate,
    /// paid and 2-way match checks compare QuickBooks' answers with. Every request is one QBXMLMsgsRq that stops
    /// on the first error; an element whose value is null or empty is left out. A reference is sent by ListID
    /// when the id is known, else by FullName. Amounts carry 2 decimals, prices and quantities up to 5.
    /// </summary>
    internal static class QBQueryBuilder
    {
        /// <summary>
        /// Written into the qbxml processing instruction of every message Message builds.
        /// </summary>
        private const string QBXmlVersion = "13.0";

        #region Formatting

        /// <summary>
        /// Midpoints round away from zero, and the "0.00" format always prints two decimals, so 5
        /// becomes "5.00". The invariant culture keeps the dot as the decimal separator.
        /// </summary>
        public static string ToQBAmtType(decimal value) => Math.Round(value, QBTypesDecimals.AmtTypeDecimals, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Math.Round without a MidpointRounding uses banker's rounding, unlike amounts. "0.#####"
        /// drops trailing zeros, so 2.50 becomes "2.5" and 3 becomes "3".
        /// </summary>
        public static string ToQBPriceType(decimal value) => Math.Round(value, QBTypesDecimals.PriceTypeDecimals).ToString("0.#####", CultureInfo.InvariantCulture);

        /// <summary>
        /// Rounded and formatted the same way as prices.
        /// </summary>
        public static string ToQBQuanType(decimal value) => Math.Round(value, QBTypesDecimals.QuanTypeDecimals).ToString("0.#####", CultureInfo.InvariantCulture);

        public static string ToQBPercentType(decimal value) => Math.Round(value, QBTypesDecimals.PercentTypeDecimals).ToString("0.#####", CultureInfo.InvariantCulture);

        /// <summary>
        /// Only the date is written; any time part of the value is dropped.
        /// </summary>
        public static string ToQBDateType(DateTime value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// 24-hour time with no time-zone offset; only the modified-date filter of the duplicate
        /// searches uses it.
        /// </summary>
        public static string ToQBDateTimeType(DateTime value) => value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>
        /// Hours as a qbXML duration, e.g. 7.5 → PT7H30M.
        /// </summary>
        public static string ToQBDurationType(decimal hours)
        {
            // Hours are rounded to whole minutes before they are split. For 7.5 hours: 450
            // minutes, 450 / 60 = 7 and 450 % 60 = 30, giving PT7H30M. For 1.999 hours: 119.94
            // minutes rounds to 120, giving PT2H0M.
            var minutes = (int)Math.Round(hours * 60, MidpointRounding.AwayFromZero);
            return $"PT{minutes / 60}H{minutes % 60}M";
        }

        private static string ToQBBoolType(bool value) => value ? "true" : "false";

        /// <summary>
        /// An empty string counts as missing, just like null. A whitespace-only string is still
        /// written.
        /// </summary>
        private static XElement E(string name, string value) => string.IsNullOrEmpty(value) ? null : new XElement(name, value);

        private static XElement E(string name, DateTime? value) => value == null ? null : new XElement(name, ToQBDateType(value.Value));

        private static XElement E(string name, bool? value) => value == null ? null : new XElement(name, ToQBBoolType(value.Value));

        /// <summary>
        /// Amt, Price and Quan leave a null value out and otherwise format it through the matching
        /// ToQB method.
        /// </summary>
        private static XElement Amt(string name, decimal? value) => value == null ? null : new XElement(name, ToQBAmtType(value.Value));

        private static XElement Price(string name, decimal? value) => value == null ? null : new XElement(name, ToQBPriceType(value.Value));

        private static XElement Quan(string name, decimal? value) => value == null ? null : new XElement(name, ToQBQuanType(value.Value));

        /// <summary>
        /// ListID wins whenever it is non-empty, and fullName is used only without one. With
        /// neither, the whole reference is left out. Calls that pass only an id never fall back to
        /// a name.
        /// </summary>
        private static XElement Ref(string name, string listId, string fullName = null)
        {
            if (!string.IsNullOrEmpty(listId))
                return new XElement(name, new XElement("ListID", listId));
            if (!string.IsNullOrEmpty(fullName))
                return new XElement(name, new XElement("FullName", fullName));
            return null;
        }

        /// <summary>
        /// A null billable flag leaves BillableStatus out, so QuickBooks applies its own default.
        /// </summary>
        private static XElement Billable(bool? billable) => billable == null ? null : new XElement("BillableStatus", billable.Value ? "Billable" : "NotBillable");

        private static XElement Address(string name, string addr1, string addr2, string addr3, string city, string state, string postalCode, string country, string note)
        {
            // Each part goes through E, so empty parts are left out.
            var address = new XElement(name, E("Addr1", addr1), E("Addr2", addr2), E("Addr3", addr3), E("City", city), E("State", state),
                E("PostalCode", postalCode), E("Country", country), E("Note", note));
            // An address with no non-empty part gives null instead of an empty element, and so
            // drops out of the request.
            return address.HasElements ? address : null;
        }

        /// <summary>
        /// Keeps null as null. Only the credit builders use it, to send negative task amounts as
        /// positive values.
        /// </summary>
        private static decimal? Abs(decimal? value) => value == null ? (decimal?)null : Math.Abs(value.Value);

        /// <summary>
        /// The message around one or more requests; requestIDs count from 1.
        /// </summary>
        private static string Message(params XElement[] requests)
        {
            // Sets requestID 1, 2, 3 … in argument order, on the passed elements themselves.
            // Elements passed in must not be null.
            int requestId = 1;
            foreach (var request in requests)
                request.SetAttributeValue("requestID", (requestId++).ToString(CultureInfo.InvariantCulture));
            // stopOnError makes QuickBooks stop at the first failing request of the message.
            var qbxml = new XElement("QBXML", new XElement("QBXMLMsgsRq", new XAttribute("onError", "stopOnError"), requests));
            // The two declarations are separated by CRLF. The body is written on one line, with no
            // indentation.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<?qbxml version=\"" + QBXmlVersion + "\"?>\r\n" + qbxml.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Wraps the content in &lt;type&gt;QueryRq; null entries in content are ignored.
        /// </summary>
        private static string Query(string type, params object[] content) => Message(new XElement(type + "QueryRq", content));

        #endregion

        #region Catalogs

        /// <summary>
        /// Vendors, classes, sales tax codes, sales reps, items, employees, payroll wage items,
        /// service items and unit-of-measure sets are queried with ActiveStatus All, so inactive
        /// records are included. Accounts, customers, projects, terms and customer messages are
        /// queried with ActiveOnly.
        /// </summary>
        public static string BuildVendorQueryXml() => Query("Vendor", new XElement("ActiveStatus", "All"));

        public static string BuildAccountQueryXml() => Query("Account", new XElement("ActiveStatus", "ActiveOnly"));

        public static string BuildCustomerQueryXml() => Query("Customer", new XElement("ActiveStatus", "ActiveOnly"));

        /// <summary>
        /// Projects are QuickBooks jobs, kept in the customer list.
        /// </summary>
        public static string BuildProjectQueryXml() => Query("Customer", new XElement("ActiveStatus", "ActiveOnly"));

        public static string BuildTermsQueryXml() => Query("Terms", new XElement("ActiveStatus", "ActiveOnly"));

        public static string BuildCustomerMessageQueryXml() => Query("CustomerMsg", new XElement("ActiveStatus", "ActiveOnly"));

        public static string BuildClassQueryXml() => Query("Class", new XElement("ActiveStatus", "All"));

        public static string BuildSalesTaxCodeQueryXml() => Query("SalesTaxCode", new XElement("ActiveStatus", "All"));

        public static string BuildSalesRepQueryXml() => Query("SalesRep", new XElement("ActiveStatus", "All"));

        public static string BuildItemsQueryXml() => Query("Item", new XElement("ActiveStatus", "All"));

        public static string BuildItemSalesTaxQueryXml() => Query("ItemSalesTax", new XElement("ActiveStatus", "All"));

        public static string BuildItemSalesTaxGroupQueryXml() => Query("ItemSalesTaxGroup", new XElement("ActiveStatus", "All"));

        public static string BuildEmployeeQueryXml() => Query("Employee", new XElement("ActiveStatus", "All"));

        public static string BuildPayrollItemWageQueryXml() => Query("PayrollItemWage", new XElement("ActiveStatus", "All"));

        public static string BuildItemServiceQueryXml() => Query("ItemService", new XElement("ActiveStatus", "All"));

        public static string BuildUnitOfMeasureSetQueryXml() => Query("UnitOfMeasureSet", new XElement("ActiveStatus", "All"));

        /// <summary>
        /// These single-record searches filter by ListID or by FullName. The value is always
        /// written, because the element is built directly rather than through E.
        /// </summary>
        public static string BuildVendorSearchQueryXml(string listId) => Query("Vendor", new XElement("ListID", listId));

        public static string BuildVendorSearchByNameQueryXml(string name) => Query("Vendor", new XElement("FullName", name));

        public static string BuildCustomerSearchQueryXml(string listId) => Query("Customer", new XElement("ListID", listId));

        public static string BuildCustomerSearchByNameQueryXml(string name) => Query("Customer", new XElement("FullName", name));

        public static string BuildClassSearchQueryXml(string listId) => Query("Class", new XElement("ListID", listId));

        public static string BuildClassSearchByNameQueryXml(string name) => Query("Class", new XElement("FullName", name));

        #endregion

        #region Transaction queries

        /// <summary>
        /// This and BuildPurchaseOrderQueryByRefNumberXml filter on the same RefNumber. Only this
        /// one asks for the line items.
        /// </summary>
        public static string BuildPurchaseOrderQueryByPONumberXml(string poNumber) =>
            Query("PurchaseOrder", new XElement("RefNumber", poNumber), new XElement("IncludeLineItems", "true"));

        public static string BuildPurchaseOrderQueryByRefNumberXml(string refNumber) =>
            Query("PurchaseOrder", new XElement("RefNumber", refNumber));

        /// <summary>
        /// By TxnID, with lines, for a purchase order whose QuickBooks id is already known.
        /// </summary>
        public static string BuildPurchaseOrderQueryByTxnIdXml(string txnId) =>
            Query("PurchaseOrder", new XElement("TxnID", txnId), new XElement("IncludeLineItems", "true"));

        /// <summary>
        /// Estimate and sales order lookups by RefNumber return headers only, without line items.
        /// </summary>
        public static string BuildEstimateQueryByRefNumberXml(string refNumber) =>
            Query("Estimate", new XElement("RefNumber", refNumber));

        public static string BuildSalesOrderQueryByRefNumberXml(string refNumber) =>
            Query("SalesOrder", new XElement("RefNumber", refNumber));

        /// <summary>
        /// Estimates of one customer, of one day when a date is given.
        /// </summary>
        public static string BuildEstimateQueryXml(string customerId, DateTime? txnDate) =>
            Query("Estimate",
                string.IsNullOrEmpty(customerId) ? null : new XElement("EntityFilter", new XElement("ListID", customerId)),
                txnDate == null ? null : new XElement("TxnDateRangeFilter", E("FromTxnDate", txnDate), E("ToTxnDate", txnDate)),
                new XElement("IncludeLineItems", "true"));

        /// <summary>
        /// Bills (or vendor credits) of the vendor whose reference number starts with refNumber, changed since the
        /// given time, with their lines (the duplicate check sums their amounts).
        /// </summary>
        private static string BuildDuplicateSearchXml(string type, string entityName, string refNumber, DateTime? sinceModifiedDate) =>
            Query(type,
                sinceModifiedDate == null ? null : new XElement("ModifiedDateRangeFilter", new XElement("FromModifiedDate", ToQBDateTimeType(sinceModifiedDate.Value))),
                string.IsNullOrEmpty(entityName) ? null : new XElement("EntityFilter", new XElement("FullName", entityName)),
                string.IsNullOrEmpty(refNumber) ? null : new XElement("RefNumberFilter", new XElement("MatchCriterion", "StartsWith"), new XElement("RefNumber", refNumber)),
                new XElement("IncludeLineItems", "true"));

        /// <summary>
        /// The four duplicate searches differ only in the transaction type. The vendor or customer
        /// name goes into EntityFilter by FullName. With the StartsWith match, a search for "INV-1"
        /// also returns "INV-10".
        /// </summary>
        public static string BuildBillDuplicateSearchXml(string vendorName, string refNumber, DateTime? sinceModifiedDate) =>
            BuildDuplicateSearchXml("Bill", vendorName, refNumber, sinceModifiedDate);

        public static string BuildVendorCreditDuplicateSearchXml(string vendorName, string refNumber, DateTime? sinceModifiedDate) =>
            BuildDuplicateSearchXml("VendorCredit", vendorName, refNumber, sinceModifiedDate);

        public static string BuildInvoiceDuplicateSearchXml(string customerName, string refNumber, DateTime? sinceModifiedDate) =>
            BuildDuplicateSearchXml("Invoice", customerName, refNumber, sinceModifiedDate);

        public static string BuildCreditMemoDuplicateSearchXml(string customerName, string refNumber, DateTime? sinceModifiedDate) =>
            BuildDuplicateSearchXml("CreditMemo", customerName, refNumber, sinceModifiedDate);

        /// <summary>
        /// Bills by their TxnIDs, with lines and linked payments.
        /// </summary>
        public static string BuildBillPaidLookupXml(string[] txnIds) =>
            Query("Bill", txnIds.Select(id => new XElement("TxnID", id)), new XElement("IncludeLineItems", "true"), new XElement("IncludeLinkedTxns", "true"));

        /// <summary>
        /// A bill by its TxnID when known; else the bills of the vendor (by id, else name), of the reference number
        /// and of the day given, with lines and linked payments.
        /// </summary>
        public static string BuildBillPaidSearchXml(string txnId, string vendorId, string vendorName, string refNumber, DateTime? txnDate)
        {
            // A known TxnID ignores every other criterion and reuses the lookup by id.
            if (!string.IsNullOrEmpty(txnId))
                return BuildBillPaidLookupXml(new[] { txnId });

            // Ref builds EntityFilter with ListID or FullName, like any reference. FromTxnDate and
            // ToTxnDate are the same day. If every criterion is empty, the query asks for all
            // bills, with their lines and linked transactions.
            return Query("Bill",
                Ref("EntityFilter", vendorId, vendorName),
                txnDate == null ? null : new XElement("TxnDateRangeFilter", E("FromTxnDate", txnDate), E("ToTxnDate", txnDate)),
                string.IsNullOrEmpty(refNumber) ? null : new XElement("RefNumberFilter", new XElement("MatchCriterion", "StartsWith"), new XElement("RefNumber", refNumber)),
                new XElement("IncludeLineItems", "true"),
                new XElement("IncludeLinkedTxns", "true"));
        }

        /// <summary>
        /// Empty employee ids are skipped. If none remain, TimeTrackingEntityFilter is still
        /// written, with no children.
        /// </summary>
        public static string BuildTimesheetSearchXml(string[] employeeIds) =>
            Query("TimeTracking", new XElement("TimeTrackingEntityFilter", employeeIds.Where(m => !string.IsNullOrEmpty(m)).Select(id => new XElement("ListID", id))));

        #endregion

        #region Adds and mods

        public static string BuildPurchaseOrderAddXml(QBPurchaseOrder purchaseOrder)
        {
            // The arguments follow the qbXML element order, since QuickBooks checks element order
            // and reordering them can make the add fail. Class, ship method and sales tax code are
            // sent by name only. Lines for which IsEmpty is true are skipped, and a null Items
            // list gives a purchase order without lines.
            var add = new XElement("PurchaseOrderAdd",
                Ref("VendorRef", purchaseOrder.VendorID, purchaseOrder.VendorName),
                Ref("ClassRef", null, purchaseOrder.ClassName),
                Ref("ShipToEntityRef", purchaseOrder.DropShipToId, purchaseOrder.DropShipToName),
                E("TxnDate", purchaseOrder.TxnDate),
                E("RefNumber", purchaseOrder.RefNumber),
                Address("VendorAddress", purchaseOrder.VendorAddress, purchaseOrder.VendorAddress2, purchaseOrder.VendorAddress3, purchaseOrder.VendorCity,
                    purchaseOrder.VendorState, purchaseOrder.VendorPostalCode, purchaseOrder.VendorCountry, purchaseOrder.VendorNote),
                Address("ShipAddress", purchaseOrder.ShipToAddress, purchaseOrder.ShipToAddress2, purchaseOrder.ShipToAddress3, purchaseOrder.ShipToCity,
                    purchaseOrder.ShipToState, purchaseOrder.ShipToPostalCode, purchaseOrder.ShipToCountry, purchaseOrder.ShipToNote),
                Ref("TermsRef", purchaseOrder.TermsID, purchaseOrder.TermsName),
                E("DueDate", purchaseOrder.DueDate),
                E("ExpectedDate", purchaseOrder.ExpectedDate),
                Ref("ShipMethodRef", null, purchaseOrder.ShipMethodName),
                E("FOB", purchaseOrder.FOB),
                E("Memo", purchaseOrder.Memo),
                E("VendorMsg", purchaseOrder.VendorMessage),
                E("IsTaxIncluded", purchaseOrder.IsTaxIncluded),
                Ref("SalesTaxCodeRef", null, purchaseOrder.SalesTaxCodeName),
                E("Other1", purchaseOrder.Other1),
                E("Other2", purchaseOrder.Other2),
                (purchaseOrder.Items ?? new List<QBPurchaseOrderItem>()).Where(m => !m.IsEmpty()).Select(m => new XElement("PurchaseOrderLineAdd",
                    Ref("ItemRef", m.ID, m.Name),
                    E("ManufacturerPartNumber", m.ManufacturerPartNumber),
                    E("Desc", m.Description),
                    Quan("Quantity", m.Quantity),
                    E("UnitOfMeasure", m.UnitOfMeasure),
                    Price("Rate", m.Rate),
                    Ref("ClassRef", m.ClassID, m.ClassName),
                    Amt("Amount", m.Amount),
                    Ref("InventorySiteLocationRef", null, m.InventorySiteLocationName),
                    Ref("CustomerRef", m.CustomerID, m.CustomerName),
                    E("ServiceDate", m.ServiceDate),
                    Ref("SalesTaxCodeRef", null, m.SalesTaxCodeName),
                    Ref("OverrideUOMSetRef", null, m.OverrideUOMSetName),
                    E("Other1", m.Other1),
                    E("Other2", m.Other2))));
            // One add request per message, so it gets requestID 1.
            return Message(new XElement("PurchaseOrderAddRq", add));
        }

        /// <summary>
        /// Header and lines of a bill or vendor credit. A vendor credit carries no terms or due date, and its
        /// amounts are sent positive (a credit is negative in the task). An item line linked to a purchase order
        /// line (LinkToTxn is the PO line id, POTransactionReference the PO) is sent with that link.
        /// </summary>
        private static XElement BuildBillContent(string name, QBBillAdd bill, bool isCredit)
        {
            // For credits, amounts, quantities and costs go through Abs, so -150.00 is sent as
            // 150.00. Bills send values as given.
            Func<decimal?, decimal?> amount = v => isCredit ? Abs(v) : v;
            // Credits leave out DueDate and TermsRef. Expense lines come before item lines.
            // LinkToTxn is written only on a bill item line that has its own LinkToTxn while the
            // bill has POTransactionReference: TxnID is the purchase order and TxnLineID is that
            // line.
            return new XElement(name,
                Ref("VendorRef", bill.VendorId, bill.VendorName),
                Ref("APAccountRef", bill.APAccountId, bill.APAccountName),
                E("TxnDate", bill.Date),
                isCredit ? null : E("DueDate", bill.DueDate),
                E("RefNumber", bill.RefNumber),
                isCredit ? null : Ref("TermsRef", null, bill.Terms),
                E("Memo", bill.Memo),
                E("IsTaxIncluded", bill.IsTaxIncluded),
                Ref("SalesTaxCodeRef", null, bill.SalesTaxCode),
                (bill.Expenses ?? new List<QBBillExpenseLine>()).Where(m => !m.IsEmpty()).Select(m => new XElement("ExpenseLineAdd",
                    Ref("AccountRef", m.AccountId, m.AccountName),
                    Amt("Amount", amount(m.Amount)),
                    E("Memo", m.Description),
                    Ref("CustomerRef", m.CustomerId, m.CustomerFullName),
                    Ref("ClassRef", m.ClassId, m.ClassFullName),
                    Ref("SalesTaxCodeRef", null, m.SalesTaxCode),
                    Billable(m.Billable),
                    Ref("SalesRepRef", null, m.SalesRep))),
                (bill.Items ?? new List<QBBillItemLine>()).Where(m => !m.IsEmpty()).Select(m => new XElement("ItemLineAdd",
                    Ref("ItemRef", m.ItemId, m.ItemFullName),
                    Ref("InventorySiteRef", null, m.InventorySiteFullName),
                    Ref("InventorySiteLocationRef", null, m.InventorySiteLocationFullName),
                    E("SerialNumber", m.SerialNumber),
                    E("Desc", m.Description),
                    Quan("Quantity", amount(m.Quantity)),
                    E("UnitOfMeasure", m.UnitOfMeasure),
                    Price("Cost", amount(m.Cost)),
                    Amt("Amount", amount(m.Amount)),
                    Ref("CustomerRef", m.CustomerId, m.CustomerFullName),
                    Ref("ClassRef", m.ClassId, m.ClassFullName),
                    Billable(m.Billable),
                    Ref("SalesTaxCodeRef", null, m.SalesTaxCode),
                    Ref("SalesRepRef", null, m.SalesRep),
                    !isCredit && !string.IsNullOrEmpty(m.LinkToTxn) && !string.IsNullOrEmpty(bill.POTransactionReference)
                        ? new XElement("LinkToTxn", new XElement("TxnID", bill.POTransactionReference), new XElement("TxnLineID", m.LinkToTxn))
                        : null)));
        }

        /// <summary>
        /// The bill and vendor credit adds share BuildBillContent and differ only in element names
        /// and the credit flag.
        /// </summary>
        public static string BuildBillAddXml(QBBillAdd bill) => Message(new XElement("BillAddRq", BuildBillContent("BillAdd", bill, false)));

        public static string BuildVendorCreditAddXml(QBBillAdd bill) => Message(new XElement("VendorCreditAddRq", BuildBillContent("VendorCreditAdd", bill, true)));

        /// <summary>
        /// Header and lines of an invoice or credit memo; a credit memo's amounts are sent positive.
        /// </summary>
        private static XElement BuildInvoiceContent(string name, string lineName, QBInvoiceAdd invoice, bool isCredit)
        {
            // As for bills, credit memo quantity, rate and amount are sent as absolute values.
            Func<decimal?, decimal?> amount = v => isCredit ? Abs(v) : v;
            // The receivable account reference takes the invoice's APAccountId and APAccountName.
            // Terms, sales rep, customer message, line class and line sales tax code are sent by
            // name only.
            return new XElement(name,
                Ref("CustomerRef", invoice.CustomerId, invoice.CustomerName),
                Ref("ARAccountRef", invoice.APAccountId, invoice.APAccountName),
                E("TxnDate", invoice.TxnDate),
                E("RefNumber", invoice.RefNumber),
                E("PONumber", invoice.PONumber),
                Ref("TermsRef", null, invoice.Terms),
                E("DueDate", invoice.DueDate),
                Ref("SalesRepRef", null, invoice.SalesRep),
                E("FOB", invoice.FOB),
                Ref("ItemSalesTaxRef", invoice.SalesTaxID, invoice.SalesTaxName),
                E("Memo", invoice.Memo),
                Ref("CustomerMsgRef", null, invoice.CustomerMsg),
                E("Other", invoice.Other),
                (invoice.Items ?? new List<QBInvoiceAddItem>()).Where(m => !m.IsEmpty()).Select(m => new XElement(lineName,
                    Ref("ItemRef", m.ItemId, m.ItemName),
                    E("Desc", m.Description),
                    Quan("Quantity", amount(m.Quantity)),
                    E("UnitOfMeasure", m.UnitOfMeasure),
                    Price("Rate", amount(m.Rate)),
                    Ref("ClassRef", null, m.ClassName),
                    Amt("Amount", amount(m.Amount)),
                    E("ServiceDate", m.ServiceDate),
                    Ref("SalesTaxCodeRef", null, m.SalesTaxCode),
                    E("Other1", m.Other1),
                    E("Other2", m.Other2))));
        }

        /// <summary>
        /// Invoice and credit memo differ in the header name, the line element name and the credit
        /// flag.
        /// </summary>
        public static string BuildInvoiceAddXml(QBInvoiceAdd invoice) =>
            Message(new XElement("InvoiceAddRq", BuildInvoiceContent("InvoiceAdd", "InvoiceLineAdd", invoice, false)));

        public static string BuildCreditMemoAddXml(QBInvoiceAdd invoice) =>
            Message(new XElement("CreditMemoAddRq", BuildInvoiceContent("CreditMemoAdd", "CreditMemoLineAdd", invoice, true)));

        /// <summary>
        /// One time entry per timesheet day with a positive duration.
        /// </summary>
        public static string BuildTimesheetAddXml(QBTimesheetAdd[] timesheets) =>
            Message(timesheets.SelectMany(t => (t.DateDurations ?? new DateDuration[0])
                .Where(d => d.Date != null && d.Duration > 0)
                .Select(d => new XElement("TimeTrackingAddRq", new XElement("TimeTrackingAdd",
                    E("TxnDate", d.Date),
                    Ref("EntityRef", t.EmployeeId),
                    Ref("CustomerRef", t.CustomerId),
                    Ref("ItemServiceRef", t.ItemServiceId),
                    new XElement("Duration", ToQBDurationType(d.Duration.Value)),
                    Ref("PayrollItemWageRef", t.PayrollItemWageId),
                    E("Notes", t.Note),
                    Billable(t.IsBillable))))).ToArray());

        /// <summary>
        /// Customer, class, item and line class are sent by id only, since Ref gets no name. Terms,
        /// sales rep and ship method are sent by name only. Lines for which IsEmpty is true are
        /// skipped.
        /// </summary>
        public static string BuildSalesOrderAddXml(QBSalesOrderAdd salesOrder) =>
            Message(new XElement("SalesOrderAddRq", new XElement("SalesOrderAdd",
                Ref("CustomerRef", salesOrder.CustomerId),
                Ref("ClassRef", salesOrder.ClassId),
                E("TxnDate", salesOrder.TxnDate),
                E("RefNumber", salesOrder.RefNumber),
                Address("ShipAddress", salesOrder.ShipToAddress, salesOrder.ShipToAddress2, salesOrder.ShipToAddress3, salesOrder.ShipToCity,
                    salesOrder.ShipToState, salesOrder.ShipToPostalCode, salesOrder.ShipToCountry, salesOrder.ShipToNote),
                E("PONumber", salesOrder.PONumber),
                Ref("TermsRef", null, salesOrder.TermsName),
                Ref("SalesRepRef", null, salesOrder.SalesRepName),
                Ref("ShipMethodRef", null, salesOrder.ShipMethodName),
                E("Memo", salesOrder.Memo),
                E("Other", salesOrder.Other),
                (salesOrder.Lines ?? new List<QBSalesOrderLineAdd>()).Where(m => !m.IsEmpty()).Select(m => new XElement("SalesOrderLineAdd",
                    Ref("ItemRef", m.ItemId),
                    E("Desc", m.Description),
                    Quan("Quantity", m.Quantity),
                    E("UnitOfMeasure", m.UnitOfMeasure),
                    Price("Rate", m.Rate),
                    Ref("ClassRef", m.ClassId),
                    Amt("Amount", m.Amount))))));

        /// <summary>
        /// The line's Cost is sent as Rate and Markup as MarkupRate. MarkupPercent is formatted as
        /// a percent and is written only when it has a value.
        /// </summary>
        public static string BuildEstimateAddXml(QBEstimateAdd estimate) =>
            Message(new XElement("EstimateAddRq", new XElement("EstimateAdd",
                Ref("CustomerRef", estimate.CustomerId),
                Ref("ClassRef", estimate.ClassId),
                E("TxnDate", estimate.TxnDate),
                E("RefNumber", estimate.RefNumber),
                Address("ShipAddress", estimate.ShipToAddress, estimate.ShipToAddress2, estimate.ShipToAddress3, estimate.ShipToCity,
                    estimate.ShipToState, estimate.ShipToPostalCode, estimate.ShipToCountry, estimate.ShipToNote),
                Ref("TermsRef", null, estimate.TermsName),
                Ref("SalesRepRef", null, estimate.SalesRepName),
                E("Memo", estimate.Memo),
                E("Other", estimate.Other),
                (estimate.Lines ?? new List<QBEstimateLineAdd>()).Where(m => !m.IsEmpty()).Select(m => new XElement("EstimateLineAdd",
                    Ref("ItemRef", m.ItemId),
                    E("Desc", m.Description),
                    Quan("Quantity", m.Quantity),
                    E("UnitOfMeasure", m.UnitOfMeasure),
                    Price("Rate", m.Cost),
                    Amt("Amount", m.Amount),
                    Price("MarkupRate", m.Markup),
                    m.MarkupPercent == null ? null : new XElement("MarkupRatePercent", ToQBPercentType(m.MarkupPercent.Value)))))));

        /// <summary>
        /// Sets a custom field (public data extension, owner 0) of a transaction.
        /// </summary>
        public static string BuildDataExtModXml(string txnDataExtType, string txnId, string name, string value) =>
            Message(new XElement("DataExtModRq", new XElement("DataExtMod",
                new XElement("OwnerID", "0"),
                new XElement("DataExtName", name),
                new XElement("TxnDataExtType", txnDataExtType),
                new XElement("TxnID", txnId),
                new XElement("DataExtValue", value ?? ""))));

        /// <summary>
        /// EditSequence has to be the one QuickBooks last returned for the transaction, or the
        /// change is refused. Only the memo is changed.
        /// </summary>
        private static string BuildMemoModXml(string type, string txnId, string editSequence, string memo) =>
            Message(new XElement(type + "ModRq", new XElement(type + "Mod",
                new XElement("TxnID", txnId), new XElement("EditSequence", editSequence), new XElement("Memo", memo))));

        /// <summary>
        /// Estimate, sales order and purchase order memo changes share BuildMemoModXml and differ
        /// only in the element names.
        /// </summary>
        public static string BuildEstimateModXml(string txnId, string editSequence, string memo) => BuildMemoModXml("Estimate", txnId, editSequence, memo);

        public static string BuildSalesOrderModXml(string txnId, string editSequence, string memo) => BuildMemoModXml("SalesOrder", txnId, editSequence, memo);

        public static string BuildPurchaseOrderModXml(string txnId, string editSequence, string memo) => BuildMemoModXml("PurchaseOrder", txnId, editSequence, memo);

        #endregion

        #region Info objects

        /// <summary>
        /// The amount QuickBooks keeps for a line as sent: its amount, else cost (rate) × quantity, rounded as an
        /// amount; null when neither is known.
        /// </summary>
        private static decimal? LineAmount(decimal? amount, decimal? price, decimal? quantity)
        {
            // A given amount wins and only gets rounded. For example, Amount 10 ignores cost and
            // quantity. Without an amount, cost 2.5 and quantity 4 give 10.
            if (amount != null)
                return Math.Round(amount.Value, QBTypesDecimals.AmtTypeDecimals, MidpointRounding.AwayFromZero);
            if (price != null && quantity != null)
                return Math.Round(price.Value * quantity.Value, QBTypesDecimals.AmtTypeDecimals, MidpointRounding.AwayFromZero);
            return null;
        }

        private static decimal? BillLinesTotal(QBBillAdd bill)
        {
            // Expense lines count only their Amount, while item lines fall back to cost ×
            // quantity. Empty lines, and lines that give null, are skipped. For example, expense
            // 100 plus an item with cost 5 and quantity 2 and no amount gives 110. Signs are kept
            // as given.
            var amounts = (bill.Expenses ?? new List<QBBillExpenseLine>()).Where(m => !m.IsEmpty()).Select(m => LineAmount(m.Amount, null, null))
                .Concat((bill.Items ?? new List<QBBillItemLine>()).Where(m => !m.IsEmpty()).Select(m => LineAmount(m.Amount, m.Cost, m.Quantity)))
                .Where(m => m != null).ToArray();
            // Null, not 0, when no line gives an amount, so callers can tell "unknown" from a
            // total of zero.
            return amounts.Length == 0 ? (decimal?)null : amounts.Sum();
        }

        /// <summary>
        /// The bill's total, else the sum of its line amounts (0 without lines).
        /// </summary>
        public static QBBillCheckDuplicateInfo BuildCheckDuplicateInfo(QBBillAdd bill) =>
            new QBBillCheckDuplicateInfo
            {
                VendorName = string.IsNullOrEmpty(bill.VendorName) ? null : bill.VendorName,
                RefNumber = string.IsNullOrEmpty(bill.RefNumber) ? null : bill.RefNumber,
                TotalAmount = bill.TotalAmount ?? BillLinesTotal(bill) ?? 0
            };

        /// <summary>
        /// Invoice lines fall back to rate × quantity. Summing nullable decimals yields 0 when no
        /// line has an amount, so an invoice without a total or lines is matched on 0.
        /// </summary>
        public static QBInvoiceCheckDuplicateInfo BuildCheckDuplicateInfo(QBInvoiceAdd invoice) =>
            new QBInvoiceCheckDuplicateInfo
            {
                CustomerName = string.IsNullOrEmpty(invoice.CustomerName) ? null : invoice.CustomerName,
                RefNumber = string.IsNullOrEmpty(invoice.RefNumber) ? null : invoice.RefNumber,
                TxnDate = invoice.TxnDate,
                TotalAmount = invoice.TotalAmount ?? (invoice.Items ?? new List<QBInvoiceAddItem>()).Where(m => !m.IsEmpty())
                    .Select(m => LineAmount(m.Amount, m.Rate, m.Quantity)).Where(m => m != null).Sum() ?? 0
            };

        /// <summary>
        /// The bill's TxnID decides alone, unless it was looked for and not found: then the vendor, reference
        /// number, date and total are matched.
        /// </summary>
        public static QBBillPaidCheckInfo BuildCheckBillPaidInfo(QBBillAdd bill, bool txnIdNotFound) =>
            new QBBillPaidCheckInfo
            {
                TxnID = txnIdNotFound || string.IsNullOrWhiteSpace(bill.TxnID) ? null : bill.TxnID,
                VendorId = string.IsNullOrEmpty(bill.VendorId) ? null : bill.VendorId,
                VendorName = string.IsNullOrEmpty(bill.VendorName) ? null : bill.VendorName,
                RefNumber = string.IsNullOrEmpty(bill.RefNumber) ? null : bill.RefNumber,
                TxnDate = bill.Date,
                TotalAmount = bill.TotalAmount ?? BillLinesTotal(bill)
            };

        /// <summary>
        /// The purchase order a bill is matched with (POTransactionReference) and, per item line linked to one of
        /// its lines, the quantity the bill needs; null when the bill names no purchase order.
        /// </summary>
        public static QBBillValidateInfo BuildBillValidateInfo(QBBillAdd bill)
        {
            // A missing or whitespace purchase order reference gives no 2-way match info at all.
            if (string.IsNullOrWhiteSpace(bill.POTransactionReference))
                return null;

            // Only item lines with a LinkToTxn are listed, with no IsEmpty check. A line without a
            // quantity requires 0.
            return new QBBillValidateInfo
            {
                TxnID = bill.POTransactionReference,
                Items = (bill.Items ?? new List<QBBillItemLine>())
                    .Where(m => !string.IsNullOrEmpty(m.LinkToTxn))
                    .Select(m => new QBBillItemValidateInfo { TxnLineID = m.LinkToTxn, RequiredQuantity = m.Quantity ?? 0 })
                    .ToArray()
            };
        }

        #endregion
    }
}
