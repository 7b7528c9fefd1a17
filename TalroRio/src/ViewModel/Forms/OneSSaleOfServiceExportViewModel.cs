/*
 * Edits the settings of one export integration for sale-of-service records. The constructor that
 * takes a config loads the stored ExportSettings, rejects any that are not React_OneS, and pushes
 * them into the child view models through ApplySettings. The parent-only constructor starts from
 * fresh settings and preselects the last step. The child view models hold the editable state.
 * ValidateBeforeSave checks that state and BuildConfig reads it back into a JsonSettings, so each
 * constructor must create the children before either of those runs. CleanTemp throws away edits by
 * reapplying the stored settings.
 */
using TalroRio.Models;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using System;
using System.Linq;
using System.Windows;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/logo_ones_wide_color.png", "Реализация услуг в 1С")]
    internal class OneSSaleOfServiceExportViewModel : OneSBaseViewModel
    {
        /// <summary>
        /// Opens an existing configuration and throws when the settings are missing or belong to
        /// another integration type. The error action is seeded with -1 rather than a person.
        /// ApplySettings runs last because it touches every child view model created above, and it
        /// then selects the stored approval person and return step.
        /// </summary>
        public OneSSaleOfServiceExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            ExportSettings = config.GetSettings()?.GetExportSettings();
            if (ExportSettings == null || ExportSettings.IntegrationType != IntegrationType.React_OneS)
                throw new Exception("invalid config");
            // ApplySettings repeats this lookup, so the value set here is replaced at the end of
            // the constructor. If no source has the stored id, DataSource stays null.
            DataSource = SyncItemsContainerHolder.Instance?.OneSDataSources?.DataSources?.FirstOrDefault(m => m.Id == ExportSettings.OneSDataSourceId);
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            RunSchedule = new RunScheduleViewModel();
            AutoCloseTask = new AutoCloseTaskViewModel();
            ResultTxnID = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Number);
            XmlExportFormField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.File);
            XmlExportEnabledFormField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Freeze);
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);
            ExportFieldMapping = new ExportFieldMappingViewModel();
            ApplySettings();
        }

        /// <summary>
        /// Creates a new export. The settings are empty apart from a generated name, the first
        /// known data source is taken, the last step is preselected, and the current user's id
        /// seeds the error action. ApplySettings is not called here, so the summary texts are not
        /// built and only the field mapping is initialized.
        /// </summary>
        public OneSSaleOfServiceExportViewModel(FormViewModel parent) : base(parent)
        {
            ExportSettings = new ExportSettings();
            ExportSettings.Name = GetName("Реализация услуг в 1С");
            int? personId = Parent.User?.Id;
            DataSource = SyncItemsContainerHolder.Instance?.OneSDataSources?.DataSources?.FirstOrDefault();
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            RunSchedule = new RunScheduleViewModel();
            AutoCloseTask = new AutoCloseTaskViewModel();
            ResultTxnID = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Number);
            XmlExportFormField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.File);
            XmlExportEnabledFormField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Freeze);
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, personId, false);
            ExportFieldMapping = new ExportFieldMappingViewModel();
            InitMapping(ExportSettings);
        }

        /// <summary>
        /// Copies ExportSettings into every child view model and then rebuilds the summary texts
        /// from those children. The order matters: the schedule and error texts are read from
        /// RunSchedule and ErrorAction after they have been updated.
        /// </summary>
        protected override void ApplySettings()
        {
            DataSource = SyncItemsContainerHolder.Instance?.OneSDataSources?.DataSources?.FirstOrDefault(m => m.Id == ExportSettings.OneSDataSourceId);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            AutoCloseTask.IsAutoCloseTask = ExportSettings.CloseAfterExport;
            ResultTxnID.SetFieldMapping(ExportSettings.ResultTxnIDFieldId);
            ApplyXMLExportSettings(ExportSettings.OneSXMLDocumentSettings);
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
            if (OneSDataSource.IsConfigured(DataSource))
            {
                SyncItemConnectionText = DataSource.BuildSyncConnectionText(false);
                string scheduleText = RunSchedule.BuildSyncScheduleText();
                InitSyncItemScheduleTextAsExport(SelectedStepName, scheduleText);
                // Upper-cases only the first character, so "every day" becomes "Every day". An
                // empty schedule text would make Substring(0, 1) throw.
                SyncItemOneSScheduleText = scheduleText.Substring(0, 1).ToUpper() + scheduleText.Substring(1);
                SyncItemOneSErrorAction = ErrorAction.ActionDescription;
            }
            else
            {
                SyncItemConnectionText = "Not configured";
                // The chained assignment clears all three texts at once.
                SyncItemOneSScheduleText = SyncItemOneSErrorAction = SyncItemScheduleText = string.Empty;
            }
            DescriptionName = ExportSettings.Name;
            InitMapping(ExportSettings);
        }

        /// <summary>
        /// Sets the three radio flags so that exactly one is true. Null settings count as None: the
        /// null-conditional comparisons then give false for Note and Field, and both field
        /// selectors receive null ids.
        /// </summary>
        private void ApplyXMLExportSettings(OneSXMLDocumentSettings xmlDocumentSettings)
        {
            XmlExportNone = xmlDocumentSettings == null || xmlDocumentSettings.ExportType == OneSXMLDocumentMode.None;
            XmlExportNote = xmlDocumentSettings?.ExportType == OneSXMLDocumentMode.Note;
            XmlExportField = xmlDocumentSettings?.ExportType == OneSXMLDocumentMode.Field;
            XmlExportFormField.SetFieldMapping(xmlDocumentSettings?.FormFieldId);
            XmlExportEnabledFormField.SetFieldMapping(xmlDocumentSettings?.EnabledFormFieldId);
        }

        /// <summary>
        /// Reverses ApplyXMLExportSettings. Note takes precedence over Field, and anything else
        /// becomes None. The two field ids are written even when the mode is None.
        /// </summary>
        private JsonOneSXMLDocumentSettings BuildJsonOneSXMLDocumentSettings()
        {
            var settings = new JsonOneSXMLDocumentSettings();
            settings.ExportType = XmlExportNote ? OneSXMLDocumentMode.Note : (XmlExportField ? OneSXMLDocumentMode.Field : OneSXMLDocumentMode.None);
            settings.FormFieldId = XmlExportFormField.GetMappedField();
            settings.FormFieldEnabledId = XmlExportEnabledFormField.GetMappedField();
            return settings;
        }

        /// <summary>
        /// Maps the form's fields against the fixed sale-of-service field list, using the saved
        /// mapping. It runs again at the end of ApplySettings, so reloading also resets the mapping
        /// grid.
        /// </summary>
        protected void InitMapping(ExportSettings settings)
        {
            ExportFieldMapping.SetFieldsMapping(Parent.Model?.Fields, OneSFields.SaleOfService_Fields, settings.FieldsMapping, true, false);
        }

        #region ViewProperties

        private bool _xmlExportNone;

        public bool XmlExportNone
        {
            get { return _xmlExportNone; }
            set { this.ChangePropertyValue(ref _xmlExportNone, value); }
        }

        private bool _xmlExportNote;

        public bool XmlExportNote
        {
            get { return _xmlExportNote; }
            set { this.ChangePropertyValue(ref _xmlExportNote, value); }
        }

        private bool _xmlExportField;

        public bool XmlExportField
        {
            get { return _xmlExportField; }
            set { this.ChangePropertyValue(ref _xmlExportField, value); }
        }

        private FieldSelectorViewModel _xmlExportEnabledField;

        public FieldSelectorViewModel XmlExportEnabledFormField
        {
            get { return _xmlExportEnabledField; }
            set { this.ChangePropertyValue(ref _xmlExportEnabledField, value); }
        }

        private FieldSelectorViewModel _xmlExportFormField;

        public FieldSelectorViewModel XmlExportFormField
        {
            get { return _xmlExportFormField; }
            set { this.ChangePropertyValue(ref _xmlExportFormField, value); }
        }

        private ExportFieldMappingViewModel _exportFieldMapping;

        public ExportFieldMappingViewModel ExportFieldMapping
        {
            get { return _exportFieldMapping; }
            set { this.ChangePropertyValue(ref _exportFieldMapping, value); }
        }

        /// <summary>
        /// The checks run in order and stop at the first failure. Because each result is compared
        /// with true, a null ErrorAction or ExportFieldMapping also counts as a failure.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!ValidateApprovalStep(SelectedStepName)) return false;
            if (ErrorAction?.ValidateApprovalPerson() != true) return false;
            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) != true) return false;
            // Only the Field mode needs a target file field; the Note and None modes skip this
            // check.
            if (XmlExportField && XmlExportFormField.GetMappedField() == null)
            {
                MessageBox.Show(SyncText.OneSXMLDocumentFieldRequired, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (ExportFieldMapping?.Validate() != true) return false;
            return true;
        }

        /// <summary>
        /// Builds the JSON from the current state of the child view models rather than from
        /// ExportSettings. The name is the one exception and still comes from ExportSettings. The
        /// schedule is added afterwards by UpdateSchedule, not in the initializer.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var config = new JsonSettings();
            config.IntegrationType = JsonIntegrationType.React_OneS;
            config.Name = ExportSettings.Name;
            config.ExportSettings = new JsonExportSettings
            {
                CloseAfterExport = AutoCloseTask.IsAutoCloseTask,
                StepNo = SelectedStepName?.Id,
                ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                OneSDataSourceId = DataSource?.Id,
                ResultTxnIDFieldId = ResultTxnID.GetMappedField(),
                OneSXMLDocumentSettings = BuildJsonOneSXMLDocumentSettings(),
                FieldsMapping = JsonSettings.CreateFieldsMapping(ExportFieldMapping.GetMapping())
            };
            UpdateSchedule(config.ExportSettings, RunSchedule);
            return config;
        }

        /// <summary>
        /// Reapplying the stored settings before the base cleanup drops any unsaved edits held in
        /// the child view models.
        /// </summary>
        public override void CleanTemp()
        {
            ApplySettings();
            base.CleanTemp();
        }
        #endregion
    }
}
