using Newtonsoft.Json;
using TalraVan.Utils;

namespace TalraVan.Models
{
    [JsonConverter(typeof(SafeEnumConverter))]
    public enum SyncAction
    {
        Start,
        Stop
    }

    /// <summary>
    /// Disabled, at 0, is the default state.
    /// </summary>
    public enum SyncState
    {
        Disabled,
        Enabled
    }
}
