/*
 * Builds the settings form for exporting invoices to QuickBooks Desktop. The constructor that
 * takes a config reads its export settings and refuses any config that is not an invoice export.
 * The parent-only constructor starts a new export with a default name, data source and mapping.
 * ApplySettings copies the stored ExportSettings into the form's child view models.
 * ValidateBeforeSave and BuildConfig then check that form state and turn it back into JSON
 * settings. CleanTemp re-applies the stored settings, which discards any edits that were not
 * saved.
 */
using TalroRio.Models;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using System;
using System.ComponentModel;
using System.Linq;


namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Export Invoice")]
    class QBInvoiceExportViewModel : QBBaseExportViewModel
    {
        /// <summary>
        /// Opens an existing export. Data sources, step names and every child view model must exist
        /// before ApplySettings, because it looks up and writes to all of them. A missing or
        /// non-invoice export config throws instead of showing a half-filled form.
        /// </summary>
        public QBInvoiceExportViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {            
            ExportSettings = config.GetSettings()?.GetExportSettings();
            if (ExportSettings == null || ExportSettings.IntegrationType != IntegrationType.QuickBooksDesktopInvoice)
            {
                throw new Exception("invalid config");
            }

            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);

            RunSchedule = new RunScheduleViewModel();

            DeduplicateSettings = new DeduplicateSettingsViewModel();

            AutoCloseTask = new AutoCloseTaskViewModel();

            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames);

            FieldMapping = new ExportFieldMappingViewModel();

            ApplySettings();

            SetConnectionStatus(false);
        }

        /// <summary>
        /// Starts a new, unsaved export with fresh ExportSettings, so nothing is applied from a
        /// stored config.
        /// </summary>
        public QBInvoiceExportViewModel(FormViewModel parent)
            : base(parent)
        {
            ExportSettings = new ExportSettings();
            ExportSettings.Name = GetName("Invoice export");

            var currentEmpl = Parent.User?.Id;

            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);

            // The data source whose Id is null is the default entry. ApplySettings falls back to
            // the same entry.
            QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == null);

            QBFileName = string.Empty;

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            // A new export defaults to the last step in the list.
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            
            RunSchedule = new RunScheduleViewModel();

            DeduplicateSettings = new DeduplicateSettingsViewModel();

            AutoCloseTask = new AutoCloseTaskViewModel();

            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, currentEmpl, true);

            FieldMapping = new ExportFieldMappingViewModel();

            // The mapping must be on ExportSettings before InitMapping, which reads it from there.
            ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ExportSettings);

            SetConnectionStatus(false);
        }
        /// <summary>
        /// Index into the memo build options. It is stored as QBBuildMemoType.
        /// </summary>
        private int _buildMemoSelectedIndex;
        public int BuildMemoSelectedIndex
        {
            get => _buildMemoSelectedIndex;
            set => this.ChangePropertyValue(ref _buildMemoSelectedIndex, value);
        }

        private DeduplicateSettingsViewModel _deduplicateSettings;
        public DeduplicateSettingsViewModel DeduplicateSettings
        {
            get => _deduplicateSettings;
            set => this.ChangePropertyValue(ref _deduplicateSettings, value);
        }

        private ExportFieldMappingViewModel _fieldMapping;
        public ExportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => this.ChangePropertyValue(ref _fieldMapping, value);
        }

        /// <summary>
        /// Refreshes the QuickBooks data source list and carries the current selection over to it
        /// before the base refresh runs.
        /// </summary>
        public override void DataUpdated()
        {
            QBDataSourcesSelectedItem = UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources, QBDataSourcesSelectedItem);
            base.DataUpdated();
        }
        /// <summary>
        /// Pushes every stored value into the form. It is run on load and again by CleanTemp, so it
        /// must only read ExportSettings and not the form.
        /// </summary>
        protected override void ApplySettings()
        {
            // If the stored data source Id is no longer in the list, the selection falls back to
            // the entry with a null Id.
            QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == ExportSettings.QBDataSourceId) ?? QBDataSources.FirstOrDefault(m => m.Id == null);

            QBFileName = ExportSettings.Database;
            QBDataSourceField.SetFieldMapping(ExportSettings.QBDataSourceFieldId);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            // A missing memo type becomes index 0.
            BuildMemoSelectedIndex = ExportSettings.QBBuildMemoType ?? 0;
            DeduplicateSettings.IsUniqueCheck = ExportSettings.IsUniqueCheck;

            AutoCloseTask.IsAutoCloseTask = ExportSettings.CloseAfterExport;

            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
            ErrorAction.SetSkipOtherStepsRerequest(ExportSettings.SkipOtherStepsRerequest);

            // A selected source with a non-empty Id shows as, for example, "To Sales". Otherwise
            // the short name of the QuickBooks file is used.
            SyncItemConnectionText = $"To {(!string.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id) ? QBDataSourcesSelectedItem.Name : QBFileShortName)}";
            
            InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);
            InitMapping(ExportSettings);
        }
        
        private void InitMapping(ExportSettings settings) => SetFieldsMapping(FieldMapping, settings, true);

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure. Because of the `!=
        /// true` tests, a null ErrorAction or FieldMapping counts as invalid.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!ValidateFileSource())
                return false;

            if (!ValidateApprovalStep(SelectedStepName))
                return false;

            if (ErrorAction?.ValidateApprovalPerson() != true)
                return false;

            // The return step is checked against the export step, so the export step is validated
            // first.
            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id) != true)
                return false;

            if (FieldMapping?.Validate() != true)
                return false;

            return true;
        }

        /// <summary>
        /// Copies the current form state, not the stored ExportSettings, into a new JSON config.
        /// The QuickBooks file name goes into Database.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var config = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.QuickBooksDesktopInvoice,
                Name = ExportSettings.Name,
                Database = QBFileName
            };

            config.ExportSettings = new JsonExportSettings
            {
                StepNo = SelectedStepName?.Id,
                ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                SkipOtherStepsRerequest = ErrorAction.SkipOtherStepsRerequest,
                QBDataSourceId = QBDataSourcesSelectedItem?.Id,
                QBDataSourceFieldId = QBDataSourceField.GetMappedField(),
                CloseAfterExport = AutoCloseTask.IsAutoCloseTask,
                IsUniqueCheck = DeduplicateSettings.IsUniqueCheck,
                QBBuildMemoType = BuildMemoSelectedIndex,
                QBMapping = JsonSettings.CreateJsonQBMapping(FieldMapping.GetMapping())
            };

            // Schedule times are added after the export settings object exists, because
            // UpdateSchedule writes into it.
            UpdateSchedule(config.ExportSettings, RunSchedule);

            return config;
        }

        protected override bool IsExport => true;

        public override string CustomRunText => "Custom Export";

        /// <summary>
        /// Cancels any running connection test before resetting the form, so a late result cannot
        /// overwrite the restored state.
        /// </summary>
        public override void CleanTemp()
        {
            CancelTestQBConnection();
            ApplySettings();

            base.CleanTemp();
        }

        /// <summary>
        /// The invoice field list is the external side of the field mapping.
        /// </summary>
        protected override ExtSourceField[] ExternalFields => QBFields.Invoice_Fields;
    }
}
