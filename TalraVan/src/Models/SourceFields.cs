/*
 * Declares fixed catalogues of source fields: one static ExtSourceField array per document kind,
 * grouped into one static class per target system. Each entry is built from a group string, a key
 * and a label, and some entries also pass a fourth string and a bool flag. The group is "" for
 * header-level entries and "Item" for line entries, except in the XML table, which uses "Invoice",
 * "Total" and "Transaction". No method here reads or combines the arrays, so no call order is
 * involved. Each array is built by its class's static initialization before the field is first
 * accessed.
 */
namespace TalraVan.Models
{
    /// <summary>
    /// Holds two tables: an invoice layout with header and item entries, and a one-entry table.
    /// </summary>
    public static class GOFields
    {
        /// <summary>
        /// The keys GLAccountCode, Level1Code, Level2Code, Level3Code and Total appear in both the
        /// "" and "Item" groups, so a key alone does not identify an entry; the group must be read
        /// with it, and each group-key pair occurs once in this array. The flag is true on eleven
        /// entries, nine in the header and two in the item group (GLAccountCode and Total). The
        /// flag and the fourth string are set independently: CompanyCode passes null with true,
        /// while Item Description passes a string and no flag. Array order follows the declaration,
        /// so inserting an entry shifts the index of every later one.
        /// </summary>
        public static ExtSourceField[] GOInvoice_Fields =
        {
            new ExtSourceField("", "PostingDate", "Posting date"),
            new ExtSourceField("", "InvoiceDate", "Invoice date", "Invoice Date", true),
            new ExtSourceField("", "CompanyCode", "Company Code", null, true),
            new ExtSourceField("", "LocationCode", "Location Code", null, true),
            new ExtSourceField("", "VendorCode", "Vendor Code", "Vendor", true),
            new ExtSourceField("", "GLDate", "GL Date", null, true),
            new ExtSourceField("", "Total", "Total"),
            new ExtSourceField("", "BatchDescription", "Batch Description"),
            new ExtSourceField("", "Level3Code", "Level 3 Code"),
            new ExtSourceField("", "Level2Code", "Level 2 Code"),
            new ExtSourceField("", "Level1Code", "Level 1 Code"),
            new ExtSourceField("", "GLAccountCode", "GL Account Code"),
            new ExtSourceField("", "InvoiceNumber", "Invoice Number", "Invoice Number", true),
            new ExtSourceField("", "DiscountAmount", "Discount Amount"),
            new ExtSourceField("", "DiscountPercent", "Discount Percent"),
            new ExtSourceField("", "DiscountDate", "Discount Date"),
            new ExtSourceField("", "DueDate", "Due date", "Due Date", true),
            new ExtSourceField("", "TermsCode", "Terms Code", null, true),
            new ExtSourceField("", "TermsDescription", "Terms Description"),
            new ExtSourceField("", "InvoiceDescription", "Invoice Description", null, true),
            new ExtSourceField("", "InvoiceDescription2", "Invoice Description 2"),
            new ExtSourceField("", "Comments", "Comments"),
            new ExtSourceField("", "Code1099", "Code 1099"),
            new ExtSourceField("", "PurchaseOrderNumber", "Purchase Order Number"),
            // Item
            new ExtSourceField("Item", "GLAccountCode", "Item: GL Account Code", "Item GL Code", true),
            new ExtSourceField("Item", "Level3Code", "Item: Level 3 Code"),
            new ExtSourceField("Item", "Level2Code", "Item: Level 2 Code"),
            new ExtSourceField("Item", "Level1Code", "Item: Level 1 Code"),
            new ExtSourceField("Item", "Total", "Item: Line Total", "Item Total", true),
            new ExtSourceField("Item", "Description", "Item: Description", "Item Description"),
            new ExtSourceField("Item", "LotCode", "Item: Lot Code"),
            new ExtSourceField("Item", "TrackId", "Item: Tracking ID"),
        };
        /// <summary>
        /// Repeats the arguments of the CompanyCode entry in GOInvoice_Fields but constructs a
        /// separate ExtSourceField instance. Changing one of the two entries does not change the
        /// other.
        /// </summary>
        public static ExtSourceField[] GOCheckPaid_Fields =
        {
            new ExtSourceField("", "CompanyCode", "Company Code", null, true)
        };
    }

