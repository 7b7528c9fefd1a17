/*
 * Keeps the client-side copy of synced items and replaces it from a SyncItems snapshot in Fill,
 * under a lock, then raises DataUpdated. Catalogs, forms and persons are cleared and refilled,
 * while sync configs are merged by SyncId so existing SyncConfig objects keep their identity and
 * get NeedToRefresh when their text changed. The other settings are copied from the snapshot by
 * reference.
 */
using TalraVan.DataContract;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraVan.Models
{
	public class SyncItemsContainer
	{
		private readonly List<Catalog> _catalogs;
		private readonly List<Form> _forms;
		private readonly List<Person> _persons;
		private readonly List<SyncConfig> _dataSyncConfigs;

		public IEnumerable<Catalog> Catalogs => _catalogs;
		public IEnumerable<Form> Forms => _forms;
		public IEnumerable<Person> Persons => _persons;
		public IEnumerable<SyncConfig> DataSyncConfigs => _dataSyncConfigs;

		public UserInfo User { get; set; }
		public BackupInfo BackupInfo { get; set; }
		public ImportExportInfo ImportExportInfo { get; set; }
		public Dictionary<SettingsType, int> SchemeVersions { get; private set; }
		public ADIntegrationInfo ADIntegrationInfo { get; set; }
		public bool ADUserSyncEnabled { get; set; }
		public ADRolesIntegrationInfo ADRolesIntegrationInfo { get; set; }
		public bool ADRoleSyncEnabled { get; set; }
		public QBDataSources QBDataSources { get; set; }
		public InfVDataSources InfVDataSources { get; set; }
		public OneSDataSources OneSDataSources { get; set; }
		public OneSHRMDataSources OneSHRMDataSources { get; set; }
		public bool OneSHRMSyncEnabled { get; set; }
		public bool OneSHRMEmployeeCardSyncEnabled { get; set; }
		public string LastVersion { get; set; }

		/// <summary>
		/// Taken only by Fill; the enumerable properties expose the live lists without taking it.
		/// </summary>
		private object _updateLock = new object();

		public SyncItemsContainer()
		{
			_catalogs = new List<Catalog>();
			_forms = new List<Form>();
			_persons = new List<Person>();
			User = new UserInfo();
			ImportExportInfo = new ImportExportInfo();
			_dataSyncConfigs = new List<SyncConfig>();
		}

		public event Action DataUpdated;

		public void Fill(SyncItems items)
		{
			// A null snapshot leaves everything as it was and raises no event.
			if (items == null)
				return;

			lock (_updateLock)
			{
				_catalogs.Clear();
				if (items.Catalogs != null)
					_catalogs.AddRange(items.Catalogs);

				_forms.Clear();
				if (items.Forms != null)
					_forms.AddRange(items.Forms);

				_persons.Clear();
				if (items.Persons != null)
					_persons.AddRange(items.Persons);

				if (items.DataSyncConfig != null)
				{
					var newItems = new List<SyncConfig>();

					foreach (var config in items.DataSyncConfig)
					{
						// NeedToRefresh is recomputed on each Fill, so a config unchanged since
						// the last call goes back to false; assigning Config reparses the text,
						// which also refreshes Name and SyncIdValue.
						var exists = _dataSyncConfigs.FirstOrDefault(x => x.SyncId == config.SyncId);

						if (exists != null)
						{
							exists.NeedToRefresh = config.Config != exists.Config;

							if (exists.NeedToRefresh)
								exists.Config = config.Config;

							exists.IsSyncEnabled = config.IsSyncEnabled;
							exists.RealtimeNextRunTime = config.RealtimeNextRunTime;
						}
						else
						{
							newItems.Add(config);
						}
					}

					var toRemove = new List<int>();

					// Indices are gathered from the end, so the RemoveAt loop deletes higher ones
					// first and the rest stay valid, e.g. [3, 1] from five entries.
					for (var i = _dataSyncConfigs.Count - 1; i >= 0; i--)
					{
						if (items.DataSyncConfig.All(x => x.SyncId != _dataSyncConfigs[i].SyncId))
						{
							toRemove.Add(i);
						}
					}

					foreach (var index in toRemove)
					{
						_dataSyncConfigs.RemoveAt(index);
					}

					// New configs are added only after removal, so they are not checked against
					// the snapshot in this pass.
					foreach (var config in newItems)
					{
						_dataSyncConfigs.Add(config);
					}
				}
				else
				{
					// A missing config list drops every config.
					_dataSyncConfigs.Clear();
				}

				// These overwrite earlier values, including the User and ImportExportInfo made in
				// the constructor, so they become null when the snapshot has none.
				User = items.User;
				BackupInfo = items.BackupInfo;
				ADIntegrationInfo = items.ADIntegrationInfo;
				ADUserSyncEnabled = items.ADUserSyncEnabled;
				ADRolesIntegrationInfo = items.ADRolesIntegrationInfo;
				ADRoleSyncEnabled = items.ADRoleSyncEnabled;
				QBDataSources = items.QBDataSources;
				InfVDataSources = items.InfVDataSources;
				OneSDataSources = items.OneSDataSources;
				OneSHRMDataSources = items.OneSHRMDataSources;
				OneSHRMSyncEnabled = items.OneSHRMSyncEnabled;
				OneSHRMEmployeeCardSyncEnabled = items.OneSHRMEmployeeCardSyncEnabled;
				ImportExportInfo = items.ImportExportInfo;
				SchemeVersions = items.SchemeVersions;
				LastVersion = items.LastVersion;
			}

			// Raised after the lock is released, so handlers run without holding it.
			DataUpdated?.Invoke();
		}
	}
}
