/*
 * Shared editor base for exports that read from a 1S data source. It holds the selected data
 * source, the step, the schedule, the error action and the result field. DataUpdated runs after
 * shared data changes and re-reads the data source from the global list by Id, replacing it when
 * the entry is gone or IsChanged reports a difference. The delete command is hidden unless the
 * current user can configure integrations. This flag is set in the config constructor and again in
 * BeforeChangeSettings. ChangeCurrentDataSource opens the edit window of the data-source list for
 * the current source.
 */
using TalroRio.Commands;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using TalroRio.Models;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using System.Windows;
using Connector;
using TalraVan.Resources;

namespace TalroRio.ViewModel.Forms
{
    internal abstract class OneSBaseViewModel : UIConfigImportExportViewModel, IDataSourceChangeable
    {
        public OneSBaseViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            // A missing holder or user counts as no permission, so the delete command is hidden.
            IsDeleteCommandHidden = !(SyncItemsContainerHolder.Instance?.User?.CanConfigureIntegrations ?? false);
        }

        public OneSBaseViewModel(FormViewModel parent)
            : base(parent)
        {
        }

        public OneSDataSource DataSource
        {
            get => _dataSource;
            set => ChangePropertyValue(ref _dataSource, value);
        }
        private OneSDataSource _dataSource;

        public override void DataUpdated()
        {
            // Only a data source with an Id is looked up again; others are kept as they are.
            if (DataSource?.Id != null)
            {
                var updateDataSource = SyncItemsContainerHolder.Instance?.OneSDataSources?.DataSources?
                                           .FirstOrDefault(m => m.Id == DataSource?.Id);
                // If the entry is no longer in the global list, DataSource becomes null, which
                // later makes ValidateFileSource fail.
                if (updateDataSource == null || IsChanged(DataSource, updateDataSource))
                    DataSource = updateDataSource;
            }

            // The base update runs after the data source has been refreshed.
            base.DataUpdated();
        }

        private bool IsChanged(OneSDataSource cur, OneSDataSource upd)
        {
            // A null on either side counts as unchanged.
            if (cur == null || upd == null) return false;
            if (!string.Equals(cur.Name, upd.Name)) return true;
            if (!string.Equals(cur.DatabaseFile, upd.DatabaseFile)
                || !string.Equals(cur.User, upd.User)
                || !string.Equals(cur.Password, upd.Password)) return true;
            return true;
        }

        public override bool DropDownButtonVisible => false;

        public bool ValidateFileSource()
        {
            // A null DataSource or an empty Id both fail with the same message.
            if (string.IsNullOrEmpty(DataSource?.Id))
            {
                MessageBox.Show(SyncText.OneSSourceNotSpecified, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }
            return true;
        }

        public ObservableCollection<StepNameItem> StepNames { get; protected set; }

        public StepNameItem SelectedStepName
        {
            get => _selectedStepName;
            set => ChangePropertyValue(ref _selectedStepName, value);
        }
        private StepNameItem _selectedStepName;

        public RunScheduleViewModel RunSchedule
        {
            get => _runSchedule;
            set => ChangePropertyValue(ref _runSchedule, value);
        }
        private RunScheduleViewModel _runSchedule;

        public AutoCloseTaskViewModel AutoCloseTask
        {
            get => _autoCloseTask;
            set => ChangePropertyValue(ref _autoCloseTask, value);
        }
        private AutoCloseTaskViewModel _autoCloseTask;

        public ErrorActionViewModel ErrorAction
        {
            get => _errorAction;
            set => ChangePropertyValue(ref _errorAction, value);
        }
        private ErrorActionViewModel _errorAction;

        public FieldSelectorViewModel ResultTxnID
        {
            get => _resultTxnID;
            set => ChangePropertyValue(ref _resultTxnID, value);
        }
        private FieldSelectorViewModel _resultTxnID;

        public string SyncItemOneSScheduleText
        {
            get => _syncItemOneSScheduleText;
            set => ChangePropertyValue(ref _syncItemOneSScheduleText, value);
        }
        private string _syncItemOneSScheduleText;

        public string SyncItemOneSErrorAction
        {
            get => _syncItemOneSErrorAction;
            set => ChangePropertyValue(ref _syncItemOneSErrorAction, value);
        }
        private string _syncItemOneSErrorAction;

        public override bool IsSupportIntegration => true;

        public override bool ValidateBeforeSave()
        {
            // The checks short-circuit in order. A null ErrorAction makes the check fail, because
            // a null result is not equal to true.
            return ValidateFileSource()
                && ValidateApprovalStep(SelectedStepName)
                && ErrorAction?.ValidateApprovalPerson() == true
                && ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) == true;
        }

        public override string CustomRunText => "Custom Export";

        protected override bool IsExport => true;

        public override void BeforeChangeSettings()
        {
            // The permission is read again each time settings are about to change, since the
            // constructor result may be out of date.
            IsDeleteCommandHidden = !(SyncItemsContainerHolder.Instance?.User?.CanConfigureIntegrations ?? false);
        }

        public bool CanChangeCurrentDataSource()
        {
            // Guards ChangeCurrentDataSource, which needs a selected data source.
            return DataSource != null;
        }

        public void ChangeCurrentDataSource()
        {
            // The first DataSourceListViewModel among the grandparent's info view models is used;
            // if there is none, nothing happens.
            var dataSourceListModel = Parent.Parent.InfoViewModels.OfType<DataSourceListViewModel>().FirstOrDefault();
            if (dataSourceListModel != null && DataSource != null)
            {
                // A new item view model is filled from the current data source and shown in the
                // list's edit window.
                var item = new OneSDataSourceItemViewModel(dataSourceListModel, "");
                item.UpdateDataSource(DataSource);
                dataSourceListModel.ShowChangeDataSourceItemWindow(item);
            }
        }
    }
}
