/*
 * API response carrying the user's profile as a RawProfile.
 */
using TalraVan.Models;

namespace ZenleMex.Api.Requests
{
	public class UserProfileResponse : ApiResponseBase
	{
		public RawProfile Profile { get; set; }
	}
}
