namespace TalraVan.Models
{
    /// <summary>
    /// Catalog codes for special catalogs; Projects has the same value as in QB_SpecialCatalogs.
    /// </summary>
    public static class SL_SpecialCatalogs
    {
        /// <summary>
        /// Sub accounts
        /// </summary>
        public const string SubAccounts = "SLSUBACCT";

        /// <summary>
        /// Projects
        /// </summary>
        public const string Projects = "PROJECTS";

        /// <summary>
        /// Project managers
        /// </summary>
        public const string ProjectManagers = "PMANAGERS";

        /// <summary>
        /// Tasks
        /// </summary>
        public const string Tasks = "TASKS";

        /// <summary>
        /// Receipts
        /// </summary>
        public const string Receipts = "RECEIPTS";

        /// <summary>
        /// PO lines
        /// </summary>
        public const string POLines = "POLINES";
    }
}
