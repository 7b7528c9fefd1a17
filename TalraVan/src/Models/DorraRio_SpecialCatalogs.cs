namespace TalraVan.Models
{
    /// <summary>
    /// Uppercase codes for special catalogs, compared as exact strings.
    /// </summary>
    public static class DorraRio_SpecialCatalogs
    {
        /// <summary>
        /// Company
        /// </summary>
        public const string Company = "COMPANY";

        /// <summary>
        /// Chart of account
        /// </summary>
        public const string ChartOfAccount = "CHARTOFACCOUNT";

        /// <summary>
        /// Vendor
        /// </summary>
        public const string Vendor = "VENDOR";

        /// <summary>
        /// Accounting level
        /// </summary>
        public const string AccountingLevel = "ACCLEVEL";

        /// <summary>
        /// Locations
        /// </summary>
        public const string Locations = "LOCATIONS";
    }
}
