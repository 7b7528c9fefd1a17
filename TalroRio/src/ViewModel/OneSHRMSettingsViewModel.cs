/*
 * Drives the HRM section of the data-source list. It mirrors the configured HRM data sources as
 * child view models and exposes two sync toggles and an employee-card settings dialog.
 * UpdateDataSource receives fresh configuration, compares it with what is currently shown, and
 * changes the collection and flags on the UI thread only when something differs. The toggle and
 * dialog commands change local state at once, then call the service on a background task and push
 * the returned sync items into the shared SyncItemsContainerHolder, whose flags a later
 * UpdateDataSource reads back.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.ViewModel.Forms;
using TalroRio.View;
using TalraVan.Models;

#endregion

namespace TalroRio.ViewModel
{
    internal class OneSHRMSettingsViewModel : DataSourceItemViewModel
    {
        /// <summary>
        /// Backing list for HRMDataSources. In this class it is only cleared and refilled inside
        /// UpdateDataSource's UI-thread callback.
        /// </summary>
        private readonly ObservableCollection<OneSHRMDataSourceItemViewModel> _hrmDataSources = new ObservableCollection<OneSHRMDataSourceItemViewModel>();

        /// <summary>
        /// The sync switches start hidden and off until the first UpdateDataSource supplies real
        /// state. Every command is enabled from the start.
        /// </summary>
        public OneSHRMSettingsViewModel(DataSourceListViewModel parent) : base(parent, string.Empty)
        {
            Id = nameof(OneSHRMSettingsViewModel);
            ShowSyncSwitches = false;
            IsSyncEnabled = false;
            SwitchSyncCommand = new Command(_ => SwitchSyncCommandHandler(null)) { IsEnabled = true };
            IsEmployeeCardSyncEnabled = false;
            SwitchEmployeeCardSyncCommand = new Command(_ => SwitchEmployeeCardSyncCommandHandler()) { IsEnabled = true };
            ChangeEmployeeCardSettingsCommand = new Command(_ => ChangeEmployeeCardSettingsCommandHandler()) { IsEnabled = true };
            AddHRMDataSourceCommand = new Command(m => AddHRMDataSourceCommandHandler()) { IsEnabled = true };
        }

        public override void UpdateDataSource(object configDataParam)
        {
            base.UpdateDataSource(configDataParam);

            // A null configuration becomes an empty source list.
            var configData = (OneSHRMDataSources) configDataParam;
            var hrmDataSources = configData?.GetDataSources().ToArray() ?? Array.Empty<OneSDataSource>();
            // Null means the shown list already matches and needs no rebuild. For example, the
            // same two sources with equal ids and settings, in the same order, give null.
            var updateDataSources = IsSameWithHRMDataSources(hrmDataSources) ? null : hrmDataSources;
            // The switches are shown as soon as at least one source is configured.
            var showSyncSwitches = configData?.GetDataSources()
                .Any(m => OneSDataSource.IsConfigured(m)) ?? false;
            var oneSHRMSyncEnabled = SyncItemsContainerHolder.Instance.OneSHRMSyncEnabled;
            var oneSHRMEmployeeCardSyncEnabled = SyncItemsContainerHolder.Instance.OneSHRMEmployeeCardSyncEnabled;

            if (IsUIUpdateRequired(updateDataSources, showSyncSwitches, oneSHRMSyncEnabled, oneSHRMEmployeeCardSyncEnabled))
            {
                ProcessInUIThread(() =>
                    {
                        if (updateDataSources != null)
                        {
                            _hrmDataSources.Clear();
                            foreach (var hrmDataSource in updateDataSources)
                            {
                                var dataSource = new OneSHRMDataSourceItemViewModel(ParentDataSourceList, string.Empty);
                                dataSource.UpdateDataSource(hrmDataSource);
                                _hrmDataSources.Add(dataSource);
                            }

                            // Adding stays enabled with zero sources or with several. With exactly
                            // one source it is enabled only when that source is configured, so a
                            // single unconfigured source disables it.
                            AddHRMDataSourceEnabled = (_hrmDataSources.Count == 0 || _hrmDataSources.Count > 1) || _hrmDataSources.Count == 1 && OneSDataSource.IsConfigured(hrmDataSources.First());
                        }

                        ShowSyncSwitches = showSyncSwitches;
                        IsSyncEnabled = oneSHRMSyncEnabled;
                        IsEmployeeCardSyncEnabled = oneSHRMEmployeeCardSyncEnabled;
                    }
                );
            }
        }

        /// <summary>
        /// True when the source list needs rebuilding or when any of the three flags differs from
        /// what the view currently shows.
        /// </summary>
        private bool IsUIUpdateRequired(OneSDataSource[] updateDataSources, bool showSyncSwitches, bool oneSHRMSyncEnabled, bool oneSHRMEmployeeCardSyncEnabled)
        {
            return (updateDataSources != null || ShowSyncSwitches != showSyncSwitches || IsSyncEnabled != oneSHRMSyncEnabled) ||
                   IsEmployeeCardSyncEnabled != oneSHRMEmployeeCardSyncEnabled;
        }

        /// <summary>
        /// The comparison depends on order: the same sources in a different order count as
        /// different and trigger a rebuild.
        /// </summary>
        private bool IsSameWithHRMDataSources(OneSDataSource[] hrmDataSources)
        {
            var currentDataSources = _hrmDataSources.ToArray();
            if (currentDataSources.Length != hrmDataSources.Length)
                return false;

            for (int i = 0; i < currentDataSources.Length; i++)
            {
                // Each pair is matched first by id and then by IsEquals on the config rebuilt from
                // the child.
                var currentDataSource = currentDataSources[i].BuildDataSourceConfig();
                if (currentDataSource.Id != hrmDataSources[i].Id)
                    return false;
                if (!currentDataSource.IsEquals(hrmDataSources[i]))
                    return false;
            }

            return true;
        }

        public ObservableCollection<OneSHRMDataSourceItemViewModel> HRMDataSources => _hrmDataSources;

        private bool _addHRMDataSourceEnabled;
        public bool AddHRMDataSourceEnabled
        {
            get => _addHRMDataSourceEnabled;
            set => ChangePropertyValue(ref _addHRMDataSourceEnabled, value);
        }

        public Command AddHRMDataSourceCommand { get; }

        /// <summary>
        /// Creates a source with a fresh GUID id and opens the edit window for it. Nothing in this
        /// handler adds it to HRMDataSources.
        /// </summary>
        private void AddHRMDataSourceCommandHandler()
        {
            var dataSource = new OneSHRMDataSourceItemViewModel(ParentDataSourceList, string.Empty) { IsNewDataSource = true };
            var newDataSource = new OneSDataSource() { Id = Guid.NewGuid().ToString() };
            dataSource.UpdateDataSource(newDataSource);
            ParentDataSourceList.ShowChangeDataSourceItemWindow(dataSource);
        }
        
        private bool _showSyncSwitches;

        public bool ShowSyncSwitches
        {
            get => _showSyncSwitches;
            set => ChangePropertyValue(ref _showSyncSwitches, value);
        }

        private bool _isSyncEnabled;

        public bool IsSyncEnabled
        {
            get => _isSyncEnabled;
            set => ChangePropertyValue(ref _isSyncEnabled, value);
        }

        public Command SwitchSyncCommand { get; set; }

        /// <summary>
        /// The flag flips before the service call. The returned sync items refill the shared
        /// holder, and the next UpdateDataSource reconciles IsSyncEnabled with what the holder
        /// reports.
        /// </summary>
        private void SwitchSyncCommandHandler(object parameter)
        {
            var newSyncState = !IsSyncEnabled;
            IsSyncEnabled = newSyncState;

            // The task is not awaited, so an exception from the service call is not observed in
            // this handler.
            Task.Run(async () =>
                {
                    var syncItems = await AsyncServiceClient.SetOneSHRMSynchronizationStateAsync(newSyncState);
                    SyncItemsContainerHolder.Instance.Fill(syncItems);
                });
        }


        private bool _isEmployeeCardSyncEnabled;

        public bool IsEmployeeCardSyncEnabled
        {
            get => _isEmployeeCardSyncEnabled;
            set => ChangePropertyValue(ref _isEmployeeCardSyncEnabled, value);
        }

        public Command SwitchEmployeeCardSyncCommand { get; set; }

        private void SwitchEmployeeCardSyncCommandHandler()
        {
            var settings = SyncItemsContainerHolder.Instance.OneSHRMDataSources?.EmployeeCardMapping;
            // The toggle does nothing unless an employee-card mapping exists and its IsFilled
            // returns true.
            if (settings?.IsFilled() != true)
                return;

            var newEmployeeCardSyncState = !IsEmployeeCardSyncEnabled;
            IsEmployeeCardSyncEnabled = newEmployeeCardSyncState;

            Task.Run(async () =>
            {
                var syncItems = await AsyncServiceClient.SetOneSHRMEmployeeCardSynchronizationStateAsync(newEmployeeCardSyncState);
                SyncItemsContainerHolder.Instance.Fill(syncItems);
            });
        }

        public Command ChangeEmployeeCardSettingsCommand { get; set; }

        /// <summary>
        /// Opens the mapping dialog with all known forms sorted by name, preloaded with the saved
        /// mapping. When the dialog returns true, the new mapping is sent to the service.
        /// </summary>
        private void ChangeEmployeeCardSettingsCommandHandler()
        {
            // When the holder has no forms, this is null, and the dialog model falls back to an
            // empty list.
            var forms = SyncItemsContainerHolder.Instance.Forms?.Select(BuildEmployeeCardForm)
                .OrderBy(m => m.Name)
                .ToArray();

            var dataContext = new OneSHRMEmployeeCardSettingsViewModel(forms);
            var settings = SyncItemsContainerHolder.Instance.OneSHRMDataSources?.EmployeeCardMapping;
            dataContext.ApplySettings(settings);

            var window = new OneSHRMEmployeeCardSettingsWindow { DataContext = dataContext };
            if (window.ShowDialog() == true)
            {
                var updatedSettings = dataContext.BuildSettings();
                Task.Run(async () =>
                {
                    var syncItems = await AsyncServiceClient.UpdateOneSHRMEmployeeCardMappingAsync(updatedSettings);
                    SyncItemsContainerHolder.Instance.Fill(syncItems);

                    // After saving, employee-card sync is switched on automatically when the
                    // switches are visible and it is currently off. These flags are read from the
                    // background task.
                    if (ShowSyncSwitches && !IsEmployeeCardSyncEnabled)
                    {
                        syncItems = await AsyncServiceClient.SetOneSHRMEmployeeCardSynchronizationStateAsync(true);
                        SyncItemsContainerHolder.Instance.Fill(syncItems);
                    }
                });
            }
        }

        /// <summary>
        /// Keeps only the fields that pass FilterFields and turns a null name into an empty string.
        /// Null Fields stay null, which the dialog treats as an empty field list.
        /// </summary>
        private OneSHRMEmployeeCardForm BuildEmployeeCardForm(Form form)
        {
            return new OneSHRMEmployeeCardForm
            {
                Id = form.Id,
                Name = form.Name ?? string.Empty,
                Fields = form.Fields != null ? new List<FieldMetaData>(form.Fields.Where(FilterFields())) : null
            };
        }

        private static Func<FieldMetaData, bool> FilterFields()
        {
            // Because && binds tighter than ||, the IsTable check applies only to Table fields.
            // Text and numeric fields always pass, while a Table field passes only when IsTable is
            // false.
            return m => m.FieldType == FieldTypeId.Text || 
						m.FieldType == FieldTypeId.Numeric || 
						m.FieldType == FieldTypeId.Table &&
						!m.IsTable;
        }
    }
}
