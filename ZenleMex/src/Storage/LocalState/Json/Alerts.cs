/*
 * JSON shape of the local state's alerts section, a list of per-sync alert entries.
 */
using System.Collections.Generic;

namespace ZenleMex.Storage.LocalState.Json
{
    internal class Alerts
    {
        public List<SyncAlert> Syncs { get; set; }
    }
}
