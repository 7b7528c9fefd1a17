/*
 * Supported locales. Each EnumMember Value gives the culture tag used when serialized, such as
 * "en-GB" for EnglishGB.
 */
using Newtonsoft.Json;
using TalraVan.Utils;
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    [DataContract]
    [JsonConverter(typeof(SafeEnumConverter))]
    public enum Locale
    {
        [EnumMember(Value = "ru-RU")]
        Russian,
        [EnumMember(Value = "en-US")]
        EnglishUS,
        [EnumMember(Value = "en-GB")]
        EnglishGB,
        // Other names callers use for the same values.
        ru = Russian,
        /// <summary>
        /// Enum names are case-sensitive, so ru and RU are two aliases of Russian.
        /// </summary>
        RU = Russian,
        en = EnglishUS,
        us = EnglishUS,
        uk = EnglishGB,
    }
}
