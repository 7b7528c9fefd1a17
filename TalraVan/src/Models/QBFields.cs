/*
 * Declares, as static arrays of ExtSourceField, the field catalogues for each kind of transaction
 * handled: purchase-order import, export and modify; bills with their duplicate and paid-status
 * checks; invoices with a duplicate check; estimates; sales orders; and timesheets. Each entry
 * passes a group as its first argument (empty for header fields, a group name such as
 * ItemTableName for repeated line data), then a field path and a display label, and some entries
 * add a further label and a true flag. Most lists are fields built once during type initialization
 * and shared by every reader. The weekly timesheet list is instead assembled on each read from a
 * private base list and seven per-day duration entries, and the string constants keep group and
 * field names consistent across lists.
 */
using System.Linq;
using TalraVan.DataContract;

namespace TalraVan.Models
{
    public static class QBFields
    {
        /// <summary>
        /// These constants are names that several lists share, so changing one renames the field in
        /// every list that references it: TransactionDateName feeds the PO export, Bill,
        /// BillCheckPaid, EstimateImport and weekly base lists, and ItemTableName groups the line
        /// entries of the PO, bill, invoice and estimate-import lists and their check lists.
        /// Several lists spell out the literal "TxnDate" instead (invoice, invoice duplicate check,
        /// estimate and sales-order export, single-activity timesheet), so those entries would not
        /// follow a change to TransactionDateName.
        /// </summary>
        public const string CustomerRefName = "CustomerRef";
        public const string ItemTableName = "Item";
        public const string TransactionDateName = "TxnDate";
        /// <summary>
        /// DurationFieldName is the single duration entry of the single-activity timesheet list.
        /// The weekly list instead uses seven per-day names under DurationGroupName, and
        /// EntryGroupName groups the per-entry fields of the weekly base list.
        /// </summary>
        public const string DurationFieldName = "Duration";
        public const string EntryGroupName = "TimeEntry";
        public const string DurationGroupName = "Durations";

        /// <summary>
        /// Built anew on every read. Union yields the seven weekly base entries first, then the
        /// seven duration entries, and skips any element that ExtSourceField's equality treats as
        /// equal to one already yielded. ToArray then copies the result, so callers get a fresh
        /// array (14 entries when no two compare equal), and edits to it affect nothing else.
        /// Because static initializers run in textual order, an initializer placed above
        /// WeeklyBaseTimesheetFields that read this property would find that field still null, and
        /// Union would throw.
        /// </summary>
        public static ExtSourceField[] Timesheet_Weekly_Fields { get => WeeklyBaseTimesheetFields.Union(Duration_Weekly_Fields).ToArray(); }
        /// <summary>
        /// Day offsets map to names by index: the entry for day n of the week, counted from 0, is
        /// "n_Duration", so the third day is "2_Duration". All seven sit in DurationGroupName, and
        /// each read returns new instances.
        /// </summary>
        public static ExtSourceField[] Duration_Weekly_Fields
        {
            get => new ExtSourceField[]
            {
                new ExtSourceField(DurationGroupName, "0_Duration", "1st day of the week"),
                new ExtSourceField(DurationGroupName, "1_Duration", "2nd day of the week"),
                new ExtSourceField(DurationGroupName, "2_Duration", "3rd day of the week"),
                new ExtSourceField(DurationGroupName, "3_Duration", "4th day of the week"),
                new ExtSourceField(DurationGroupName, "4_Duration", "5th day of the week"),
                new ExtSourceField(DurationGroupName, "5_Duration", "6th day of the week"),
                new ExtSourceField(DurationGroupName, "6_Duration", "7th day of the week"),
            };
        }

