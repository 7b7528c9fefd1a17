using Newtonsoft.Json;

namespace ZenleMex.Api.Requests
{
    /// <summary>Answer of the bulk role creation: the roles created.</summary>
    public class CreateOrgRolesResponse : ApiV4ResponseBase
    {
        [JsonProperty("roles")]
        public OrgRoleResponse[] CreatedRoles { get; set; }
    }

    /// <summary>Outcome of a comment on one task of a batch.</summary>
    public class TaskActionResult
    {
        public int TaskId { get; set; }
        public bool IsSuccess { get; set; }
    }
}
