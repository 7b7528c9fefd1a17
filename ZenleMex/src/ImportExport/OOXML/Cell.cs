/*
 * Represents one worksheet cell and writes it as a SpreadsheetML c element. A cell is built either
 * from an A1-style reference, which is validated and upper-cased, or from one-based row and column
 * numbers, which are range-checked and turned into a reference. Value sets the written v element
 * and t attribute. Setting Hyperlink registers the link with the owning worksheet. ColumnWidth
 * estimates a width from the value text and the font.
 */
using System;
using System.Globalization;
using System.Xml;

namespace ZenleMex.ImportExport.OOXML
{
    public class Cell : DataWriter
    {
        /// <summary>
        /// Needed by the Hyperlink setter; a null worksheet makes that setter throw.
        /// </summary>
        private Worksheet _worksheet;
        private Uri _uri;

        public Cell(string reference, Worksheet worksheet)
        {
            InitializeCell(reference, null, worksheet);
        }

        public Cell(string reference, string value, Worksheet worksheet)
        {
            InitializeCell(reference, value, worksheet);
        }

        public Cell(int row, int column, Strings strings, Worksheet worksheet)
        {
            // Both numbers must be 1 through 1048576; row 0 or column 0 throws ArgumentException.
            if (row < 1 || row > 1048576)
            {
                throw new ArgumentException("Invalid Row");
            }
            if (column < 1 || column > 1048576)
            {
                throw new ArgumentException("Invalid Column");
            }

            Reference = Utilities.BuildReference(row, column);
            // Only this constructor sets Strings; the reference-based constructors leave it null.
            Strings = strings;

            RowNumber = row;
            ColumnNumber = column;

            _worksheet = worksheet;
        }

        internal Strings Strings { get; set;}

        internal int RowNumber { get; private set; }
        internal int ColumnNumber { get; private set; }

        public object Value { get; set; }
        public string Reference { get; set; }
        public string Formula { get; set; }
        public Row Row { get; internal set; }
        public CellStyle Style { get; set; }
        public Uri Hyperlink 
        { 
            get
            {
                return _uri;
            }
            set
            {
                // Uri's == compares values, so assigning an equal link again does not append
                // another hyperlink entry.
                if (_uri == value) return;
                _uri = value;
                _worksheet.AppendHyperlink(_uri, this.Reference);
            }
        }

        public bool IsString
        {
            get 
            {
                // Only string values count; numbers, dates and other types are not strings.
                return Value is string;
            }
        }

        internal double? ColumnWidth
        {
            get
            {
                // Falls back to Calibri 11 when there is no style or font. A null Value gives
                // width 8.
                string fontName = Style != null && Style.Style.Font != null ? Style.Style.Font.Name : "Calibri";
                decimal fontSize = Style != null && Style.Style.Font != null ? Style.Style.Font.Size : 11;

                return Value == null ? 8 : Utilities.GetColumnWidth(Value.ToString(), fontName, (float)fontSize);
            }
        }

        internal string GetStringValue()
        {
            // Value must not be null here; Write checks this before calling.
            Type type = Value.GetType();
            if (type == typeof(string))
                return (string)Value;
            else if (type == typeof(DateTime))
                return ((DateTime)Value).ToOADate().ToString(CultureInfo.InvariantCulture);
            else if (type == typeof(decimal))
                return ((decimal)Value).ToString(CultureInfo.InvariantCulture);
            // Invariant culture keeps "." as the decimal separator, so 1.5m is written as "1.5".
            // Dates become OLE Automation serial numbers, so 1900-01-01 becomes 2.
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }

        private void InitializeCell(string reference, string value, Worksheet worksheet)
        {
            // Validation runs before upper-casing, so "b3" must pass validation and is then stored
            // as "B3".
            Utilities.ValidateReference(reference);

            reference = reference.ToUpper();

            // A blank value leaves Value null, so no v element is written.
            if (!string.IsNullOrWhiteSpace(value))
            {
                Value = value;
            }

            if (!string.IsNullOrWhiteSpace(reference))
            {
                Reference = reference;
            }

            RowNumber = Utilities.GetRowIndex(reference);
            // The column number is the one-based position of the reference's column name in
            // Utilities.ColumnNames.
            ColumnNumber = Utilities.ColumnNames.IndexOf(Utilities.GetColumnName(reference)) + 1;

            _worksheet = worksheet;
        }

        #region DataWriter implementation

        internal override bool Write(XmlWriter writer)
        {
            writer.WriteStartElement("c", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            writer.WriteAttributeString("r", Reference);

            // The s attribute is written only when a style with a non-negative index is set.
            if (Style != null && Style.Index >=0)
            {
                writer.WriteAttributeString("s", Style.Index.ToString(CultureInfo.InvariantCulture));
            }

            // String values get t="s"; other types get no t attribute.
            if (Value != null && IsString)
                writer.WriteAttributeString("t", "s");

            // The formula is written before the value, matching the f-then-v order inside a c
            // element.
            if (!string.IsNullOrWhiteSpace(Formula))
            {
                writer.WriteStartElement("f", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                writer.WriteString(Formula);
                writer.WriteEndElement();
            }
            if (Value != null)
            {
                writer.WriteElementString("v", GetStringValue());
            }
            writer.WriteEndElement();

            // Returns false in every case.
            return false;
        }

        #endregion
    }
}
