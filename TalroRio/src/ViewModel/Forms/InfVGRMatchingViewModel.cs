/*
 * Builds the settings form for a scheduled receipt-matching integration. The two-argument
 * constructor reopens a saved SyncConfig and restores its choices through ApplySettings. The
 * one-argument constructor starts a new setup with defaults: the first data source, the last step,
 * the current user for error handling and a mapping built from code. Both constructors create the
 * child view models for the PO-number field, schedule, error action and field mapping first,
 * because later calls read them. ValidateBeforeSave checks each section in turn, and BuildConfig
 * turns the current choices into JsonSettings.
 */
using System;
using System.ComponentModel;
using System.Linq;
using TalroRio.Models;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// Settings screen for a scheduled integration that matches goods receipts against purchase
    /// orders from an Dorveren VISUAL data source.
    /// </summary>
    [Description(@"pack://application:,,,/Images/dorveren-visual-text.png", @"Dorveren VISUAL: Receipt matching")]
    internal class InfVGRMatchingViewModel : InfVImportBaseViewModel
    {
        private FieldSelectorViewModel _poNumberFieldId;

        public InfVGRMatchingViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            // A missing ImportSettings gives null here, which also fails the test, so any config
            // that is not receipt matching throws before any child view model is built.
            if (ImportSettings?.IntegrationType != IntegrationType.InfVGRMatching)
                throw new Exception("invalid config");

            FillDataSources(SyncItemsContainerHolder.Instance?.InfVDataSources?.DataSources);
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            PONumberFieldId = BuildPONumberFieldSelectorViewModel();
            RunSchedule = new RunScheduleViewModel();
            // Passes -1 where the new-setup constructor passes the current user's id; the saved
            // approval person is selected later, in ApplySettings.
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);
            ImportFieldMapping = new ImportFieldMappingViewModel();
            // Must run last: ApplySettings dereferences PONumberFieldId, RunSchedule and
            // ErrorAction without null checks.
            ApplySettings();
        }

        public InfVGRMatchingViewModel(FormViewModel parent) : base(parent)
        {
            ImportSettings.Name = GetName("Receipt matching");
            var userId = Parent.User?.Id;

            FillDataSources(SyncItemsContainerHolder.Instance?.InfVDataSources?.DataSources);
            // With no data sources listed, this stays null and ValidateDataSource decides whether
            // saving is allowed.
            DataSourcesSelectedItem = DataSources?.FirstOrDefault();
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            PONumberFieldId = BuildPONumberFieldSelectorViewModel();
            // Called with no stored field id, unlike ApplySettings, which passes the saved
            // SourceNumberFieldId.
            PONumberFieldId.SetFieldMapping();
            RunSchedule = new RunScheduleViewModel();

            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId, false);
            ImportFieldMapping = new ImportFieldMappingViewModel();
            // Replaces the mapping on ImportSettings with the code-based default, then InitMapping
            // loads it into the mapping view model.
            ImportSettings.FieldsMapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ImportSettings);
        }

        protected override ExtSourceField[] ExternalFields => InfVFields.GRMatching_Fields;

        private FieldSelectorViewModel BuildPONumberFieldSelectorViewModel()
        {
            // Only Numeral fields are offered as the PO-number field.
            return new FieldSelectorViewModel(Parent.Model?.Fields,
                            m => m.FieldType == FieldTypeId.Numeral,
                            SyncText.POImportPoNumberShouldBeSelected);
        }

        protected override void ApplySettings()
        {
            // If the saved DataSourceId matches no listed source, the selection becomes null and
            // the connection text below is empty.
            DataSourcesSelectedItem = DataSources?.FirstOrDefault(m => m.Id == ImportSettings.DataSourceId);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ImportSettings.StepFieldValue);
            PONumberFieldId.SetFieldMapping(ImportSettings.SourceNumberFieldId);
            RunSchedule.SetScheduledTimes(ImportSettings.ScheduledTimes);
            ErrorAction.SelectErrorApprovalPerson(ImportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ImportSettings.ReturnStepOnError);

            // For example, a source named Main yields "From Main"; a missing or empty id yields
            // "".
            SyncItemConnectionText = !string.IsNullOrEmpty(DataSourcesSelectedItem?.Id)
                ? "From " + DataSourcesSelectedItem.Name
                : "";

            InitSyncItemScheduleText(SelectedStepName, @"Receipt matching", true, runSchedule: RunSchedule);
            InitMapping(ImportSettings);
        }

        public FieldSelectorViewModel PONumberFieldId
        {
            get => _poNumberFieldId;
            set => ChangePropertyValue(ref _poNumberFieldId, value);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure returns false; a null child view model
        /// counts as a failure because null != true.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!ValidateDataSource())
                return false;
            if (!ValidateApprovalStep(SelectedStepName))
                return false;
            if (PONumberFieldId?.Validate() != true)
                return false;
            if (ErrorAction?.ValidateApprovalPerson() != true)
                return false;
            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) != true)
                return false;
            // Receipt matching also requires a valid field mapping before it can be saved.
            if (ImportFieldMapping?.Validate() != true)
                return false;

            return true;
        }

        protected override JsonSettings BuildConfig()
        {
            // Selections that are not set become null ids in the saved settings rather than
            // raising errors.
            var res = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.InfVGRMatching,
                Name = ImportSettings.Name,
                ImportSettings = new JsonImportSettings
                {
                    DataSourceId = DataSourcesSelectedItem?.Id,
                    SourceNumberFieldId = PONumberFieldId.GetMappedField(),
                    StepNo = SelectedStepName?.Id,
                    ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                    ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                    FieldsMapping = JsonSettings.CreateFieldsMapping(ImportFieldMapping.GetMapping())
                }
            };
            // The schedule is written into the built ImportSettings after the object is created,
            // not inside the initializer.
            UpdateSchedule(res.ImportSettings, RunSchedule);
            return res;
        }
    }
}
