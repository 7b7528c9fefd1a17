/*
 * Adds a driver name to the shared SQL import settings; a null name is omitted.
 */
using System.Runtime.Serialization;
using Connector.Client;

namespace TalraVan.DataContract
{
    [DataContract]
    public class MySQLDbSettings : FormSQLImportSettings
    {
        [DataMember(EmitDefaultValue = false)]
        public string DriverName { get; set; }
    }
}
