using System;
using System.Linq;

namespace TalraVan.Models.LorlerexApi
{
    /// <summary>
    /// A checkmark form value: a payment status becomes checked when it says the document is paid.
    /// </summary>
    public class FormValueCheckmark : FormValue
    {
        public bool ConvertToBoolean(string paymentStatus) =>
            string.Equals(paymentStatus?.Trim(), "Paid", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A catalog form value: a payment status is turned into the key of the catalog item that
    /// carries that status text.
    /// </summary>
    public class FormValueCatalog : FormValue
    {
        /// <summary>
        /// Index of the key column: the given column when the catalog has it, else the first.
        /// </summary>
        public int GetHeaderIndexMapping(int keyColumn) =>
            CatalogHeaders != null && keyColumn >= 0 && keyColumn < CatalogHeaders.Length ? keyColumn : 0;

        /// <summary>
        /// The key of the first catalog item whose values contain the status (case ignored); null
        /// when none does.
        /// </summary>
        public string ConvertPaymentStatusToGuid(string paymentStatus, int keyColumn) =>
            AllCatalogItemsValues?.FirstOrDefault(item => item != null && keyColumn < item.Length
                    && item.Any(v => string.Equals(v?.Trim(), paymentStatus?.Trim(), StringComparison.OrdinalIgnoreCase)))?[keyColumn];
    }
}
