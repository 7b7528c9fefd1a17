using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    /// <summary>
    /// Where the XML document goes: nowhere, into a comment, or into the form field named by
    /// FormFieldId.
    /// </summary>
    [DataContract]
    public enum OneSXMLDocumentMode
    {
        [EnumMember]
        None,
        [EnumMember]
        ToComment,
        [EnumMember]
        ToFormField,
        // Other names callers use for the same values.
        FormField = ToFormField,
        Field = ToFormField,
        Note = ToComment,
    }
}
