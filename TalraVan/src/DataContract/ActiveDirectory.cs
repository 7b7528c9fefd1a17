/*
 * Declares the data contracts for reading and synchronizing org members and roles. Result types
 * carry an array plus an ErrorMessage. Member and role records are paired with an action inside
 * the sync parameters. SyncOrgMembersParam can carry member and role changes together, while
 * SyncOrgRolesParam carries roles alone. Most members use EmitDefaultValue = false, so null, zero
 * and false values are left out of the payload and read back as the type's default. Members marked
 * IgnoreDataMember are never serialized.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using TalraVan.Exceptions;
using TalraVan.Extensions;

namespace TalraVan.DataContract
{
    [DataContract]
    public class ADSynchronizationResultParam
    {
        /// <summary>
        /// EmitDefaultValue = true makes ErrorCode appear even when it holds the enum's default
        /// value, unlike ErrorMessage below, which is dropped when null.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public ADIntegrationExceptionCode ErrorCode { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }
    }

    [DataContract]
    public class ADSynchronizationResult
    {
        [DataMember(EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }
    }

    [DataContract]
    public class GetOrgMembersResult
    {
        [DataMember(EmitDefaultValue = false)]
        public OrgMember[] Members { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }
    }

    [DataContract]
    public class OrgMember
    {
        /// <summary>
        /// An Id of 0 is omitted from the payload, so a receiver cannot tell a missing Id from a
        /// zero Id.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int Id { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string FirstName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string LastName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string NativeFirstName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string NativeLastName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Email { get; set; }

        /// <summary>
        /// Nullable so that three states survive the round trip: null is omitted, while an explicit
        /// false is written because false is not the default of bool?.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool? IsActive { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Position { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string[] Departments { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ExternalId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool IsVIP { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool IsFired { get; set; }

        /// <summary>
        /// Not serialized, so after deserialization this holds null; it is for in-process use only.
        /// </summary>
        [IgnoreDataMember]
        public Dictionary<string, object> ADProperties { get; set; }
    }
    
    [DataContract]
    public class SyncOrgMembersParam
    {
        [DataMember(EmitDefaultValue = false)]
        public SyncOrgMemberInfo[] SyncMembers { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public SyncOrgRoleInfo[] SyncRoles { get; set; }
    }

    [DataContract]
    public class SyncOrgMemberInfo
    {
        /// <summary>
        /// An action equal to the enum's default value is omitted on write and restored as that
        /// same default on read.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public SyncOrgMemberAction SyncAction { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public OrgMember Member { get; set; }
    }

    [DataContract]
    public class GetOrgRolesResult
    {
        [DataMember(EmitDefaultValue = false)]
        public OrgRole[] Roles { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }
    }

    [DataContract]
    public class OrgRole
    {
        [DataMember(EmitDefaultValue = false)]
        public int Id { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ExternalId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool IsBanned { get; set; }

        /// <summary>
        /// Members holds integer ids while NewMembers holds strings; an empty array is still
        /// written, and only null is omitted.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int[] Members { get; set; }
        
        [DataMember(EmitDefaultValue = false)]
        public string[] NewMembers { get; set; }

        [IgnoreDataMember]
        public Dictionary<string, object> ADProperties { get; set; }

        /// <summary>
        /// Kept out of serialization like ADProperties; holds ADReader.UserInfo entries for
        /// in-process use only.
        /// </summary>
        [IgnoreDataMember]
        public List<ADReader.UserInfo> ADUsers { get; set; }
    }

    [DataContract]
    public class SyncOrgRolesParam
    {
        [DataMember(EmitDefaultValue = false)]
        public SyncOrgRoleInfo[] SyncRoles { get; set; }
    }

    [DataContract]
    public class SyncOrgRoleInfo
    {
        [DataMember(EmitDefaultValue = false)]
        public SyncOrgRoleAction SyncAction { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public OrgRole Role { get; set; }

        /// <summary>
        /// Id lists to add to and remove from the role; a null list is omitted from the payload.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int[] AddMembers { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int[] RemoveMembers { get; set; }
    }
}