    /// <summary>
    /// Holds a single voucher table.
    /// </summary>
    public static class SLFields
    {
        /// <summary>
        /// Only VendorId sets the flag. User1 to User8 appear under both the "" and "Item" groups
        /// with identical keys, so only the group tells the header and item versions apart. The
        /// text, money or date hint in parentheses is part of the label only; the keys carry no
        /// type. The PostPeriod label states the expected MM-YYYY form. The fourth strings use the
        /// same wording as other tables while the keys differ. For example, "Item GL Code" sits on
        /// AccountId here, on GLAccountCode in GOInvoice_Fields and on GLAccountId in the SAP B1 AP
        /// invoice table.
        /// </summary>
        public static ExtSourceField[] Voucher_Fields =
        {
            new ExtSourceField("", "VendorId", "Vendor", "Vendor", true),
            new ExtSourceField("", "Terms", "Terms"),
            new ExtSourceField("", "PostPeriod", "Post Period (MM-YYYY)"),
            new ExtSourceField("", "DueDate", "Due date", "Due Date"),
            new ExtSourceField("", "InvoiceDate", "InvoiceDate"),
            new ExtSourceField("", "DiscountDate", "Discount Date"),
            new ExtSourceField("", "PayDate", "Pay Date"),
            new ExtSourceField("", "CheckDate", "Check Date"),
            new ExtSourceField("", "Total", "Total"),
            new ExtSourceField("", "Discount", "Discount"),
            new ExtSourceField("", "InvoiceNumber", "Invoice Number"),
            new ExtSourceField("", "PONumber", "PO Number"),
            new ExtSourceField("", "SubContract", "Sub Contract"),
            new ExtSourceField("", "DocDescription", "Doc Description"),
            new ExtSourceField("", "BatchDescription", "Batch Description"),
            new ExtSourceField("", "PostingDate", "Posting Date"),
            new ExtSourceField("", "User1", "User1 (text)"),
            new ExtSourceField("", "User2", "User2 (text)"),
            new ExtSourceField("", "User3", "User3 (money)"),
            new ExtSourceField("", "User4", "User4 (money)"),
            new ExtSourceField("", "User5", "User5 (text)"),
            new ExtSourceField("", "User6", "User6 (text)"),
            new ExtSourceField("", "User7", "User7 (date)"),
            new ExtSourceField("", "User8", "User8 (date)"),
            // Item
            new ExtSourceField("Item", "AccountId", "Item: Account", "Item GL Code"),
            new ExtSourceField("Item", "SubAccountId", "Item: SubAccount"),
            new ExtSourceField("Item", "ProjectId", "Item: Project"),
            new ExtSourceField("Item", "Description", "Item: Description", "Item Description"),
            new ExtSourceField("Item", "LineType", "Item: Line Type"),
            new ExtSourceField("Item", "Quantity", "Item: Quantity", "Item Qty"),
            new ExtSourceField("Item", "Price", "Item: Price", "Item Price"),
            new ExtSourceField("Item", "Total", "Item: Total", "Item Total"),
            new ExtSourceField("Item", "EmployeeId", "Item: Employee ID"),
            new ExtSourceField("Item", "TaskId", "Item: Task"),
            new ExtSourceField("Item", "1099Box", "Item: 1099 Box"),
            new ExtSourceField("Item", "User1", "Item: User1 (text)"),
            new ExtSourceField("Item", "User2", "Item: User2 (text)"),
            new ExtSourceField("Item", "User3", "Item: User3 (money)"),
            new ExtSourceField("Item", "User4", "Item: User4 (money)"),
            new ExtSourceField("Item", "User5", "Item: User5 (text)"),
            new ExtSourceField("Item", "User6", "Item: User6 (text)"),
            new ExtSourceField("Item", "User7", "Item: User7 (date)"),
            new ExtSourceField("Item", "User8", "Item: User8 (date)"),
            new ExtSourceField("Item", "Receipt2", "Item: Receipt"),
        };
    }

