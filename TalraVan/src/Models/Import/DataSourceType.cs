/*
 * Import source kinds (CSV file, ODBC or folder), marked for both binary and data-contract
 * serialization.
 */
using System;
using System.Runtime.Serialization;

namespace TalraVan.Models.Import
{
    [Serializable()]
    [DataContract]
    public enum DataSourceType
    {
        [EnumMember]
        CsvFile = 0,
        [EnumMember]
        Odbc = 1,
        [EnumMember]
        Folder = 2
    }
}
