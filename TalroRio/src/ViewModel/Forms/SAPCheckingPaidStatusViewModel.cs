/*
 * Edits the stored settings of a SAP paid-status check: the approval step, run schedule, SAP
 * connection, seven request-field selectors and the error handling. The edit constructor checks
 * the integration type, builds the step list, selectors and ErrorAction, and only then calls
 * ApplySettings, which copies ExportSettings into all of them. The new-config constructor starts
 * from default SAP settings and the last step instead, and does not call ApplySettings.
 * BuildConfig reads the screen back into a JsonSettings for saving, and CleanTemp reverts unsaved
 * edits by running ApplySettings again. ValidateBeforeSave stops at the first failed check.
 */
using TalroRio.Models;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// Settings for checking SAP for paid documents and writing the payment results back to request
    /// fields.
    /// </summary>
    [Description("pack://application:,,,/Images/sap.png", "SAP: Checking for paid")]
    class SAPCheckingPaidStatusViewModel : SAPBaseViewModel
    {
        #region ctor

        /// <summary>
        /// Unlike the QuickBooks screen, this has no null check, so a missing export section throws
        /// a NullReferenceException rather than the config error.
        /// </summary>
        public SAPCheckingPaidStatusViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            ExportSettings = config.GetSettings().GetExportSettings();
            // Any other integration type is rejected before any selector or child view model is
            // built, so a failed check leaves the screen half-initialized only up to this point.
            if (ExportSettings.IntegrationType != IntegrationType.SAPCheckingPaidStatus)
            {
                throw new Exception("invalid config");
            }

            // StepNames must be filled before ApplySettings, which looks up the saved step in this
            // list through FindStepName.
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);

            // Selectors are created before ErrorAction and ApplySettings, which use them.
            CreateControlsViewModels();

            // No current user or flag is passed here, because the approval person and return step
            // come from the stored settings in ApplySettings.
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames);

            ApplySettings();
        }

        /// <summary>
        /// Public wrapper that hands back the task from TestSAPConnectionIfSyncEnabled so callers
        /// can await the connection test.
        /// </summary>
        public Task TestConnectionIfEnabledAsync()
        {
            return TestSAPConnectionIfSyncEnabled();
        }

        /// <summary>
        /// A new config gets the default SAP settings and the last step; the false passed to
        /// ErrorActionViewModel differs from the QuickBooks screen.
        /// </summary>
        public SAPCheckingPaidStatusViewModel(FormViewModel parent)
            : base(parent)
        {
            // A fresh ExportSettings holds no field mappings, so every selector built below starts
            // with nothing chosen.
            ExportSettings = new ExportSettings();
            ExportSettings.Name = GetExportName();

            var currentEmpl = Parent.User?.Id;

            // Fills the SAP connection values with defaults, standing in for the ApplySAPSettings
            // call the edit path makes.
            InitDefaultSAPSettings();

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            CreateControlsViewModels();

            // currentEmpl is null when Parent.User is missing, in which case no person is passed
            // in.
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, currentEmpl, false);

            // A new config starts in the not-connected state until a connection test runs.
            SetConnectionStatus(false);
        }

        /// <summary>
        /// Replaces every selector and RunSchedule with fresh, unmapped instances, so calling it
        /// after ApplySettings would discard loaded mappings.
        /// </summary>
        private void CreateControlsViewModels()
        {
            // Only the source document selector has a "not specified" message, which matches it
            // being the only selector validated on save.
            SourceDocumentField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text,
                SyncText.SAP_SourceDocumentFieldNotSpecified);
            // Each selector lists only the request fields of the type it can hold: text, money or
            // date.
            SourceTotalField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Money);
            // The checkmark selector gets the whole field list with no type filter, unlike the
            // FieldSelectorViewModel instances.
            ResultCheckmark = new CheckMarkSelectorViewModel(Parent.Model?.Fields);
            ResultPaymentDate = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Date);
            ResultPaymentDoc = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text);
            ResultPaidAmount = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Money);
            ResultRemainingAmount = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Money);

            // RunSchedule is created here as well, so both constructors have it before
            // SetScheduledTimes or InitSyncItemScheduleTextAsExport use it.
            RunSchedule = new RunScheduleViewModel();
        }

        #endregion ctor

        #region Properties
        
        /// <summary>
        /// Copies the stored ExportSettings into every control; CleanTemp calls it again to throw
        /// away unsaved edits, so it must only read ExportSettings and never the screen.
        /// </summary>
        protected override void ApplySettings()
        {
            ApplySAPSettings(ExportSettings.SAPSettings);

            // The stored step value is matched against StepNames, so a step no longer in the
            // workflow is resolved by FindStepName rather than kept as stored.
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);

            // Each selector receives the field id stored under the matching ExportSettings
            // property; BuildConfig writes the same pairs back, so the two lists must stay in
            // step.
            SourceDocumentField.SetFieldMapping(ExportSettings.SourceDocumentFieldId);
            SourceTotalField.SetFieldMapping(ExportSettings.SourceTotalFieldId);
            ResultCheckmark.SetFieldMapping(ExportSettings.ResultFieldId);
            ResultPaymentDate.SetFieldMapping(ExportSettings.ResultPaymentDateFieldId);
            ResultPaymentDoc.SetFieldMapping(ExportSettings.ResultPaymentInfoFieldId);
            ResultPaidAmount.SetFieldMapping(ExportSettings.ResultPaidAmountFieldId);
            ResultRemainingAmount.SetFieldMapping(ExportSettings.ResultRemainingAmountFieldId);

            // Only the approval person and return step are restored here; this screen has no
            // skip-other-steps setting.
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);

            // The text uses the ClientId and Server values just loaded by ApplySAPSettings above.
            SyncItemConnectionText = $"To client {SAPSettings?.ClientId} on {SAPSettings?.Server}";

            // Runs last, since the schedule text depends on the step and schedule set above.
            InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);
        }
        #endregion Properties

        /// <summary>
        /// Built once per constructor from the workflow's step names; the private setter keeps
        /// other classes from swapping the list.
        /// </summary>
        public ObservableCollection<StepNameItem> StepNames { get; private set; }
        
        private StepNameItem _selectedStepName;
        public StepNameItem SelectedStepName
        {
            get { return _selectedStepName; }
            set { this.ChangePropertyValue(ref _selectedStepName, value); }
        }

        private RunScheduleViewModel _runSchedule;
        public RunScheduleViewModel RunSchedule
        {
            get { return _runSchedule; }
            set { this.ChangePropertyValue(ref _runSchedule, value); }
        }

        private FieldSelectorViewModel _sourceDocumentField;
        public FieldSelectorViewModel SourceDocumentField
        {
            get { return _sourceDocumentField; }
            set { this.ChangePropertyValue(ref _sourceDocumentField, value); }
        }

        private FieldSelectorViewModel _sourceTotalField;
        public FieldSelectorViewModel SourceTotalField
        {
            get { return _sourceTotalField; }
            set { this.ChangePropertyValue(ref _sourceTotalField, value); }
        }

        private CheckMarkSelectorViewModel _resultCheckmark;
        public CheckMarkSelectorViewModel ResultCheckmark
        {
            get { return _resultCheckmark; }
            set { this.ChangePropertyValue(ref _resultCheckmark, value); }
        }

        private FieldSelectorViewModel _resultPaymentDate;
        public FieldSelectorViewModel ResultPaymentDate
        {
            get { return _resultPaymentDate; }
            set { this.ChangePropertyValue(ref _resultPaymentDate, value); }
        }

        private FieldSelectorViewModel _resultPaymentDoc;
        public FieldSelectorViewModel ResultPaymentDoc
        {
            get { return _resultPaymentDoc; }
            set { this.ChangePropertyValue(ref _resultPaymentDoc, value); }
        }

        private FieldSelectorViewModel _resultPaidAmount;
        public FieldSelectorViewModel ResultPaidAmount
        {
            get { return _resultPaidAmount; }
            set { this.ChangePropertyValue(ref _resultPaidAmount, value); }
        }

        private FieldSelectorViewModel _resultRemainingAmount;
        public FieldSelectorViewModel ResultRemainingAmount
        {
            get { return _resultRemainingAmount; }
            set { this.ChangePropertyValue(ref _resultRemainingAmount, value); }
        }

        private ErrorActionViewModel _errorAction;
        public ErrorActionViewModel ErrorAction
        {
            get { return _errorAction; }
            set { this.ChangePropertyValue(ref _errorAction, value); }
        }

        /// <summary>
        /// Full validation covers the connection fields and the source document field.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            // Passing true runs the base connection checks and also requires the source document
            // field.
            if (!ValidateFormFields(true))
                return false;

            // The later return-step check uses SelectedStepName's Id, so the step is validated
            // before it.
            if (!ValidateApprovalStep(SelectedStepName))
                return false;

            if (ErrorAction?.ValidateApprovalPerson() != true)
                return false;

            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id) != true)
                return false;

            return true;
        }

        /// <summary>
        /// Builds the config from the current screen values, except the Name, which is taken
        /// unchanged from ExportSettings.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var config = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.SAPCheckingPaidStatus,
                Name = ExportSettings.Name
            };

            // Result fields that have no mapping are saved as whatever GetMappedField returns when
            // nothing is chosen.
            config.ExportSettings = new JsonExportSettings
            {
                StepNo = SelectedStepName?.Id,

                SourceDocumentFieldId = SourceDocumentField.GetMappedField(),
                SourceTotalFieldId = SourceTotalField.GetMappedField(),
                ResultFieldId = ResultCheckmark.GetMappedField(),
                ResultPaymentDateFieldId = ResultPaymentDate.GetMappedField(),
                ResultPaymentInfoFieldId = ResultPaymentDoc.GetMappedField(),
                ResultPaidAmountFieldId = ResultPaidAmount.GetMappedField(),
                ResultRemainingAmountFieldId = ResultRemainingAmount.GetMappedField(),

                ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                SAPSettings = JsonSettings.CreateJsonSAPSettings(SAPSettings?.ToSAPConnectionSettings())
            };

            // The schedule is written into config.ExportSettings after the object exists, because
            // UpdateSchedule fills it in place.
            UpdateSchedule(config.ExportSettings, RunSchedule);

            return config;
        }

        protected override bool IsExport => true;

        public override string CustomRunText => "Custom Export";

        /// <summary>
        /// Stops a pending test so its result cannot overwrite the restored status.
        /// </summary>
        public override void CleanTemp()
        {
            // CancelTestConnection runs before ApplySettings so the status restored there is the
            // last one written.
            CancelTestConnection();
            ApplySettings();

            base.CleanTemp();
        }

        /// <summary>
        /// A quick test checks only the connection fields; the document field is required only when
        /// saving.
        /// </summary>
        protected override bool ValidateFormFields(bool isFull)
        {
            // Base checks run first; when they fail, the source document field is not checked.
            if (!base.ValidateFormFields(isFull))
                return false;

            // With isFull false, only the base connection checks apply.
            if (isFull)
            {
                if (!SourceDocumentField.Validate())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// This screen hides the drop-down button.
        /// </summary>
        public override bool DropDownButtonVisible => false;
    }
}