        /// <summary>
        /// Fields offered for PO import. Header entries have an empty group, while line entries use
        /// ItemTableName and carry an "Item:" prefix in their labels. References are split into
        /// dotted .ListID and .FullName paths (vendor, terms, item, customer, class), whereas the
        /// export list below uses bare names such as VendorRef and ItemRef. Like every static array
        /// here, this is one shared instance, so a change made through any reference is seen by all
        /// readers.
        /// </summary>
        public static ExtSourceField[] POImport_Fields = new[] {
            new ExtSourceField("", "TimeCreated", "Created time"),
            new ExtSourceField("", "TimeModified", "Modified time"),
            new ExtSourceField("", "VendorRef.ListID", "Vendor ID"),
            new ExtSourceField("", "VendorRef.FullName", "Vendor name", "Vendor"),
            new ExtSourceField("", "DueDate", "Due date", "Due Date"),
            new ExtSourceField("", "ExpectedDate", "Expected date"),
            new ExtSourceField("", "TotalAmount", "Total amount", "Invoice Total"),
            new ExtSourceField("", "Memo", "Memo"),
            new ExtSourceField("", "VendorMsg", "Vendor message"),
            new ExtSourceField("", "Transaction", "Transaction"),
            new ExtSourceField("", "ShipToAddress", "Ship to address"),
            new ExtSourceField("", "ShipToCity", "Ship to city"),
            new ExtSourceField("", "ShipToState", "Ship to state"),
            new ExtSourceField("", "ShipToPostalCode", "Ship to postal code"),
            new ExtSourceField("", "ShipToCountry", "Ship to country"),
            new ExtSourceField("", "ShipToNote", "Shipping note"),
            new ExtSourceField("", "LinesTotalAmount", "Lines total amount"),
            new ExtSourceField("", "ShipToEntityRef.FullName", "Drop ship to"),
            new ExtSourceField("", "Terms.ListID", "Terms ID"),
            new ExtSourceField("", "Terms.FullName", "Terms name"),
            new ExtSourceField(ItemTableName, "TxnLineID", "Item: Line ID"),
            new ExtSourceField(ItemTableName, "ItemRef.ListID", "Item: Item ID"),
            new ExtSourceField(ItemTableName, "ItemRef.FullName", "Item: Item name"),
            new ExtSourceField(ItemTableName, "Customer.ListID", "Item: Customer"),
            new ExtSourceField(ItemTableName, "Customer.FullName", "Item: Customer name"),
            new ExtSourceField(ItemTableName, "Desc", "Item: Description", "Item Description"),
            new ExtSourceField(ItemTableName, "Rate", "Item: Rate", "Item Price"),
            new ExtSourceField(ItemTableName, "Amount", "Item: Amount", "Item Total"),
            new ExtSourceField(ItemTableName, "Quantity", "Item: Quantity", "Item Qty"),
            new ExtSourceField(ItemTableName, "ReceivedQuantity", "Item: Received quantity"),
            new ExtSourceField(ItemTableName, "UnbilledQuantity", "Item: Unbilled quantity"),
            new ExtSourceField(ItemTableName, "Class.ListID", "Item: Class"),
            new ExtSourceField(ItemTableName, "Class.FullName", "Item: Class name", "Item Class"),
            new ExtSourceField(ItemTableName, "UnitOfMeasure", "Item: Unit of measure"),
            new ExtSourceField(ItemTableName, "ManufacturerPartNumber", "Item: Manufacturer part number"),
            new ExtSourceField(ItemTableName, "ServiceDate", "Item: Service date"),
            new ExtSourceField(ItemTableName, "SalesTaxCode.FullName", "Item: Sales tax code"),
            new ExtSourceField(ItemTableName, "InventorySiteLocation", "Item: Inventory site location"),
            new ExtSourceField(ItemTableName, "IsBilled", "Item: Is billed"),
            new ExtSourceField(ItemTableName, "OverrideUOMSet.FullName", "Item: Override UOM set"),
            new ExtSourceField(ItemTableName, "Other1", "Item: Other1"),
            new ExtSourceField(ItemTableName, "Other2", "Item: Other2"),
            new ExtSourceField(ItemTableName, "Backordered", "Item: Backordered"),
            new ExtSourceField(ItemTableName, "InventorySiteLocation.FullName", "Item: Site"),
            new ExtSourceField(ItemTableName, "Desc+Other2", "Item: Description + Other2"),
        };

