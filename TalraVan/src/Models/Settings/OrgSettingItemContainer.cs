/*
 * Keeps organization settings in memory and tracks changes for writing them back. The constructor
 * parses an OrganizationSettingItem's JSON value into OrgSettings, and falls back to empty
 * settings when the item or value is missing or parsing fails. Section setters and the data-source
 * helpers raise Version by one per change and set a pending-write flag. ToOrgSettingItem then
 * serializes the whole object once per batch of changes. The data-source helpers lock on the
 * section they edit and match entries by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TalraVan.Logging;

namespace TalraVan.Models.Settings
{
    public class OrgSettingItemContainer
    {
        private OrgSettings _orgSettings;
        /// <summary>
        /// Set on each change and cleared only by ToOrgSettingItem, so a freshly loaded container
        /// starts with nothing to write.
        /// </summary>
        private bool _needToWrite;
        /// <summary>
        /// Stays 0 unless a non-null item with a non-null Value is given. ToOrgSettingItem writes
        /// its own scheme number, not this one.
        /// </summary>
        public int SchemeVersion { get; } = 0;

        public OrgSettingItemContainer(OrganizationSettingItem item)
        {
            try
            {
                // A missing item or Value gives version 0 and empty settings, so _orgSettings is
                // never null for the section getters.
                if (item == null || item.Value == null)
                {
                    Version = 0;
                    _orgSettings = new OrgSettings();
                }
                else
                {
                    SchemeVersion = item.SchemeVersion;
                    Version = item.Version;
                    // DeserializeObject returns null for the literal "null" or an empty string,
                    // so empty settings are used in that case.
                    _orgSettings = JsonConvert.DeserializeObject<OrgSettings>(item.Value) ?? new OrgSettings();
                }
            }
            catch (Exception e)
            {
                // Version and SchemeVersion were copied from the item before parsing, so malformed
                // JSON leaves them at the item's numbers while the settings fall back to empty.
                Logger.Error(e);
                _orgSettings = new OrgSettings();
            }
        }

        /// <summary>
        /// For example, loaded at 7, assigning BackupInfo and then adding a source to an existing
        /// QB section leaves Version at 9.
        /// </summary>
        public int Version { get; private set; }

        public BackupInfo BackupInfo
        {
            get => _orgSettings.BackupInfo;
            // Any assignment, even of the same or a null value, raises Version and marks a write.
            // Every section setter below works the same way.
            set
            {
                _orgSettings.BackupInfo = value;
                Version++;
                _needToWrite = true;
            }
        }

        public ADIntegrationInfo ADIntegrationInfo
        {
            get => _orgSettings.ADIntegrationInfo;
            set
            {
                _orgSettings.ADIntegrationInfo = value;
                Version++;
                _needToWrite = true;
            }
        }

        public ADRolesIntegrationInfo ADRolesIntegrationInfo
        {
            get => _orgSettings.ADRolesIntegrationInfo;
            set
            {
                _orgSettings.ADRolesIntegrationInfo = value;
                Version++;
                _needToWrite = true;
            }
        }

        public QBDataSources QBDataSources
        {
            get => _orgSettings.QBDataSources;
            set
            {
                _orgSettings.QBDataSources = value;
                Version++;
                _needToWrite = true;
            }
        }

        public InfVDataSources InfVDataSources
        {
            get => _orgSettings.InfVDataSources;
            set
            {
                _orgSettings.InfVDataSources = value;
                Version++;
                _needToWrite = true;
            }
        }

        public OneSDataSources OneSDataSources
        {
            get => _orgSettings.OneSDataSources;
            set
            {
                _orgSettings.OneSDataSources = value;
                Version++;
                _needToWrite = true;
            }
        }

        public OneSHRMDataSources OneSHRMDataSources
        {
            get => _orgSettings.OneSHRMDataSources;
            set
            {
                _orgSettings.OneSHRMDataSources = value;
                Version++;
                _needToWrite = true;
            }
        }

        /// <summary>
        /// Does not touch the write flag. With no change pending, the next ToOrgSettingItem returns
        /// null; with one pending, it writes the empty settings at version 0.
        /// </summary>
        public void Clear()
        {
            _orgSettings = new OrgSettings();
            Version = 0;
        }

        public OrganizationSettingItem ToOrgSettingItem()
        {
            // Null means nothing changed since loading or since the previous call. The flag is
            // cleared here, so two calls in a row yield at most one item, always with OrgId -1 and
            // SchemeVersion 1.
            if (!_needToWrite) return null;
            _needToWrite = false;
            return new OrganizationSettingItem
            {
                OrgId = -1,
                SchemeVersion = 1,
                Version = Version,
                Value = JsonConvert.SerializeObject(_orgSettings),
            };
        }

        /// <summary>
        /// Null is ignored. Creating a missing section through the setter already raises Version,
        /// so a first add moves it by two, for example from 4 to 6.
        /// </summary>
        public void AddOrUpdateQBDataSource(QBDataSource dataSource)
        {
            if (dataSource == null) return;
            if (QBDataSources == null) QBDataSources = new QBDataSources();
            // Locks the section instance, so helpers on the same section do not interleave their
            // list edits. The section setters themselves do not take this lock.
            lock (QBDataSources)
            {
                // Replaces the first entry with the same Id or appends, so DataSources must be a
                // non-null list here.
                var index = QBDataSources.DataSources.FindIndex(m => m.Id == dataSource.Id);
                if (index >= 0) QBDataSources.DataSources[index] = dataSource;
                else QBDataSources.DataSources.Add(dataSource);
                Version++;
                _needToWrite = true;
            }
        }

        public void RemoveQBDataSource(string id)
        {
            if (QBDataSources == null) return;
            lock (QBDataSources)
            {
                // Matches are copied first so that DataSources is not modified while it is being
                // enumerated. Every entry with the id is removed, and Version moves only if any
                // matched.
                var dataSources = QBDataSources.DataSources.Where(m => m.Id == id).ToList();
                if (dataSources.Any())
                {
                    dataSources.ForEach(m => QBDataSources.DataSources.Remove(m));
                    Version++;
                    _needToWrite = true;
                }
            }
        }

        /// <summary>
        /// Returns the stored object itself, so a caller editing it changes the settings without
        /// raising Version or setting the write flag.
        /// </summary>
        public QBDataSource FindQBDataSource(string id)
        {
            if (QBDataSources == null) return null;
            lock (QBDataSources)
            {
                return QBDataSources.DataSources?.FirstOrDefault(m => m.Id == id);
            }
        }

        public QBDataSource[] GetAllQBDataSources()
        {
            var list = new List<QBDataSource>();
            // Gives an empty array, never null, when the section or list is absent. Otherwise it
            // returns a copy taken under the lock, which callers can enumerate freely.
            if (QBDataSources?.DataSources == null) return list.ToArray();
            lock (QBDataSources)
            {
                list.AddRange(QBDataSources.DataSources);
            }
            return list.ToArray();
        }

        public void AddOrUpdateInfVDataSource(InfVDataSource dataSource)
        {
            if (dataSource == null) return;
            if (InfVDataSources == null) InfVDataSources = new InfVDataSources();
            lock (InfVDataSources)
            {
                var index = InfVDataSources.DataSources.FindIndex(m => m.Id == dataSource.Id);
                if (index >= 0) InfVDataSources.DataSources[index] = dataSource;
                else InfVDataSources.DataSources.Add(dataSource);
                Version++;
                _needToWrite = true;
            }
        }

        public void RemoveInfVDataSource(string id)
        {
            if (InfVDataSources == null) return;
            lock (InfVDataSources)
            {
                var dataSources = InfVDataSources.DataSources.Where(m => m.Id == id).ToList();
                if (dataSources.Any())
                {
                    dataSources.ForEach(m => InfVDataSources.DataSources.Remove(m));
                    Version++;
                    _needToWrite = true;
                }
            }
        }

        public InfVDataSource FindInfVDataSource(string id)
        {
            if (InfVDataSources == null) return null;
            lock (InfVDataSources)
            {
                return InfVDataSources.DataSources?.FirstOrDefault(m => m.Id == id);
            }
        }

        public void AddOrUpdateOneSDataSource(OneSDataSource dataSource)
        {
            if (dataSource == null) return;
            if (OneSDataSources == null) OneSDataSources = new OneSDataSources();
            lock (OneSDataSources)
            {
                var datasources = OneSDataSources.DataSources;
                var index = datasources.FindIndex(m => m.Id == dataSource.Id);
                if (index >= 0) datasources[index] = dataSource;
                else datasources.Add(dataSource);
                Version++;
                _needToWrite = true;
            }
        }

        public void RemoveOneSDataSource(string id)
        {
            if (OneSDataSources == null) return;
            lock (OneSDataSources)
            {
                var datasources = OneSDataSources.DataSources;
                var dataSources = datasources.Where(m => m.Id == id).ToList();
                if (dataSources.Any())
                {
                    dataSources.ForEach(m => datasources.Remove(m));
                    Version++;
                    _needToWrite = true;
                }
            }
        }

        /// <summary>
        /// Edits the first matching source in place. A missing section, list or id is a no-op, and
        /// Version rises even if the flag already held that value.
        /// </summary>
        public void UpdateOneSDataSourceStatus(string id, bool isOnline)
        {
            if (OneSDataSources != null)
            {
                lock (OneSDataSources)
                {
                    var dataSource = OneSDataSources.DataSources?.FirstOrDefault(m => m.Id == id);
                    if (dataSource != null)
                    {
                        dataSource.ConnectionOnline = isOnline;
                        Version++;
                        _needToWrite = true;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other update helpers, this replaces every entry with a matching Id, and
        /// appends only when none matched.
        /// </summary>
        public void UpdateOneSHRMDataSource(OneSDataSource dataSource)
        {
            if (dataSource == null) return;
            if (OneSHRMDataSources == null) OneSHRMDataSources = new OneSHRMDataSources();
            lock (OneSHRMDataSources)
            {
                var employeeDataSources = OneSHRMDataSources.GetDataSources();
                var replaced = false;
                for (var i = 0; i < employeeDataSources.Count; i++)
                {
                    if (employeeDataSources[i].Id != dataSource.Id) continue;
                    employeeDataSources[i] = dataSource;
                    replaced = true;
                }
                if (!replaced) employeeDataSources.Add(dataSource);
                OneSHRMDataSources.ApplyDataSources(employeeDataSources);
                Version++;
                _needToWrite = true;
            }
        }

        public void DeleteOneSHRMDataSource(string dataSourceId)
        {
            // A null or empty id is ignored. Otherwise Version rises and a write is marked even
            // when no source had that id, unlike in RemoveQBDataSource.
            if (string.IsNullOrEmpty(dataSourceId)) return;
            if (OneSHRMDataSources == null) return;
            lock (OneSHRMDataSources)
            {
                var newDataSources = OneSHRMDataSources.GetDataSources().Where(m => m.Id != dataSourceId).ToArray();
                OneSHRMDataSources.ApplyDataSources(newDataSources);
                Version++;
                _needToWrite = true;
            }
        }

        public void UpdateOneSHRMEmployeeCardMapping(OneSHRMEmployeeCardMapping employeeCardMapping)
        {
            // Null is ignored, and a missing section is created first, which raises Version once
            // more.
            if (employeeCardMapping == null) return;
            if (OneSHRMDataSources == null) OneSHRMDataSources = new OneSHRMDataSources();
            lock (OneSHRMDataSources)
            {
                OneSHRMDataSources.EmployeeCardMapping = employeeCardMapping;
                Version++;
                _needToWrite = true;
            }
        }
    }
}
