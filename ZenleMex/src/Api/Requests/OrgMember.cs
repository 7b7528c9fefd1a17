/*
 * Request and response shapes for reading and changing organization members. Without JsonProperty
 * attributes, the property names serve as the JSON names. A change request groups members into
 * three arrays: added, changed and blocked.
 */
using TalraVan.Models;

namespace ZenleMex.Api.Requests
{
	public class ChangeOrgMembersResponse : ApiResponseBase
	{
		public OrgMember[] Members { get; set; }

		public string[] Errors { get; set; }
	}

	public class ChangeOrgMembersParams
	{
		public OrgMember[] AddedMembers { get; set; }
		public OrgMember[] ChangedMembers { get; set; }
		public OrgMember[] BlockedMembers { get; set; }
	}

	public class ContactsResponse : ApiResponseBase
	{
		public Organization[] Organizations { get; set; }
	}

	public class GetOrgMembersResponse : ApiResponseBase
	{
		public OrgMember[] Members { get; set; }
	}

	public class OrgMember
	{
		public int Id { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string NativeFirstName { get; set; }
		public string NativeLastName { get; set; }
		public string Email { get; set; }
		/// <summary>
		/// IsActive is nullable, but IsVIP and IsFired are plain bools that default to false when
		/// absent.
		/// </summary>
		public bool? IsActive { get; set; }
		public string Position { get; set; }
		public string[] Departments { get; set; }
		public string ExternalId { get; set; }

		public bool IsVIP { get; set; }

		public bool IsFired { get; set; }
	}
}
