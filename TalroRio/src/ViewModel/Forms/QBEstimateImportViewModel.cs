/*
 * Edits a QuickBooks Desktop estimate import. One constructor loads the ImportSettings of an
 * existing SyncConfig and the other creates fresh settings with a generated name and default
 * mapping; both build the step, schedule, error-action and field-mapping view models.
 * ApplySettings copies ImportSettings into that UI state and is reused by CleanTemp to discard
 * edits. BuildConfig reads the UI state back into a JsonSettings carrying import settings.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using TalroRio.Models;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// view model for EstimateImport settings
    /// </summary>
    [Description("pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Import Estimate")]
    internal class QBEstimateImportViewModel : QBBaseViewModel
    {
        #region constructors

        /// <summary>
        /// Constructor to create viewmodel for existing Quickbooks Estimate Import
        /// </summary>
        /// <param name="parent">parent viewmodel</param>
        /// <param name="config">config with import settings</param>
        public QBEstimateImportViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            // If GetSettings returns null, the null-conditional chain leaves ImportSettings null.
            ImportSettings = config.GetSettings()?.GetImportSettings();

            // A null ImportSettings makes this comparison true, so a missing settings object
            // throws "Invalid config." just like a config for another integration type.
            if (ImportSettings?.IntegrationType != IntegrationType.EstimateImport)
                throw new Exception("Invalid config.");

            // The data sources must be loaded before ApplySettings looks up the stored selection
            // in them.
            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);

            StepNames = ViewModelHelper.GetStepNameList(this.Parent.Model.StepNames);
            RunSchedule = new RunScheduleViewModel();
            // This passes -1 and false, while the new-import constructor passes the current user's
            // id and true. The stored approval person is selected afterwards by ApplySettings.
            ErrorAction = new ErrorActionViewModel(this.Parent.GetPersons(), this.Parent.Model?.StepNames, -1, false);
            FieldMapping = new ImportFieldMappingViewModel();

            // ApplySettings relies on RunSchedule, ErrorAction and FieldMapping, so it runs only
            // after they are created.
            ApplySettings();
            SetConnectionStatus(false, null);
        }

        /// <summary>
        /// Constructor to create viewmodel for new Quickbooks Estimate Import
        /// </summary>
        /// <param name="parent">parent viewmodel</param>
        public QBEstimateImportViewModel(FormViewModel parent)
            : base(parent)
        {
            ImportSettings = new ImportSettings();
            // GetName builds the default name from the "Estimate Import" label.
            ImportSettings.Name = GetName("Estimate Import");

            int? personId = Parent.User?.Id;
            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
            // Starts on the entry with a null Id; this stays null if no data sources are loaded.
            QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == null);
            QBFileName = string.Empty;

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            RunSchedule = new RunScheduleViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model.StepNames, personId, true);
            FieldMapping = new ImportFieldMappingViewModel();
            
            // The default mapping is stored in ImportSettings first so that InitMapping has a
            // mapping to load into FieldMapping.
            ImportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ImportSettings);
            SetConnectionStatus(false, null);
        }

        #endregion

        public override void DataUpdated()
        {
            // Keeps the current selection across a data source refresh by assigning back the item
            // UpdateQBDataSources returns.
            QBDataSourcesSelectedItem = UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources, QBDataSourcesSelectedItem);
            base.DataUpdated();
        }

        #region private methods

        protected override void ApplySettings()
        {
            // If the stored id matches no entry, the entry with a null Id is selected instead.
            QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == ImportSettings.QBDataSourceId)
                ?? QBDataSources.FirstOrDefault(m => m.Id == null);
            QBFileName = ImportSettings.Database;
            QBDataSourceField.SetFieldMapping(ImportSettings.QBDataSourceFieldId);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ImportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ImportSettings.ScheduledTimes);
            ErrorAction.SelectErrorApprovalPerson(ImportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ImportSettings.ReturnStepOnError);
            ErrorAction.SetSkipOtherStepsRerequest(ImportSettings.SkipOtherStepsRerequest);
            // The caption uses the data source Name only when its Id is non-empty; otherwise it
            // shows QBFileShortName.
            SyncItemConnectionText = $"To {(!string.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id) ? QBDataSourcesSelectedItem.Name : QBFileShortName)}";
            // The schedule caption is built with the "Import Estimate" label and the selected
            // step.
            InitSyncItemScheduleText(SelectedStepName, "Import Estimate", true, RunSchedule);

            // The stored QBMapping is passed on as it is; no default mapping is built here.
            InitMapping(ImportSettings);
        }

        private void InitMapping(ImportSettings settings) => SetFieldsMapping(FieldMapping, settings);

        #endregion

        /// <summary>
        /// Current form fields mapping
        /// </summary>
        public ImportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => ChangePropertyValue(ref _fieldMapping, value);
        }
        private ImportFieldMappingViewModel _fieldMapping;

        #region public methods - validations

        /// <summary>
        /// Short-circuits on the first failed check; a null ErrorAction makes the comparison with
        /// true fail. The field mapping is not validated.
        /// </summary>
        public override bool ValidateBeforeSave()
            => ValidateFileSource()
            && ValidateApprovalStep(SelectedStepName)
            && ErrorAction?.ValidateApprovalPerson() == true
            && ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) == true;

        #endregion

        #region generate configs

        /// <summary>
        /// Every value except Name is read from the current UI state; Database comes from
        /// QBFileName.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            JsonSettings config = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.EstimateImport,
                Name = ImportSettings.Name,
                Database = QBFileName,
                ImportSettings = new JsonImportSettings
                {
                    StepNo = SelectedStepName?.Id,
                    ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                    ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                    SkipOtherStepsRerequest = ErrorAction.SkipOtherStepsRerequest,
                    QBDataSourceId = QBDataSourcesSelectedItem?.Id,
                    QBDataSourceFieldId = QBDataSourceField.GetMappedField(),
                    QBMapping = JsonSettings.CreateJsonQBMapping(FieldMapping.GetMapping())
                }
            };

            // The schedule is written into the import settings after the object has been built.
            UpdateSchedule(config.ImportSettings, RunSchedule);

            return config;
        }

        #endregion

        protected override bool IsExport => false;

        public override string CustomRunText => "Custom Import";

        /// <summary>
        /// Cancels any pending connection test and re-applies the stored ImportSettings, dropping
        /// unsaved edits, before the base cleanup runs.
        /// </summary>
        public override void CleanTemp()
        {
            CancelTestQBConnection();
            ApplySettings();
            base.CleanTemp();
        }

        /// <summary>
        /// Supplies the estimate-import field list used for mapping.
        /// </summary>
        protected override ExtSourceField[] ExternalFields => QBFields.EstimateImport_Fields;
    }
}
