/*
 * Drives the form for checking in QuickBooks Desktop whether bills are paid, and turns the user's
 * choices into an export configuration. One constructor loads an existing SyncConfig and rejects
 * any whose settings are not of the bills-paid-status type; the other starts from fresh
 * ExportSettings with defaults. Both fill the data sources and step names and create the child
 * selector view models before ApplySettings or InitMapping runs, because those calls write into
 * the children. BuildConfig does the reverse, reading each child's mapped field back into JSON
 * settings once ValidateBeforeSave passes. CleanTemp cancels a pending QuickBooks connection test
 * and resets every control from the stored ExportSettings.
 */
using System;
using System.Linq;
using TalroRio.Models;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Checking for bill paid")]
    internal class QBBillCheckingPaidStatusViewModel : QBBaseViewModel
    {
        #region Constructors

        /// <summary>
        /// Loads an existing configuration. CreateControlsViewModels and ErrorAction must come
        /// before ApplySettings, which calls SetFieldMapping and the ErrorAction selectors on them
        /// and would fail on nulls otherwise.
        /// </summary>
        public QBBillCheckingPaidStatusViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            ExportSettings = config.GetSettings()?.GetExportSettings();
            // Missing settings also throw here, because a null IntegrationType never equals the
            // bills-paid-status value.
            if (ExportSettings?.IntegrationType != IntegrationType.QBDesktopBillsPaidStatus)
                throw new Exception("invalid config");
            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            CreateControlsViewModels();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);
            ApplySettings();
            SetConnectionStatus(false);
        }

        /// <summary>
        /// Builds a new, unsaved configuration. Nothing is read from disk, so each control gets its
        /// default directly instead of through ApplySettings.
        /// </summary>
        public QBBillCheckingPaidStatusViewModel(FormViewModel parent) : base(parent)
        {
            ExportSettings = new ExportSettings();
            ExportSettings.Name = GetName("Checking for bill paid");
            var userId = Parent.User?.Id;
            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
            // Picks the entry whose Id is null, the same entry ApplySettings falls back to when a
            // stored data source id is not found.
            QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == null);
            QBFileName = string.Empty;
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            // A new configuration starts on the last step in the list.
            SelectedStepName = StepNames.GetLastStep();
            CreateControlsViewModels();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId, true);
            // The mapping is seeded before InitMapping, so the mapping control opens already
            // filled rather than empty.
            ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ExportSettings);
            SetConnectionStatus(false);
        }

        /// <summary>
        /// Each result selector lists only form fields of one type: dates for the payment date,
        /// text for payment info, money for both the paid and the remaining amount.
        /// </summary>
        private void CreateControlsViewModels()
        {
            RunSchedule = new RunScheduleViewModel();
            ResultCheckmark = new CheckMarkSelectorViewModel(Parent.Model?.Fields);
            ResultPaymentDate = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Date);
            ResultPaymentInfo = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text);
            ResultPaidAmount = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Money);
            ResultRemainingAmount = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Money);
            AutoCloseTask = new AutoCloseTaskViewModel();
            FieldMapping = new ExportFieldMappingViewModel();
        }

        #endregion
        #region base overrides
        /// <summary>
        /// Reloads the shared QuickBooks data source list and keeps the current selection where
        /// UpdateQBDataSources can still match it, before the base refresh runs.
        /// </summary>
        public override void DataUpdated()
        {
            QBDataSourcesSelectedItem =
                UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources,
                                    QBDataSourcesSelectedItem);
            base.DataUpdated();
        }

        /// <summary>
        /// Copies every stored value in ExportSettings into its control; BuildConfig reads the same
        /// controls back, so a setting added here needs a matching line there.
        /// </summary>
        protected override void ApplySettings()
        {
            // If the stored data source id no longer exists, for example after a data source was
            // removed, the selection falls back to the null-Id entry.
            QBDataSourcesSelectedItem =
                QBDataSources?.FirstOrDefault(m => m.Id == ExportSettings.QBDataSourceId) ??
                QBDataSources?.FirstOrDefault(m => m.Id == null);
            QBFileName = ExportSettings.Database;
            QBDataSourceField.SetFieldMapping(ExportSettings.QBDataSourceFieldId);
            SelectedStepName = StepNames.FindStepName(ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            ResultCheckmark.SetFieldMapping(ExportSettings.ResultFieldId);
            ResultPaymentDate.SetFieldMapping(ExportSettings.ResultPaymentDateFieldId);
            ResultPaymentInfo.SetFieldMapping(ExportSettings.ResultPaymentInfoFieldId);
            ResultPaidAmount.SetFieldMapping(ExportSettings.ResultPaidAmountFieldId);
            ResultRemainingAmount.SetFieldMapping(ExportSettings.ResultRemainingAmountFieldId);
            AutoCloseTask.IsAutoCloseTask = ExportSettings.CloseAfterExport;
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
            ErrorAction.SetSkipOtherStepsRerequest(ExportSettings.SkipOtherStepsRerequest);

            // A selected data source with a non-empty Id gives text such as "To Main Books";
            // otherwise the short QuickBooks file name is shown.
            if (!string.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id))
            {
                SyncItemConnectionText = $"To {QBDataSourcesSelectedItem.Name}";
            }
            else
            {
                SyncItemConnectionText = $"To {QBFileShortName}";
            }

            InitSyncItemScheduleText(SelectedStepName, "Checking duplicate", false, RunSchedule);
            InitMapping(ExportSettings);
        }

        /// <summary>
        /// Fills the export mapping control from the settings' QuickBooks mapping.
        /// </summary>
        private void InitMapping(ExportSettings settings)
        {
            SetFieldsMapping(FieldMapping, settings, false);
        }
        #endregion
        #region properties
        private CheckMarkSelectorViewModel _resultCheckmark;
        /// <summary>
        /// Checkmark for paid
        /// </summary>
        public CheckMarkSelectorViewModel ResultCheckmark
        {
            get => _resultCheckmark;
            set => this.ChangePropertyValue(ref _resultCheckmark, value);
        }

        private FieldSelectorViewModel _resultPaymentDate;
        public FieldSelectorViewModel ResultPaymentDate
        {
            get => _resultPaymentDate;
            set => this.ChangePropertyValue(ref _resultPaymentDate, value);
        }

        private FieldSelectorViewModel _resultPaymentInfo;
        public FieldSelectorViewModel ResultPaymentInfo
        {
            get => _resultPaymentInfo;
            set => this.ChangePropertyValue(ref _resultPaymentInfo, value);
        }

        private FieldSelectorViewModel _resultPaidAmount;
        /// <summary>
        /// Paid amount
        /// </summary>
        public FieldSelectorViewModel ResultPaidAmount
        {
            get => _resultPaidAmount;
            set => this.ChangePropertyValue(ref _resultPaidAmount, value);
        }

        private FieldSelectorViewModel _resultRemainingAmount;
        public FieldSelectorViewModel ResultRemainingAmount
        {
            get => _resultRemainingAmount;
            set => this.ChangePropertyValue(ref _resultRemainingAmount, value);
        }

        private ExportFieldMappingViewModel _fieldMapping;
        public ExportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => this.ChangePropertyValue(ref _fieldMapping, value);
        }

        #endregion

        #region overrides

        /// <summary>
        /// The checks short-circuit from left to right, so the first failure stops the rest. The
        /// "== true" comparisons make a null child view model count as a failure instead of
        /// throwing.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            return ValidateFileSource() && ValidateApprovalStep(SelectedStepName) &&
                ResultCheckmark?.Validate() == true && ErrorAction?.ValidateApprovalPerson() == true &&
                ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) == true &&
                FieldMapping?.Validate() == true;
        }

        /// <summary>
        /// Name is taken from ExportSettings, while every other value comes from the current
        /// controls.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var config = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.QBDesktopBillsPaidStatus,
                Name = ExportSettings.Name,
                Database = QBFileName,
                ExportSettings = new JsonExportSettings
                {
                    StepNo = SelectedStepName?.Id,
                    ResultFieldId = ResultCheckmark.GetMappedField(),
                    ResultPaymentDateFieldId = ResultPaymentDate.GetMappedField(),
                    ResultPaymentInfoFieldId = ResultPaymentInfo.GetMappedField(),
                    ResultPaidAmountFieldId = ResultPaidAmount.GetMappedField(),
                    ResultRemainingAmountFieldId = ResultRemainingAmount.GetMappedField(),
                    ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                    ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                    SkipOtherStepsRerequest = ErrorAction.SkipOtherStepsRerequest,
                    QBDataSourceId = QBDataSourcesSelectedItem?.Id,
                    QBDataSourceFieldId = QBDataSourceField.GetMappedField(),
                    CloseAfterExport = AutoCloseTask.IsAutoCloseTask,
                    QBMapping = JsonSettings.CreateJsonQBMapping(FieldMapping.GetMapping())
                }
            };
            // The run schedule is merged in after the object is built, because UpdateSchedule
            // works on the finished export settings.
            UpdateSchedule(config.ExportSettings, RunSchedule);
            return config;
        }

        protected override bool IsExport => true;
        public override string CustomRunText => "Custom checking";

        /// <summary>
        /// The connection test is cancelled first so a late result cannot change the status after
        /// the controls are reset from the stored settings.
        /// </summary>
        public override void CleanTemp()
        {
            CancelTestQBConnection();
            ApplySettings();
            base.CleanTemp();
        }
      
        /// <summary>
        /// Supplies the QuickBooks bill fields that the mapping control and the default mapping are
        /// built from.
        /// </summary>
        protected override ExtSourceField[] ExternalFields => QBFields.BillCheckPaid_Fields;
        #endregion
    }
}
