/*
 * Holds a OneSXMLDocumentMode and two optional form field ids. Because EmitDefaultValue is false,
 * None and null values are left out of serialized output.
 */
using TalraVan.DataContract;
using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    [DataContract]
    public class OneSXMLDocumentSettings
    {
        [DataMember(EmitDefaultValue = false)]
        public OneSXMLDocumentMode ExportType { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? FormFieldId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? EnabledFormFieldId { get; set; }
    }
}
