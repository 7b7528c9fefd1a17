namespace TalraVan.Models
{
    /// <summary>
    /// Catalog codes for special catalogs.
    /// </summary>
    public static class SAPB1_SpecialCatalogs
    {
        /// <summary>
        /// Taxes
        /// </summary>
        public const string Tax = "TAX";

        /// <summary>
        /// Branch
        /// </summary>
        public const string Branch = "BRANCH";
    }
}
