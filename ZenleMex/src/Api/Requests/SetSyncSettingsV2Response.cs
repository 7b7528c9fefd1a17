/*
 * API response that adds no members to ApiResponseBase.
 */
using TalraVan.Models;


namespace ZenleMex.Api.Requests
{
    public class SetSyncSettingsV2Response : ApiResponseBase
    {
    }
}
