/*
 * Keeps the in-memory sync state for one organization: catalogs, forms, persons, org-level
 * settings, sets of running and "actual" ids, pending task containers, throttles and AD sync
 * queues. Data arrives through Load, which merges server settings and keeps an entry unless the
 * incoming copy has a higher version, and through UpdateContainer, which refreshes catalogs,
 * forms, profile and persons. It leaves through projections such as Catalogs, Forms and
 * DataSyncConfigs and through ToSaveRequest. Many org-level members forward to _orgInfo, which
 * stays null until the first Load, so members that dereference it without a null check need Load
 * to run first. Clear empties the dictionaries and marks the container disconnected; it leaves the
 * running and actual sets, AD queues, Version and User alone.
 */
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Logging;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Odbc;
using TalraVan.Resources;
using TalraVan.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalraVan.Models
{
    public class SyncItemsContainerV2
    {
		/// <summary>
		/// Org-level settings from the server. It is null until Load runs, and Load replaces it
		/// only when the server copy has a newer version.
		/// </summary>
		private OrgSettingItemContainer _orgInfo;
		/// <summary>
		/// Keyed by catalog id. AddCatalog stores a catalog that has no Id yet under key -1.
		/// </summary>
		private readonly ConcurrentDictionary<int, CatalogSettingsItemContainer> _catalogs;
		private readonly ConcurrentDictionary<int, FormSettingsItemContainer> _forms;
		private readonly ConcurrentDictionary<int, Person> _persons;
		/// <summary>
		/// Guards only _formsResponse, so FindFormAsync reads a whole response that UpdateContainer
		/// has already swapped in.
		/// </summary>
		private readonly object _formsResponseSync = new object();
		/// <summary>
		/// Makes the check-then-add in StartImport and StartExport atomic between callers.
		/// </summary>
		private readonly object _lockObj = new object();
		/// <summary>
		/// The three task containers differ only in the span given at construction: 60, 10 and 1
		/// minute.
		/// </summary>
		private readonly PendingTaskContainer _pendingTasks;
		private readonly PendingTaskContainer _pendingPaidStatusTasks;
		private readonly PendingTaskContainer _pendingRealTimeTasks;
		private readonly PendingItemsContainer _pendingCatalogs;
		/// <summary>
		/// Holds per-catalog throttles that GetCatalogThrottle creates on first request. Clear
		/// empties it, so new throttles are built after a clear.
		/// </summary>
		private readonly ConcurrentDictionary<int, IThrottle> _catalogThrottles;
		private readonly IThrottle _alwaysSyncThrottle;
		private readonly ConcurrentQueue<SyncOrgMemberInfo> _adSyncUsers;
		private readonly ConcurrentQueue<SyncOrgRoleInfo> _adSyncUsersRoles;
		private readonly ConcurrentQueue<SyncOrgRoleInfo> _adSyncRoles;
		/// <summary>
		/// These four sets are not readonly because UpdateActualItems and UpdateRunningItems
		/// replace them with new instances. A reference taken earlier through RunningCatalogs or
		/// RunningFormSyncs keeps pointing at the old set.
		/// </summary>
		private ConcurrentSet<int> _actualForms;
		private ConcurrentSet<int> _actualCatalogs;
		private ConcurrentSet<int> _runningCatalogs;
		private ConcurrentSet<SyncId> _runningFormSyncs;
		/// <summary>
		/// Holds the last FormsResponse passed to UpdateContainer. FindFormAsync uses it as a
		/// cache, and Clear sets it to null.
		/// </summary>
		private FormsResponse _formsResponse;
		private string _lastVersion;
		private bool _isConnected;

		public SyncItemsContainerV2()
		{
			Logger.Info("Executing SyncItemsContainerV2 constructor.");
			_orgInfo = null;
			_catalogs = new ConcurrentDictionary<int, CatalogSettingsItemContainer>();
			_forms = new ConcurrentDictionary<int, FormSettingsItemContainer>();
			_persons = new ConcurrentDictionary<int, Person>();
			_pendingTasks = new PendingTaskContainer(TimeSpan.FromMinutes(60));
			_pendingPaidStatusTasks = new PendingTaskContainer(TimeSpan.FromMinutes(10));
			_pendingRealTimeTasks = new PendingTaskContainer(TimeSpan.FromMinutes(1));
			_pendingCatalogs = new PendingItemsContainer(TimeSpan.FromMinutes(60));
            _catalogThrottles = new ConcurrentDictionary<int, IThrottle>();
            _alwaysSyncThrottle = new AlwaysSyncThrottle();
            _adSyncUsers = new ConcurrentQueue<SyncOrgMemberInfo>();
			_adSyncUsersRoles = new ConcurrentQueue<SyncOrgRoleInfo>();
			_adSyncRoles = new ConcurrentQueue<SyncOrgRoleInfo>();
            ImportExportInfo = new ImportExportInfo();
            _actualForms = new ConcurrentSet<int>();
            _actualCatalogs = new ConcurrentSet<int>();
            _runningCatalogs = new ConcurrentSet<int>();
            _runningFormSyncs = new ConcurrentSet<SyncId>();
        }

        public ConcurrentSet<int> RunningCatalogs => _runningCatalogs;

        public ConcurrentSet<SyncId> RunningFormSyncs => _runningFormSyncs;

        public string LastVersion
        {
			// Returns Versions.CurrentVersion until a value is set. Assigning null brings the
			// fallback back.
			get => _lastVersion ?? Versions.CurrentVersion;
			set => _lastVersion = value;
		}

		public ConcurrentDictionary<int, CatalogSettingsItemContainer> CatalogSettings => _catalogs;

        public IEnumerable<Catalog> Catalogs
        {
			// The getter also writes to the stored catalogs: each catalog with an Id gets its
			// AutoSync flag set from the running set before the filtering below.
			get
			{
				foreach (var catalog in _catalogs.Values)
				{
					if (catalog.Catalog.Id.HasValue)
						catalog.Catalog.AutoSync = RunningCatalogs.Contains(catalog.Catalog.Id.Value);
				}

				// Keeps only entries whose key equals their catalog Id, or -1 when the Id is null.
				// A placeholder under -1 whose catalog has since been given an Id is therefore
				// hidden. Catalogs without an Id always pass; those with an Id must be in
				// _actualCatalogs. For example, catalog 7 stored under key 7 appears only if 7 is
				// an actual id.
				return _catalogs.Where(x => x.Key == (x.Value.Catalog.Id ?? -1)).Select(x => x.Value)
					.Where(x => !x.Catalog.Id.HasValue || _actualCatalogs.Contains(x.Catalog.Id.Value)).
					Select(x => x.Catalog);
			}
		}

        /// <summary>
        /// Only forms whose id is in the actual set are listed, sorted by name. FormSettings below
        /// returns every stored form without this filter.
        /// </summary>
        public IEnumerable<Form> Forms => _forms.Values
				.Where(x => _actualForms.Contains(x.Form.Id))
                .Select(x => x.Form)
                .OrderBy(x => x.Name);

        public IEnumerable<FormSettingsItemContainer> FormSettings => _forms?.Values ?? Enumerable.Empty<FormSettingsItemContainer>();

        /// <summary>
        /// Searches the cached forms response first and calls action only on a miss. The response
        /// action returns is used for this lookup only and is not stored in the cache. Any
        /// exception other than a retry request or a cancellation is dropped, and the method then
        /// returns null.
        /// </summary>
        public async Task<FormInformation> FindFormAsync(int formId, Func<Task<FormsResponse>> action = null)
        {
            var formsResponse = GetFormsResponse();
            var form = FindForm(formsResponse, formId);
            if (form == null && action != null)
            {
                try
                {
                    formsResponse = await action();
                    form = FindForm(formsResponse, formId);
                }
                //do not swallow retry requests or cancellation
                catch (Exception ex) when (ex is JobRetryException || ex is OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    //ignore other exceptions
                }
            }

            return form;
        }

        /// <summary>
        /// Returns null when the response, its Fields map or the form id is missing. The result
        /// carries only the field list.
        /// </summary>
        private FormInformation FindForm(FormsResponse formsResponse, int formId)
        {
            if (formsResponse?.Fields != null &&
                formsResponse.Fields.TryGetValue(formId, out var fields))
            {
                return new FormInformation
                {
                    Fields = fields,
                };
            }
            
            return null;
        }

        public IEnumerable<Person> Persons
		{
			get { return _persons.Values.OrderBy(m => m.LastName).ThenBy(m => m.FirstName); }
		}

        public IEnumerable<SyncConfig> DataSyncConfigs
        {
            // Builds a new list on every read. Blank configs, and configs from which no sync id
            // can be read, are skipped. The running flag comes from the current _runningFormSyncs
            // set.
            get
            {
                var configs = new List<SyncConfig>();
                foreach (var formSettings in _forms.Values)
                {
                    foreach (var dataSyncConfig in formSettings.DataSyncConfigs)
                    {
                        if (string.IsNullOrWhiteSpace(dataSyncConfig))
                        {
                            continue;
                        }

                        var syncId = JsonSettings.GetJsonSettingsId(dataSyncConfig);
                        if (syncId == null)
                        {
                            continue;
                        }

                        var isRunning = _runningFormSyncs?.Contains(syncId.Value) ?? false;
                        configs.Add(new SyncConfig(formSettings.FormId, dataSyncConfig, isRunning));
                    }
                }
                // Sorted by form id, then by config name within each form.
                return configs
                    .OrderBy(x => x.FormId)
                    .ThenBy(x => x.Name);
            }
        }

        public ImportExportInfo ImportExportInfo { get; }

        /// <summary>
        /// The getter returns null before Load, but the setter dereferences _orgInfo and needs it
        /// to be loaded. The same holds for the data-source properties below.
        /// </summary>
        public BackupInfo BackupInfo
        {
            get => _orgInfo?.BackupInfo;
            set => _orgInfo.BackupInfo = value;
        }

        public string MachineId { get; set; }

        public ADIntegrationInfo ADIntegrationInfo => _orgInfo?.ADIntegrationInfo;

        public bool ADUserSyncEnabled { get; set; }

        public ADRolesIntegrationInfo ADRolesIntegrationInfo => _orgInfo?.ADRolesIntegrationInfo;

        public bool ADRoleSyncEnabled { get; set; }

        public QBDataSources QBDataSources
        {
            get => _orgInfo?.QBDataSources;
            set => _orgInfo.QBDataSources = value;
        }

        public InfVDataSources InfVDataSources
        {
            get => _orgInfo?.InfVDataSources;
            set => _orgInfo.InfVDataSources = value;
        }

        public OneSDataSources OneSDataSources
        {
            get => _orgInfo?.OneSDataSources;
            set => _orgInfo.OneSDataSources = value;
        }

        public OneSHRMDataSources OneSHRMDataSources
        {
            get => _orgInfo?.OneSHRMDataSources;
            set => _orgInfo.OneSHRMDataSources = value;
        }

        public bool OneSHRMSyncEnabled { get; set; }

        public bool OneSHRMEmployeeCardSyncEnabled { get; set; }

        public void UpdateOneSDataSourceStatus(string id, bool isOnline)
        {
            _orgInfo?.UpdateOneSDataSourceStatus(id, isOnline);
        }

        public ConcurrentQueue<SyncOrgMemberInfo> ADIntegrationSyncUsers => _adSyncUsers;

        public ConcurrentQueue<SyncOrgRoleInfo> ADIntegrationSyncUsersRoles => _adSyncUsersRoles;

        public ConcurrentQueue<SyncOrgRoleInfo> ADIntegrationSyncRoles => _adSyncRoles;

        public UserInfo User { get; set; }

		public int Version { get; set; }

        /// <summary>
        /// An unknown form gets a new settings container seeded with this config. A known form
        /// passes the config to its existing container.
        /// </summary>
        public void AddOrUpdate(int formId, string config)
        {
            if (!_forms.ContainsKey(formId))
            {
                var itemToAdd = new FormSettingsItemContainer(formId);
                itemToAdd.AddOrUpdateConfig(config);
                _forms.AddOrUpdate(formId, itemToAdd, (_, __) => itemToAdd);
            }
            else
            {
                _forms[formId].AddOrUpdateConfig(config);
            }
        }

        /// <summary>
        /// Returns false for an unknown form; otherwise it returns whatever the form's container
        /// reports for the removal.
        /// </summary>
        public bool Remove(int formId, string config)
        {
            if (!_forms.ContainsKey(formId))
            {
                return false;
            }

            return _forms[formId].RemoveConfig(config);
        }

        /// <summary>
        /// Collects the ids of QuickBooks catalogs whose query is "FILECATALOG" and whose QB config
        /// points at the given data source. The Id &gt; 0 test also rules out a null Id, which
        /// makes the later .Value read valid.
        /// </summary>
        public HashSet<int> GetQBCompanyFileCatalogs(string dataSourceId)
		{
			var qbFileCatalogsResult = new HashSet<int>();
			foreach (var catalogSetting in CatalogSettings)
			{
				var catalog = catalogSetting.Value?.Catalog;
				if (catalog?.Driver == OdbcDriver.QuickBooks && catalog.Query == "FILECATALOG" 
					&& catalog.QBConfig?.DataSourceId == dataSourceId 
					&& catalog.Id > 0)
                {
                    qbFileCatalogsResult.Add(catalog.Id.Value);
                }
			}
			return qbFileCatalogsResult;
		}

        /// <summary>
        /// Replaces both running sets wholesale with copies of the inputs, not a merge.
        /// </summary>
        public void UpdateRunningItems(HashSet<int> runningCatalogs, IEnumerable<SyncId> runningFormSyncs)
        {
            _runningCatalogs = new ConcurrentSet<int>(runningCatalogs);
            _runningFormSyncs = new ConcurrentSet<SyncId>(runningFormSyncs);
        }

        /// <summary>
        /// A null argument keeps the existing set, so callers can refresh catalogs and forms
        /// independently.
        /// </summary>
        public void UpdateActualItems(HashSet<int> actualCatalogs, HashSet<int> actualForms)
        {
            if (actualCatalogs != null)
				_actualCatalogs = new ConcurrentSet<int>(actualCatalogs);

			if (actualForms != null)
				_actualForms = new ConcurrentSet<int>(actualForms);
        }

		public void UpdateContainer(List<Catalog> catalogs, FormsResponse forms, RawProfile userProfile, Person[] persons, int? version)
		{
			// User is rebuilt only when a profile is given. Nullable permissions default to false.
			if (userProfile != null)
			{
				User = new UserInfo
				{
					Email = userProfile.Email,
					FirstName = userProfile.FirstName,
					LastName = userProfile.LastName,
					Locale = userProfile.Locale,
					Id = userProfile.Id,
					CanMakeBackup = userProfile.CanMakeBackup,
					CanSendLogs = userProfile.CanSendLogs,
					CanSyncUsers = userProfile.CanSyncUsers,
					CanSendADStructure = userProfile.CanSendADStructure.GetValueOrDefault(),
					CanSyncCatalogs = userProfile.CanSyncCatalogs,
					CanConfigureIntegrations = userProfile.CanConfigureIntegrations.GetValueOrDefault(),
					OrganizationId = userProfile.OrganizationId,
					OrganizationCatalogId = userProfile.OrganizationCatalogId,
				};
			}

			// Catalogs are added or updated here but never removed. For an existing catalog, only
			// the six properties below are overwritten; fields such as driver, query and AutoSync
			// keep their local values.
			if (catalogs != null)
			{
				foreach (var catalog in catalogs)
				{
					if (!catalog.Id.HasValue)
					{
						continue;
					}
						
					if (!_catalogs.ContainsKey(catalog.Id.Value))
					{
						var newCatalogItem = new CatalogSettingsItemContainer(catalog);
						_catalogs.AddOrUpdate(catalog.Id.Value, newCatalogItem, (_, __) => newCatalogItem);
					}
					else
					{
						_catalogs[catalog.Id.Value].Catalog.Entries = catalog.Entries;
						_catalogs[catalog.Id.Value].Catalog.Name = catalog.Name;
						_catalogs[catalog.Id.Value].Catalog.Columns = catalog.Columns;
						_catalogs[catalog.Id.Value].Catalog.CatalogType = catalog.CatalogType;
						_catalogs[catalog.Id.Value].Catalog.WorkflowColumnIds = catalog.WorkflowColumnIds;
						_catalogs[catalog.Id.Value].Catalog.SkipWorkflowColumns = catalog.SkipWorkflowColumns;
					}
				}
			}

			// Persons are synchronized in full: a null array leaves them unchanged, while an empty
			// array removes every stored person.
			if (persons != null)
			{
				foreach (var person in persons)
				{
					if (!_persons.ContainsKey(person.Id))
						_persons.TryAdd(person.Id, person);
					else
					{
						_persons[person.Id].FirstName = person.FirstName;
						_persons[person.Id].LastName = person.LastName;
						_persons[person.Id].Email = person.Email;
					}
				}

				// Drops stored persons that are absent from the incoming list. For example, stored
				// ids {1,2,3} with incoming {1,3} remove person 2.
				foreach (var deletedKey in _persons.Keys.Except(persons.Select(p => p.Id).ToArray()))
				{
					_persons.TryRemove(deletedKey, out Person _);
				}
			}

			// Each form id in Forms is looked up in Fields and FormsInfo, so the response has to
			// hold an entry there for every listed form. Forms are never removed here.
			if (forms?.Forms != null)
			{
				foreach (var form in forms.Forms)
				{
					if (!_forms.ContainsKey(form.Key))
					{
						var newForm = new Form
						{
							Id = form.Key,
							Name = form.Value,
							Fields = forms.Fields[form.Key],
							IsManager = forms.FormsInfo[form.Key].IsManager,
							StepNames = forms.FormsInfo[form.Key].StepNames
						};
						var item = new FormSettingsItemContainer(newForm);
						_forms.AddOrUpdate(form.Key, item, (_, __) => item);
					}
					else
					{
						_forms[form.Key].Form.Name = form.Value;
						_forms[form.Key].Form.Fields = forms.Fields[form.Key];
						_forms[form.Key].Form.IsManager = forms.FormsInfo[form.Key].IsManager;
						_forms[form.Key].Form.StepNames = forms.FormsInfo[form.Key].StepNames;
					}
				}
			}

			// Runs even when forms is null, which clears the cache FindFormAsync reads.
			SetFormsResponse(forms);
			
			// Version only moves up. With Version 5, an incoming 3 leaves 5 and an incoming 8 sets
			// 8.
			if (version.HasValue && Version < version.Value)
				Version = version.Value;

			_isConnected = true;
		}

		/// <summary>
		/// This and GetFormsResponse are the only places _formsResponse is read or written, both
		/// under the same lock.
		/// </summary>
		private void SetFormsResponse(FormsResponse formsResponse)
		{
			lock (_formsResponseSync)
			{
				_formsResponse = formsResponse;
			}
		}

		private FormsResponse GetFormsResponse()
		{
			lock (_formsResponseSync)
			{
				return _formsResponse;
			}
		}

		/// <summary>
		/// Clears the org settings' contents in place and keeps the object itself, so members that
		/// dereference _orgInfo still work after a Clear that followed a Load.
		/// </summary>
		public void Clear()
		{
			_orgInfo?.Clear();

			_catalogs.Clear();
			_forms.Clear();
			_persons.Clear();
			_pendingCatalogs.Clear();
			_catalogThrottles.Clear();

			SetFormsResponse(null);
			_isConnected = false;
		}

        public bool IsConnected => _isConnected;

        /// <summary>
        /// LastSyncRunTime is reset on every added catalog, new or replacing.
        /// </summary>
        public void AddCatalog(Catalog catalog)
		{
			catalog.LastSyncRunTime = null;

			// For a known id, the catalog object inside the existing container is swapped. The
			// container is not marked as needing a write in this branch.
			if (catalog.Id.HasValue && _catalogs.ContainsKey(catalog.Id.Value))
			{
                _catalogs[catalog.Id ?? -1].Catalog = catalog;
			}
			else
			{
				// Handles a catalog first stored under -1 and later given an Id. For example, if
				// the placeholder's catalog now has Id 12, key -1 is removed and the catalog is
				// stored under 12.
				if (catalog.Id.HasValue && _catalogs.ContainsKey(-1) && _catalogs[-1].Catalog.Id == catalog.Id)
					_catalogs.TryRemove(-1, out CatalogSettingsItemContainer _);

				var item = new CatalogSettingsItemContainer(catalog);
				// New containers are flagged for writing, unlike the replacement branch above.
				item.SetNeedToWrite();
                _catalogs.AddOrUpdate(catalog.Id ?? -1, item, (_, __) => item);
			}

			// Keeps the running set in line with the catalog's AutoSync flag so the Catalogs
			// getter reports it back.
			if (catalog.Id != null)
			{
                SetCatalogAutoSync(catalog.Id.Value, catalog.AutoSync);
            }
		}

        public void SetCatalogAutoSync(int catalogId, bool autoSync)
        {
            // Ids of zero or below are ignored, which leaves -1 placeholders out of the running
            // set.
            if (catalogId > 0)
            {
                if (autoSync)
                    _runningCatalogs.Add(catalogId);
                else
                    _runningCatalogs.Remove(catalogId);
            }
        }

		/// <summary>
		/// Stores backup info and the machine id. It needs _orgInfo to be loaded.
		/// </summary>
		public void SetBackupInfo(BackupInfo backupInfo, string machineId, string path)
		{
            _orgInfo.BackupInfo = backupInfo;
            MachineId = machineId;
		}

        /// <summary>
        /// This and the data-source methods that follow forward straight to _orgInfo without a null
        /// check, so they depend on Load having run.
        /// </summary>
        public void AddOrUpdateQBDataSource(QBDataSource dataSource)
        {
            _orgInfo.AddOrUpdateQBDataSource(dataSource);
        }

        public void RemoveQBDataSource(string id)
        {
            _orgInfo.RemoveQBDataSource(id);
        }

        public void AddOrUpdateInfVDataSource(InfVDataSource dataSource)
        {
            _orgInfo.AddOrUpdateInfVDataSource(dataSource);
        }

        public void RemoveInfVDataSource(string id)
        {
            _orgInfo.RemoveInfVDataSource(id);
        }

        public QBDataSource[] GetAllQBDataSources()
        {
            return _orgInfo.GetAllQBDataSources();
        }

        public QBDataSource FindQBDataSource(string dataSourceId)
        {
            return _orgInfo.FindQBDataSource(dataSourceId);
        }

        public InfVDataSource FindInfVDataSource(string dataSourceId)
        {
            return _orgInfo.FindInfVDataSource(dataSourceId);
        }

        public void AddOrUpdateOneSDataSource(OneSDataSource dataSource)
        {
            _orgInfo.AddOrUpdateOneSDataSource(dataSource);
        }

        public void RemoveOneSDataSource(string id)
        {
            _orgInfo.RemoveOneSDataSource(id);
        }

        public void UpdateOneSHRMDataSource(OneSDataSource dataSource)
        {
            _orgInfo.UpdateOneSHRMDataSource(dataSource);
        }

        public void DeleteOneSHRMDataSource(string dataSourceId)
        {
            _orgInfo.DeleteOneSHRMDataSource(dataSourceId);
        }

        public void UpdateOneSHRMEmployeeCardMapping(OneSHRMEmployeeCardMapping employeeCardMapping)
        {
            _orgInfo.UpdateOneSHRMEmployeeCardMapping(employeeCardMapping);
        }

        /// <summary>
        /// Mirrors Load, which also empties MachineId when the org settings carry no backup info.
        /// </summary>
        public void ClearBackupInfo()
		{
            _orgInfo.BackupInfo = null;
			MachineId = string.Empty;
		}

		public void StartADIntegration(ADIntegrationInfo info, SyncOrgMemberInfo[] syncMembers, SyncOrgRoleInfo[] syncRoles)
        {
			// info is required and is stored even when there are no members to queue.
			_orgInfo.ADIntegrationInfo = info ?? throw new ArgumentNullException(nameof(info));
			// With syncMembers null, nothing is queued and nothing is logged, even if syncRoles
			// holds items.
			if (syncMembers != null)
			{
				if (syncMembers.Any() || (syncRoles?.Any() ?? false))
				{
					// The counters are reset only when no run is active. A batch added during a
					// run therefore adds to the current Total and Completed.
					if (!_orgInfo.ADIntegrationInfo.InProgress)
					{
						_orgInfo.ADIntegrationInfo.Total = 0;
						_orgInfo.ADIntegrationInfo.Completed = 0;
					}

					syncMembers.ToList().ForEach(m => _adSyncUsers.Enqueue(m));
					// Roles given here go to the users-roles queue, not to _adSyncRoles.
					syncRoles?.ToList().ForEach(m => _adSyncUsersRoles.Enqueue(m));
					_orgInfo.ADIntegrationInfo.InProgress = true;
				}
				else
				{
                    Logger.Info("No users to sync.", Util.ADUserIntegrationEventId);
				}
			}
        }

        /// <summary>
        /// Does nothing when no AD integration info is loaded. It drains the member and users-roles
        /// queues and leaves _adSyncRoles untouched.
        /// </summary>
        public void CancelADIntegrationProcess()
        {
            if (_orgInfo?.ADIntegrationInfo != null)
            {
                while (_adSyncUsers.TryDequeue(out _)) { }
                while (_adSyncUsersRoles.TryDequeue(out _)) { }
                _orgInfo.ADIntegrationInfo.InProgress = false;
            }
        }

		/// <summary>
		/// A null info keeps the stored roles info, which then has to exist if syncRoles is
		/// non-null.
		/// </summary>
		public void StartADRolesIntegration(ADRolesIntegrationInfo info, SyncOrgRoleInfo[] syncRoles)
		{
			if (info != null)
				_orgInfo.ADRolesIntegrationInfo = info;

			if (syncRoles != null)
			{
				if (syncRoles.Any())
				{
					_orgInfo.ADRolesIntegrationInfo.InProgress = true;
					var rolesInfo = _orgInfo.ADRolesIntegrationInfo;
					// Roles whose action is Add or InSPStorageRole go to the create queue; every
					// other action goes to the update queue.
					syncRoles.ToList().ForEach(m => (m.SyncAction == SyncOrgRoleAction.Add || m.SyncAction == SyncOrgRoleAction.InSPStorageRole ? rolesInfo.CreateQueue : rolesInfo.UpdateQueue).Enqueue(m));
				}
				else
				{
					// An empty role list ends any run by clearing InProgress. A null list changes
					// nothing.
					_orgInfo.ADRolesIntegrationInfo.InProgress = false;
                    Logger.Info("No roles to sync.", Util.ADRoleIntegrationEventId);
				}
			}
		}

        /// <summary>
        /// Empties _adSyncRoles and both create and update queues of the roles info before clearing
        /// the flag.
        /// </summary>
        public void CancelADRolesIntegrationProcess()
		{
			if (_orgInfo?.ADRolesIntegrationInfo != null)
            {
				while (_adSyncRoles.TryDequeue(out _)) { }
				while (_orgInfo.ADRolesIntegrationInfo.CreateQueue.TryDequeue(out _)) { }
				while (_orgInfo.ADRolesIntegrationInfo.UpdateQueue.TryDequeue(out _)) { }
				
				_orgInfo.ADRolesIntegrationInfo.InProgress = false;
			}
		}

		public void Load(SyncSettingsV2 settingFromServer)
        {
			var version = settingFromServer.GetVersion();
			// Org settings are replaced only on first load or when the server copy has a strictly
			// higher version. An equal version keeps the local object and its state.
			if (_orgInfo == null || _orgInfo.Version < settingFromServer.OrgSettings.Version	)
			{
				var adIntegrationInfoOld = _orgInfo?.ADIntegrationInfo;
				var adRolesIntegrationInfoOld = _orgInfo?.ADRolesIntegrationInfo;
				
				var orgInfo = settingFromServer.OrgSettings;
				// Carries the local AD run state onto the incoming settings. InProgress is always
				// copied; Total, Completed and Message are copied only while a run is active. For
				// example, a run at 40 of 100 keeps those numbers instead of the server's values.
				if (orgInfo?.ADIntegrationInfo != null && adIntegrationInfoOld != null)
				{
					orgInfo.ADIntegrationInfo.InProgress = adIntegrationInfoOld.InProgress;
					if (orgInfo.ADIntegrationInfo.InProgress)
					{
						orgInfo.ADIntegrationInfo.Total = adIntegrationInfoOld.Total;
						orgInfo.ADIntegrationInfo.Completed = adIntegrationInfoOld.Completed;
						orgInfo.ADIntegrationInfo.Message = adIntegrationInfoOld.Message;
					}
				}

				if (orgInfo?.ADRolesIntegrationInfo != null && adRolesIntegrationInfoOld != null)
				{
					orgInfo.ADRolesIntegrationInfo.InProgress = adRolesIntegrationInfoOld.InProgress;
					if (orgInfo.ADRolesIntegrationInfo.InProgress)
					{
						orgInfo.ADRolesIntegrationInfo.Total = adRolesIntegrationInfoOld.Total;
						orgInfo.ADRolesIntegrationInfo.Completed = adRolesIntegrationInfoOld.Completed;
						orgInfo.ADRolesIntegrationInfo.Message = adRolesIntegrationInfoOld.Message;
					}
				}

                // Runs before the assignment, so _orgInfo always gets an HRM data source once this
                // branch has run.
                EnsureDefaultOneSHRMDataSource(orgInfo);

                _orgInfo = orgInfo;
				if (_orgInfo.BackupInfo == null)
					MachineId = string.Empty;
			}

			var formIds = new List<int>();
			foreach (var form in settingFromServer.Forms ?? Enumerable.Empty<FormSettingsItemContainer>())
			{
				// The incoming form replaces the stored one only if its Version is strictly
				// higher. Stored v3 and incoming v3 keep the stored copy.
				_forms.AddOrUpdate(form.FormId, form, (key, oldValue) => form.Version > oldValue.Version ? form : oldValue);
				formIds.Add(form.FormId);
			}

			if (formIds.Count > 0)
			{
				Logger.Info("Got settings for forms: " + string.Join(",", formIds) + ".");
				// The list is reused below to collect catalog ids for the second log line.
				formIds.Clear();
			}

			foreach (var catalog in settingFromServer.Catalogs ?? Enumerable.Empty<CatalogSettingsItemContainer>())
			{
				if (!catalog.Catalog.Id.HasValue)
				{
					continue;
				}

                // Running and connection state are not taken from the server. Both flags start
                // false, and the Catalogs getter later sets AutoSync from RunningCatalogs.
                catalog.Catalog.AutoSync = false;
                catalog.Catalog.ConnectionStatus = false;

                // Same version rule as forms: an existing catalog wins unless the incoming Version
                // is higher.
                _catalogs.AddOrUpdate(catalog.Catalog.Id.Value, catalog, (key, oldValue) => catalog.Version > oldValue.Version ? catalog : oldValue);
				formIds.Add(catalog.Catalog.Id.Value);
			}

			if (Version < version)
				Version = version;

			if (formIds.Count > 0)
				Logger.Info("Got settings for catalogs: " + string.Join(",", formIds) + ".");
		}

		/// <summary>
		/// Gives every duplicated sync id after its first occurrence a new generated id. Forms are
		/// visited in ascending id order, so the lowest form id keeps the original. For example, if
		/// forms 3 and 5 both use id "abc", form 5's config is renamed and the "abc" group records
		/// that rename.
		/// </summary>
		public IReadOnlyList<DuplicateSyncIdsMigrationGroup> MigrateDuplicateSyncIds()
        {
            var groupsData = new Dictionary<SyncId, DuplicateSyncIdsMigrationGroup>();

            foreach (var formItem in _forms.Values.OrderBy(x => x.FormId))
            {
                // Iterates over a snapshot, so ReplaceConfig can change the form's configs during
                // the loop.
                foreach (var config in formItem.DataSyncConfigs.ToArray())
                {
                    JsonSettings jsonSettings;
                    try
                    {
                        jsonSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonSettings>(config);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"Cannot parse a config of form {formItem.FormId} while migrating duplicate config Ids.");
                        continue;
                    }
                    if (jsonSettings == null || string.IsNullOrEmpty(jsonSettings.Id))
                    {
                        continue;
                    }

                    var syncId = new SyncId(jsonSettings.Id);
                    // The first config seen with an id owns it, and its form and name define the
                    // group.
                    if (!groupsData.TryGetValue(syncId, out var groupData))
                    {
                        groupsData.Add(syncId, new DuplicateSyncIdsMigrationGroup(syncId, formItem.FormId, jsonSettings.Name));
                        continue;
                    }

                    try
                    {
                        var newId = new SyncId(Utils.Util.GenerateShortId());
                        jsonSettings.Id = newId.Value;
                        var newConfig = Newtonsoft.Json.JsonConvert.SerializeObject(jsonSettings);
                        // When the container does not replace the config, no rename is recorded.
                        if (!formItem.ReplaceConfig(config, newConfig))
                        {
                            continue;
                        }

                        groupData.AddRenamedConfig(formItem.FormId, jsonSettings.Name, newId);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"Cannot reassign a duplicate config Id {syncId} of form {formItem.FormId}.");
                        continue;
                    }
                }
            }

            // Only groups with at least one rename are returned, so an empty list means no
            // duplicates were changed.
            var resultsToDisplay = groupsData.Values
                .Where(x => x.RenamedConfigs.Count > 0)
                .ToList();
            return resultsToDisplay;
        }

        /// <summary>
        /// Creates the HRM data-source holder and its default path-type source with a fixed id, but
        /// only where they are missing. Existing values are kept.
        /// </summary>
        private void EnsureDefaultOneSHRMDataSource(OrgSettingItemContainer orgInfo)
        {
            if (orgInfo.OneSHRMDataSources == null)
                orgInfo.OneSHRMDataSources = new OneSHRMDataSources();

            if (orgInfo.OneSHRMDataSources.HRMDataSource == null)
            {
                orgInfo.OneSHRMDataSources.HRMDataSource = new OneSDataSource
                {
                    Name = SyncText.HRMDataSourceName,
                    Id = "AF0B03F1-FD38-413A-AD46-BE52EA626FED",
                    SourceType = OneSDataSourceType.Path,
                };
            }
        }

        /// <summary>
        /// Needs _orgInfo to be loaded. Catalog and form items whose conversion returns null are
        /// left out of the request.
        /// </summary>
        public SetSyncSettingsV2Params ToSaveRequest()
        {
            return new SetSyncSettingsV2Params 
            {
                NewOrgSettings = _orgInfo.ToOrgSettingItem(),
                ChangedCatalogsSettings = _catalogs.Values.Select(x => x.ToCatalogSettingItem()).Where(x => x != null).ToArray(),
                ChangedFormsSettings = _forms.Values.Select(x => x.ToFormSettingItem()).Where(x => x != null).ToArray()
            };
        }

        /// <summary>
        /// Both methods return whether the set actually changed, which SetImportExportSyncState
        /// uses to avoid duplicate logging.
        /// </summary>
        public bool AddRunningFormSync(SyncId syncId)
        {
            return _runningFormSyncs.TryAdd(syncId);
        }

        public bool RemoveRunningFormSync(SyncId syncId)
        {
            return _runningFormSyncs.TryRemove(syncId);
        }

        /// <summary>
        /// Builds the whole DataSyncConfigs list on each call. It returns an empty string when no
        /// config has this id.
        /// </summary>
        public string GetImportExportName(SyncId syncId)
        {
            return DataSyncConfigs.FirstOrDefault(x => x.SyncId == syncId)?.Name ?? "";
        }

        public bool StartImport(ImportJob job)
        {
            // Unscheduled jobs are always accepted. A scheduled job is rejected while an import
            // with the same sync id is still incomplete.
            lock (_lockObj)
            {
                if (!job.IsScheduled || !ImportExportInfo.ImportJobs.Any(x => x.Settings.SyncId == job.Settings.SyncId && x.Completed == false))
                {
                    ImportExportInfo.AddImportJob(job);
                    return true;
                }
                return false;
            }
        }

        public bool StartExport(ExportJob job)
        {
            lock (_lockObj)
            {
                // Unlike imports, any export is rejected while an incomplete export with the same
                // sync id exists, whether it is scheduled or not.
                if (!ImportExportInfo.ExportJobs.Any(x => x.Settings.SyncId == job.Settings.SyncId && x.Completed == false))
                {
                    ImportExportInfo.AddExportJob(job);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Marks the catalog id as actual so the Catalogs getter lists it before the next
        /// UpdateActualItems replaces the set.
        /// </summary>
        public void AddNew(Catalog catalog)
        {
            if (catalog.Id.HasValue)
                _actualCatalogs.Add(catalog.Id.Value);
        }

        public void SetImportExportSyncState(SyncId syncId, bool isEnabled)
        {
            // Logging and the throttle reset happen only when the running set really changed.
            // Enabling resets the sync's throttle from ImportExportInfo.
            var stateChanged = isEnabled ? AddRunningFormSync(syncId) : RemoveRunningFormSync(syncId);
            if (stateChanged)
            {
                var name = GetImportExportName(syncId);
                Logger.Info($"Sync '{name}' ({syncId}): settings changed (switch {(isEnabled ? "On" : "Off")})");
                if (isEnabled) 
                {
                    var throttle = ImportExportInfo.GetThrottle(syncId);
                    throttle.Reset();
                }
            }
        }

        public Dictionary<SettingsType, int> GetSchemeVersions()
		{
            // The organization entry falls back to 0 when no org settings are loaded. The forms
            // and catalogs entries take the highest scheme version among stored entries.
            return new Dictionary<SettingsType, int>
			{
				{ SettingsType.Organization, _orgInfo?.SchemeVersion ?? 0 },
				{ SettingsType.Forms, _forms?.Max(x => x.Value.SchemeVersion) ?? 0 },
				{ SettingsType.Catalogs, _catalogs?.Max(x => x.Value.SchemeVersion) ?? 0 },
			};
		}

        public PendingTaskContainer PendingTasks => _pendingTasks;
        public PendingTaskContainer PendingPaidStatusTasks => _pendingPaidStatusTasks;
        public PendingTaskContainer PendingRealTimeTasks => _pendingRealTimeTasks;
        public PendingItemsContainer PendingCatalogs => _pendingCatalogs;

        public IThrottle GetCatalogThrottle(Catalog catalog)
		{
			// Catalogs that are null or have no Id, and QuickBooks and OneS catalogs, share the
			// always-sync throttle.
			if (catalog is null || catalog.Id == null)
				return _alwaysSyncThrottle;
			
			if (catalog.Driver.In(OdbcDriver.QuickBooks, OdbcDriver.OneS))
				return _alwaysSyncThrottle;

			if (_catalogThrottles.TryGetValue(catalog.Id.Value, out var throttle))
				return throttle;

			// Other catalogs get their own Throttle on first request, built with the catalog sync
			// period. It is reused until Clear empties the map.
			return _catalogThrottles[catalog.Id.Value] = new Throttle(SyncTimeouts.CatalogSyncPeriod);
		}
	}
}
