/*
 * Response carrying a token read from the JSON "AccessToken" property.
 */
using Newtonsoft.Json;
using TalraVan.Models;

namespace ZenleMex.Api.Requests
{
    public class AccessTokenResponseV3 : ApiResponseBase
	{
		[JsonProperty(PropertyName = "AccessToken")]
		public string Token { get; set; }
	}
}
