/*
 * Edits one QuickBooks Desktop purchase-order export for a workflow form. It follows the same
 * load, edit and save path as the duplicate-check view model but also carries an auto-close flag
 * and two result-field selectors. The config constructor loads the stored ExportSettings and
 * pushes them into the child view models through ApplySettings, while the parent-only constructor
 * seeds defaults. BuildConfig writes the current state into a new JsonSettings, including
 * CloseAfterExport and both result field IDs, and CleanTemp rolls edits back to the stored
 * settings.
 */
using TalroRio.Models;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using System;
using System.Linq;

namespace TalroRio.ViewModel.Forms
{
    [Description(@"pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Export Purchase Order")]
    class QBPOExportViewModel : QBBaseExportViewModel
    {
        /// <summary>
        /// Throws "invalid config" when the stored settings are missing or belong to another
        /// integration: the ?. chain turns missing settings into null, which never equals
        /// QBPOExport.
        /// </summary>
        public QBPOExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            this.ExportSettings = config.GetSettings()?.GetExportSettings();
            if (this.ExportSettings?.IntegrationType != IntegrationType.QBPOExport) throw new Exception("invalid config");
            this.FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
            this.StepNames = ViewModelHelper.GetStepNameList(this.Parent.Model?.StepNames);
            this.RunSchedule = new RunScheduleViewModel();
            // AutoCloseTask has to exist before ApplySettings runs, because ApplySettings sets
            // IsAutoCloseTask on it directly.
            this.AutoCloseTask = new AutoCloseTaskViewModel();
            this.ErrorAction = new ErrorActionViewModel(this.Parent.GetPersons(), this.Parent.Model?.StepNames);

            this.FieldMapping = new ExportFieldMappingViewModel();
            // Runs only after every child view model it touches has been created above.
            this.ApplySettings();
            this.SetConnectionStatus(false);
        }

        public QBPOExportViewModel(FormViewModel parent) : base(parent)
        {
            this.ExportSettings = new ExportSettings();
            this.ExportSettings.Name = GetName("Purchase order export");
            var myUserId = this.Parent.User?.Id;
            this.FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
            // A new export starts on the null-Id data source with an empty file name.
            this.QBDataSourcesSelectedItem = this.QBDataSources?.FirstOrDefault(m => m.Id == null);
            this.QBFileName = string.Empty;
            this.StepNames = ViewModelHelper.GetStepNameList(this.Parent.Model?.StepNames);
            // select last step
            this.SelectedStepName = ViewModelHelper.GetLastStep(this.StepNames);
            this.RunSchedule = new RunScheduleViewModel();
            this.AutoCloseTask = new AutoCloseTaskViewModel();
            this.ErrorAction = new ErrorActionViewModel(this.Parent.GetPersons(), this.Parent.Model?.StepNames, myUserId, true);

            this.FieldMapping = new ExportFieldMappingViewModel();
            // Stores the code-built default mapping on ExportSettings before InitMapping reads it
            // into FieldMapping.
            this.ExportSettings.QBMapping = this.BuildDefaultMappingBasedOnCode();
            this.InitMapping(this.ExportSettings);
            this.SetConnectionStatus(false);
        }

        public override void DataUpdated()
        {
            // Replaces the selected data source with the result of refreshing the list against the
            // current choice, then defers to the base class.
            this.QBDataSourcesSelectedItem = this.UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources, this.QBDataSourcesSelectedItem);
            base.DataUpdated();
        }

        protected override void ApplySettings()
        {
            // Looks up the saved data-source Id. When nothing matches, for example a source since
            // removed from the list, it falls back to the null-Id entry.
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
            // CloseAfterExport and the two result field IDs are written back by BuildConfig under
            // the same names, so a load followed by a save keeps them.
            this.AutoCloseTask.IsAutoCloseTask = this.ExportSettings.CloseAfterExport;
            this.ResultTxnID.SetFieldMapping(this.ExportSettings.ResultTxnIDFieldId);
            this.ResultRefNumber.SetFieldMapping(this.ExportSettings.ResultRefNumberFieldId);
            this.ErrorAction.SelectErrorApprovalPerson(this.ExportSettings.ErrorApprovalPerson);
            this.ErrorAction.SelectReturnStep(this.ExportSettings.ReturnStepOnError);
            this.ErrorAction.SetSkipOtherStepsRerequest(this.ExportSettings.SkipOtherStepsRerequest);
            // Uses the selected source's Name when its Id is non-empty, otherwise QBFileShortName.
            this.SyncItemConnectionText = $"To {(!string.IsNullOrEmpty(this.QBDataSourcesSelectedItem?.Id) ? this.QBDataSourcesSelectedItem.Name : this.QBFileShortName)}";
            this.InitSyncItemScheduleTextAsExport(this.SelectedStepName, this.RunSchedule);
            this.InitMapping(this.ExportSettings);
        }

        private ExportFieldMappingViewModel _fieldMapping;
        public ExportFieldMappingViewModel FieldMapping
        {
            get { return _fieldMapping; }
            set { this.ChangePropertyValue(ref _fieldMapping, value, null, nameof(FieldMapping)); }
        }
        /// <summary>
        /// Passes an extra true to SetFieldsMapping, which the duplicate-check view model does not.
        /// </summary>
        private void InitMapping(ExportSettings settings) => this.SetFieldsMapping(this.FieldMapping, settings, true);

        /// <summary>
        /// Stops at the first failing check. The != true comparisons also fail when ErrorAction or
        /// FieldMapping is null, because ?. then yields null.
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
        /// Name comes from ExportSettings; Database, step, error handling, mapping, auto-close and
        /// result fields all come from the edited view models.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var settings = new JsonSettings() { IntegrationType = JsonIntegrationType.QBPOExport, Name = this.ExportSettings.Name, Database = this.QBFileName, ExportSettings = new JsonExportSettings() };
            settings.ExportSettings.StepNo = this.SelectedStepName?.Id;
            settings.ExportSettings.ErrorApprovalPerson = this.ErrorAction.SelectedApprovalPerson?.Id;
            settings.ExportSettings.ReturnStepOnError = this.ErrorAction.SelectedReturnStepOnError?.Id;
            settings.ExportSettings.SkipOtherStepsRerequest = this.ErrorAction.SkipOtherStepsRerequest;
            settings.ExportSettings.QBDataSourceId = this.QBDataSourcesSelectedItem?.Id;
            settings.ExportSettings.QBDataSourceFieldId = this.QBDataSourceField.GetMappedField();
            settings.ExportSettings.QBMapping = JsonSettings.CreateJsonQBMapping(this.FieldMapping.GetMapping());
            settings.ExportSettings.CloseAfterExport = this.AutoCloseTask.IsAutoCloseTask;
            settings.ExportSettings.ResultTxnIDFieldId = this.ResultTxnID.GetMappedField();
            settings.ExportSettings.ResultRefNumberFieldId = this.ResultRefNumber.GetMappedField();
            UpdateSchedule(settings.ExportSettings, this.RunSchedule);
            return settings;
        }

        protected override bool IsExport => true;

        public override string CustomRunText => "Custom Export";
        /// <summary>
        /// Cancels a running connection test, then re-applies the stored ExportSettings so unsaved
        /// edits are discarded before the base cleanup.
        /// </summary>
        public override void CleanTemp()
        {
            this.CancelTestQBConnection();
            this.ApplySettings();
            base.CleanTemp();
        }

        protected override ExtSourceField[] ExternalFields => QBFields.POExport_Fields;
    }
}
