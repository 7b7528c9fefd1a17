/*
 * Keeps a bindable list of data sources with a selection, plus slots for the approval step,
 * schedule, deduplication, result field, auto-close and error-action view models that subclasses
 * create. Subclasses fill the list once with FillDataSources. On each refresh they assign the
 * return of UpdateDataSources back to DataSourcesSelectedItem, so a removed source is no longer
 * selected.
 */
using TalroRio.Core.Extensions;
using TalraVan.Models;
using TalraVan.Models.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TalroRio.ViewModel.Primitives;
using TalraVan.DataContract;
using TalraVan.Models.Import;
using TalraVan.Resources;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// Shared base for the Dorveren VISUAL sync screens: holds the data source list, approval step,
    /// schedule, auto-close and error handling, and leaves the external field list to each
    /// subclass.
    /// </summary>
    abstract class InfVBaseViewModel : UIConfigImportExportViewModel, ITestExporterConnectionModel
    {
        InfVDataSource _dataSourcesSelectedItem;
        ObservableCollection<InfVDataSource> _dataSources;
        public InfVBaseViewModel(FormViewModel parent, SyncConfig config) : base(parent, config) { }

        public InfVBaseViewModel(FormViewModel parent) : base(parent) { }

        /// <summary>
        /// Created on first read, so DataSources is never null for callers or bindings.
        /// </summary>
        public ObservableCollection<InfVDataSource> DataSources => _dataSources ?? (_dataSources = new ObservableCollection<InfVDataSource>());

        public InfVDataSource DataSourcesSelectedItem { get => _dataSourcesSelectedItem; set => ChangePropertyValue(ref _dataSourcesSelectedItem, value); }

        /// <summary>
        /// Replaces the whole list. A null argument leaves it empty, whereas UpdateDataSources
        /// leaves it untouched on null.
        /// </summary>
        protected void FillDataSources(List<InfVDataSource> sources)
        {
            DataSources.Clear();
            sources?.ForEach(m => DataSources.Add(m));
        }

        /// <summary>
        /// Merges a refreshed list by Id instead of rebuilding it, so unchanged entries keep their
        /// object and position, and entries with a null Id are ignored on both sides. Example:
        /// current [A, B] and refreshed [B2, C], where B2 shares B's Id but is not IsEqual to it,
        /// give update [B], remove [A] and add [C], ending as [B2, C].
        /// </summary>
        protected InfVDataSource UpdateDataSources(List<InfVDataSource> sources, InfVDataSource selectedItem)
        {
            if (sources != null)
            {
                var update = DataSources.Where(m => m.Id != null && sources.FirstOrDefault(s => s.Id == m.Id) != null
                    && !InfVDataSource.IsEqual(m, sources.FirstOrDefault(s => s.Id == m.Id))).ToList();
                var remove = DataSources.Where(m => m.Id != null && sources.FirstOrDefault(s => s.Id == m.Id) == null).ToList();
                var add = sources.Where(m => m.Id != null && DataSources.FirstOrDefault(s => s.Id == m.Id) == null).ToList();
                // The three lists are computed on the calling thread. The collection changes only
                // inside the UI-thread action, and only when something differs.
                if (update.Any() || remove.Any() || add.Any())
                {
                    ProcessInUIThread(() =>
                    {
                        update.ForEach(m =>
                        {
                            // IndexOf locates the old object so the replacement keeps its index.
                            var i = DataSources.IndexOf(m);
                            if (i >= 0)
                                DataSources[i] = sources.FirstOrDefault(s => s.Id == m.Id);
                        });
                        remove.ForEach(m =>
                        {
                            DataSources.Remove(m);
                            // Compared by Id, so an older copy of the selection is cleared too.
                            // This captured variable is what the method returns.
                            if (selectedItem?.Id == m.Id)
                                selectedItem = null;
                        });
                        add.ForEach(m =>
                        {
                            DataSources.Add(m);
                        });
                    });
                }
            }
            return selectedItem;
        }

        public bool ValidateDataSource()
        {
            // Fails for no selection or for a selection with an empty Id, after showing a modal
            // error box.
            if (string.IsNullOrEmpty(DataSourcesSelectedItem?.Id))
            {
                MessageBox.Show(SyncText.InfV_DataSourceEmpty,
                    SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The method is not async, so the exception is thrown at call time rather than carried in
        /// a Task.
        /// </summary>
        public Task TestConnectionAsync()
        {
            throw new NotSupportedException();
        }


        public ObservableCollection<StepNameItem> StepNames { get; protected set; }

        StepNameItem _selectedStepName;
        public StepNameItem SelectedStepName
        {
            get => _selectedStepName;
            set => ChangePropertyValue(ref _selectedStepName, value);
        }

        RunScheduleViewModel _runSchedule;
        public RunScheduleViewModel RunSchedule
        {
            get => _runSchedule;
            set => ChangePropertyValue(ref _runSchedule, value);
        }

        DeduplicateSettingsViewModel _deduplicateSettings;
        public DeduplicateSettingsViewModel DeduplicateSettings
        {
            get => _deduplicateSettings;
            set => ChangePropertyValue(ref _deduplicateSettings, value);
        }

        FieldSelectorViewModel _resultTxnID;
        public FieldSelectorViewModel ResultTxnID
        {
            get => _resultTxnID;
            set => ChangePropertyValue(ref _resultTxnID, value);
        }
        AutoCloseTaskViewModel _autoCloseTask;
        public AutoCloseTaskViewModel AutoCloseTask { get => _autoCloseTask; set => ChangePropertyValue(ref _autoCloseTask, value); }

        ErrorActionViewModel _errorAction;
        public ErrorActionViewModel ErrorAction { get => _errorAction; set => ChangePropertyValue(ref _errorAction, value); }
        public override bool DropDownButtonVisible => false;

        /// <summary>
        /// Uses the subclass's ExternalFields, read at call time.
        /// </summary>
        protected ExternalSourceMapping[] BuildDefaultMappingBasedOnCode()
        {
            return BaseSettings.BuildMappingForFormFields(Parent?.Model, ExternalFields);
        }
        protected abstract ExtSourceField[] ExternalFields { get; }
    }
}
