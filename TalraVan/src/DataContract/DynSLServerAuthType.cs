/*
 * Server login mode for SL connections; Windows is 0, the default.
 */
using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    [DataContract]
    public enum DynSLServerAuthType
    {
        [EnumMember]
        Windows,
        [EnumMember]
        SQL
    }
}
