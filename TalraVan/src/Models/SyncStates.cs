using Newtonsoft.Json;
using TalraVan.Utils;

namespace TalraVan.Models
{
    [JsonConverter(typeof(SafeEnumConverter))]
    public enum SyncAction
    {
        Start,
        Stop,
        // Other names callers use for the same values.
        Sync = Start,
        NotSyncronize = Stop,
    }

    /// <summary>
    /// Disabled, at 0, is the default state.
    /// </summary>
    public enum SyncState
    {
        Disabled,
        Enabled,
        // Other names callers use for the same values.
        Unactivated = Disabled,
        Activated = Enabled,
    }
}
