/*
 * Holds one form field value, with a separate slot for each kind of content. It turns that value
 * into display text or a typed object according to the type of its Field. GetText formats the
 * matching slot as text and falls back to empty text or "0.00". GetObject returns typed values
 * such as decimals, dates or a checkmark bool.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace TalraVan.Models.LorlerexApi
{
    public class FormValue
    {
        public FormField Field { get; set; }

        public int? RowId { get; set; }

        public string Text { get; set; }

        public decimal? Number { get; set; }

        public decimal? DecimalNumber { get; set; }

        private decimal? _decimal;
        /// <summary>
        /// Decimal falls back to DecimalNumber until it is assigned, and assigning null restores
        /// that fallback.
        /// </summary>
        public decimal? Decimal { get => _decimal ?? DecimalNumber; set => _decimal = value;  }

        public DateTime? Date { get; set; }

        public DateTime? CreationDate { get; set; }

        public DateTime? ApprovalDate { get; set; }

        public int? ApprovalStep { get; set; }

        public Attachment[] Files { get; set; }

        public string[] CatalogHeaders { get; set; }

        public string[] CatalogItemValues { get; set; }

        public string[][] AllCatalogItemsValues { get; set; }

        public Project[] Projects { get; set; }

        public DateTime? DueDate { get; set; }

        public Checkmark? Checkmark { get; set; }

        public FlagType? Flag { get; set; }

        public Person ApprovalPerson { get; set; }

        public Person Person { get; set; }

        public TableRow[] Rows { get; set; }

        public Phone Phone { get; set; }

        public int[] TaskIds { get; set; }

        public Time Time { get; set; }

        public string[] ChoiceNames { get; set; }

        public StatusType? Status { get; set; }

        public override string ToString()
        {
            return $"Field: {Field}";
        }

        public string GetText()
        {
            // Field must be set. Only the slot that matches Field.Type is read, and other slots
            // are ignored.
            switch (Field.Type)
            {
                case FormFieldType.Text:
                case FormFieldType.Email:
                    return Text;
                case FormFieldType.Number:
                    return Number.ToString();
                case FormFieldType.Decimal:
                    // Formats with two fixed decimals in the current culture and then turns a
                    // comma into a dot. So 3.5 gives "3.50" whether the culture writes "3,50" or
                    // "3.50", and a null Decimal gives "0.00".
                    return Decimal != null ? $"{Decimal:#0.00}".Replace(",", ".") : "0.00";
                case FormFieldType.Project:
                    return Projects?.Length > 0 ? Projects[0].Name : "";
                case FormFieldType.Date:
                    // Date is formatted as stored, while the creation, due and approval dates
                    // below are converted to local time first.
                    return Date?.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat) ?? "";
                case FormFieldType.CreationDate:
                    return CreationDate?.ToLocalTime().ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat) ?? "";
                case FormFieldType.DueDate:
                    return DueDate?.ToLocalTime().ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat) ?? "";
                case FormFieldType.ApprovalStep:
                    return ApprovalStep?.ToString() ?? "";
                case FormFieldType.Files:
                    return Files?.Length > 0 ? Files[0].Name : "";
                case FormFieldType.Catalog:
                    return CatalogItemValues != null ? string.Join(" | ", CatalogItemValues) : "";
                case FormFieldType.ApprovalDate:
                    return ApprovalDate?.ToLocalTime().ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat) ?? "";
                case FormFieldType.Person:
                    // Missing names become empty text and the spaces are trimmed: a null Person
                    // gives "", and FirstName "Ann" alone gives "Ann".
                    return (this.Person?.FirstName + " " + this.Person?.LastName).Trim();
                case FormFieldType.RadioButton:
                    // Uses ChoiceNames when present, otherwise Text, joined with " | ".
                    return string.Join(" | ", GetMultipleChoices());
                default:
                    return "";
            }
        }

        public object GetObject(int? numberDecimals = null)
        {
            switch (Field.Type)
            {
                case FormFieldType.Text:
                case FormFieldType.Email:
                    return Text;
                case FormFieldType.Number:
                    // With a non-negative numberDecimals and DecimalNumber set, returns
                    // DecimalNumber rounded, so 2.345 with 2 gives 2.35. A null or negative
                    // numberDecimals compares false, and Number is returned unchanged.
                    if (numberDecimals >= 0 && DecimalNumber != null)
                        return RoundDecimal(DecimalNumber.Value, numberDecimals.Value);
                    return Number;
                case FormFieldType.Decimal:
                    return Decimal;
                case FormFieldType.Project:
                    return Projects?.Length > 0 ? Projects[0].Name : "";
                case FormFieldType.Date:
                    return Date;
                case FormFieldType.CreationDate:
                    return CreationDate?.ToLocalTime();
                case FormFieldType.DueDate:
                    // Only an explicit DueWithTime of false drops the time part, taken from the
                    // stored value without local conversion. Null or true returns local time.
                    return Field.DueWithTime == false ? DueDate?.Date : DueDate?.ToLocalTime();
                case FormFieldType.ApprovalStep:
                    return ApprovalStep;
                case FormFieldType.Files:
                    return Files?.Length > 0 ? Files[0].Name : null;
                case FormFieldType.Catalog:
                    return CatalogItemValues != null ? string.Join(" | ", CatalogItemValues) : null;
                case FormFieldType.ApprovalDate:
                    return ApprovalDate?.ToLocalTime();
                case FormFieldType.Person:
                    return (this.Person?.FirstName + " " + this.Person?.LastName).Trim();
                case FormFieldType.Checkmark:
                    // A null Checkmark compares unequal and yields false.
                    return this.Checkmark == Models.LorlerexApi.Checkmark.Checked;
                default:
                    return null;
            }
        }


        public DateTime? GetDateValue()
        {
            // Returns the first non-null of Date, DueDate, CreationDate and ApprovalDate, without
            // the local-time conversion that GetText and GetObject apply.
            return Date ?? DueDate ?? CreationDate ?? ApprovalDate;     
        }

        private static decimal RoundDecimal(decimal value, int precision)
        {
            // AwayFromZero rounds 2.5 to 3, where the default midpoint rule gives 2.
            return Math.Round(value, precision, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// With no ChoiceNames, wraps Text in a one-element array, which holds null if Text is
        /// null.
        /// </summary>
        public string[] GetMultipleChoices() => this.ChoiceNames ?? new string[] { Text };
    }
}
