/*
 * Edits one QuickBooks Desktop duplicate-invoice check attached to a workflow form. It either
 * loads a saved SyncConfig or starts from defaults, and it writes the edits back out as
 * JsonSettings. ExportSettings holds the stored values. ApplySettings copies them into the step,
 * schedule, error-action and mapping view models, and BuildConfig reads that edited state back
 * into a new JsonSettings. CleanTemp throws away unsaved edits by cancelling a pending connection
 * test and re-applying ExportSettings.
 */
using TalroRio.Models;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using System;
using System.Linq;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// Pairs a WPF pack URI for the icon with the title this integration is shown under.
    /// </summary>
    [Description(@"pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Checking for duplicate invoices")]
    class QBInvoiceCheckingDuplicateViewModel : QBBaseViewModel
    {
        /// <summary>
        /// If GetSettings or GetExportSettings yields null, the ?. chain compares null with the
        /// enum, so the check throws. A missing config therefore fails the same way as a config for
        /// another integration type.
        /// </summary>
        public QBInvoiceCheckingDuplicateViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            this.ExportSettings = config.GetSettings()?.GetExportSettings();
            if (this.ExportSettings?.IntegrationType != IntegrationType.QBInvoiceCheckingDuplicate) throw new Exception("invalid config");
            this.FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
            this.StepNames = ViewModelHelper.GetStepNameList(this.Parent.Model?.StepNames);
            this.RunSchedule = new RunScheduleViewModel();
            this.ErrorAction = new ErrorActionViewModel(this.Parent.GetPersons(), this.Parent.Model?.StepNames);

            this.FieldMapping = new ExportFieldMappingViewModel();
            // Must run after RunSchedule, ErrorAction and FieldMapping are assigned, because
            // ApplySettings calls into them.
            this.ApplySettings();
            this.SetConnectionStatus(false);
        }

        public QBInvoiceCheckingDuplicateViewModel(FormViewModel parent) : base(parent)
        {
            this.ExportSettings = new ExportSettings();
            this.ExportSettings.Name = GetName("Checking for duplicate invoices");
            var myUserId = this.Parent.User?.Id;
            this.FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
            // A new item starts on the data-source entry whose Id is null, the same entry
            // ApplySettings falls back to.
            this.QBDataSourcesSelectedItem = this.QBDataSources?.FirstOrDefault(m => m.Id == null);
            this.QBFileName = string.Empty;
            this.StepNames = ViewModelHelper.GetStepNameList(this.Parent.Model?.StepNames);
            // select last step
            this.SelectedStepName = ViewModelHelper.GetLastStep(this.StepNames);
            this.RunSchedule = new RunScheduleViewModel();
            this.ErrorAction = new ErrorActionViewModel(this.Parent.GetPersons(), this.Parent.Model?.StepNames, myUserId, true);

            this.FieldMapping = new ExportFieldMappingViewModel();
            // The code-built default mapping is stored on ExportSettings first, so InitMapping,
            // which reads the settings, starts from it.
            this.ExportSettings.QBMapping = this.BuildDefaultMappingBasedOnCode();
            this.InitMapping(this.ExportSettings);
            this.SetConnectionStatus(false);
        }

        /// <summary>
        /// Rebuilds the data-source list and keeps as the selection whatever UpdateQBDataSources
        /// returns for the previous choice, before the base handling runs.
        /// </summary>
        public override void DataUpdated()
        {
            this.QBDataSourcesSelectedItem = this.UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources, this.QBDataSourcesSelectedItem);
            base.DataUpdated();
        }

        protected override void ApplySettings()
        {
            // Restores the saved data source by Id. If that Id is absent (say "A" was saved but
            // the list holds only "B" and the null-Id entry), the null-Id entry is chosen. A null
            // list leaves the selection null.
            var qbSource = this.QBDataSources?.FirstOrDefault(m => m.Id == this.ExportSettings.QBDataSourceId);
            if (qbSource == null)
            {
                qbSource = this.QBDataSources?.FirstOrDefault(m => m.Id == null);
            }
            this.QBDataSourcesSelectedItem = qbSource;
            this.QBFileName = this.ExportSettings.Database;
            this.QBDataSourceField.SetFieldMapping(this.ExportSettings.QBDataSourceFieldId);
            this.SelectedStepName = ViewModelHelper.FindStepName(this.StepNames, this.ExportSettings.StepFieldValue);
            this.RunSchedule.SetScheduledTimes(this.ExportSettings.ScheduledTimes);
            this.ErrorAction.SelectErrorApprovalPerson(this.ExportSettings.ErrorApprovalPerson);
            this.ErrorAction.SelectReturnStep(this.ExportSettings.ReturnStepOnError);
            this.ErrorAction.SetSkipOtherStepsRerequest(this.ExportSettings.SkipOtherStepsRerequest);
            // The source name is shown only for an entry with a non-empty Id; the null-Id entry
            // and a missing selection both show QBFileShortName instead.
            this.SyncItemConnectionText = $"To {(!string.IsNullOrEmpty(this.QBDataSourcesSelectedItem?.Id) ? this.QBDataSourcesSelectedItem.Name : this.QBFileShortName)}";
            this.InitSyncItemScheduleText(this.SelectedStepName, "Checking duplicate", false, this.RunSchedule);
            this.InitMapping(this.ExportSettings);
        }

        private ExportFieldMappingViewModel _fieldMapping;
        public ExportFieldMappingViewModel FieldMapping
        {
            get { return _fieldMapping; }
            set { this.ChangePropertyValue(ref _fieldMapping, value, null, nameof(FieldMapping)); }
        }
        private void InitMapping(ExportSettings settings) => this.SetFieldsMapping(this.FieldMapping, settings);

        /// <summary>
        /// Checks run in order and stop at the first failure. A null ErrorAction or FieldMapping
        /// makes the ?. result null, which is not true, so the check fails.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!this.ValidateFileSource()) return false;
            if (!ValidateApprovalStep(this.SelectedStepName)) return false;
            if (this.ErrorAction?.ValidateApprovalPerson() != true) return false;
            if (this.ErrorAction?.ValidateReturnStepOnError(this.SelectedStepName?.Id) != true) return false;
            if (this.FieldMapping?.Validate() != true) return false;
            return true;
        }

        /// <summary>
        /// Name is carried over from ExportSettings unchanged, while every other value comes from
        /// the current edited state.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var settings = new JsonSettings() { IntegrationType = JsonIntegrationType.QBInvoiceCheckingDuplicate, Name = this.ExportSettings.Name, Database = this.QBFileName, ExportSettings = new JsonExportSettings() };
            settings.ExportSettings.StepNo = this.SelectedStepName?.Id;
            settings.ExportSettings.ErrorApprovalPerson = this.ErrorAction.SelectedApprovalPerson?.Id;
            settings.ExportSettings.ReturnStepOnError = this.ErrorAction.SelectedReturnStepOnError?.Id;
            settings.ExportSettings.SkipOtherStepsRerequest = this.ErrorAction.SkipOtherStepsRerequest;
            settings.ExportSettings.QBDataSourceId = this.QBDataSourcesSelectedItem?.Id;
            settings.ExportSettings.QBDataSourceFieldId = this.QBDataSourceField.GetMappedField();
            settings.ExportSettings.QBMapping = JsonSettings.CreateJsonQBMapping(this.FieldMapping.GetMapping());
            UpdateSchedule(settings.ExportSettings, this.RunSchedule);
            return settings;
        }
        protected override bool IsExport => true;

        public override string CustomRunText => "Custom checking";
        /// <summary>
        /// The connection test is cancelled before ApplySettings overwrites the edited state with
        /// the stored ExportSettings.
        /// </summary>
        public override void CleanTemp()
        {
            this.CancelTestQBConnection();
            this.ApplySettings();
            base.CleanTemp();
        }

        protected override ExtSourceField[] ExternalFields => QBFields.InvoiceCheckDuplicate_Fields;
    }
}
