/*
 * One form field as carried in JSON (id, type, name, tooltip and value), mapped to lowercase
 * property names.
 */
using Newtonsoft.Json;

namespace TalraVan.Models.LorlerexApi
{
    public class RegisterFormField
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("type")]
        public FormFieldType Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("tooltip")]
        public string Tooltip { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
