/*
 * Data-contract pair of a path prefix and the value it maps to; null members are omitted when
 * serialized.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace TalraVan.Models.Import
{
    [DataContract()]
    public class FilePathMap
    {
        [DataMember(EmitDefaultValue = false)]
        public string StartWith { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string MapTo { get; set; }
    }
}
