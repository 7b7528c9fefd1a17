/*
 * JSON form of a prefix-to-path mapping that writes StartWith before MapTo.
 */
using Newtonsoft.Json;

namespace TalraVan.Models.Import
{
    public class JsonFilePathMap
    {
        [JsonProperty(Order = 1)]
        public string StartWith { get; set; }

        [JsonProperty(Order = 2)]
        public string MapTo { get; set; }
    }
}