        /// <summary>
        /// Fields for exporting a purchase order. VendorRef, ShipMethodRef and the line ItemRef and
        /// CustomerRef use bare names, while terms and class use .FullName. Other1, Other2 and
        /// Class.FullName occur both in the header and in the ItemTableName group, and only the
        /// group tells these pairs apart.
        /// </summary>
        public static ExtSourceField[] POExport_Fields = new[] {
            new ExtSourceField("", "VendorRef", "Vendor", "Vendor"),
            new ExtSourceField("", "Class.FullName", "Class name"),
            new ExtSourceField("", TransactionDateName, "The date of the transaction"),
            new ExtSourceField("", "RefNumber", "Transaction reference"),
            new ExtSourceField("", "VendorAddress", "Vendor's address"),
            new ExtSourceField("", "VendorAddress2", "Vendor's address (2)"),
            new ExtSourceField("", "VendorAddress3", "Vendor's address (3)"),
            new ExtSourceField("", "VendorCity", "Vendor's city"),
            new ExtSourceField("", "VendorState", "Vendor's state"),
            new ExtSourceField("", "VendorPostalCode", "Vendor's postal code"),
            new ExtSourceField("", "VendorCountry", "Vendor's country"),
            new ExtSourceField("", "VendorNote", "Vendor's address note"),
            new ExtSourceField("", "ShipToEntityRef.ListID", "Drop ship to"),
            new ExtSourceField("", "ShipToAddress", "Ship to address"),
            new ExtSourceField("", "ShipToAddress2", "Ship to address (2)"),
            new ExtSourceField("", "ShipToAddress3", "Ship to address (3)"),
            new ExtSourceField("", "ShipToCity", "Ship to city"),
            new ExtSourceField("", "ShipToState", "Ship to state"),
            new ExtSourceField("", "ShipToPostalCode", "Ship to postal code"),
            new ExtSourceField("", "ShipToCountry", "Ship to country"),
            new ExtSourceField("", "ShipToNote", "Shipping note"),
            new ExtSourceField("", "Terms.FullName", "Terms"),
            new ExtSourceField("", "DueDate", "Due date", "Due Date"),
            new ExtSourceField("", "ExpectedDate", "Expected date"),
            new ExtSourceField("", "FOB", "FOB (freight on board)"),
            new ExtSourceField("", "Memo", "Memo"),
            new ExtSourceField("", "VendorMsg", "Message for the vendor"),
            new ExtSourceField("", "IsTaxIncluded", "Is tax included"),
            new ExtSourceField("", "SalesTaxCodeRef.FullName", "Sales tax code name"),
            new ExtSourceField("", "Other1", "Other1"),
            new ExtSourceField("", "Other2", "Other2"),
            new ExtSourceField("", "ShipMethodRef", "Ship Via"),
            new ExtSourceField(ItemTableName, "ItemRef", "Item: Item name"),
            new ExtSourceField(ItemTableName, "ManufacturerPartNumber", "Item: Manufacturer part number"),
            new ExtSourceField(ItemTableName, "Desc", "Item: Description", "Item Description"),
            new ExtSourceField(ItemTableName, "Quantity", "Item: Quantity", "Item Qty"),
            new ExtSourceField(ItemTableName, "UnitOfMeasure", "Item: Unit of measure"),
            new ExtSourceField(ItemTableName, "Rate", "Item: Rate", "Item Price"),
            new ExtSourceField(ItemTableName, "Class.ListID", "Item: Class"),
            new ExtSourceField(ItemTableName, "Class.FullName", "Item: Class name", "Item Class"),
            new ExtSourceField(ItemTableName, "Amount", "Item: Amount", "Item Total"),
            new ExtSourceField(ItemTableName, "InventorySiteLocation.FullName", "Item: Site"),
            new ExtSourceField(ItemTableName, "CustomerRef", "Item: Customer name"),
            new ExtSourceField(ItemTableName, "ServiceDate", "Item: Service date"),
            new ExtSourceField(ItemTableName, "SalesTaxCode.FullName", "Item: Sales tax code name"),
            new ExtSourceField(ItemTableName, "Other1", "Item: Other1"),
            new ExtSourceField(ItemTableName, "Other2", "Item: Other2"),
        };

