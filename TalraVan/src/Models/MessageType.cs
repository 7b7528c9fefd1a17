using Newtonsoft.Json;
using TalraVan.Utils;

namespace TalraVan.Models
{
    /// <summary>
    /// Severity of a message, with None at 0.
    /// </summary>
    [JsonConverter(typeof(SafeEnumConverter))]
    public enum MessageType
    {
        None = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
        // Other names callers use for the same values.
        Warn = Warning,
        Log = Info,
    }
}
