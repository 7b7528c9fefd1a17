/*
 * Holds the settings for one data-source connection: the driver, file or folder locations, server,
 * port and database, a URL, and credentials. It is a data contract, and every member uses
 * EmitDefaultValue = false, so any member left null or at its default is left out of the
 * serialized form.
 */
using System.Runtime.Serialization;
using TalraVan.Odbc;
// ReSharper disable InconsistentNaming

namespace TalraVan.Models
{
    [DataContract]
    public class ConnectionDescription
    {
        [DataMember(EmitDefaultValue = false)]
        public OdbcDriver Driver { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string DriverName { get; set; }

        // Excel, CSV
        [DataMember(EmitDefaultValue = false)]
        public string ExcelFileName { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string CsvFolderName { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string CsvFileName { get; set; }

        // AccessDb, SqlServer, InfoVista

        [DataMember(EmitDefaultValue = false)]
        public string SqlServer { get; set; }
        /// <summary>
        /// Nullable, so a missing port is left out when serializing, and it is never sent as 0.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int? Port { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DataBase { get; set; }

        // InfoVista
        [DataMember(EmitDefaultValue = false)]
        public string URL { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string UserName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Password { get; set; }
    }
}
