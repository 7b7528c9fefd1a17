/*
 * JSON models for role requests and responses, with snake_case names set through Newtonsoft
 * attributes.
 */
using Newtonsoft.Json;

namespace ZenleMex.Api.Requests
{
    public class OrgRoleUpdate : OrgRoleCreate
    {
        /// <summary>
        /// Not serialized, so the role id stays out of the JSON body.
        /// </summary>
        [JsonIgnore]
        public int RoleId { get; set; }
        [JsonProperty("banned")]
        public bool? IsBanned { get; set; }

        [JsonProperty("member_remove")]
        public int[] RemoveMember { get; set; }
    }

    /// <summary>
    /// Unlike the update model, IsBanned here is a non-nullable bool.
    /// </summary>
    public class OrgRoleResponse : ApiV4ResponseBase
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("external_id")]
        public string ExternalId { get; set; }

        [JsonProperty("banned")]
        public bool IsBanned { get; set; }

        [JsonProperty("member_ids")]
        public int[] Members { get; set; }
    }
}
