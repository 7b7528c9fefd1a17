/*
 * Describes a table or query data source: its type, names, query text and column names. Null
 * strings and arrays are left out when serialized. So is a Type of 0, which DataSourceObjectType
 * does not name.
 */
using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    [DataContract]
    public class TableSourceSettings
    {
        [DataMember(EmitDefaultValue = false)]
        public DataSourceObjectType Type { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string SqlName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string QueryText { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string[] ColumnNames { get; set; }
    }
}
