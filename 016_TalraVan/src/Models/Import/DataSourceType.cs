using System;
using System.Runtime.Serialization;

namespace TalraVan.Models.Import
{
    /// <summary>
    /// Values are explicit, so the numbers don't depend on member order.
    /// </summary>
    [Serializable()]
    [DataContract]
    public enum DataSourceType
    {
        CsvFile = 0,
        Odbc = 1,
        Folder = 2
    }
}
