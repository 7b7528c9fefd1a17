/*
 * Result record for one SyncId: it keeps the old id, a form id and name given as the winner, and a
 * growing list of renamed configs, each with its form id, name and new SyncId. Only code in the
 * same assembly can create it or append entries, and outside callers get a read-only view.
 */
using System.Collections.Generic;

namespace TalraVan.Models
{
    public class DuplicateSyncIdsMigrationGroup
    {
        private readonly List<RenamedSyncConfig> _renamedConfigs = new List<RenamedSyncConfig>();

        /// <summary>
        /// Returns the same underlying list each time, so entries appended later show up through a
        /// reference taken earlier.
        /// </summary>
        public IReadOnlyList<RenamedSyncConfig> RenamedConfigs => _renamedConfigs;

        public SyncId OldId { get; }

        public int WinnerFormId { get; }

        public string WinnerName { get; }

        internal DuplicateSyncIdsMigrationGroup(SyncId oldId, int winnerFormId, string winnerName)
        {
            OldId = oldId;
            WinnerFormId = winnerFormId;
            WinnerName = winnerName;
        }

        /// <summary>
        /// Appends without checking for an existing form id, so the list keeps insertion order and
        /// may hold repeats.
        /// </summary>
        internal void AddRenamedConfig(int formId, string name, SyncId newId)
        {
            _renamedConfigs.Add(new RenamedSyncConfig(formId, name, newId));
        }

        public class RenamedSyncConfig
        {
            public int FormId { get; }

            public string Name { get; }

            public SyncId NewId { get; }

            internal RenamedSyncConfig(int formId, string name, SyncId newId)
            {
                FormId = formId;
                Name = name;
                NewId = newId;
            }
        }
    }
}
