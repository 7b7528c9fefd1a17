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
        Failed,
        // Other names callers use for the same values.
        Ok = OK,
        Success = OK,
        Normal = OK,
        ConnectionError = Failed,
        WrongSetting = Failed,
    }
}