        /// <summary>
        /// Modifying an existing purchase order exposes only the memo; EstimateModExport_Fields and
        /// SalesOrderModExport_Fields below hold the same single entry.
        /// </summary>
        public static ExtSourceField[] POModExport_Fields = new[] {
            new ExtSourceField("", "Memo", "Memo"),
        };

        /// <summary>
        /// Bill fields fall into three groups: the header with an empty group, expense lines under
        /// the literal group "Expense", and item lines under ItemTableName. "Expense" is not a
        /// constant, so renaming that group means editing all eight expense entries here and the
        /// one in each check list. VendorRef is the only entry in this list that passes the
        /// trailing true.
        /// </summary>
        public static ExtSourceField[] Bill_Fields = new[] {
            new ExtSourceField("", "VendorRef", "Vendor", "Vendor", true),
            new ExtSourceField("", "APAccountRef", "AP Account"),
            new ExtSourceField("", TransactionDateName, "The date of the transaction", "Invoice Date"),
            new ExtSourceField("", "DueDate", "Due date", "Due Date"),
            new ExtSourceField("", "RefNumber", "Transaction reference", "Invoice Number"),
            new ExtSourceField("", "TermsRef", "Payment terms"),
            new ExtSourceField("", "Memo", "Memo"),
            new ExtSourceField("", "IsTaxIncluded", "Is tax included"),
            new ExtSourceField("", "SalesTaxCodeRef", "Sales tax code"),
            new ExtSourceField("", "PoReference", "PO Transaction Reference"),
            new ExtSourceField("Expense", "AccountRef", "Expense: Account", "Item GL Code"),
            new ExtSourceField("Expense", "Amount", "Expense: Amount", "Item Total"),
            new ExtSourceField("Expense", "Memo", "Expense: Memo", "Item Description"),
            new ExtSourceField("Expense", "CustomerRef", "Expense: Customer", "Item Customer"),
            new ExtSourceField("Expense", "ClassRef", "Expense: Class", "Item Class"),
            new ExtSourceField("Expense", "SalesTaxCodeRef", "Expense: Sales tax code"),
            new ExtSourceField("Expense", "BillableStatus", "Expense: Is billable", "Item Billable"),
            new ExtSourceField("Expense", "SalesRepRef", "Expense: Sales rep"),
            new ExtSourceField(ItemTableName, "ItemRef", "Item: Item ID"),
            new ExtSourceField(ItemTableName, "InventorySiteRef", "Item: Inventory site"),
            new ExtSourceField(ItemTableName, "InventorySiteLocationRef", "Item: Inventory site location"),
            new ExtSourceField(ItemTableName, "SerialNumber", "Item: Serial number"),
            new ExtSourceField(ItemTableName, "Desc", "Item: Description"),
            new ExtSourceField(ItemTableName, "Quantity", "Item: Quantity"),
            new ExtSourceField(ItemTableName, "UnitOfMeasure", "Item: Unit of measure"),
            new ExtSourceField(ItemTableName, "Cost", "Item: Cost"),
            new ExtSourceField(ItemTableName, "Amount", "Item: Amount"),
            new ExtSourceField(ItemTableName, "CustomerRef", "Item: Customer"),
            new ExtSourceField(ItemTableName, "ClassRef", "Item: Class"),
            new ExtSourceField(ItemTableName, "SalesTaxCodeRef", "Item: Sales tax code"),
            new ExtSourceField(ItemTableName, "BillableStatus", "Item: Is billable"),
            new ExtSourceField(ItemTableName, "SalesRepRef", "Item: Sales rep"),
            new ExtSourceField(ItemTableName, "LinkToTxn", "Item: Line ID"),
        };

