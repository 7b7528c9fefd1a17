/*
 * Holds one settable string identifier with no validation; it starts null until assigned.
 */
namespace ZenleMex.Sync
{
    public class SyncImportExportInfo
    {
        public string SyncId { get; set; }
    }
}
