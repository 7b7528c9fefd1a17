/*
 * Configures a check of whether invoices are paid: the data source, the approval step, a text
 * field holding the voucher id, and checkmark, date and numeric fields that receive the result.
 * The SyncConfig constructor rejects any other integration type, creates the controls and restores
 * stored values through ApplySettings. The other constructor starts a new setup with defaults.
 * ValidateBeforeSave gates saving, and BuildConfig writes the controls back into a JsonSettings.
 */
using TalroRio.Core.Extensions;
using TalraVan.Models;
using TalraVan.Models.Settings;
using System;
using System.Linq;
using TalraVan.Models.Import;
using TalraVan.Resources;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/dorveren-visual-text.png",
        "Dorveren VISUAL: Checking for paid")]
    class InfVCheckingInvoicePaidStatusViewModel : InfVExportBaseViewModel
    {
        public InfVCheckingInvoicePaidStatusViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            // A null ExportSettings fails too, because the null-conditional yields null, which is
            // not equal to the expected type.
            if (ExportSettings?.IntegrationType != IntegrationType.InfV_InvoicePaidEvent)
                throw new Exception("invalid config");
            // Sources and steps load first so that ApplySettings can find DataSourceId and
            // StepFieldValue among them.
            FillDataSources(Models.SyncItemsContainerHolder.Instance?.InfVDataSources?.DataSources);
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            // Must precede ApplySettings, which calls into every control made here. -1 goes in
            // place of a user id, and the stored error person is selected afterwards.
            CreateControlsViewModels(-1);
            ApplySettings();
        }
        public InfVCheckingInvoicePaidStatusViewModel(FormViewModel parent) : base(parent)
        {
            ExportSettings.Name = GetName("Checking for paid");
            FillDataSources(Models.SyncItemsContainerHolder.Instance?.InfVDataSources?.DataSources);
            // Defaults are the first source (null when the list is empty), the last step and, for
            // error handling, the signed-in user.
            DataSourcesSelectedItem = DataSources?.FirstOrDefault();
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            CreateControlsViewModels(Parent.User?.Id);
            // Only valid after CreateControlsViewModels, which creates VoucherIDFieldId.
            VoucherIDFieldId.SetFieldMapping(null);
        }
        private void CreateControlsViewModels(int? currentUserId)
        {
            RunSchedule = new RunScheduleViewModel();
            // Only text fields may hold the voucher id. The date and numeric filters below narrow
            // each result field the same way.
            VoucherIDFieldId = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text,
                SyncText.VoucherIDFieldShouldBeSpecified);
            ResultCheckmark = new CheckMarkSelectorViewModel(Parent.Model?.Fields);
            AutoCloseTask = new AutoCloseTaskViewModel();
            ResultPaymentDate = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Date);
            ResultPaidAmount = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Numeric);
            ResultRemainingAmount = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Numeric);
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, currentUserId, false);
        }
        /// <summary>
        /// There is no external field list, and BuildConfig writes no FieldsMapping.
        /// </summary>
        protected override ExtSourceField[] ExternalFields => null;

        public override void DataUpdated()
        {
            // The selection survives a refresh unless its Id left the shared list.
            DataSourcesSelectedItem = UpdateDataSources(Models.SyncItemsContainerHolder.Instance?.InfVDataSources?.DataSources,
                DataSourcesSelectedItem);

            base.DataUpdated();
        }

        protected override void ApplySettings()
        {
            // A stored DataSourceId missing from the list leaves no source selected.
            DataSourcesSelectedItem = DataSources?.FirstOrDefault(m => m.Id == ExportSettings.DataSourceId);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            VoucherIDFieldId.SetFieldMapping(ExportSettings.SourceDocumentFieldId);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            ResultCheckmark.SetFieldMapping(ExportSettings.ResultFieldId);
            AutoCloseTask.IsAutoCloseTask = ExportSettings.CloseAfterExport;
            ResultPaymentDate.SetFieldMapping(ExportSettings.ResultPaymentDateFieldId);
            ResultPaidAmount.SetFieldMapping(ExportSettings.ResultPaidAmountFieldId);
            ResultRemainingAmount.SetFieldMapping(ExportSettings.ResultRemainingAmountFieldId);
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
            // Empty unless a source with an Id is selected.
            SyncItemConnectionText = !string.IsNullOrEmpty(DataSourcesSelectedItem?.Id) ? $"To {DataSourcesSelectedItem.Name}" : "";
            // Runs last so the schedule text sees the restored step and times.
            InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);
        }



        FieldSelectorViewModel _voucherIDFieldId;
        public FieldSelectorViewModel VoucherIDFieldId { get => _voucherIDFieldId; set => ChangePropertyValue(ref _voucherIDFieldId, value); }


        private CheckMarkSelectorViewModel _resultCheckmark;
        public CheckMarkSelectorViewModel ResultCheckmark { get => _resultCheckmark; set => ChangePropertyValue(ref _resultCheckmark, value); }

        FieldSelectorViewModel _resultPaymentDate;
        public FieldSelectorViewModel ResultPaymentDate { get => _resultPaymentDate; set => ChangePropertyValue(ref _resultPaymentDate, value); }

        FieldSelectorViewModel _resultPaidAmount;
        public FieldSelectorViewModel ResultPaidAmount { get => _resultPaidAmount; set => ChangePropertyValue(ref _resultPaidAmount, value); }

        FieldSelectorViewModel _resultRemainingAmount;
        public FieldSelectorViewModel ResultRemainingAmount { get => _resultRemainingAmount; set => ChangePropertyValue(ref _resultRemainingAmount, value); }

        /// <summary>
        /// Checks stop at the first failure, so only one message shows at a time. The voucher field
        /// is required, and the result fields are not checked.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!ValidateDataSource()) return false;
            if (!ValidateApprovalStep(SelectedStepName)) return false;
            if (!VoucherIDFieldId.Validate()) return false;
            if (!ErrorAction.ValidateApprovalPerson()) return false;
            // The return step is judged against the selected approval step's Id.
            if (!ErrorAction.ValidateReturnStepOnError(SelectedStepName?.Id)) return false;
            return true;
        }

        /// <summary>
        /// Values come from the controls, and only the name comes from ExportSettings.
        /// UpdateSchedule adds the schedule to the export settings through Also.
        /// </summary>
        protected override JsonSettings BuildConfig() => new JsonSettings
        {
            IntegrationType = JsonIntegrationType.InfV_InvoicePaidEvent,
            Name = ExportSettings.Name,
            ExportSettings = new JsonExportSettings
            {
                DataSourceId = DataSourcesSelectedItem?.Id,
                StepNo = SelectedStepName?.Id,
                SourceDocumentFieldId = VoucherIDFieldId.GetMappedField(),
                ResultFieldId = ResultCheckmark.GetMappedField(),
                CloseAfterExport = AutoCloseTask.IsAutoCloseTask,
                ResultPaymentDateFieldId = ResultPaymentDate.GetMappedField(),
                ResultPaidAmountFieldId = ResultPaidAmount.GetMappedField(),
                ResultRemainingAmountFieldId = ResultRemainingAmount.GetMappedField(),
                ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
            }.Also(m => UpdateSchedule(m, RunSchedule))
        };
    }
}
