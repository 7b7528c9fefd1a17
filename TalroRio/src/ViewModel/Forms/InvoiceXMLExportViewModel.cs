/*
 * Edits an invoice export that writes XML files. Both constructors create the step list, schedule,
 * error action and field mapping before any settings are applied, because ApplySettings and
 * InitMapping use them. The config constructor rejects settings that are not an XML invoice export
 * and then loads them through ApplySettings. The empty constructor creates new settings with a
 * generated name, picks the last step and only initializes the mapping. On save,
 * ValidateBeforeSave checks the file path first, and BuildConfig writes the edited values back as
 * JsonSettings.
 */
using TalroRio.Commands;
using System;
using System.Collections.ObjectModel;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using System.Windows;
using TalraVan.Resources;
using Environment = System.Environment;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/logo_xml.png", "XML: Export Invoice")]
    internal class InvoiceXMLExportViewModel : UIConfigImportExportViewModel
    {
        public InvoiceXMLExportViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            ExportSettings = config.GetSettings()?.GetExportSettings();
            // Missing settings also fail this comparison and throw.
            if (ExportSettings?.IntegrationType != IntegrationType.XMLInvoiceExport)
                throw new Exception("invalid config");

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            RunSchedule = new RunScheduleViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);
            FieldMapping = new ExportFieldMappingViewModel();

            // This must come after the child view models are created, because ApplySettings calls
            // their methods.
            ApplySettings();
        }

        public InvoiceXMLExportViewModel(FormViewModel parent)
            : base(parent)
        {
            ExportSettings = new ExportSettings();
            ExportSettings.Name = GetName("Invoice export to XML");

            // The current user, if any, is passed to the error-action model of a new export.
            var userId = Parent.User?.Id;

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            // A new export defaults to the last step in the list.
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            RunSchedule = new RunScheduleViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId, false);
            FieldMapping = new ExportFieldMappingViewModel();

            // No saved values exist yet, so only the mapping is initialized, not the rest of
            // ApplySettings.
            InitMapping(ExportSettings);
        }

        protected override void ApplySettings()
        {
            FilePathTemplate = ExportSettings.FilesPath;
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
            // With no saved path the text falls back to "To XML file".
            SyncItemConnectionText = $"To {ExportSettings.FilesPath ?? "XML file"}";
            InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);
            // The mapping is rebuilt from the saved XML mapping, so CleanTemp also throws away
            // unsaved mapping edits.
            InitMapping(ExportSettings);
        }

        private void InitMapping(ExportSettings settings)
        {
            FieldMapping.SetFieldsMapping(
                Parent.Model?.Fields,
                XMLFields.XMLInvoice_Fields,
                settings.XMLMapping,
                true,
                true);
        }

        public ObservableCollection<StepNameItem> StepNames { get; protected set; }

        public string FilePathTemplate
        {
            get => _filePathTemplate;
            set => ChangePropertyValue(ref _filePathTemplate, value);
        }
        private string _filePathTemplate;

        public StepNameItem SelectedStepName
        {
            get => _selectedStepName;
            set => ChangePropertyValue(ref _selectedStepName, value);
        }
        private StepNameItem _selectedStepName;

        public RunScheduleViewModel RunSchedule
        {
            get => _runSchedule;
            set => ChangePropertyValue(ref _runSchedule, value);
        }
        private RunScheduleViewModel _runSchedule;

        public ErrorActionViewModel ErrorAction
        {
            get => _errorAction;
            set => ChangePropertyValue(ref _errorAction, value);
        }
        private ErrorActionViewModel _errorAction;

        public ExportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => ChangePropertyValue(ref _fieldMapping, value);
        }
        private ExportFieldMappingViewModel _fieldMapping;

        public override bool ValidateBeforeSave()
        {
            // The checks short-circuit, so only the first failing check shows a message. A null
            // ErrorAction or FieldMapping makes the whole check fail.
            return ValidateFilePath()
                && ValidateApprovalStep(SelectedStepName)
                && ErrorAction?.ValidateApprovalPerson() == true
                && ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) == true
                && FieldMapping?.Validate() == true;
        }

        private bool ValidateFilePath()
        {
            // A path that is only whitespace counts as missing.
            if (string.IsNullOrWhiteSpace(FilePathTemplate))
            {
                MessageBox.Show("File Path should be specified.", SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }
            return true;
        }

        protected override JsonSettings BuildConfig()
        {
            // FilePathTemplate is saved as FilesPath, the same value ApplySettings reads back into
            // it.
            var config = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.XMLInvoiceExport,
                Name = ExportSettings.Name,
                ExportSettings = new JsonExportSettings
                {
                    FilesPath = FilePathTemplate,
                    StepNo = SelectedStepName?.Id,
                    ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                    ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                    XMLMapping = JsonSettings.CreateXMLMapping(FieldMapping.GetMapping())
                }
            };

            // The schedule is written into the export settings after the object is built.
            UpdateSchedule(config.ExportSettings, RunSchedule);
            return config;
        }

        protected override bool IsExport => true;

        public override string CustomRunText => null;

        public override void CleanTemp()
        {
            // The saved settings are restored before the base cleanup runs.
            ApplySettings();
            base.CleanTemp();
        }

        public override bool DropDownButtonVisible => false;
    }
}
