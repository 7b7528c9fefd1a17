namespace TalraVan.Models
{
    /// <summary>
    /// SAP catalog codes. The values are short codes, not the descriptive names.
    /// </summary>
    public static class SAP_SpecialCatalogs
    {
        /// <summary>
        /// Cost objects WBS
        /// </summary>
        public const string CostObjectsWBS = "COWBS";

        /// <summary>
        /// Cost objects CC
        /// </summary>
        public const string CostObjectsCC = "COCC";

        /// <summary>
        /// Vendor payment type
        /// </summary>
        public const string VendorPaymentType = "LFBK";

        /// <summary>
        /// Taxe juristiction
        /// </summary>
        public const string TaxJuristiction = "A053";
    }
}
