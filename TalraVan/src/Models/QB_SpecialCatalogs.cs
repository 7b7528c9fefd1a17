namespace TalraVan.Models
{
    /// <summary>
    /// Catalog codes for special catalogs. Projects shares the value "PROJECTS" with
    /// SL_SpecialCatalogs.Projects, so the code alone does not show which one is meant.
    /// </summary>
    public static class QB_SpecialCatalogs
    {
        /// <summary>
        /// Class
        /// </summary>
        public const string Class = "CLASS";

        /// <summary>
        /// Sales Tax Code
        /// </summary>
        public const string SalesTaxCode = "SALESTAXCODE";

        /// <summary>
        /// Sales Rep
        /// </summary>
        public const string SalesRep = "SALESREP";


        /// <summary>
        /// Company Files
        /// </summary>
        public const string CompanyFilesCatalog = "FILECATALOG";

        /// <summary>
        /// Items
        /// </summary>
        public const string Items = "ITEMS";

        /// <summary>
        /// Projects
        /// </summary>
        public const string Projects = "PROJECTS";

        /// <summary>
        /// Item sales tax
        /// </summary>
        public const string ItemSalesTax = "ITEMSALESTAX";

        /// <summary>
        /// Employee
        /// </summary>
        public const string Employee = "EMPLOYEE";

        /// <summary>
        /// Payroll item wage
        /// </summary>
        public const string PayrollItemWage = "PAYROLLITEMWAGE";

        /// <summary>
        /// Item service
        /// </summary>
        public const string ItemService = "ITEMSERVICE";
    }
}
