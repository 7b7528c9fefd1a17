/*
 * Configures invoice export: the data source, approval step, schedule, a text field for the
 * returned transaction id, auto-close, error handling, and a mapping from form fields to the
 * invoice's external fields. The SyncConfig constructor rejects any other integration type, builds
 * the controls and restores them with ApplySettings. The other constructor picks defaults and
 * seeds the mapping from BuildDefaultMappingBasedOnCode. BuildConfig turns the controls and the
 * mapping back into a JsonSettings.
 */
using TalroRio.Core.Extensions;
using TalraVan.Models;
using TalraVan.Models.Settings;
using System;
using System.Linq;
using TalraVan.Models.Import;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/dorveren-visual-text.png",
        "Dorveren VISUAL: Export Invoice")]
    class InfVInvoiceExportViewModel : InfVExportBaseViewModel
    {
        public InfVInvoiceExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            // A null ExportSettings fails this check too.
            if (ExportSettings?.IntegrationType != IntegrationType.InfV_InvoiceExport)
                throw new Exception("invalid config");
            FillDataSources(Models.SyncItemsContainerHolder.Instance?.InfVDataSources?.DataSources);
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            RunSchedule = new RunScheduleViewModel();
            ResultTxnID = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text);
            AutoCloseTask = new AutoCloseTaskViewModel();
            // -1 goes in place of a user id here, and ApplySettings then selects the stored error
            // person.
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);

            // Created before ApplySettings, which ends with InitMapping.
            ExportFieldMapping = new ExportFieldMappingViewModel();
            ApplySettings();
        }

        public InfVInvoiceExportViewModel(FormViewModel parent) : base(parent)
        {
            ExportSettings.Name = GetName("Invoice export");
            var userId = Parent.User?.Id;
            FillDataSources(Models.SyncItemsContainerHolder.Instance?.InfVDataSources?.DataSources);
            DataSourcesSelectedItem = DataSources?.FirstOrDefault();
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            RunSchedule = new RunScheduleViewModel();
            ResultTxnID = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text);
            AutoCloseTask = new AutoCloseTaskViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId, false);

            ExportFieldMapping = new ExportFieldMappingViewModel();
            // The starting mapping is built from the form fields and Invoice_Fields, and is stored
            // in ExportSettings before InitMapping reads it.
            ExportSettings.FieldsMapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ExportSettings);
        }

        /// <summary>
        /// Read by BuildDefaultMappingBasedOnCode in the new-setup constructor.
        /// </summary>
        protected override ExtSourceField[] ExternalFields => InfVFields.Invoice_Fields;

        public override void DataUpdated()
        {
            // Same merge as the paid-status screen: the selection survives unless its source Id is
            // gone.
            DataSourcesSelectedItem = UpdateDataSources(Models.SyncItemsContainerHolder.Instance?.InfVDataSources?.DataSources,
                DataSourcesSelectedItem);

            base.DataUpdated();
        }

        protected override void ApplySettings()
        {
            DataSourcesSelectedItem = DataSources?.FirstOrDefault(m => m.Id == ExportSettings.DataSourceId);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            AutoCloseTask.IsAutoCloseTask = ExportSettings.CloseAfterExport;
            ResultTxnID.SetFieldMapping(ExportSettings.ResultTxnIDFieldId);
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
            SyncItemConnectionText = !string.IsNullOrEmpty(DataSourcesSelectedItem?.Id) ? $"To {DataSourcesSelectedItem.Name}" : "";
            InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);
            // The mapping is loaded last, after the other controls are restored.
            InitMapping(ExportSettings);
        }

        /// <summary>
        /// Because of the short-circuit &amp;&amp;, later checks and their message boxes don't run
        /// once one fails. The "?. == true" form makes a null ErrorAction or ExportFieldMapping
        /// count as a failure. ResultTxnID is not checked.
        /// </summary>
        public override bool ValidateBeforeSave() => 
            ValidateDataSource() &&
            ValidateApprovalStep(SelectedStepName) &&
            ErrorAction?.ValidateApprovalPerson() == true &&
            ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id) == true &&
            ExportFieldMapping?.Validate() == true;

        /// <summary>
        /// FieldsMapping is rebuilt from the mapping control through CreateFieldsMapping, and
        /// UpdateSchedule adds the schedule through Also.
        /// </summary>
        protected override JsonSettings BuildConfig() => new JsonSettings
        {
            IntegrationType = JsonIntegrationType.InfV_InvoiceExport,
            Name = ExportSettings.Name,
            ExportSettings = new JsonExportSettings
            {
                DataSourceId = DataSourcesSelectedItem?.Id,
                StepNo = SelectedStepName?.Id,
                ResultTxnIDFieldId = ResultTxnID.GetMappedField(),
                CloseAfterExport = AutoCloseTask.IsAutoCloseTask,
                ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                FieldsMapping = JsonSettings.CreateFieldsMapping(ExportFieldMapping.GetMapping()),
            }.Also(m => UpdateSchedule(m, RunSchedule))
        };
    }
}
