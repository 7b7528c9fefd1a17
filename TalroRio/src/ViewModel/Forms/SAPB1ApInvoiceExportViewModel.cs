/*
 * Edits one SAP Business One A/P invoice export for a workflow form. In place of a QuickBooks data
 * source it keeps SAP B1 connection settings, and it adds a deduplication flag and a text-field
 * selector for the result document ID. Both constructors create the child view models, including
 * ResultTxnID, before ApplySettings or InitMapping use them. ApplySettings copies stored
 * ExportSettings into them, BuildConfig copies their state into a new JsonSettings, and CleanTemp
 * reverts to the stored settings.
 */
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using System;

namespace TalroRio.ViewModel.Forms
{
    [Description(@"pack://application:,,,/Images/sap.png", "SAP Business One: Export A/P Invoice")]
    class SAPB1ApInvoiceExportViewModel : SAPB1BaseViewModel
    {
        /// <summary>
        /// A null result from GetSettings or GetExportSettings reaches the type check as null and
        /// throws "invalid config", just like a config for a different integration.
        /// </summary>
        public SAPB1ApInvoiceExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            this.ExportSettings = config.GetSettings()?.GetExportSettings();
            if (this.ExportSettings?.IntegrationType != IntegrationType.SAPB1APInvoiceExport) throw new Exception("invalid config");
            this.StepNames = ViewModelHelper.GetStepNameList(this.Parent.Model?.StepNames);
            this.RunSchedule = new RunScheduleViewModel();
            this.DeduplicateSettings = new DeduplicateSettingsViewModel();
            // Created before ApplySettings, which calls SetFieldMapping on it.
            this.ResultTxnID = this.BuildResultDocIDFieldSelectorViewModel();
            this.ErrorAction = new ErrorActionViewModel(this.Parent.GetPersons(), this.Parent.Model?.StepNames);

            this.FieldMapping = new ExportFieldMappingViewModel();
            this.ApplySettings();
            this.SetConnectionStatus(false);
        }

        public SAPB1ApInvoiceExportViewModel(FormViewModel parent) : base(parent)
        {
            this.ExportSettings = new ExportSettings();
            this.ExportSettings.Name = GetName("A/P Invoice export");
            var myUserId = this.Parent.User?.Id;
            // A new export starts from the default SAP B1 settings before the step list and child
            // view models are built.
            this.InitDefaultSAPB1Settings();
            this.StepNames = ViewModelHelper.GetStepNameList(this.Parent.Model?.StepNames);
            // select last step
            this.SelectedStepName = ViewModelHelper.GetLastStep(this.StepNames);
            this.RunSchedule = new RunScheduleViewModel();
            this.DeduplicateSettings = new DeduplicateSettingsViewModel();
            this.ResultTxnID = this.BuildResultDocIDFieldSelectorViewModel();
            this.ErrorAction = new ErrorActionViewModel(this.Parent.GetPersons(), this.Parent.Model?.StepNames, myUserId);
            this.FieldMapping = new ExportFieldMappingViewModel();
            this.ExportSettings.SAPB1Mapping = this.BuildDefaultMappingBasedOnCode();
            this.InitMapping(this.ExportSettings);
            this.SetConnectionStatus(false);
        }

        /// <summary>
        /// Offers only the parent form's fields whose type is Text; with no parent model, a null
        /// field list is passed.
        /// </summary>
        private FieldSelectorViewModel BuildResultDocIDFieldSelectorViewModel()
        {
            return new FieldSelectorViewModel(this.Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text);
        }