    /// <summary>
    /// Uses its own group names instead of the "" and "Item" groups that the other classes use.
    /// </summary>
    public static class XMLFields
    {
        /// <summary>
        /// No entry here passes a fourth string or a flag. Two keys with a "_Template" suffix sit
        /// beside their base keys (ID with ID_Template, DocumentNumber with
        /// DocumentNumber_Template). Vendor, Fund, Department and Dollars occur under both the
        /// Invoice and Transaction groups. The Transaction keys Invoice.ID, Invoice.Date and
        /// Invoice.Total contain a dot, and their labels mark them as optional.
        /// TotalCreditGLAccount and TotalDebitGLAccount are the only entries in the Total group.
        /// </summary>
        public static ExtSourceField[] XMLInvoice_Fields =
        {
            new ExtSourceField("Invoice", "ID", "ID"),
            new ExtSourceField("Invoice", "ID_Template", "ID Template"),
            new ExtSourceField("Invoice", "Fund", "Fund"),
            new ExtSourceField("Invoice", "Department", "Department"),
            new ExtSourceField("Invoice", "InvoiceDate", "InvoiceDate"),
            new ExtSourceField("Invoice", "Vendor", "Vendor"),
            new ExtSourceField("Invoice", "Dollars", "Dollars"),
            new ExtSourceField("Invoice", "DueDate", "DueDate"),
            new ExtSourceField("Invoice", "VendorAccount", "VendorAccount"),
            new ExtSourceField("Invoice", "VendorInvoice", "VendorInvoice"),
            new ExtSourceField("Total", "TotalCreditGLAccount", "Credit GLAccount"),
            new ExtSourceField("Total", "TotalDebitGLAccount", "Debit GLAccount"),
            // Transaction
            new ExtSourceField("Transaction", "DocumentType", "DocumentType"),
            new ExtSourceField("Transaction", "DocumentNumber", "DocumentNumber"),
            new ExtSourceField("Transaction", "DocumentNumber_Template", "DocumentNumber Template"),
            new ExtSourceField("Transaction", "Vendor", "Vendor"),
            new ExtSourceField("Transaction", "Fund", "Fund"),
            new ExtSourceField("Transaction", "Department", "Department"),
            new ExtSourceField("Transaction", "LineItemAccount", "LineItemAccount"),
            new ExtSourceField("Transaction", "GLAccount", "VendorInvoice"),
            new ExtSourceField("Transaction", "Dollars", "Dollars"),
            new ExtSourceField("Transaction", "Description", "Description"),
            new ExtSourceField("Transaction", "Invoice.ID", "Invoice ID (optional)"),
            new ExtSourceField("Transaction", "Invoice.Date", "Invoice Date (optional)"),
            new ExtSourceField("Transaction", "Invoice.Total", "Invoice Total (optional)"),
        };
    }

    /// <summary>
    /// Holds five tables, starting with the AP invoice table, plus two integer constants. In the AP
    /// invoice table only VendorId sets the flag. Its PostingDate entry passes "Invoice Date" as
    /// its fourth string, as ARInvoice_Fields does. Its last item entries carry the base
    /// goods-receipt and PO references (BaseGRDocNum, BaseGRLineNo, BasePODocNum, POLineNo), with a
    /// SkipPOLineLinking entry at the end.
    /// </summary>
    public static class SAPB1Fields
    {
        /// <summary>
        /// This constant and BatchNumberTemplateField are compile-time consts, so any assembly that
        /// reads them compiles the values in. After changing either value, dependent assemblies
        /// must be rebuilt before they see the new value.
        /// </summary>
        public const int TemplateFieldsBase = 10000;
        public const int BatchNumberTemplateField = 1;

        // SAP B1
        public static ExtSourceField[] APInvoice_Fields =
        {
            new ExtSourceField("", "PostingDate", "Posting date", "Invoice Date"),
            new ExtSourceField("", "InvoiceNumber", "Invoice Number", "Invoice Number"),
            new ExtSourceField("", "VendorId", "Vendor", "Vendor", true),
            new ExtSourceField("", "DueDate", "Due date", "Due Date"),
            new ExtSourceField("", "Description", "Description"),
            new ExtSourceField("", "DiscountPercent", "Discount percent"),
            new ExtSourceField("", "Total", "Total"),
            new ExtSourceField("", "Buyer", "Buyer Name"),
            new ExtSourceField("", "Branch", "Branch"),
            // Item
            new ExtSourceField("Item", "ItemCode", "Item: Item Code"),
            new ExtSourceField("Item", "ItemDescription", "Item: Description", "Item Description"),
            new ExtSourceField("Item", "GLAccountId", "Item: GL Account", "Item GL Code"),
            new ExtSourceField("Item", "Quantity", "Item: Quantity", "Item Qty"),
            new ExtSourceField("Item", "Price", "Item: Price", "Item Price"),
            new ExtSourceField("Item", "Total", "Item: Line total", "Item Total"),
            new ExtSourceField("Item", "WarehouseCode", "Item: Warehouse Code"),
            new ExtSourceField("Item", "TaxCode", "Item: Tax Code"),
            new ExtSourceField("Item", "BaseGRDocNum", "Item: Base GR Document Number"),
            new ExtSourceField("Item", "BaseGRLineNo", "Item: Base GR Line No"),
            new ExtSourceField("Item", "BatchNumber", "Item: Batch Number"),
            new ExtSourceField("Item", "BasePONumber", "Item: Base PO Number (Master PO)"),
            new ExtSourceField("Item", "BasePODocNum", "Item: Base PO Doc Num"),
            new ExtSourceField("Item", "POLineNo", "Item: Base PO Line No"),
            new ExtSourceField("Item", "SkipPOLineLinking", "Item: Skip PO line linking")
        };

