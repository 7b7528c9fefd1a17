using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    /// <summary>
    /// Uses the same numbering as the member actions, with extra role-only actions 4 and 5.
    /// </summary>
    [DataContract]
    public enum SyncOrgRoleAction
    {
        [EnumMember]
        Add = 1,
        [EnumMember]
        Change = 2,
        [EnumMember]
        Block = 3,
        [EnumMember]
        ChangeUnblock = 4,
        [EnumMember]
        AddNewMembers = 5,
        // Other names callers use for the same values. NoChange is the unset value 0.
        NoChange = 0,
        InSPStorageRole = NoChange,
        Create = Add,
        Update = Change,
        DeleteLocal = Block,
        Restore = ChangeUnblock,
        UpdateLocal = AddNewMembers,
    }
}
