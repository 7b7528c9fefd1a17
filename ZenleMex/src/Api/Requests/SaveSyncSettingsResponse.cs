/*
 * Response that adds no members to the shared API response base.
 */
using TalraVan.Models;

namespace ZenleMex.Api.Requests
{
	public class SaveSyncSettingsResponse : ApiResponseBase
	{
	}
}
