/*
 * Describes fields that can be mapped from an external source, each with a table, a field name, a
 * display description and a few flags, and publishes two fixed lists of them for purchase orders
 * and invoices. Only the constructor sets the properties, because their setters are private.
 * GPFields builds both arrays when the class is first used. Each entry passes a table, a field
 * name and sometimes a description, so code, required flag, data name and LinkMax keep their
 * defaults of null and false in every listed entry.
 */
using System;

namespace TalraVan.Models
{
    public class ExtSourceField
    {
        /// <summary>
        /// Never null once constructed; the lists use "" for header fields and "Items" for line
        /// fields.
        /// </summary>
        public string Table { get; private set; }
        /// <summary>
        /// Also never null, though an empty string is accepted.
        /// </summary>
        public string TableField { get; private set; }
        /// <summary>
        /// Holds either the caller's text or the text built in the constructor, and no later change
        /// is possible outside this class.
        /// </summary>
        public string Description { get; private set; }
        public string FieldCode { get; private set; }
        /// <summary>
        /// False unless the caller passes true, which no entry in GPFields does.
        /// </summary>
        public bool IsRequired { get; private set; }
        public string DataName { get; private set; }
        /// <summary>
        /// Defaults to false; no shown code reads it.
        /// </summary>
        public bool LinkMax { get; private set; }


        /// <summary>
        /// An empty table name means a header field; the default description then is just the field
        /// name, otherwise "Table: Field".
        /// </summary>
        public ExtSourceField(string table, string tableField, string description = null, string code = null, bool isRequired = false, string dataName = null, bool linkMax = false)
        {
            // Table and field may be empty but not null.
            Table = table ?? throw new ArgumentNullException(nameof(table));
            // Checked after Table, so a call with both null reports the table argument.
            TableField = tableField ?? throw new ArgumentNullException(nameof(tableField));
            // Only null triggers the built text, so an explicit empty description stays empty. For
            // example, ("Items", "Price") gives "Items: Price", while ("", "Vendor") gives
            // "Vendor".
            Description = description ?? ((table.Length > 0 ? $"{table}: " : "") + tableField);
            // Stored under a different name than its parameter, and left null when omitted.
            FieldCode = code;
            IsRequired = isRequired;
            DataName = dataName;
            LinkMax = linkMax;
        }
    }

    /// <summary>
    /// Field lists offered for mapping to the accounting system. The arrays are public and
    /// writable, so callers share and can change them.
    /// </summary>
    public static class GPFields
    {
        /// <summary>
        /// Header fields have an empty table; "Items" entries are line fields.
        /// </summary>
        public static ExtSourceField[] PO_Fields = new ExtSourceField[]
        {
            new ExtSourceField("", "PO Number"),
            new ExtSourceField("", "PO Date"),
            new ExtSourceField("", "Vendor"),
            new ExtSourceField("", "Invoice Number"),
            new ExtSourceField("", "Invoice Date"),
            new ExtSourceField("", "SubTotal"),
            new ExtSourceField("", "Freight"),
            new ExtSourceField("", "Tax"),
            new ExtSourceField("", "RemainingTotal", "Remaining Total"),
            new ExtSourceField("", "POStatus", "PO Status"),
            new ExtSourceField("", "System Message"),
            new ExtSourceField("", "Freight GL Account"),
            new ExtSourceField("", "Tax GL Account"),
            new ExtSourceField("", "Tax Schedule ID"),
            new ExtSourceField("", "Tax Detail ID"),
            new ExtSourceField("Items", "Id"),
            new ExtSourceField("Items", "LineId"),
            new ExtSourceField("Items", "LineNo"),
            new ExtSourceField("Items", "Description"),
            new ExtSourceField("Items", "Qty Ordered"),
            new ExtSourceField("Items", "Qty Canceled"),
            new ExtSourceField("Items", "Qty Remain"),
            new ExtSourceField("Items", "Qty Receipt"),
            new ExtSourceField("Items", "Qty Shipped"),
            new ExtSourceField("Items", "Qty Invoiced"),
            new ExtSourceField("Items", "GL Code"),
            new ExtSourceField("Items", "Price"),
            new ExtSourceField("Items", "Total")
        };

        /// <summary>
        /// Here each entry gives a display description explicitly.
        /// </summary>
        public static ExtSourceField[] Invoice_Fields = new ExtSourceField[]
        {
            new ExtSourceField("", "InvoiceNumber", "Invoice Number"),
            new ExtSourceField("", "InvoiceDate", "Invoice Date"),
            new ExtSourceField("", "DueDate", "Due Date"),
            new ExtSourceField("", "PONumber", "PO Number"),
            new ExtSourceField("", "Tax", "Tax"),
            new ExtSourceField("", "Freight", "Freight"),
            new ExtSourceField("", "A1099", "A1099"),
            new ExtSourceField("", "InvoiceTotal", "Invoice Total"),
            new ExtSourceField("", "InvoiceDescription", "Invoice Description"),
            new ExtSourceField("", "Vendor", "Vendor"),
            new ExtSourceField("Items", "ItemAccount", "Item Account"),
            new ExtSourceField("Items", "ItemQty", "Item Qty"),
            new ExtSourceField("Items", "ItemPrice", "Item Price"),
            new ExtSourceField("Items", "ItemTotal", "Item Total"),
            new ExtSourceField("Items", "DistRef", "Distribution Reference")
        };
    }
}
