// Stand-in for a QuickBooks company file, for builds and tests here. The company is the XML document at the
// company-file path (an empty file starts an empty company): its children are list entries and transactions in
// the shape of qbXML *Ret elements (VendorRet, AccountRet, BillRet ...). Each qbXML request is answered from it:
// *QueryRq (by ListID/FullName/TxnID/RefNumber, or by filters), *AddRq (references resolved against the lists,
// ids, numbers and totals assigned), *ModRq (edit sequence checked), DataExtModRq, and BillPaymentCheckAddRq,
// which pays bills. Status codes: 0 OK; 500 an object named in a query not found (Warnings); 3120 an object named
// in a change not found; 3140 an invalid reference in an add; 3100 a name in use; 3200 an old edit sequence.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace QBXMLRP2Lib
{
    internal class QBStatusException : Exception
    {
        public int Code { get; }
        public string Severity { get; }
        public IEnumerable<XElement> Rets { get; }

        public QBStatusException(int code, string severity, string message, IEnumerable<XElement> rets = null) : base(message)
        {
            Code = code;
            Severity = severity;
            Rets = rets;
        }
    }

    internal class QBCompany
    {
        static readonly string[] TxnTypes = { "Bill", "VendorCredit", "Invoice", "CreditMemo", "PurchaseOrder", "Estimate", "SalesOrder", "TimeTracking", "BillPaymentCheck" };
        static readonly string[] NumberedTypes = { "Invoice", "CreditMemo", "PurchaseOrder", "Estimate", "SalesOrder" };

        // Which lists a reference element may point at.
        static readonly Dictionary<string, string[]> RefLists = new Dictionary<string, string[]>
        {
            ["VendorRef"] = new[] { "Vendor" },
            ["CustomerRef"] = new[] { "Customer" },
            ["ParentRef"] = new[] { "Customer", "Class", "Account" },
            ["ItemRef"] = new[] { "ItemService", "ItemNonInventory", "ItemOtherCharge", "ItemInventory", "ItemInventoryAssembly", "ItemFixedAsset", "ItemSubtotal", "ItemDiscount", "ItemPayment", "ItemSalesTax", "ItemSalesTaxGroup", "ItemGroup" },
            ["ItemSalesTaxRef"] = new[] { "ItemSalesTax", "ItemSalesTaxGroup" },
            ["AccountRef"] = new[] { "Account" },
            ["APAccountRef"] = new[] { "Account" },
            ["ARAccountRef"] = new[] { "Account" },
            ["BankAccountRef"] = new[] { "Account" },
            ["ClassRef"] = new[] { "Class" },
            ["TermsRef"] = new[] { "StandardTerms", "DateDrivenTerms" },
            ["SalesRepRef"] = new[] { "SalesRep" },
            ["SalesTaxCodeRef"] = new[] { "SalesTaxCode" },
            ["CustomerSalesTaxCodeRef"] = new[] { "SalesTaxCode" },
            ["CustomerMsgRef"] = new[] { "CustomerMsg" },
            ["PayrollItemWageRef"] = new[] { "PayrollItemWage" },
            ["ItemServiceRef"] = new[] { "ItemService" },
            ["ShipMethodRef"] = new[] { "ShipMethod" },
            ["EntityRef"] = new[] { "Employee", "Vendor", "Customer", "OtherName" },
            ["PayeeEntityRef"] = new[] { "Vendor", "Employee", "Customer", "OtherName" },
            ["ShipToEntityRef"] = new[] { "Vendor", "Employee", "Customer", "OtherName" },
            ["SalesRepEntityRef"] = new[] { "Employee", "Vendor", "OtherName" },
        };

        XDocument document;
        DateTime lastWriteTimeUtc;
        XElement Root => document.Root;
        public string FileName { get; }

        QBCompany(string fileName, XDocument document)
        {
            FileName = fileName;
            this.document = document;
            lastWriteTimeUtc = File.GetLastWriteTimeUtc(fileName);
        }

        public static QBCompany Open(string fileName)
        {
            var text = File.ReadAllText(fileName);
            var document = string.IsNullOrWhiteSpace(text)
                ? new XDocument(new XElement("QBCompany", new XAttribute("Name", Path.GetFileNameWithoutExtension(fileName))))
                : XDocument.Parse(text);
            return new QBCompany(fileName, document);
        }

        void Save()
        {
            document.Save(FileName);
            lastWriteTimeUtc = File.GetLastWriteTimeUtc(FileName);
        }

        /// <summary>
        /// The company file is shared (multi-user): a change written by another session is read in again.
        /// </summary>
        void ReloadIfChanged()
        {
            if (File.GetLastWriteTimeUtc(FileName) != lastWriteTimeUtc)
            {
                var reopened = Open(FileName);
                document = reopened.document;
                lastWriteTimeUtc = reopened.lastWriteTimeUtc;
            }
        }

        public string Process(string request)
        {
            var requestDocument = XDocument.Parse(request);
            var messages = requestDocument.Root?.Element("QBXMLMsgsRq");
            if (requestDocument.Root?.Name.LocalName != "QBXML" || messages == null)
                throw new System.Xml.XmlException("QBXML/QBXMLMsgsRq expected");
            // Any value other than continueOnError stops at the first error, including
            // rollbackOnError. Changes made by earlier requests in the batch are still saved,
            // whereas QuickBooks rolls them back under rollbackOnError.
            bool stopOnError = (string)messages.Attribute("onError") != "continueOnError";
            ReloadIfChanged();

            var responses = new XElement("QBXMLMsgsRs");
            bool changed = false;
            foreach (var rq in messages.Elements())
            {
                var name = rq.Name.LocalName;
                var rs = new XElement(name.EndsWith("Rq") ? name.Substring(0, name.Length - 2) + "Rs" : name + "Rs");
                if (rq.Attribute("requestID") != null)
                    rs.Add(new XAttribute("requestID", (string)rq.Attribute("requestID")));
                try
                {
                    var rets = Handle(rq, ref changed);
                    SetStatus(rs, 0, "Info", "Status OK");
                    rs.Add(rets);
                    responses.Add(rs);
                }
                catch (QBStatusException ex)
                {
                    SetStatus(rs, ex.Code, ex.Severity, ex.Message);
                    if (ex.Rets != null)
                        rs.Add(ex.Rets);
                    responses.Add(rs);
                    if (ex.Severity == "Error" && stopOnError)
                        break;
                }
            }
            if (changed)
                Save();
            return "<?xml version=\"1.0\" ?>\r\n" + new XElement("QBXML", responses).ToString();
        }

        static void SetStatus(XElement rs, int code, string severity, string message)
        {
            rs.Add(new XAttribute("statusCode", code.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("statusSeverity", severity), new XAttribute("statusMessage", message));
        }

        IEnumerable<XElement> Handle(XElement rq, ref bool changed)
        {
            var name = rq.Name.LocalName;
            if (name == "DataExtModRq")
            {
                changed = true;
                return new[] { DataExtMod(rq.Element("DataExtMod")) };
            }
            if (name.EndsWith("QueryRq"))
                return Query(name.Substring(0, name.Length - "QueryRq".Length), rq);
            if (name.EndsWith("AddRq"))
            {
                var type = name.Substring(0, name.Length - "AddRq".Length);
                var add = rq.Element(type + "Add") ?? throw new QBStatusException(3000, "Error", $"The request has no {type}Add element.");
                var ret = Add(type, add);
                changed = true;
                return new[] { ret };
            }
            if (name.EndsWith("ModRq"))
            {
                var type = name.Substring(0, name.Length - "ModRq".Length);
                var mod = rq.Element(type + "Mod") ?? throw new QBStatusException(3000, "Error", $"The request has no {type}Mod element.");
                var ret = Mod(type, mod);
                changed = true;
                return new[] { ret };
            }
            throw new QBStatusException(3250, "Error", $"The request '{name}' is not supported by this company file.");
        }

        #region Query

        IEnumerable<XElement> Entries(string type)
        {
            if (type == "Item")
                return Root.Elements().Where(e => e.Name.LocalName.StartsWith("Item") && e.Name.LocalName.EndsWith("Ret"));
            if (type == "Terms")
                return Root.Elements("StandardTermsRet").Concat(Root.Elements("DateDrivenTermsRet"));
            return Root.Elements(type + "Ret");
        }

        IEnumerable<XElement> Query(string type, XElement rq)
        {
            var candidates = Entries(type).ToList();
            bool isTxn = TxnTypes.Contains(type);
            var result = new List<XElement>();
            var missing = new List<string>();

            // Objects named one by one: every name must be found.
            var keys = rq.Elements().Where(e => e.Name.LocalName is "ListID" or "FullName" or "TxnID" or "RefNumber" or "RefNumberCaseSensitive").ToList();
            if (keys.Any())
            {
                foreach (var key in keys)
                {
                    var field = key.Name.LocalName == "RefNumberCaseSensitive" ? "RefNumber" : key.Name.LocalName;
                    var comparison = key.Name.LocalName == "RefNumberCaseSensitive" ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                    var found = candidates.Where(e => string.Equals((string)e.Element(field), key.Value, comparison)).ToList();
                    if (found.Count == 0)
                        missing.Add(key.Value);
                    result.AddRange(found.Where(f => !result.Contains(f)));
                }
            }
            else
            {
                result = candidates.Where(e => MatchesFilters(e, rq, isTxn)).ToList();
            }

            var max = (int?)rq.Element("MaxReturned");
            var rets = result.Take(max ?? int.MaxValue).Select(e => Shape(e, rq)).ToList();
            if (missing.Any())
                throw new QBStatusException(500, "Warnings",
                    $"The query request has not been fully completed. There was a required element (\"{missing.First()}\") that could not be found in QuickBooks.", rets);
            return rets;
        }

        /// <summary>
        /// IncludeRetElement is ignored here, so every stored element comes back apart from the
        /// ones removed below. QuickBooks returns only the elements the request names.
        /// </summary>
        static XElement Shape(XElement entry, XElement rq)
        {
            var copy = new XElement(entry);
            if ((string)rq.Element("IncludeLineItems") != "true")
                copy.Elements().Where(e => e.Name.LocalName.EndsWith("LineRet")).Remove();
            if ((string)rq.Element("IncludeLinkedTxns") != "true")
                copy.Elements("LinkedTxn").Remove();
            // Any OwnerID brings back every stored DataExtRet, whereas QuickBooks returns only the
            // custom fields of the requested owner.
            if ((string)rq.Element("OwnerID") == null)
                copy.Elements("DataExtRet").Remove();
            return copy;
        }

        static bool MatchesFilters(XElement e, XElement rq, bool isTxn)
        {
            var active = (string)rq.Element("ActiveStatus") ?? "ActiveOnly";
            if (!isTxn && e.Element("IsActive") != null)
            {
                bool isActive = (string)e.Element("IsActive") == "true";
                if (active == "ActiveOnly" && !isActive || active == "InactiveOnly" && isActive)
                    return false;
            }

            var nameFilter = rq.Element("NameFilter");
            if (nameFilter != null && !Matches((string)e.Element("FullName") ?? (string)e.Element("Name"), (string)nameFilter.Element("MatchCriterion"), (string)nameFilter.Element("Name")))
                return false;

            var entityFilter = rq.Element("EntityFilter") ?? rq.Element("TimeTrackingEntityFilter");
            if (entityFilter != null)
            {
                var entity = e.Elements().FirstOrDefault(c => c.Name.LocalName is "VendorRef" or "CustomerRef" or "EntityRef" or "PayeeEntityRef");
                var ids = entityFilter.Elements("ListID").Select(x => x.Value).ToList();
                var names = entityFilter.Elements("FullName").Select(x => x.Value).ToList();
                var idsWithChildren = entityFilter.Elements("ListIDWithChildren").Select(x => x.Value).ToList();
                var namesWithChildren = entityFilter.Elements("FullNameWithChildren").Select(x => x.Value).ToList();
                var id = (string)entity?.Element("ListID");
                var fullName = (string)entity?.Element("FullName") ?? "";
                bool ok = ids.Any(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase))
                    || idsWithChildren.Any(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase))
                    || names.Any(x => string.Equals(x, fullName, StringComparison.OrdinalIgnoreCase))
                    || namesWithChildren.Any(x => string.Equals(x, fullName, StringComparison.OrdinalIgnoreCase) || fullName.StartsWith(x + ":", StringComparison.OrdinalIgnoreCase));
                if (!ok)
                    return false;
            }

            var refFilter = rq.Element("RefNumberFilter");
            if (refFilter != null && !Matches((string)e.Element("RefNumber"), (string)refFilter.Element("MatchCriterion"), (string)refFilter.Element("RefNumber")))
                return false;

            var txnDate = ParseDate((string)e.Element("TxnDate"));
            var dateFilter = rq.Element("TxnDateRangeFilter");
            if (dateFilter != null)
            {
                var from = ParseDate((string)dateFilter.Element("FromTxnDate"));
                var to = ParseDate((string)dateFilter.Element("ToTxnDate"));
                if (txnDate == null || from != null && txnDate < from || to != null && txnDate > to)
                    return false;
            }

            var modifiedFilter = rq.Element("ModifiedDateRangeFilter");
            if (modifiedFilter != null)
            {
                var modified = ParseDate((string)e.Element("TimeModified"));
                var from = ParseDate((string)modifiedFilter.Element("FromModifiedDate"));
                var to = ParseDate((string)modifiedFilter.Element("ToModifiedDate"));
                if (modified == null || from != null && modified < from || to != null && modified > to)
                    return false;
            }

            var paid = (string)rq.Element("PaidStatus");
            if (paid == "PaidOnly" && (string)e.Element("IsPaid") != "true" || paid == "NotPaidOnly" && (string)e.Element("IsPaid") == "true")
                return false;

            return true;
        }

        static bool Matches(string value, string criterion, string pattern)
        {
            value = value ?? "";
            pattern = pattern ?? "";
            switch (criterion)
            {
                case "Contains": return value.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
                case "EndsWith": return value.EndsWith(pattern, StringComparison.OrdinalIgnoreCase);
                default: return value.StartsWith(pattern, StringComparison.OrdinalIgnoreCase);
            }
        }

        static DateTime? ParseDate(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date) ? date : (DateTime?)null;
        }

        #endregion

        #region Add, Mod

        int NextCounter(string name)
        {
            var attribute = Root.Attribute(name);
            int next = attribute == null ? 1 : int.Parse(attribute.Value, CultureInfo.InvariantCulture);
            Root.SetAttributeValue(name, next + 1);
            return next;
        }

        string NewId() => NextCounter("NextId").ToString("X", CultureInfo.InvariantCulture) + "-1600000000";

        static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        static decimal? Dec(XElement e) =>
            e != null && decimal.TryParse(e.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;

        XElement Add(string type, XElement add)
        {
            bool isTxn = TxnTypes.Contains(type);
            var ret = new XElement(type + "Ret");
            if (isTxn)
            {
                // EditSequence starts at 1 and rises by one on each mod. QuickBooks issues its own
                // opaque edit sequence values.
                ret.Add(new XElement("TxnID", NewId()), new XElement("TimeCreated", Now()), new XElement("TimeModified", Now()),
                    new XElement("EditSequence", "1"), new XElement("TxnNumber", NextCounter("NextTxnNumber")));
            }
            else
            {
                var name = (string)add.Element("Name") ?? throw new QBStatusException(3180, "Error", $"There was an error when saving a {type} list: a name is required.");
                ret.Add(new XElement("ListID", NewId()), new XElement("TimeCreated", Now()), new XElement("TimeModified", Now()),
                    new XElement("EditSequence", "1"));
            }

            foreach (var child in add.Elements())
                ret.Add(Convert(type, child));

            if (isTxn)
                CompleteTransaction(type, ret);
            else
                CompleteListEntry(type, ret);

            Root.Add(ret);
            return new XElement(ret);
        }

        void CompleteListEntry(string type, XElement ret)
        {
            var name = (string)ret.Element("Name");
            var parent = ret.Element("ParentRef");
            var fullName = parent != null ? (string)parent.Element("FullName") + ":" + name : name;
            // The name is checked only within this one list. QuickBooks also refuses a name that
            // is already used in another name list: customers, vendors, employees or other names.
            if (Entries(type).Any(e => string.Equals((string)e.Element("FullName") ?? (string)e.Element("Name"), fullName, StringComparison.OrdinalIgnoreCase)))
                throw new QBStatusException(3100, "Error", $"The name \"{fullName}\" of the list element is already in use.");
            ret.Element("Name").AddAfterSelf(new XElement("FullName", fullName));
            if (ret.Element("IsActive") == null)
                ret.Element("FullName").AddAfterSelf(new XElement("IsActive", "true"));
        }

        void CompleteTransaction(string type, XElement ret)
        {
            string[] required = type switch
            {
                "Bill" or "VendorCredit" or "PurchaseOrder" => new[] { "VendorRef" },
                "Invoice" or "CreditMemo" or "Estimate" or "SalesOrder" => new[] { "CustomerRef" },
                "TimeTracking" => new[] { "EntityRef", "TxnDate", "Duration" },
                "BillPaymentCheck" => new[] { "PayeeEntityRef" },
                _ => new string[0]
            };
            foreach (var field in required.Where(f => ret.Element(f) == null))
                throw new QBStatusException(3180, "Error", $"There was an error when saving a {type}: the field \"{field}\" is missing.");

            if (ret.Element("TxnDate") == null)
                ret.Add(new XElement("TxnDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            if (ret.Element("RefNumber") == null && NumberedTypes.Contains(type))
                ret.Add(new XElement("RefNumber", NextCounter("Next" + type + "Number").ToString(CultureInfo.InvariantCulture)));

            var lines = ret.Elements().Where(e => e.Name.LocalName.EndsWith("LineRet")).ToList();
            decimal total = lines.Sum(l => Dec(l.Element("Amount")) ?? 0);
            switch (type)
            {
                case "Bill":
                    ret.Add(new XElement("AmountDue", Amount(total)), new XElement("IsPaid", "false"));
                    break;
                case "VendorCredit":
                    ret.Add(new XElement("CreditAmount", Amount(total)));
                    break;
                case "Invoice":
                    // No sales tax is added, so BalanceRemaining equals the line subtotal.
                    // QuickBooks adds the invoice's sales tax to its balance.
                    ret.Add(new XElement("Subtotal", Amount(total)), new XElement("BalanceRemaining", Amount(total)), new XElement("IsPaid", "false"));
                    break;
                case "CreditMemo":
                    ret.Add(new XElement("TotalAmount", Amount(total)), new XElement("CreditRemaining", Amount(total)));
                    break;
                case "PurchaseOrder":
                    ret.Add(new XElement("TotalAmount", Amount(total)), new XElement("IsManuallyClosed", "false"));
                    foreach (var line in lines)
                        line.Add(new XElement("ReceivedQuantity", "0"), new XElement("IsBilled", "false"), new XElement("IsManuallyClosed", "false"));
                    break;
                case "Estimate":
                case "SalesOrder":
                    ret.Add(new XElement("TotalAmount", Amount(total)));
                    break;
                case "BillPaymentCheck":
                    ret.Add(new XElement("Amount", Amount(ret.Elements("AppliedToTxnRet").Sum(a => Dec(a.Element("Amount")) ?? 0))));
                    foreach (var applied in ret.Elements("AppliedToTxnRet"))
                        PayBill(ret, applied);
                    break;
            }
        }

        /// <summary>
        /// Converts an element of an add or mod request into its stored shape: references resolved (ListID and
        /// FullName both), *LineAdd lines into *LineRet with an id and an amount, links to other transactions
        /// followed.
        /// </summary>
        XElement Convert(string type, XElement element)
        {
            var name = element.Name.LocalName;
            if (RefLists.TryGetValue(name, out var lists))
                return ResolveRef(type, name, element, lists);
            if (name.EndsWith("LineAdd") || name.EndsWith("LineMod"))
            {
                // A *LineMod always gets a fresh TxnLineID here. QuickBooks keeps the TxnLineID
                // the mod names and adds a new line only for a TxnLineID of -1.
                var line = new XElement(name.Substring(0, name.Length - 3) + "Ret", new XElement("TxnLineID", NewId()));
                foreach (var child in element.Elements())
                    line.Add(Convert(type, child));
                if (line.Element("Amount") == null)
                {
                    var quantity = Dec(line.Element("Quantity"));
                    var price = Dec(line.Element("Rate")) ?? Dec(line.Element("Cost"));
                    if (quantity != null && price != null)
                        line.Add(new XElement("Amount", Amount(Math.Round(quantity.Value * price.Value, 2))));
                }
                var link = element.Element("LinkToTxn");
                if (link != null)
                    ReceiveOnPurchaseOrder(type, link, Dec(line.Element("Quantity")) ?? 0);
                return line;
            }
            if (name == "AppliedToTxnAdd")
            {
                var txnId = (string)element.Element("TxnID");
                var bill = Root.Elements("BillRet").FirstOrDefault(b => (string)b.Element("TxnID") == txnId)
                    ?? throw new QBStatusException(3120, "Error", $"Object \"{txnId}\" specified in the request cannot be found.");
                return new XElement("AppliedToTxnRet", new XElement("TxnID", txnId), new XElement("TxnType", "Bill"),
                    new XElement("TxnDate", (string)bill.Element("TxnDate")), new XElement("RefNumber", (string)bill.Element("RefNumber")),
                    new XElement("Amount", Amount(Dec(element.Element("PaymentAmount")) ?? 0)));
            }
            return new XElement(element);
        }

        XElement ResolveRef(string type, string refName, XElement element, string[] lists)
        {
            var id = (string)element.Element("ListID");
            var fullName = (string)element.Element("FullName");
            var found = lists.SelectMany(Entries).FirstOrDefault(e =>
                id != null ? string.Equals((string)e.Element("ListID"), id, StringComparison.OrdinalIgnoreCase)
                           : string.Equals((string)e.Element("FullName") ?? (string)e.Element("Name"), fullName, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                var kind = refName.Substring(0, refName.Length - 3);
                throw new QBStatusException(3140, "Error",
                    $"There is an invalid reference to QuickBooks {kind} \"{id ?? fullName}\" in the {type}. QuickBooks error message: Invalid argument. The specified record does not exist in the list.");
            }
            return new XElement(refName, new XElement("ListID", (string)found.Element("ListID")),
                new XElement("FullName", (string)found.Element("FullName") ?? (string)found.Element("Name")));
        }

        void ReceiveOnPurchaseOrder(string type, XElement link, decimal quantity)
        {
            var txnId = (string)link.Element("TxnID");
            var lineId = (string)link.Element("TxnLineID");
            var po = Root.Elements("PurchaseOrderRet").FirstOrDefault(p => (string)p.Element("TxnID") == txnId)
                ?? throw new QBStatusException(3120, "Error", $"Object \"{txnId}\" specified in the request cannot be found.");
            var line = po.Elements("PurchaseOrderLineRet").FirstOrDefault(l => (string)l.Element("TxnLineID") == lineId)
                ?? throw new QBStatusException(3120, "Error", $"Object \"{lineId}\" specified in the request cannot be found.");
            line.SetElementValue("ReceivedQuantity", ((Dec(line.Element("ReceivedQuantity")) ?? 0) + quantity).ToString(CultureInfo.InvariantCulture));
            line.SetElementValue("IsBilled", "true");
        }

        void PayBill(XElement check, XElement applied)
        {
            var bill = Root.Elements("BillRet").First(b => (string)b.Element("TxnID") == (string)applied.Element("TxnID"));
            var amount = Dec(applied.Element("Amount")) ?? 0;
            var due = (Dec(bill.Element("AmountDue")) ?? 0) - amount;
            bill.SetElementValue("AmountDue", Amount(due));
            bill.SetElementValue("IsPaid", due <= 0 ? "true" : "false");
            bill.Add(new XElement("LinkedTxn", new XElement("TxnID", (string)check.Element("TxnID")), new XElement("TxnType", "BillPaymentCheck"),
                new XElement("TxnDate", (string)check.Element("TxnDate")), new XElement("RefNumber", (string)check.Element("RefNumber")),
                new XElement("LinkType", "AMTTYPE"), new XElement("Amount", Amount(-amount))));
        }

        XElement FindForChange(string type, string txnId, string editSequence)
        {
            var entry = Entries(type).FirstOrDefault(e => (string)e.Element("TxnID") == txnId || (string)e.Element("ListID") == txnId)
                ?? throw new QBStatusException(3120, "Error", $"Object \"{txnId}\" specified in the request cannot be found.");
            if (editSequence != null && (string)entry.Element("EditSequence") != editSequence)
                throw new QBStatusException(3200, "Error", "The provided edit sequence \"" + editSequence + "\" is out-of-date.");
            return entry;
        }

        XElement Mod(string type, XElement mod)
        {
            var entry = FindForChange(type, (string)mod.Element("TxnID") ?? (string)mod.Element("ListID"), (string)mod.Element("EditSequence")
                ?? throw new QBStatusException(3000, "Error", "The edit sequence is required."));
            foreach (var child in mod.Elements().Where(c => c.Name.LocalName is not ("TxnID" or "ListID" or "EditSequence")))
            {
                var converted = Convert(type, child);
                // Only the first stored element with the converted element's name is replaced, so
                // on an entry with several lines a line mod overwrites the first line and leaves
                // the rest as they were.
                var existing = entry.Element(converted.Name);
                if (existing != null)
                    existing.ReplaceWith(converted);
                else
                    entry.Add(converted);
            }
            // Totals such as AmountDue, Subtotal or TotalAmount are not recomputed after a mod,
            // whereas QuickBooks recalculates them from the changed lines.
            entry.SetElementValue("TimeModified", Now());
            entry.SetElementValue("EditSequence", (int.Parse((string)entry.Element("EditSequence"), CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture));
            return new XElement(entry);
        }

        XElement DataExtMod(XElement mod)
        {
            var type = (string)mod.Element("TxnDataExtType") ?? (string)mod.Element("ListDataExtType");
            var entry = FindForChange(type, (string)mod.Element("TxnID") ?? (string)mod.Element("ListID"), null);
            var name = (string)mod.Element("DataExtName");
            entry.Elements("DataExtRet").Where(d => (string)d.Element("DataExtName") == name).Remove();
            // Any DataExtName is accepted and stored as STR255TYPE. QuickBooks requires a field
            // defined beforehand and keeps the type declared for it.
            var ret = new XElement("DataExtRet", new XElement("OwnerID", (string)mod.Element("OwnerID") ?? "0"), new XElement("DataExtName", name),
                new XElement("DataExtType", "STR255TYPE"), new XElement("DataExtValue", (string)mod.Element("DataExtValue")));
            entry.Add(ret);
            return new XElement(ret);
        }

        #endregion
    }
}
