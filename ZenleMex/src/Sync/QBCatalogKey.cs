using Connector.Tools;

namespace ZenleMex.Sync
{
    /// <summary>
    /// Keys of QuickBooks catalogs shared by several company files carry the company as a suffix
    /// (QBPartitionManager, "ListID@COMPANY"); QuickBooks itself knows only the ListID.
    /// </summary>
    public static class QBCatalogKey
    {
        /// <summary>
        /// Drops the company suffix; a key without one is returned as it is.
        /// </summary>
        public static string StripCompanySuffix(string key)
        {
            var index = key?.LastIndexOf(QBPartitionManager.PartitionSeparator) ?? -1;
            return index >= 0 ? key.Substring(0, index) : key;
        }

        /// <summary>
        /// The catalog key of a QuickBooks id for one company file; without a company the id is the key.
        /// </summary>
        public static string BuildForCompany(string id, string companyName)
        {
            return id == null || string.IsNullOrEmpty(companyName) ? id : QBPartitionManager.BuildCatalogKeyForPartition(id, companyName);
        }
    }
}
