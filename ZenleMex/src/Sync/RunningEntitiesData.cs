/*
 * Public-field data holder listing running catalogs and form syncs, a machine id, and integration
 * flags, two of which may be null.
 */
using System.Collections.Generic;

namespace ZenleMex.Sync
{
    public class RunningEntitiesData
    {
        public HashSet<int> RunningCatalogs;
        public SyncImportExportInfo[] RunningFormSyncs;
        public string MachineId;
        public bool OneSHRMSyncEnabled;
        public bool OneSHRMEmployeeCardSyncEnabled;
        public bool? ADUserSyncEnabled;
        public bool? ADRoleSyncEnabled;
    }
}