        /// <summary>
        /// Fields compared when checking a bill for a duplicate: vendor, reference number and
        /// total, plus expense amount and item quantity, cost and amount. TotalAmount is not among
        /// Bill_Fields, so this list is not a subset of that one.
        /// </summary>
        public static ExtSourceField[] BillCheckDuplicate_Fields = new[] {
            new ExtSourceField("", "VendorRef", "Vendor", "Vendor", true),
            new ExtSourceField("", "RefNumber", "Transaction reference", "Invoice Number"),
            new ExtSourceField("", "TotalAmount", "Total amount", "Invoice Total"),
            new ExtSourceField("Expense", "Amount", "Expense: Amount", "Item Total"),
            new ExtSourceField(ItemTableName, "Quantity", "Item: Quantity"),
            new ExtSourceField(ItemTableName, "Cost", "Item: Cost"),
            new ExtSourceField(ItemTableName, "Amount", "Item: Amount"),
        };
        /// <summary>
        /// Paid-status check list: the duplicate-check fields plus TxnID and TransactionDateName,
        /// with VendorRef here passing no trailing true flag.
        /// </summary>
        public static ExtSourceField[] BillCheckPaid_Fields = new[] {
            new ExtSourceField("", "TxnID", "Document ID (TxnID)"),
            new ExtSourceField("", TransactionDateName, "The date of the transaction", "Invoice Date"),
            new ExtSourceField("", "VendorRef", "Vendor", "Vendor"),
            new ExtSourceField("", "RefNumber", "Transaction reference", "Invoice Number"),
            new ExtSourceField("", "TotalAmount", "Total amount", "Invoice Total"),
            new ExtSourceField("Expense", "Amount", "Expense: Amount", "Item Total"),
            new ExtSourceField(ItemTableName, "Quantity", "Item: Quantity"),
            new ExtSourceField(ItemTableName, "Cost", "Item: Cost"),
            new ExtSourceField(ItemTableName, "Amount", "Item: Amount"),
        };

        /// <summary>
        /// Invoice fields; CustomerRef is the only entry that passes true. Header names mix bare
        /// forms (Terms, SalesRep, SalesTax) with Ref-suffixed ones (CustomerRef, ARAccountRef),
        /// unlike Bill_Fields, which uses TermsRef.
        /// </summary>
        public static ExtSourceField[] Invoice_Fields = new[] {
            new ExtSourceField("", "CustomerRef", "Customer", "Customer", true),
            new ExtSourceField("", "ARAccountRef", "Receivable account"),
            new ExtSourceField("", "TxnDate", "The date of the invoice", "Invoice Date"),
            new ExtSourceField("", "RefNumber", "Transaction reference"),
            new ExtSourceField("", "PONumber", "Purchase order number", "PO Number"),
            new ExtSourceField("", "Terms", "Payment terms"),
            new ExtSourceField("", "DueDate", "Due date", "Due Date"),
            new ExtSourceField("", "SalesRep", "Sales representative"),
            new ExtSourceField("", "SalesTax", "Sales tax", "Tax"),
            new ExtSourceField("", "Memo", "Message for report"),
            new ExtSourceField("", "CustomerMsg", "Invoice notes"),
            new ExtSourceField("", "FOB", "Freight on board"),
            new ExtSourceField("", "Other", "Custom field"),
            new ExtSourceField("", "AVATax", "AVA Tax"),
            new ExtSourceField(ItemTableName, "ItemRef", "Item: Item ID", "Item No"),
            new ExtSourceField(ItemTableName, "Desc", "Item: Description", "Invoice Description"),
            new ExtSourceField(ItemTableName, "Quantity", "Item: Quantity", "Item Qty"),
            new ExtSourceField(ItemTableName, "Rate", "Item: Rate", "Item Price"),
            new ExtSourceField(ItemTableName, "Amount", "Item: Amount", "Item Total"),
            new ExtSourceField(ItemTableName, "ServiceDate", "Item: Service date"),
            new ExtSourceField(ItemTableName, "SalesTaxCode", "Item: Sales tax code"),
            new ExtSourceField(ItemTableName, "UnitOfMeasure", "Item: Unit of measure"),
            new ExtSourceField(ItemTableName, "Class.FullName", "Item: Class", "Item Class"),
            new ExtSourceField(ItemTableName, "Other1", "Item: Other1"),
            new ExtSourceField(ItemTableName, "Other2", "Item: Other2"),
        };

