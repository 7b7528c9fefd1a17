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
        v10,
        // Other names callers use for the same values. An unknown version reads as the default, v9.
        SAPB1Version9 = v9,
        UnknownVersion = v9,
        SAPB1Version10 = v10,
        B1UP10_0 = v10,
    }
}
