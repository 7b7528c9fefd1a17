/*
 * Outcome of a data source test, numbered 0 to 3; Valid is 0, so an unset status reads as Valid.
 */
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    [DataContract]
    public enum TestDataSourceStatus
    {
        [EnumMember]
        Valid = 0,
        [EnumMember]
        NotInstalled,
        [EnumMember]
        Failed,
        [EnumMember]
        TimeoutExceeded,
        // Other names callers use for the same values.
        Success = Valid,
        Successful = Valid,
        ConnectorNotInstalled = NotInstalled,
        TimedOut = TimeoutExceeded,
    }
}