        /// <summary>
        /// Duplicate check for invoices: customer, date, reference number and total, plus item
        /// quantity, rate and amount. Like BillCheckDuplicate_Fields, it includes TotalAmount,
        /// which Invoice_Fields lacks.
        /// </summary>
        public static ExtSourceField[] InvoiceCheckDuplicate_Fields = new[] {
            new ExtSourceField("", "CustomerRef", "Customer", "Customer", true),
            new ExtSourceField("", "TxnDate", "The date of the invoice", "Invoice Date"),
            new ExtSourceField("", "RefNumber", "Transaction reference"),
            new ExtSourceField("", "TotalAmount", "Total amount", "Invoice Total"),
            new ExtSourceField(ItemTableName, "Quantity", "Item: Quantity", "Item Qty"),
            new ExtSourceField(ItemTableName, "Rate", "Item: Rate", "Item Price"),
            new ExtSourceField(ItemTableName, "Amount", "Item: Amount", "Item Total"),
        };

        /// <summary>
        /// Estimate import list. Customer, date and item ID pass a null fourth argument and true.
        /// Item lines use ItemTableName with the dotted ItemRef.ListID path, while
        /// EstimateExport_Fields groups its lines under "Line".
        /// </summary>
        public static ExtSourceField[] EstimateImport_Fields = new[] {
            new ExtSourceField("", "CustomerRef", "Customer", null, true),
            new ExtSourceField("", TransactionDateName, "The date of the estimate", null, true),
            new ExtSourceField(ItemTableName, "ItemRef.ListID", "Item: Item ID", null, true),
            new ExtSourceField(ItemTableName, "Quantity", "Item: Quantity", "Item Qty"),
            new ExtSourceField(ItemTableName, "UnitOfMeasure", "Item: Unit of measure"),
        };

        /// <summary>
        /// Estimate export: line entries sit under the literal group "Line", and their names repeat
        /// the group as a "Line." prefix. This differs from the ItemTableName lists, where group
        /// and name stay separate. CustomerRef, TxnDate and Line.ItemRef pass true.
        /// </summary>
        public static ExtSourceField[] EstimateExport_Fields = new[] {
            new ExtSourceField("", "CustomerRef", "Customer", null, true),
            new ExtSourceField("", "ClassRef", "Class"),
            new ExtSourceField("", "TxnDate", "Estimate Date", null, true),
            new ExtSourceField("", "RefNumber", "Estimate Number"),
            new ExtSourceField("", "Memo", "Memo"),
            new ExtSourceField("", "SalesRepRef", "Sales Rep"),
            new ExtSourceField("", "ShipToAddress", "Ship to address"),
            new ExtSourceField("", "ShipToAddress2", "Ship to address (2)"),
            new ExtSourceField("", "ShipToAddress3", "Ship to address (3)"),
            new ExtSourceField("", "ShipToCity", "Ship to city"),
            new ExtSourceField("", "ShipToState", "Ship to state"),
            new ExtSourceField("", "ShipToPostalCode", "Ship to postal code"),
            new ExtSourceField("", "ShipToCountry", "Ship to country"),
            new ExtSourceField("", "ShipToNote", "Shipping note"),
            new ExtSourceField("", "Terms.FullName", "Terms"),
            new ExtSourceField("", "Other", "Other"),
            new ExtSourceField("Line", "Line.ItemRef", "Line: Item ID", null, true),
            new ExtSourceField("Line", "Line.Desc", "Line: Description", "Item Description"),
            new ExtSourceField("Line", "Line.Quantity", "Line: Quantity", "Item Qty"),
            new ExtSourceField("Line", "Line.UnitOfMeasure", "Line: Unit of measure"),
            new ExtSourceField("Line", "Line.Cost", "Line: Cost"),
            new ExtSourceField("Line", "Line.Markup", "Line: Markup Amount"),
            new ExtSourceField("Line", "Line.MarkupPercent", "Line: Markup Percentage"),
            new ExtSourceField("Line", "Line.Amount", "Line: Amount", "Item Total"),
        };

        public static ExtSourceField[] EstimateModExport_Fields = new[] {
            new ExtSourceField("", "Memo", "Memo"),
        };

