namespace TalraVan.Models
{
    /// <summary>
    /// Catalog codes for special catalogs, compared as exact uppercase strings.
    /// </summary>
    public static class GP_SpecialCatalogs
    {
        /// <summary>
        /// Tax schedule
        /// </summary>
        public const string TaxSchedule = "GPTAXSCHEDULE";

        /// <summary>
        /// Tax details
        /// </summary>
        public const string TaxDetails = "GPTAXDETAIL";
    }
}