        /// <summary>
        /// No entry here passes a fourth string or a flag. Keys and labels do not always match: the
        /// key TaxDate is labelled "Document Date", so a search by label will not find the key.
        /// PurchaseOrderNo appears in both the header and item groups. PriceFt and QtyFt are
        /// separate keys next to UnitPrice and Quantity, and only their labels mark the difference.
        /// VendorName is the one item entry whose label marks it as custom.
        /// </summary>
        public static ExtSourceField[] GoodsReceipt_Fields =
        {
            new ExtSourceField("", "PostingDate", "Posting Date"),
            new ExtSourceField("", "TaxDate", "Document Date"),
            new ExtSourceField("", "ReferenceDoc", "Reference Doc"),
            new ExtSourceField("", "Remarks", "Remarks"),
            new ExtSourceField("", "JournalRemarks", "Journal Remarks"),
            new ExtSourceField("", "PurchaseOrderNo", "Purchase Order No"),
            new ExtSourceField("", "Buyer", "Buyer Name"),
            // Item
            new ExtSourceField("Item", "ItemCode", "Item: Code"),
            new ExtSourceField("Item", "ItemName", "Item: Name"),
            new ExtSourceField("Item", "UnitPrice", "Item: Unit Price"),
            new ExtSourceField("Item", "Quantity", "Item: Quantity"),
            new ExtSourceField("Item", "PriceFt", "Item: Unit Price - Ft"),
            new ExtSourceField("Item", "QtyFt", "Item: Quantity - Ft"),
            new ExtSourceField("Item", "WarehouseCode", "Item: Warehouse Code"),
            new ExtSourceField("Item", "BatchNumber", "Item: Batch Number"),
            new ExtSourceField("Item", "WorkOrder", "Item: Work Order No"),
            new ExtSourceField("Item", "PurchaseOrderNo", "Item: Purchase Order No"),
            new ExtSourceField("Item", "VendorName", "Item: Vendor (custom)")
        };

        /// <summary>
        /// Only CustomerId sets the flag, and it passes null as its fourth string. The item
        /// quantity key here is "Qty" while the AP invoice and goods receipt tables use "Quantity",
        /// yet ARInvoice_Fields and the AP invoice table both pass "Item Qty" as the fourth string.
        /// The header key Description carries the label "Remarks". The item key PurchaseOrderNo
        /// carries the label "Item: Master PO".
        /// </summary>
        public static ExtSourceField[] ARInvoice_Fields =
        {
            new ExtSourceField("", "PostingDate", "Posting date", "Invoice Date"),
            new ExtSourceField("", "CustomerId", "Customer", null, true),
            new ExtSourceField("", "CustomerRefNo", "Customer Ref. No."),
            new ExtSourceField("", "DueDate", "Due date", "Due Date"),
            new ExtSourceField("", "Description", "Remarks"),
            new ExtSourceField("", "DiscountPercent", "Discount percent"),
            new ExtSourceField("", "Total", "Total"),
            new ExtSourceField("", "PurchaseOrderNo", "Purchase Order No"),
            new ExtSourceField("", "SalesEmployee", "Sales Employee Name"),
            //Items 
            new ExtSourceField("Item", "ItemCode", "Item: Code"),
            new ExtSourceField("Item", "ItemName", "Item: Description"),
            new ExtSourceField("Item", "WarehouseCode", "Item: Warehouse Code"),
            new ExtSourceField("Item", "TaxCode", "Item: Tax Code"),
            new ExtSourceField("Item", "Price", "Item: Price", "Item Price"),
            new ExtSourceField("Item", "Qty", "Item: Qty", "Item Qty"),
            new ExtSourceField("Item", "PriceFt", "Item: Price - Ft"),
            new ExtSourceField("Item", "QtyFt", "Item: Qty - Ft"),
            new ExtSourceField("Item", "PurchaseOrderNo", "Item: Master PO"),
            new ExtSourceField("Item", "WorkOrder", "Item: Work Order No"),
            new ExtSourceField("Item", "BatchNumber", "Item: Batch Number")
        };