        /// <summary>
        /// A single-activity timesheet keeps every field in the header group and holds one duration
        /// under DurationFieldName; EmployeeRef and Duration pass true.
        /// </summary>
        public static ExtSourceField[] Timesheet_SingleActivity_Fields = new[] {
            new ExtSourceField("", "EmployeeRef", "Employee", null, true),
            new ExtSourceField("", "TxnDate", "Date"),
            new ExtSourceField("", "CustomerRef", "Customer job"),
            new ExtSourceField("", "ItemServiceRef", "Service item"),
            new ExtSourceField("", "PayrollItemWageRef", "Payroll item"),
            new ExtSourceField("", "Note", "Notes", "Note"),
            new ExtSourceField("", "IsBillable", "Billable"),
            new ExtSourceField("", DurationFieldName, "Duration", null, true),
        };

        /// <summary>
        /// Private base for the weekly timesheet, read only through Timesheet_Weekly_Fields.
        /// Employee and week start date stay in the header group, and the per-entry fields go under
        /// EntryGroupName. This list carries no duration, because the per-day hours come from
        /// Duration_Weekly_Fields when the property joins the two.
        /// </summary>
        private static ExtSourceField[] WeeklyBaseTimesheetFields = new[]
        {
            new ExtSourceField("", "EmployeeRef", "Employee", null, true),
            new ExtSourceField("", TransactionDateName, "Start date of the week"),
            new ExtSourceField(EntryGroupName, "CustomerRef", "Customer job"),
            new ExtSourceField(EntryGroupName, "ItemServiceRef", "Service item"),
            new ExtSourceField(EntryGroupName, "PayrollItemWageRef", "Payroll item"),
            new ExtSourceField(EntryGroupName, "Note", "Notes", "Note"),
            new ExtSourceField(EntryGroupName, "IsBillable", "Billable"),
        };

        /// <summary>
        /// Sales-order export follows the estimate export's "Line."-prefixed scheme. Its lines
        /// carry Rate and ClassRef where estimates carry Cost and markup fields, and the header
        /// adds PONumber and ShipMethodRef. CustomerRef, TxnDate and Line.ItemRef pass true.
        /// </summary>
        public static ExtSourceField[] SalesOrderExport_Fields = new[] {
            new ExtSourceField("", "CustomerRef", "Customer", null, true),
            new ExtSourceField("", "ClassRef", "Class"),
            new ExtSourceField("", "TxnDate", "S.O. Date", null, true),
            new ExtSourceField("", "RefNumber", "S.O. Number"),
            new ExtSourceField("", "PONumber", "P.O. Number"),
            new ExtSourceField("", "Memo", "Memo"),
            new ExtSourceField("", "SalesRepRef", "Sales Rep"),
            new ExtSourceField("", "ShipMethodRef", "Ship Via"),
            new ExtSourceField("", "ShipToAddress", "Ship to address"),
            new ExtSourceField("", "ShipToAddress2", "Ship to address (2)"),
            new ExtSourceField("", "ShipToAddress3", "Ship to address (3)"),
            new ExtSourceField("", "ShipToCity", "Ship to city"),
            new ExtSourceField("", "ShipToState", "Ship to state"),
            new ExtSourceField("", "ShipToPostalCode", "Ship to postal code"),
            new ExtSourceField("", "ShipToCountry", "Ship to country"),
            new ExtSourceField("", "ShipToNote", "Shipping note"),
            new ExtSourceField("", "Terms.FullName", "Terms"),
            new ExtSourceField("", "Other", "Other"),
            new ExtSourceField("Line", "Line.ItemRef", "Line: Item ID", null, true),
            new ExtSourceField("Line", "Line.Desc", "Line: Description", "Item Description"),
            new ExtSourceField("Line", "Line.Quantity", "Line: Quantity", "Item Qty"),
            new ExtSourceField("Line", "Line.UnitOfMeasure", "Line: Unit of measure"),
            new ExtSourceField("Line", "Line.Rate", "Line: Rate"),
            new ExtSourceField("Line", "Line.ClassRef", "Line: Class", "Item Class"),
            new ExtSourceField("Line", "Line.Amount", "Line: Amount", "Item Total"),
        };

        public static ExtSourceField[] SalesOrderModExport_Fields = new[] {
            new ExtSourceField("", "Memo", "Memo"),
        };
    }
}
