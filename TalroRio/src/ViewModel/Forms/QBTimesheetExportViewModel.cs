/*
 * View model for a QuickBooks Desktop timesheet export sync item. The config constructor reads the
 * export settings, rejects any other integration type and applies them; the new-item constructor
 * creates settings with a default mapping. TimesheetFormatSelectedIndex chooses between the weekly
 * and single-activity field sets, and changing it after construction rebuilds the mapping rows
 * from the default mapping while leaving the stored mapping untouched. BuildConfig turns the
 * current selections into JsonSettings, and CleanTemp cancels a connection test and reapplies the
 * stored settings, dropping unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalraVan;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using TalroRio.Models;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Export Timesheet")]
    internal class QBTimesheetExportViewModel : QBBaseExportViewModel
    {
        /// <summary>
        /// Stays false during construction, so setting the format index from ApplySettings does not
        /// rebuild the mapping.
        /// </summary>
        private bool _inialized = false;

        public QBTimesheetExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            ExportSettings = config.GetSettings().GetExportSettings();
            // A config of another integration type throws a plain Exception.
            if (ExportSettings.IntegrationType != IntegrationType.QBTimesheetExport) throw new Exception("invalid config");

            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            RunSchedule = new RunScheduleViewModel();
            AutoCloseTask = new AutoCloseTaskViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);
            FieldMapping = new ExportFieldMappingViewModel();
            // ApplySettings uses StepNames, RunSchedule, AutoCloseTask, ErrorAction and
            // FieldMapping, so they must be created before this call.
            ApplySettings();
            SetConnectionStatus(false);
            _inialized = true;
        }

        public QBTimesheetExportViewModel(FormViewModel parent) : base(parent)
        {
            ExportSettings = new ExportSettings { Name = GetExportName() };
            int? userId = Parent.User?.Id;

            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
            // Preselects the data source entry with a null Id, the same entry ApplySettings falls
            // back to.
            QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == null);
            QBFileName = string.Empty;
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            RunSchedule = new RunScheduleViewModel();
            AutoCloseTask = new AutoCloseTaskViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId, true);
            FieldMapping = new ExportFieldMappingViewModel();
            // A new item has no saved mapping, so it starts from the default one.
            ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ExportSettings);
            SetConnectionStatus(false);
            _inialized = true;
        }

        public override void DataUpdated()
        {
            // Refreshes the data source list while trying to keep the current selection.
            QBDataSourcesSelectedItem = UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources, QBDataSourcesSelectedItem);
            base.DataUpdated();
        }

        protected override void ApplySettings()
        {
            // Falls back to the entry with a null Id when no entry has the saved data source id.
            QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == ExportSettings.QBDataSourceId) ?? QBDataSources.FirstOrDefault(m => m.Id == null);
            QBFileName = ExportSettings.Database;
            QBDataSourceField.SetFieldMapping(ExportSettings.QBDataSourceFieldId);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            AutoCloseTask.IsAutoCloseTask = ExportSettings.CloseAfterExport;
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
            ErrorAction.SetSkipOtherStepsRerequest(ExportSettings.SkipOtherStepsRerequest);
            // A missing timesheet format becomes index 0.
            TimesheetFormatSelectedIndex = ExportSettings.TimesheetFormat.GetValueOrDefault();
            // Names the selected data source when its Id is non-empty, otherwise the short file
            // name.
            SyncItemConnectionText = string.Format("To {0}", !string.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id) ? QBDataSourcesSelectedItem.Name : QBFileShortName);
            InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);
            // The default mapping is built only when no mapping was saved.
            if (ExportSettings.QBMapping == null) ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ExportSettings);
        }

        private int _timesheetFormatSelectedIndex;
        public int TimesheetFormatSelectedIndex
        {
            get => _timesheetFormatSelectedIndex;
            set => this.ChangePropertyValue(ref _timesheetFormatSelectedIndex, value, () =>
                                                                                      {
                                                                                          if (_inialized)
                                                                                          {
                                                                                              // The stored mapping is swapped out so the rows are
                                                                                              // rebuilt from the default mapping, then put back;
                                                                                              // the rows' mapping reaches the settings only
                                                                                              // through BuildConfig.
                                                                                              var savedMapping = ExportSettings.QBMapping;
                                                                                              ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
                                                                                              InitMapping(ExportSettings);
                                                                                              ExportSettings.QBMapping = savedMapping;
                                                                                          }
                                                                                      }, nameof(TimesheetFormatSelectedIndex));
        }

        private ExportFieldMappingViewModel _fieldMapping;
        public ExportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => this.ChangePropertyValue(ref _fieldMapping, value, null, nameof(FieldMapping));
        }

        /// <summary>
        /// Checks run in order and stop at the first failure; a null ErrorAction or FieldMapping
        /// fails because null is not equal to true.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!ValidateFileSource()) return false;
            if (!ValidateApprovalStep(SelectedStepName)) return false;
            if (ErrorAction?.ValidateApprovalPerson() != true) return false;
            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id) != true) return false;
            if (FieldMapping?.Validate() != true) return false;
            return true;
        }

        protected override JsonSettings BuildConfig()
        {
            // Database comes from QBFileName, the mapping from the current FieldMapping rows, and
            // TimesheetFormat stores the selected index.
            var importSettings = new JsonSettings
                                 {
                                     IntegrationType = JsonIntegrationType.QBTimesheetExport,
                                     Name = ExportSettings.Name,
                                     Database = QBFileName,
                                     ExportSettings = new JsonExportSettings
                                                      {
                                                          StepNo = SelectedStepName?.Id,
                                                          ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                                                          ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                                                          SkipOtherStepsRerequest = ErrorAction.SkipOtherStepsRerequest,
                                                          QBDataSourceId = QBDataSourcesSelectedItem?.Id,
                                                          QBDataSourceFieldId = QBDataSourceField.GetMappedField(),
                                                          QBMapping = JsonSettings.CreateJsonQBMapping(FieldMapping.GetMapping()),
                                                          CloseAfterExport = AutoCloseTask.IsAutoCloseTask,
                                                          TimesheetFormat = TimesheetFormatSelectedIndex,
                                                      }
                                 };
            // The schedule is added to the export settings after the object is built.
            UpdateSchedule(importSettings.ExportSettings, RunSchedule);
            return importSettings;
        }

        protected override bool IsExport => true;

        public override string CustomRunText => "Custom Export";

        private void InitMapping(ExportSettings settings) => SetFieldsMapping(FieldMapping, settings);

        public override void CleanTemp()
        {
            CancelTestQBConnection();
            // Reapplying the stored settings resets the form, dropping edits that were not saved.
            ApplySettings();
            base.CleanTemp();
        }

        /// <summary>
        /// Index 1 selects the single-activity fields; any other value, including the default 0,
        /// selects the weekly fields.
        /// </summary>
        protected override ExtSourceField[] ExternalFields => _timesheetFormatSelectedIndex == 1 ? QBFields.Timesheet_SingleActivity_Fields : QBFields.Timesheet_Weekly_Fields;
    }
}
