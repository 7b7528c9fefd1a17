/*
 * Holds key strings for catalog columns. VendorId, WBSElementId, ContractorId and ItemCostCenterId
 * all equal "Id", so comparing keys cannot tell them apart.
 */
namespace TalraVan
{
    public static class CatalogCode
    {
        public const string VendorId = "Id";
        public const string GLCodeId = "GL Code";
        public const string WBSElementId = "Id";
        public const string BankType = "BankType";
        public const string ContractorId = "Id";
        public const string ContractorName = "Name";
        public const string CompanyCode = "Code";
        public const string ItemCostCenterId = "Id";
    }
}