        protected override void ApplySettings()
        {
            // The SAP B1 settings are applied first, and the connection text below is then
            // formatted from SAPB1Settings.
            this.ApplySAPB1Settings(this.ExportSettings.SAPB1Settings);
            this.SelectedStepName = ViewModelHelper.FindStepName(this.StepNames, this.ExportSettings.StepFieldValue);
            this.RunSchedule.SetScheduledTimes(this.ExportSettings.ScheduledTimes);
            this.DeduplicateSettings.IsUniqueCheck = this.ExportSettings.IsUniqueCheck;
            this.ResultTxnID.SetFieldMapping(this.ExportSettings.ResultTxnIDFieldId);
            this.ErrorAction.SelectErrorApprovalPerson(this.ExportSettings.ErrorApprovalPerson);
            this.ErrorAction.SelectReturnStep(this.ExportSettings.ReturnStepOnError);
            // A null server or company database becomes an empty string: Server "srv" with a null
            // CompanyDB gives "To srv/".
            this.SyncItemConnectionText = $"To {this.SAPB1Settings?.Server ?? ""}/{this.SAPB1Settings?.CompanyDB ?? ""}";
            this.InitSyncItemScheduleTextAsExport(this.SelectedStepName, this.RunSchedule);
            this.InitMapping(this.ExportSettings);
        }
        /// <summary>
        /// Unlike the QuickBooks view models, this also passes the parent form's fields to
        /// SetFieldsMapping.
        /// </summary>
        private void InitMapping(ExportSettings settings) => this.SetFieldsMapping(this.FieldMapping, this.Parent.Model?.Fields, settings);

        private DeduplicateSettingsViewModel _deduplicateSettings;
        public DeduplicateSettingsViewModel DeduplicateSettings
        {
            get { return _deduplicateSettings; }
            set { this.ChangePropertyValue(ref _deduplicateSettings, value, null, nameof(DeduplicateSettings)); }
        }

        private FieldSelectorViewModel _resultTxnID;
        public FieldSelectorViewModel ResultTxnID
        {
            get { return _resultTxnID; }
            set { this.ChangePropertyValue(ref _resultTxnID, value, null, nameof(ResultTxnID)); }
        }

        private ExportFieldMappingViewModel _fieldMapping;
        public ExportFieldMappingViewModel FieldMapping
        {
            get { return _fieldMapping; }
            set { this.ChangePropertyValue(ref _fieldMapping, value, null, nameof(FieldMapping)); }
        }

        /// <summary>
        /// Connection settings are validated in place of a file source. Checks stop at the first
        /// failure, and a null ErrorAction or FieldMapping fails through the != true comparison.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!this.ValidateConnectionSettings()) return false;
            if (!ValidateApprovalStep(this.SelectedStepName)) return false;
            if (this.ErrorAction?.ValidateApprovalPerson() != true) return false;
            if (this.ErrorAction?.ValidateReturnStepOnError(this.SelectedStepName?.Id) != true) return false;
            if (this.FieldMapping?.Validate() != true) return false;
            return true;
        }
        protected override JsonSettings BuildConfig()
        {
            // The dedup flag and result field ID are set in the initializer; the export settings
            // and the current field mapping are then handed to InitBaseSAPB1Settings, and no
            // Database is set.
            var settings = new JsonSettings() { IntegrationType = JsonIntegrationType.SAPB1APInvoiceExport, Name = this.ExportSettings.Name, ExportSettings = new JsonExportSettings() { IsUniqueCheck = DeduplicateSettings.IsUniqueCheck, ResultTxnIDFieldId = ResultTxnID.GetMappedField() } };
            this.InitBaseSAPB1Settings(settings.ExportSettings, this.FieldMapping.GetMapping());
            UpdateSchedule(settings.ExportSettings, this.RunSchedule);
            return settings;
        }
        protected override bool IsExport => true;

        public override string CustomRunText => "Custom Export";

        /// <summary>
        /// Cancels any pending connection test before ApplySettings restores the stored values over
        /// the edited ones.
        /// </summary>
        public override void CleanTemp()
        {
            this.CancelTestConnection();
            this.ApplySettings();
            base.CleanTemp();
        }

        protected override ExtSourceField[] ExternalFields => SAPB1Fields.APInvoice_Fields;
    }
}
