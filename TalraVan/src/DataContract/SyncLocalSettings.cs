/*
 * Declares the results returned by connection discovery and by table and query inspection, each
 * able to report failure through an ErrorMessage member.
 */
using System.Runtime.Serialization;
using Connector.Client;

namespace TalraVan.DataContract
{
    [DataContract]
    public class ConnectionDiscoverResult
    {
        /// <summary>
        /// Written even when false, so a failed discovery still states IsSuccess explicitly.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public bool IsSuccess { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ConnectionString { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Message { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Nullable, so null means no bitness was given, and it is omitted.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public PlatformBitness? UsePlatformBitness { get; set; }
    }

    [DataContract]
    public class TableInfoResult
    {
        [DataMember(EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }
        
        [DataMember(EmitDefaultValue = false)]
        public TableInfo[] Tables { get; set; }
    }

    [DataContract]
    public class TableInfo
    {
        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }

        /// <summary>
        /// Name and SqlName are separate strings, each omitted when null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SqlName { get; set; }
    }

    [DataContract]
    public class QueryInfoResult
    {
        [DataMember(EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }
        
        [DataMember(EmitDefaultValue = false)]
        public string[] Columns { get; set; }
    }
}
