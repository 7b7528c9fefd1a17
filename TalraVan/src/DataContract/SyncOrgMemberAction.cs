/*
 * Actions taken on an organization member during sync, numbered 1 to 3; 0 is unnamed.
 */
using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    [DataContract]
    public enum SyncOrgMemberAction
    {
        [EnumMember]
        Add = 1,
        [EnumMember]
        Change = 2,
        [EnumMember]
        Block = 3,
    }
}
