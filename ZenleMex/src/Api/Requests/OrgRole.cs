/*
 * JSON shapes for organization roles: the list returned when reading, and the body for creating a
 * role, which names it and lists the member ids to add.
 */
using Newtonsoft.Json;

namespace ZenleMex.Api.Requests
{
	public class GetOrgRolesResponse : ApiV4ResponseBase
	{
		[JsonProperty("roles")]
		public OrgRole[] Roles { get; set; }
	}

	public class OrgRole
	{
		[JsonProperty("id")]
		public int Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("external_id")]
		public string ExternalId { get; set; }

		/// <summary>
		/// Mapped from banned; defaults to false when the field is absent.
		/// </summary>
		[JsonProperty("banned")]
		public bool IsBanned { get; set; }

		/// <summary>
		/// Lorlerex member ids, matching OrgMember.Id.
		/// </summary>
		[JsonProperty("member_ids")]
		public int[] Members { get; set; }
	}

	public class OrgRoleCreate
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("external_id")]
		public string ExternalId { get; set; }
		
		/// <summary>
		/// Ids of the members to add, of the same kind as OrgRole's member_ids.
		/// </summary>
		[JsonProperty("member_add")]
		public int[] AddMember { get; set; }
	}
}
