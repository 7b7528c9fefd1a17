using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    /// <summary>
    /// SAP Business One version; the member order sets the serialized numbers.
    /// </summary>
    [DataContract]
    public enum SAPb1AppVesion
    {
        [EnumMember]
        v9,
        [EnumMember]
        v10
    }
}
