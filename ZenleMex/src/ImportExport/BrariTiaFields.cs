/*
 * Form field ids read by the BrariTia import; CheckedFields drives both the search strategy's task
 * fetch and the change filter.
 */
namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Form field ids used by the BrariTia import.
    /// </summary>
    static class BrariTiaFields
    {
        #region Fields list
        public const int PrimaryKey = 55;
        public const int Step = 77;
        public const int InvoiceDate = 3;
        public const int TotalReceipt = 95;
        public const int Items_ItemID = 36;
        public const int Items_ClaimID = 108;
        public const int Items_Status = 97;
        public const int Compounds_ClaimID = 111;
        public const int Compounds_Status = 112;
        #endregion

        /// <summary>
        /// The only fields fetched for existing tasks, and the only ones allowed to change in
        /// listed approval steps.
        /// </summary>
        public static readonly int[] CheckedFields = new[] { PrimaryKey, Step, InvoiceDate, TotalReceipt,
            Items_ItemID, Items_ClaimID, Items_Status, Compounds_ClaimID, Compounds_Status  };
    }
}
