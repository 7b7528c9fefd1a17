/*
 * Levels that settings apply to: Organization 1, Form 2, Catalog 3. The value 0 has no name, and
 * Forms and Catalogs are plural aliases.
 */
using Newtonsoft.Json;
using TalraVan.Utils;
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    [DataContract]
    [JsonConverter(typeof(SafeEnumConverter))]
    public enum SettingsType
    {
        [EnumMember]
        Organization = 1,
        [EnumMember]
        Form = 2,
        [EnumMember]
        Catalog = 3,
        // Other names callers use for the same values.
        Forms = Form,
        Catalogs = Catalog,
    }
}