        /// <summary>
        /// No entry here passes a fourth string or a flag. There are fifteen header entries and
        /// eighteen item entries. Status, Total and PurchaseOrderNo each occur in both groups, so
        /// the group decides which one is meant. The two CheckEqTotal entries are header-level. The
        /// item key BatchNumber carries the label "Item: Last Batch Number", so the label and key
        /// wording differ.
        /// </summary>
        public static ExtSourceField[] POImport_Fields =
        {
            new ExtSourceField("", "PurchaseOrderNo", "Purchase Order No"),
            new ExtSourceField("", "DocEntryID", "Doc Entry ID"),
            new ExtSourceField("", "DocNum", "Doc Num"),
            new ExtSourceField("", "Vendor", "Vendor"),
            new ExtSourceField("", "PostingDate", "Posting Date"),
            new ExtSourceField("", "DueDate", "Due Date"),
            new ExtSourceField("", "DocDate", "Document Date"),
            new ExtSourceField("", "Remarks", "Remarks"),
            new ExtSourceField("", "Total", "Total"),
            new ExtSourceField("", "TotalDiscount", "Total Discount"),
            new ExtSourceField("", "DiscountPercent", "Discount Percent"),
            new ExtSourceField("", "Status", "Status"),
            new ExtSourceField("", "Branch", "Branch"),
            new ExtSourceField("", "CheckEqTotalValue", "Check equals Total read total value"),
            new ExtSourceField("", "CheckEqTotalResult", "Check equals Total result"),
            // Item---------------------------------------------------
            new ExtSourceField("Item", "LineNo", "Item: Line No"),
            new ExtSourceField("Item", "Status", "Item: Status"),
            new ExtSourceField("Item", "ItemCode", "Item: Code"),
            new ExtSourceField("Item", "ItemDescription", "Item: Description"),
            new ExtSourceField("Item", "WarehouseCode", "Item: Warehouse Code"),
            new ExtSourceField("Item", "Quantity", "Item: Quantity"),
            new ExtSourceField("Item", "Price", "Item: Price"),
            new ExtSourceField("Item", "Total", "Item: Total"),
            new ExtSourceField("Item", "TaxCode", "Item: Tax Code"),
            new ExtSourceField("Item", "TaxTotal", "Item: Tax Total"),
            new ExtSourceField("Item", "PurchaseOrderNo", "Item: Purchase Order No"),
            new ExtSourceField("Item", "BatchNumber", "Item: Last Batch Number"),
            new ExtSourceField("Item", "BatchQuantity", "Item: Last Batch Quantity"),
            new ExtSourceField("Item", "AccountCode", "Item: Account Code"),
            new ExtSourceField("Item", "OpenQuantity", "Item: Remaining Open Quantity"),
            new ExtSourceField("Item", "UnitsOfMeasurment", "Item: Units Of Measurement"),
            new ExtSourceField("Item", "UoMCode", "Item: UoM Code"),
            new ExtSourceField("Item", "Unit", "Item: Item UoM"),
        };

        /// <summary>
        /// This is the only table whose flagged entries are all in the item group: ItemCode, Price
        /// and Quantity pass true. Several other entries pass false explicitly, while
        /// PurchaseOrderDocNo and the header Total pass no flag at all. The header Total is
        /// labelled "Invoice Total", and the item Total is labelled "Item: Line total". Price and
        /// Quantity reuse the "Item Price" and "Item Qty" fourth strings seen in the AP invoice
        /// table.
        /// </summary>
        public static ExtSourceField[] GRMatching_Fields =
        {
            new ExtSourceField("", "PurchaseOrderNo", "PO No (Master PO)", null, false),
            new ExtSourceField("", "PurchaseOrderDocNo", "PO No (Doc Num)"),
            new ExtSourceField("", "Total", "Invoice Total"),

            //Items
            new ExtSourceField("Item", "ItemCode", "Item: Code", null, true),
            new ExtSourceField("Item", "Price", "Item: Price", "Item Price", true),
            new ExtSourceField("Item", "Quantity", "Item: Quantity", "Item Qty", true),
            new ExtSourceField("Item", "BaseGRDocNum", "Item: Base GR Document Number", null, false),
            new ExtSourceField("Item", "BaseGRLineNo", "Item: Base GR Line No", null, false),
            new ExtSourceField("Item", "ReceivedQuantity", "Item: Received Quantity", null, false),
            new ExtSourceField("Item", "BatchNumber", "Item: Batch Number", null, false),
            new ExtSourceField("Item", "POLineNo", "Item: PO Line #", null, false),
            new ExtSourceField("Item", "Total", "Item: Line total", null, false),
        };
    }
}
