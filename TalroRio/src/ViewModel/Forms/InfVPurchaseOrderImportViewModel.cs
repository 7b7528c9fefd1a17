/*
 * Builds the settings form for a scheduled purchase-order import. A saved SyncConfig is reopened
 * through the two-argument constructor, which then restores its choices with ApplySettings. A new
 * setup goes through the one-argument constructor, which picks defaults: the first data source,
 * the last step, the current user for error handling and a mapping built from code.
 * ValidateBeforeSave must pass before BuildConfig turns the choices into JsonSettings with the
 * PO-import type.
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
    /// Settings screen for a scheduled integration that imports purchase orders from an Dorveren
    /// VISUAL data source into workflow forms.
    /// </summary>
    [Description(@"pack://application:,,,/Images/dorveren-visual-text.png", @"Dorveren VISUAL: Import Purchase Order")]
    internal class InfVPurchaseOrderImportViewModel : InfVImportBaseViewModel
    {
        private FieldSelectorViewModel _poNumberFieldId;

        public InfVPurchaseOrderImportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            // Any config whose type is not PO import, including one with null ImportSettings,
            // throws here before child view models exist.
            if (ImportSettings?.IntegrationType != IntegrationType.InfVPurchaseOrderImport)
                throw new Exception("invalid config");

            FillDataSources(SyncItemsContainerHolder.Instance?.InfVDataSources?.DataSources);
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            PONumberFieldId = BuildPONumberFieldSelectorViewModel();
            RunSchedule = new RunScheduleViewModel();
            // Uses -1 rather than the current user's id; the stored error approval person is
            // applied afterwards by ApplySettings.
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);
            ImportFieldMapping = new ImportFieldMappingViewModel();
            // Runs after every child view model is assigned, since ApplySettings calls into them
            // directly.
            ApplySettings();
        }

        public InfVPurchaseOrderImportViewModel(FormViewModel parent) : base(parent)
        {
            ImportSettings.Name = GetName("PO Import");
            var userId = Parent.User?.Id;

            FillDataSources(SyncItemsContainerHolder.Instance?.InfVDataSources?.DataSources);
            // Defaults to the first listed data source, or null when the list is empty or missing.
            DataSourcesSelectedItem = DataSources?.FirstOrDefault();
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            PONumberFieldId = BuildPONumberFieldSelectorViewModel();
            // Starts with no stored field id; a reopened config instead restores
            // SourceNumberFieldId in ApplySettings.
            PONumberFieldId.SetFieldMapping();
            RunSchedule = new RunScheduleViewModel();

            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId, false);
            ImportFieldMapping = new ImportFieldMappingViewModel();
            // The code-based default mapping overwrites whatever the base gave ImportSettings
            // before InitMapping loads it.
            ImportSettings.FieldsMapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ImportSettings);
        }

        protected override ExtSourceField[] ExternalFields => InfVFields.POImport_Fields;

        private FieldSelectorViewModel BuildPONumberFieldSelectorViewModel()
        {
            // Restricts the PO-number choice to Numeral fields.
            return new FieldSelectorViewModel(Parent.Model?.Fields,
                            m => m.FieldType == FieldTypeId.Numeral,
                            SyncText.POImportPoNumberShouldBeSelected);
        }

        protected override void ApplySettings()
        {
            // An unknown stored DataSourceId leaves no selection, so the connection text is empty.
            DataSourcesSelectedItem = DataSources?.FirstOrDefault(m => m.Id == ImportSettings.DataSourceId);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ImportSettings.StepFieldValue);
            PONumberFieldId.SetFieldMapping(ImportSettings.SourceNumberFieldId);
            RunSchedule.SetScheduledTimes(ImportSettings.ScheduledTimes);
            ErrorAction.SelectErrorApprovalPerson(ImportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ImportSettings.ReturnStepOnError);

            // For example, a source named Main gives "From Main".
            SyncItemConnectionText = !string.IsNullOrEmpty(DataSourcesSelectedItem?.Id)
                ? "From " + DataSourcesSelectedItem.Name
                : "";

            InitSyncItemScheduleText(SelectedStepName, "Import PO", true, runSchedule: RunSchedule);
            InitMapping(ImportSettings);
        }

        public FieldSelectorViewModel PONumberFieldId
        {
            get => _poNumberFieldId;
            set => ChangePropertyValue(ref _poNumberFieldId, value);
        }

        /// <summary>
        /// Stops at the first failing check; a null view model fails too, because its result is
        /// compared with true.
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
            // The last check is the return step, validated against the selected approval step's
            // id.
            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) != true)
                return false;

            return true;
        }

        protected override JsonSettings BuildConfig()
        {
            // Writes the PO-import integration type and the chosen ids; any choice not set is
            // saved as null.
            var res = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.InfVPOImport,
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
            // Adds the run schedule to the built ImportSettings before the settings are returned.
            UpdateSchedule(res.ImportSettings, RunSchedule);
            return res;
        }
    }
}
