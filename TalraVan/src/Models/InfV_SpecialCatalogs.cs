namespace TalraVan.Models
{
    /// <summary>
    /// Catalog codes for special catalogs.
    /// </summary>
    public static class InfV_SpecialCatalogs
    {
        /// <summary>
        /// Site
        /// </summary>
        public const string Site = "SITE";

        /// <summary>
        /// Part
        /// </summary>
        public const string Part = "PART";
    }
}
