/*
 * Edits a QuickBooks Desktop estimate export. One constructor loads the ExportSettings of an
 * existing SyncConfig and the other creates fresh settings with defaults; both build the child
 * view models for steps, schedule, auto-close, error handling, field mapping and custom-field
 * mapping. ApplySettings copies the stored ExportSettings into that UI state, and CleanTemp reuses
 * it to throw away unsaved edits. ValidateBeforeSave gates saving. BuildConfig reads the current
 * UI state back into a JsonSettings, taking only the name from ExportSettings.
 */
using System;
using System.Linq;
using TalroRio.Models;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// viewmodel for QBEstimateExport
    /// </summary>
    [Description("pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Export Estimate")]
    internal class QBEstimateExportViewModel : QBBaseExportViewModel
    {
        #region constructors

        /// <summary>
        /// Constructor to create viewmodel for existing Quickbooks Estimate Export
        /// </summary>
        /// <param name="parent">parent viewmodel</param>
        /// <param name="config">config with export settings</param>
        public QBEstimateExportViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            // A config saved for any other integration type is rejected with an exception, so it
            // cannot be opened in this editor.
            ExportSettings = config.GetSettings().GetExportSettings();
            if (ExportSettings.IntegrationType != IntegrationType.EstimateExport)
                throw new Exception("invalid config");

            // The data source list must be filled before ApplySettings runs, because ApplySettings
            // picks the selected item by searching QBDataSources.
            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            RunSchedule = new RunScheduleViewModel();
            AutoCloseTask = new AutoCloseTaskViewModel();
            // This passes -1 and false, while the new-config constructor passes the current user's
            // id and true. The approval person stored in the config is selected later, in
            // ApplySettings.
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);
            FieldMapping = new ExportFieldMappingViewModel();
            CustomFieldsMapping = new CustomFieldsMappingViewModel(Parent.Model?.Fields, true);

            // All child view models must already exist at this point. ApplySettings calls into
            // RunSchedule, AutoCloseTask, ErrorAction, FieldMapping and CustomFieldsMapping
            // without creating any of them.
            ApplySettings();
            SetConnectionStatus(false, null);
        }

        /// <summary>
        /// Constructor to create viewmodel for new Quickbooks Estimate Export
        /// </summary>
        /// <param name="parent">parent viewmodel</param>
        public QBEstimateExportViewModel(FormViewModel parent)
            : base(parent)
        {
            ExportSettings = new ExportSettings();
            ExportSettings.Name = GetExportName();

            int? personId = Parent.User?.Id;
            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
            // Selects the entry with a null Id, the same fallback ApplySettings uses. If there are
            // no data sources, the selection stays null.
            QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == null);
            QBFileName = string.Empty;

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            // New exports default to the last step in the list.
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            RunSchedule = new RunScheduleViewModel();
            AutoCloseTask = new AutoCloseTaskViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, personId, true);
            FieldMapping = new ExportFieldMappingViewModel();
            CustomFieldsMapping = new CustomFieldsMappingViewModel(Parent.Model?.Fields, true);

            // A new export starts from the mapping produced by BuildDefaultMappingBasedOnCode,
            // which InitMapping then loads into FieldMapping. This constructor never calls
            // ApplySettings.
            ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ExportSettings);
            SetConnectionStatus(false, null);
        }

        #endregion

        public override void DataUpdated()
        {
            // UpdateQBDataSources refreshes the list and returns the item to select, given the
            // previous selection; the result is assigned back before the base refresh runs.
            QBDataSourcesSelectedItem = UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources, QBDataSourcesSelectedItem);
            base.DataUpdated();
        }

        #region private methods

        protected override void ApplySettings()
        {
            // Matches the stored QBDataSourceId first. For example, if the stored id is not in the
            // list, the entry with a null Id is chosen instead.
            QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == ExportSettings.QBDataSourceId)
                ?? QBDataSources.FirstOrDefault(m => m.Id == null);
            QBFileName = ExportSettings.Database;
            QBDataSourceField.SetFieldMapping(ExportSettings.QBDataSourceFieldId);

            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            AutoCloseTask.IsAutoCloseTask = ExportSettings.CloseAfterExport;
            ResultTxnID.SetFieldMapping(ExportSettings.ResultTxnIDFieldId);
            ResultRefNumber.SetFieldMapping(ExportSettings.ResultRefNumberFieldId);
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
            ErrorAction.SetSkipOtherStepsRerequest(ExportSettings.SkipOtherStepsRerequest);
            // An entry with a non-empty Id shows its Name; the null-Id entry, or no selection at
            // all, shows QBFileShortName instead.
            SyncItemConnectionText = $"To {(!string.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id) ? QBDataSourcesSelectedItem.Name : QBFileShortName)}";
            InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);

            // A stored config without a QB mapping gets the default mapping written into
            // ExportSettings before it is shown.
            if (ExportSettings.QBMapping == null)
                ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ExportSettings);
            // Stored custom-field mappings are matched against the form's current field list.
            CustomFieldsMapping.SetFields(Parent.Model?.Fields, ExportSettings.CustomFieldsMapping);
        }

        #endregion

        public ExportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => ChangePropertyValue(ref _fieldMapping, value);
        }
        private ExportFieldMappingViewModel _fieldMapping;

        public CustomFieldsMappingViewModel CustomFieldsMapping
        {
            get => _customFieldsMapping;
            set => ChangePropertyValue(ref _customFieldsMapping, value);
        }
        private CustomFieldsMappingViewModel _customFieldsMapping;

        #region public methods - validations

        /// <summary>
        /// The checks short-circuit in order, so the first failure stops the rest. Comparing with
        /// true turns a missing child view model, where the null-conditional call yields null, into
        /// a failure.
        /// </summary>
        public override bool ValidateBeforeSave()
            => ValidateFileSource()
            && ValidateApprovalStep(SelectedStepName)
            && ErrorAction?.ValidateApprovalPerson() == true
            && ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id) == true
            && FieldMapping?.Validate() == true
            && CustomFieldsMapping?.Validate() == true;

        #endregion

        #region generate configs

        /// <summary>
        /// Every value except Name comes from the live UI state rather than ExportSettings.
        /// Database is taken from QBFileName.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var config = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.EstimateExport,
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
                    CustomFieldsMapping = JsonSettings.CreateCustomFieldsMapping(CustomFieldsMapping.GetMapping()),
                    CloseAfterExport = AutoCloseTask.IsAutoCloseTask,
                    ResultTxnIDFieldId = ResultTxnID.GetMappedField(),
                    ResultRefNumberFieldId = ResultRefNumber.GetMappedField()
                }
            };

            // The schedule is copied onto the export settings only after the object has been
            // built.
            UpdateSchedule(config.ExportSettings, RunSchedule);

            return config;
        }

        #endregion

        protected override bool IsExport => true;

        public override string CustomRunText => "Custom Export";

        /// <summary>
        /// Passes true as the third argument to SetFieldsMapping; the import view model uses the
        /// two-argument call.
        /// </summary>
        private void InitMapping(ExportSettings settings) => SetFieldsMapping(FieldMapping, settings, true);

        /// <summary>
        /// Cancels any pending QuickBooks connection test, then re-applies the stored
        /// ExportSettings so the form reverts to its saved state before the base cleanup runs.
        /// </summary>
        public override void CleanTemp()
        {
            CancelTestQBConnection();
            ApplySettings();
            base.CleanTemp();
        }

        /// <summary>
        /// Supplies the estimate-export field list that the mapping is built from.
        /// </summary>
        protected override ExtSourceField[] ExternalFields => QBFields.EstimateExport_Fields;
    }
}
