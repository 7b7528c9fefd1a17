/*
 * Base response whose error is carried under the JSON key ApiException.
 */
using Newtonsoft.Json;

namespace TalraVan.Models
{
    public class ApiResponseBase
    {
        [JsonProperty("ApiException")]
        public LorlerexApiError ApiError { get; set; }
    }
}
