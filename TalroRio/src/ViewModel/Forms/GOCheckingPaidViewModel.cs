/*
 * Editor for a DorraRio integration that checks whether invoices were paid and writes the results
 * into chosen form fields. One constructor loads an existing SyncConfig and rejects any whose
 * export settings are missing or belong to another integration type. The other starts a new
 * configuration with empty connection values and a default field mapping built from the form. Both
 * create their controls through CreateControls, and BuildConfig reads those controls back into a
 * JsonSettings of the same integration type, using the same field-id pairing that
 * ApplyControlSettings restores.
 */
using TalraVan.Models.Settings;
using System;
using System.ComponentModel;
using TalraVan;
using TalraVan.Models;
using TalraVan.Models.Import;
using System.Windows;
using TalraVan.DataContract;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/logo-dorrario.png", "DorraRio API: Checking for paid")]
    internal class GOCheckingPaidViewModel : GOBaseViewModel
    {
        #region Contructors
        public GOCheckingPaidViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            ExportSettings = config.GetSettings()?.GetExportSettings();
            // Construction fails here, before any control exists, when the config yields no export
            // settings or uses another integration.
            if (ExportSettings == null || ExportSettings.IntegrationType != IntegrationType.GCheckingPaid_API)
                throw new Exception("invalid config");


            // CreateControls must come before ApplySettings, because ApplyControlSettings
            // dereferences the result selectors and AutoCloseTask without null checks.
            CreateControls();
            ApplySettings();

            SetConnectionStatus(false);
        }
        public GOCheckingPaidViewModel(FormViewModel parent)
            : base(parent)
        {
            ExportSettings = new ExportSettings();
            ExportSettings.Name = GetName("DorraRio checking for paid");
            var userId = Parent.User?.Id;
            // New configurations start with empty connection values; BuildConfig writes the
            // ServerUrl, APIKey and ClientID properties instead.
            ExportSettings.GOSettings = new DorraRioConnectionSettings() { ServerUrl = "", APIKey = "", ClientID = "" };

            CreateControls(userId);

            #region Prepare Mapping
            #region Fields Mapping

            // The default mapping for the check-paid field list is stored on the settings first,
            // so InitMapping can load it from settings.GOMapping into FieldMapping.
            ExportSettings.GOMapping = BaseSettings.BuildMappingForFormFields(Parent?.Model, GOFields.GOCheckPaid_Fields); 
            InitMapping(ExportSettings);

            #endregion
            #endregion

            SetConnectionStatus(false);
        }

        #endregion

        /// <summary>
        /// Selectors for the form fields that receive the check results; each offers only fields of
        /// one type.
        /// </summary>
        private FieldSelectorViewModel _resultCheckField;
        private FieldSelectorViewModel _resultDateField;
        private FieldSelectorViewModel _resultCheckNumberField;
        private FieldSelectorViewModel _resultCheckAmountField;

        #region Init
        /// <summary>
        /// The load constructor relies on the default of -1, while the create constructor passes
        /// the current user's id, which may be null; the value is used only by
        /// ErrorActionViewModel.
        /// </summary>
        private void CreateControls(int? userId = -1)
        {
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);

            RunSchedule = new RunScheduleViewModel();

            #region Field settings

            // Filters: text fields for the check result, date or due-date fields for the payment
            // date, number fields for the check number and money fields for the amount.
            ResultCheckField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text);
            ResultDateField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Date || m.FieldType == FieldTypeId.DueDate);
            ResultCheckNumberField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Number);
            ResultCheckAmountField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Money);

            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId);
            FieldMapping = new ExportFieldMappingViewModel();

            AutoCloseTask = new AutoCloseTaskViewModel();
            #endregion
        }
        #endregion

        protected override void ApplyControlSettings(ExportSettings settings)
        {
            // Pairings: ResultCheckField with ResultTxnIDFieldId, ResultDateField with
            // ResultPaymentDateFieldId, ResultCheckNumberField with ResultPaymentInfoFieldId and
            // ResultCheckAmountField with ResultPaidAmountFieldId; BuildConfig writes them back
            // the same way.
            ResultCheckField.SetFieldMapping(settings.ResultTxnIDFieldId);
            ResultDateField.SetFieldMapping(settings.ResultPaymentDateFieldId);
            ResultCheckNumberField.SetFieldMapping(settings.ResultPaymentInfoFieldId);
            ResultCheckAmountField.SetFieldMapping(settings.ResultPaidAmountFieldId);

            AutoCloseTask.IsAutoCloseTask = settings.CloseAfterExport;

        }

        protected override void InitMapping(ExportSettings settings)
        {
            FieldMapping.SetFieldsMapping(Parent.Model?.Fields, GOFields.GOCheckPaid_Fields, settings.GOMapping, true, true);
        }


        #region Properties

        public FieldSelectorViewModel ResultCheckField
        {
            get => _resultCheckField;
            set => ChangePropertyValue(ref _resultCheckField, value);
        }
        public FieldSelectorViewModel ResultDateField
        {
            get => _resultDateField;
            set => ChangePropertyValue(ref _resultDateField, value);
        }
        public FieldSelectorViewModel ResultCheckNumberField
        {
            get => _resultCheckNumberField;
            set => ChangePropertyValue(ref _resultCheckNumberField, value);
        }
        public FieldSelectorViewModel ResultCheckAmountField
        {
            get => _resultCheckAmountField;
            set => ChangePropertyValue(ref _resultCheckAmountField, value);
        }


        #endregion

        /// <summary>
        /// StepNo and the error-action ids become null when nothing is selected in those controls.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var result = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.GCheckingPaid_API,
                Name = ExportSettings.Name,
                ExportSettings = new JsonExportSettings()
                {
                    StepNo = SelectedStepName?.Id,

                    ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                    ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                    ResultTxnIDFieldId = ResultCheckField.GetMappedField(),
                    ResultPaymentDateFieldId = ResultDateField.GetMappedField(),
                    ResultPaymentInfoFieldId = ResultCheckNumberField.GetMappedField(),
                    ResultPaidAmountFieldId = ResultCheckAmountField.GetMappedField(),
                    CloseAfterExport = AutoCloseTask.IsAutoCloseTask,
                    GOMapping = JsonSettings.CreateGOMapping(FieldMapping.GetMapping()),
                    GOSettings = new JsonDorraRioSettings()
                    {
                        ServerUrl = ServerUrl,
                        APIKey = APIKey,
                        ClientID = ClientID
                    }
                }
            };
            // The run schedule is added to the export settings after the object has been built.
            UpdateSchedule(result.ExportSettings, RunSchedule);

            return result;
        }
    }
}
