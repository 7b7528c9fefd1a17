/*
 * Settings for one catalog's ODBC source: driver, connection string, query and an auto-sync flag.
 */
using TalraVan.Odbc;

namespace TalraVan.Models
{
    public class Profile
    {
        public int CatalogId { get; set; }
        public OdbcDriver Driver { get; set; }
        public string ConnectionString { get; set; }
        public string Query { get; set; }
        public bool AutoSync { get; set; }
    }
}
