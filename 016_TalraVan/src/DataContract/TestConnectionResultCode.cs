using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    /// <summary>
    /// Result of a connection test, with OK as the default value.
    /// </summary>
    [DataContract]
    public enum TestConnectionResultCode
    {
        [EnumMember]
        OK,
        [EnumMember]
        Failed
    }
}
