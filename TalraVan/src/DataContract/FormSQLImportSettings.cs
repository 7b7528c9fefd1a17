/*
 * Holds the connection and mapping settings shared by SQL import sources. The class is abstract,
 * so only derived types such as MySQLDbSettings and PostgreSQLDbSettings are created.
 */
using System.Runtime.Serialization;
using Connector.Client;

namespace TalraVan.DataContract
{
    [DataContract]
    public abstract class FormSQLImportSettings
    {
        [DataMember(EmitDefaultValue = false)]
        public string ServerName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DatabaseName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string UserLogin { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string UserPassword { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public PlatformBitness? PratformBitness { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public TableSourceSettings TableSource { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public ExternalSourceMapping[] FieldMapping { get; set; }

        /// <summary>
        /// An action equal to the enum's default value is omitted on write and restored as that
        /// default on read.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public TaskAction UnmatchedTaskAction { get; set; }
    }
}
