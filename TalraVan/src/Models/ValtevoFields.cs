/*
 * Maps invoice values between external source names and a flat invoice model, and turns the model
 * into form field values. The static Fields table binds each display name and its accepted source
 * names to a getter and a setter. Setters receive raw text and convert it with ParseDate or
 * ParseDecimal, so bad input becomes null or zero instead of an error. Each field subclass wraps
 * its typed delegates into the row-indexed shape of ValtevoField and overrides ToFormFieldValue to
 * fill its own slot. Table fields write rows through SetRowValue and read back one value per row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TalraVan.Models
{
    public static class ValtevoFields
    {
        /// <summary>
        /// Only string input is parsed. The compact yyyyMMdd layout is tried first and the dashed
        /// yyyy-MM-dd layout second, both with the current culture. Non-string objects and any
        /// other layout give null.
        /// </summary>
        public static DateTime? ParseDate(object v)
        {
            DateTime date;
            if (v is string && DateTime.TryParseExact((string) v, "yyyyMMdd", null, DateTimeStyles.None, out date))
                return date;
            return v is string && DateTime.TryParseExact((string) v, "yyyy-MM-dd", null, DateTimeStyles.None, out date)
                ? (DateTime?) date
                : null;
        }

        /// <summary>
        /// Non-strings and unparseable text both return 0, so a money setter cannot tell a missing
        /// value from a real zero. NumberStyles.Any with the invariant culture accepts thousands
        /// separators and parentheses, so "1,234.50" gives 1234.50 and "(12.5)" gives -12.5.
        /// </summary>
        public static decimal ParseDecimal(object v)
        {
            decimal result;
            return v is string s && decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out result)
                ? result
                : 0;
        }

        /// <summary>
        /// Each entry binds a display name and the source names accepted for it to a getter and a
        /// setter on ValtevoModel. Money setters go through ParseDecimal and date setters through
        /// ParseDate. String setters store the text unchanged.
        /// </summary>
        public static ValtevoField[] Fields { get; } = {
            new ValtevoStringField("InvoiceNumber", new[] {"Invoice Number", "InvoiceNumber", "FT_INVOICE_NO"} ,
                m => m.InvoiceNumber, (m, v) => m.InvoiceNumber = v),
            new ValtevoDateField("InvoiceDate", new [] {"Invoice Date", "FT_ISSUE_DATE"} , m => m.InvoiceDate, (m, v) => m.InvoiceDate = ParseDate(v)),
            new ValtevoMoneyField("Amount", new [] {"Amount", "Total", "FT_GRAND_TOTAL", "FT_INV_TOTAL"} , m => m.Amount, (m, v) => m.Amount = ParseDecimal(v)),
            new ValtevoMoneyField("Sub Total", new [] {"Sub Total", " Total"} , m => m.SubTotal, (m, v) => m.SubTotal = ParseDecimal(v)),
            new ValtevoStringField("VendorName", new [] {"Vendor", "Vendor Name", "FT_VENDOR_NAME", "FT_VEN_NAME"} , m => m.VendorName, (m, v) => m.VendorName = v),
            new ValtevoStringField("VendorZIP", new [] {"Vendor Zip", "Vendor Zip Code", "Vendor_ZipCode"} , m => m.VendorZipCode, (m, v) => m.VendorZipCode = v),
            new ValtevoStringField("VendorNumber", new [] {"Vendor Number", "VendorNumber"}, m => m.VendorNumber, (m, v) => m.VendorNumber = v),
            new ValtevoStringField("Company", new [] {"Company", "FT_COMPANY"}, m => m.Company, (m, v) => m.Company = v),
            new ValtevoStringField("VendorId", new [] {"Vendor ID", "FT_VENDOR_ID"}, m => m.VendorId, (m, v) => m.VendorId = v),
            new ValtevoDueField("Due", "Due Date", m => m.DueDate, (m, v) => m.DueDate = ParseDate(v)),
            new ValtevoStringField("PoNumber", new [] {"PO Number", "PO_Number", "FT_PON"}, m => m.PoNumber, (m, v) => m.PoNumber = v),
            new ValtevoStringField("Additional", "Additional", m => m.Additional, (m, v) => m.Additional = v),
            new ValtevoStringField("Continued", "Continued", m => m.Continued, (m, v) => m.Continued = v),
            new ValtevoStringField("Tax", new[] { "Tax", "FT_TAX" }, m => m.Tax, (m, v) => m.Tax = v),
            new ValtevoStringField("Store Number", new[] { "Store Number", "FT_STORE_NUM" } , m => m.StoreNumber, (m, v) => m.StoreNumber = v),
            new ValtevoStringField("Discount", "Discount", m => m.Discount, (m, v) => m.Discount = v),
            new ValtevoFileField("Invoice Image", new [] {"Image", "target_file_name"}, m => m.PathToFile, (m ,v) => m.PathToFile = v),
            new ValtevoStringField("Account Number", "Account Number", m => m.AccountNumber, (m, v) => m.AccountNumber = v),
            new ValtevoStringField("Comments", "FT_COMMENTS", m => m.Comments, (m, v) => m.Comments = v),
            new ValtevoDateField("Meter Usage Start", "Meter Usage Start", m => m.MeterUsageStart, (m, v) => m.MeterUsageStart = ParseDate(v)),
            new ValtevoDateField("Meter Usage End", "Meter Usage End", m => m.MeterUsageEnd, (m, v) => m.MeterUsageEnd = ParseDate(v)),
            new ValtevoStringField("Serial Number", "Serial Number", m => m.SerialNumber, (m, v) => m.SerialNumber = v),
            new ValtevoStringField("Ship To Address", "Ship To Address", m => m.ShipToAddress, (m, v) => m.ShipToAddress = v),
            new ValtevoStringField("Ship To Name", "Ship To Name", m => m.ShipToName, (m, v) => m.ShipToName = v),
            new ValtevoStringField("Ship To City", "Ship To City", m => m.ShipToCity, (m, v) => m.ShipToCity = v),
            new ValtevoMoneyField("Shiping Cost", "FT_SHIPPING_COST", m => m.ShippingCost, (m, v) => m.ShippingCost = ParseDecimal(v)),
            new ValtevoStringField("GL Code", "FT_GL_CODE", m => m.GLCode, (m, v) => m.GLCode = v),
            new ValtevoTableStringField("TableItem", "Item Description", (m, i) => m.Rows[i ?? -1].Description, (m, i, v) => m.SetRowValue(i ?? -1, x =>
            {
                // The row index reaches this setter from the base Setter as an int. A null index
                // would become -1, which SetRowValue ignores. The callback edits the row and
                // returns it, because SetRowValue stores whatever the callback returns.
                x.Description = v;
                return x;
            })),
            new ValtevoTableMoneyField("TablePrice", "Item Price", (m, i) => m.Rows[i ?? -1].Price, (m, i, v) => m.SetRowValue(i ?? -1, x =>
            {
                // Price text that does not parse is stored as 0 through ParseDecimal and
                // overwrites any earlier price in that row.
                x.Price = ParseDecimal(v);
                return x;
            })),
            new ValtevoTableMoneyField("TableAmount", "Item Amount", (m, i) => m.Rows[i ?? -1].Amount, (m, i, v) => m.SetRowValue(i ?? -1, x =>
            {
                // Same parsing rule as the price column: text that does not parse stores 0.
                x.Amount = ParseDecimal(v);
                return x;
            })),
            new ValtevoTableStringField("TableQuantity", "Item Quantity", (m, i) => m.Rows[i ?? -1].Quantity, (m, i, v) => m.SetRowValue(i ?? -1, x =>
            {
                // Quantity and ordered count stay as raw text, so non-numeric values are kept
                // unchanged.
                x.Quantity = v;
                return x;
            })),
            new ValtevoTableStringField("TableOrdered", "Item Ordered", (m, i) => m.Rows[i ?? -1].Ordered, (m, i, v) => m.SetRowValue(i ?? -1, x =>
            {
                x.Ordered = v;
                return x;
            }))
        };
    }

    /// <summary>
    /// Common shape for every mapping: getters take an optional row index and setters take an int
    /// index, so scalar fields ignore the index. The base ToFormFieldValue returns null, which
    /// means the field adds nothing to the form.
    /// </summary>
    public class ValtevoField
    {
        /// <summary>
        /// Only subclasses construct fields, each wrapping its typed delegates into these
        /// object-typed ones.
        /// </summary>
        protected ValtevoField(string displayName, string[] xmlNames, 
            Func<ValtevoModel, int?, object> getter,
            Action<ValtevoModel, object, int> setter)
        {
            DisplayName = displayName;
            XmlNames = xmlNames;
            Getter = getter;
            Setter = setter;
        }

        public string DisplayName { get; private set; }

        /// <summary>
        /// Alternative source names that all map onto this one field.
        /// </summary>
        public string[] XmlNames { get; private set; }

        public Func<ValtevoModel, int?, object> Getter { get; private set; }

        /// <summary>
        /// Receives the raw value as object. Every subclass casts it with as string, so a
        /// non-string value reaches the typed setter as null.
        /// </summary>
        public Action<ValtevoModel, object, int> Setter { get; private set; }

        public virtual FormFieldValue[] ToFormFieldValue(int fieldId, ValtevoModel model, int? rowId = null)
        {
            return null;
        }
    }

    /// <summary>
    /// Text field whose form value also carries a rounded number when the text is numeric.
    /// _getString keeps the string-typed getter, so ToFormFieldValue reads the text without going
    /// through the object-typed base Getter.
    /// </summary>
    class ValtevoStringField : ValtevoField
    {
        private readonly Func<ValtevoModel, int?, string> _getString;
        public ValtevoStringField(string displayName, string xmlName, Func<ValtevoModel, string> getter, Action<ValtevoModel, string> setter) :
            this(displayName, new[] {xmlName}, getter, setter)
        {
        }

        /// <summary>
        /// Scalar form: the getter and setter are wrapped so that the row index is dropped.
        /// </summary>
        public ValtevoStringField(string displayName, string[] xmlNames, 
            Func<ValtevoModel, string> getter, Action<ValtevoModel, string> setter) : 
            base(displayName, xmlNames,
                (model, index) => getter?.Invoke(model), (model, value, index) => setter.Invoke(model, value as string))
        {
            _getString = (model, index) => getter?.Invoke(model);
        }

        /// <summary>
        /// Row-aware form used by the table text columns. The index is passed through to both
        /// delegates.
        /// </summary>
        public ValtevoStringField(string displayName, string xmlName, Func<ValtevoModel, int?, string> getter,
            Action<ValtevoModel, int?, string> setter) : 
            base(displayName, new [] { xmlName }, (model, index) => getter?.Invoke(model, index), (model, value, index) => setter.Invoke(model, index, value as string))
        {
            _getString = getter;
        }

        public override FormFieldValue[] ToFormFieldValue(int fieldId, ValtevoModel model, int? rowId = null)
        {
            decimal? decimalValue = null;
            var strValue = _getString?.Invoke(model, rowId);
            double roundValue;
            // double.TryParse uses the current culture. Numeric text is rounded to two places away
            // from zero and copied into both Number and Amount, so "7.125" gives 7.13. Non-numeric
            // text leaves both null but is still emitted as Text.
            if (double.TryParse(strValue, out roundValue))
            {
                decimalValue = Convert.ToDecimal(Math.Round(roundValue, 2, MidpointRounding.AwayFromZero));
            }

            // A null string produces no entry at all rather than an empty one.
            return strValue == null ? null : new[]
            {
                new FormFieldValue
                {
                    FieldId = fieldId,
                    Text = strValue,
                    Number = decimalValue,
                    Amount = decimalValue,
                    RowId = rowId
                }
            };
        }
    }

    /// <summary>
    /// Emits one value per existing row and ignores the rowId argument it is given.
    /// </summary>
    class ValtevoTableStringField : ValtevoStringField
    {
        public ValtevoTableStringField(string displayName, string xmlName, Func<ValtevoModel, int?, string> getter, Action<ValtevoModel, int?, string> setter) : 
            base(displayName, xmlName, getter, setter)
        {
        }

        public override FormFieldValue[] ToFormFieldValue(int fieldId, ValtevoModel model, int? rowId = null)
        {
            var list = new List<FormFieldValue>();
            // When Rows is null, comparing with a null count is false, so the loop is skipped and
            // an empty array is returned. Rows whose text is null are left out, so the row ids in
            // the output can have gaps.
            for (int i = 0; i < model.Rows?.Count; i++)
            {
                var stringFormFieldValues = base.ToFormFieldValue(fieldId, model, i);
                if (stringFormFieldValues != null) list.AddRange(stringFormFieldValues);
            }

            return list.ToArray();
        }
    }

    /// <summary>
    /// Fills only the Date slot of FormFieldValue, and a null date yields no entry. _getDate is
    /// protected so that ValtevoDueField can read the same value and put it in DueDate instead.
    /// </summary>
    class ValtevoDateField : ValtevoField
    {
        protected readonly Func<ValtevoModel, DateTime?> _getDate;
        public ValtevoDateField(string displayName, string xmlName, 
            Func<ValtevoModel, DateTime?> getter, Action<ValtevoModel, string> setter) :
            this(displayName, new [] { xmlName }, getter, setter)
        {
        }

        /// <summary>
        /// Getter and setter are both invoked null-conditionally. The incoming value is cast with
        /// as string before the setter parses it.
        /// </summary>
        public ValtevoDateField(string displayName, string[] xmlNames,
            Func<ValtevoModel, DateTime?> getter, Action<ValtevoModel, string> setter) :
            base(displayName, xmlNames, 
                (a, i) => getter?.Invoke(a),(a, v, i) => { setter?.Invoke(a, v as string); })
        {
            _getDate = getter;
        }

        public override FormFieldValue[] ToFormFieldValue(int fieldId, ValtevoModel model, int? rowId = null)
        {
            var date = _getDate?.Invoke(model);
            return date == null ? null : new[] { new FormFieldValue { FieldId = fieldId, Date = date, RowId = rowId} };
        }
    }

    class ValtevoDueField : ValtevoDateField
    {
        public ValtevoDueField(string displayName, string xmlName, 
            Func<ValtevoModel, DateTime?> getter, Action<ValtevoModel, string> setter) :
            this(displayName, new [] { xmlName }, getter, setter)
        {
        }

        public ValtevoDueField(string displayName, string[] xmlNames,
            Func<ValtevoModel, DateTime?> getter, Action<ValtevoModel, string> setter) :
            base(displayName, xmlNames, a => getter?.Invoke(a), (a, v) => { setter?.Invoke(a, v); })
        {
        }

        /// <summary>
        /// Reads and parses exactly like a date field. Only the target slot, DueDate, differs.
        /// </summary>
        public override FormFieldValue[] ToFormFieldValue(int fieldId, ValtevoModel model, int? rowId = null)
        {
            var date = _getDate?.Invoke(model);
            return date == null ? null : new[] { new FormFieldValue { FieldId = fieldId, DueDate = date, RowId = rowId} };
        }
    }

    /// <summary>
    /// Fills only Amount, with no Text or Number. The scalar money entries in Fields read
    /// non-nullable decimals, so their result is never null, and a defaulted zero is still emitted.
    /// </summary>
    class ValtevoMoneyField : ValtevoField
    {
        private readonly Func<ValtevoModel, int?, decimal?> _getDecimal;
        public ValtevoMoneyField(string displayName, string xmlName, Func<ValtevoModel, decimal?> getter, Action<ValtevoModel, string> setter) : 
            this(displayName, new [] { xmlName }, getter, setter)
        {
        }

        public ValtevoMoneyField(string displayName, string[] xmlNames, 
            Func<ValtevoModel, decimal?> getter, Action<ValtevoModel, string> setter) : 
            base(displayName, xmlNames, 
                (a, i) => getter?.Invoke(a),(a, v, i) => { setter?.Invoke(a, v as string); })
        {
            _getDecimal = (model, index) => getter?.Invoke(model);
        }

        /// <summary>
        /// Row-aware form used by the table money columns. The index is passed to both delegates.
        /// </summary>
        public ValtevoMoneyField(string displayName, string xmlName, Func<ValtevoModel, int?, decimal?> getter, Action<ValtevoModel, int?, string> setter) :
            base(displayName, new[] { xmlName }, (a, i) => getter?.Invoke(a, i), (a, v, i) => { setter?.Invoke(a, i, v as string); })
        {
            _getDecimal = getter;
        }

        public override FormFieldValue[] ToFormFieldValue(int fieldId, ValtevoModel model, int? rowId = null)
        {
            decimal? decimalValue = _getDecimal?.Invoke(model, rowId);
            return decimalValue == null ? null : new[]
            {
                new FormFieldValue
                {
                    FieldId = fieldId,
                    Amount = decimalValue,
                    RowId = rowId
                }
            }; 
        }
    }

    class ValtevoTableMoneyField : ValtevoMoneyField
    {
        public ValtevoTableMoneyField(string displayName, string xmlName, Func<ValtevoModel, int?, decimal?> getter, Action<ValtevoModel, int?, string> setter) : 
            base(displayName, xmlName, getter, setter)
        {
        }

        public override FormFieldValue[] ToFormFieldValue(int fieldId, ValtevoModel model, int? rowId = null)
        {
            var list = new List<FormFieldValue>();
            for (int i = 0; i < model.Rows?.Count; i++)
            {
                // AddRange needs a non-null array. This holds for the table columns in Fields
                // because their row getters return non-nullable decimals, so every row yields
                // exactly one entry, zero included.
                list.AddRange(base.ToFormFieldValue(fieldId, model, i));
            }

            return list.ToArray();
        }
    }

    /// <summary>
    /// Emits a file reference only when the path names an existing file. File.Exists returns false
    /// for null or missing paths, so those yield no entry.
    /// </summary>
    class ValtevoFileField : ValtevoField
    {
        private readonly Func<ValtevoModel, int?, string> _getPath;
        public ValtevoFileField(string displayName, string xmlName, Func<ValtevoModel, string> getter, Action<ValtevoModel, string> setter) :
            this(displayName, new[] { xmlName }, getter, setter)
        {
        }

        public ValtevoFileField(string displayName, string[] xmlNames, 
            Func<ValtevoModel, string> getter, Action<ValtevoModel, string> setter) : 
            base(displayName, xmlNames,
                (model, index) => getter?.Invoke(model), (model, value, index) => setter.Invoke(model, value as string))
        {
            _getPath = (model, index) => getter?.Invoke(model);
        }

        public ValtevoFileField(string displayName, string xmlName, Func<ValtevoModel, int?, string> getter, Action<ValtevoModel, int?, string> setter) : 
            base(displayName, new [] { xmlName }, (model, index) => getter?.Invoke(model, index), (model, value, index) => setter.Invoke(model, index, value as string))
        {
            _getPath = getter;
        }

        public override FormFieldValue[] ToFormFieldValue(int fieldId, ValtevoModel model, int? rowId = null)
        {
            string path = null;
            var filePath = _getPath?.Invoke(model, rowId);
            if (File.Exists(filePath)) path = filePath;

            return path == null ? null : new[]
            {
                new FormFieldValue
                {
                    // The local path itself is stored in the Guid slot of the single
                    // FileFormField.
                    FieldId = fieldId,
                    Files = new []
                    {
                        new FileFormField {Guid = path}
                    },
                    RowId = rowId
                }
            };
        }
    }

    /// <summary>
    /// Flat invoice model filled by the Fields setters. Rows starts as an empty list, so
    /// SetRowValue can append to it straight away.
    /// </summary>
    public class ValtevoModel
    {
        public ValtevoModel()
        {
            Rows = new List<ValtevoTableRow>();
        }

        public string UniqueId { get; set; }
        public string InvoiceNumber { get; set; }
        public string PoNumber { get; set; }
        public string GLCode { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public decimal Amount { get; set; }
        public decimal SubTotal { get; set; }
        public decimal ShippingCost { get; set; }
        public string VendorName { get; set; }
        public string VendorId { get; set; }
        public string Company { get; set; }
        public string VendorZipCode { get; set; }
        public string VendorNumber { get; set; }
        public int Location { get; set; }
        public int Department { get; set; }
        public int Supplies { get; set; }
        public DateTime? DueDate { get; set; }
        public List<ValtevoTableRow> Rows { get; set; }
        public string PathToFile { get; set; }
        public string Additional { get; set; }
        public string StoreNumber { get; set; }
        public string Continued { get; set; }
        public string Tax { get; set; }
        public string Discount { get; set; }
        public string AccountNumber { get; set; }
        public string Comments { get; set; }
        public DateTime? MeterUsageStart { get; set; }
        public DateTime? MeterUsageEnd { get; set; }
        public string SerialNumber { get; set; }
        public string ShipToAddress { get; set; }
        public string ShipToName { get; set; }
        public string ShipToCity { get; set; }

        /// <summary>
        /// Negative indexes are ignored. Otherwise blank rows are appended until rowId exists, and
        /// the callback's return value then replaces that row. For example, with an empty list and
        /// rowId 2, three blank rows are added and row 2 is passed to the callback.
        /// </summary>
        public void SetRowValue(int rowId, Func<ValtevoTableRow, ValtevoTableRow> setter)
        {
            if (rowId < 0) return;
            while (Rows.Count <= rowId) Rows.Add(new ValtevoTableRow());
            Rows[rowId] = setter(Rows[rowId]);
        }
    }

    /// <summary>
    /// One line item. The table fields fill these columns by row index.
    /// </summary>
    public class ValtevoTableRow
    {
        public string Description { get; set; }
        public decimal Amount { get; set; }
        public decimal Tax { get; set; }
        public decimal Price { get; set; }
        public string Quantity { get; set; }
        public string Ordered { get; set; }
    }
}
