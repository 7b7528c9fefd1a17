/*
 * Edits the settings of an SAP purchase-order matching job: approval step, error approver, return
 * step, a continuous or up to twice-daily schedule, two checkbox options and a mapping of form
 * fields to SAP fields. The loading constructor rejects configs whose import settings are not of
 * the SAPPOMatcher type and fills the controls through ApplySettings. The other constructor sets
 * defaults, among them the last step, the current user as approver and run hours 4 and 8, each
 * with part 1. An hour is held as a 12-hour RunHours item plus a part equal to hour / 12.
 * BuildConfig reads the controls back, keeping only fields that have a mapping, and CleanTemp
 * resets the controls from the stored ImportSettings.
 */
using TalroRio.Models;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Connector.Interfaces;
using System.Threading.Tasks;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/sap.png", "SAP: Purchase Order matching")]
    class SAPPOMatcherViewModel : SAPBaseViewModel
    {
        SAPPOMatcherFieldsMappingListViewModel _fieldsMappingModel;
        StepNameItem _selectedStepName;
        StepNameItem _selectedReturnStepOnError;
        Time12Item _selectedRunHour;
        int? _selectedRunHourPart;
        Time12Item _selectedRunHourAgain;
        int? _selectedRunHourPartAgain;
        bool _isCheckContinuously;
        bool _isCheckDaily;
        bool _isCheckDailyAgain;
        CheckboxSettingsViewModel _matchMultipleGRDocs;
        CheckboxSettingsViewModel _includePOItemHistoryData;
        PersonItem _selectedApprovalPerson;

        public SAPPOMatcherViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            // Null settings leave ImportSettings null, which fails the type check below and
            // throws.
            ImportSettings = config.GetSettings()?.GetImportSettings();

            if (ImportSettings?.IntegrationType != IntegrationType.SAPPOMatcher)
                throw new Exception("invalid config");

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            // The lists are built before ApplySettings because it selects items out of StepNames,
            // ApprovalPersons and RunHours.
            ApprovalPersons = BuildApprovalPersons(Parent.GetPersons());
            RunHours = BuildRunHours();
            // Both checkboxes must exist before ApplySettings sets IsChecked on them.
            MatchMultipleGRDocs = new CheckboxSettingsViewModel();
            IncludePOItemHistoryData = new CheckboxSettingsViewModel();

            ApplySettings();
        }

        /// <summary>
        /// Returns the base class's connection-test task unchanged so that callers can await it.
        /// </summary>
        public Task TestConnectionIfEnabledAsync() => TestSAPConnectionIfSyncEnabled();

        public SAPPOMatcherViewModel(FormViewModel parent)
            : base(parent)
        {
            {
                ImportSettings = new ImportSettings { Name = GetName("PO Matching") };
                var currentUserId = Parent.User?.Id;
                
                InitDefaultSAPSettings();

                StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
                SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
                ApprovalPersons = BuildApprovalPersons(Parent.GetPersons());
                // With no signed-in user the second condition fails, so nobody is selected instead
                // of a person whose Id is 0.
                SelectedApprovalPerson = ApprovalPersons.FirstOrDefault(m => m.Id == currentUserId.GetValueOrDefault() && currentUserId != null);
                // The first step is the default return step; an empty step list leaves it null.
                SelectedReturnStepOnError = StepNames.Count > 0 ? StepNames[0] : null;
                RunHours = BuildRunHours();
                // Hour 4 with part 1 gives 4 + 12 = 16, the same default that ApplySettings falls
                // back to; hour 8 with part 1 below gives 20.
                SelectedRunHour = RunHours.FirstOrDefault(m => m.Hour == 4);
                SelectedRunHourPart = 1;
                IsCheckContinuously = true;
                IsCheckDaily = false;
                SelectedRunHourAgain = RunHours.FirstOrDefault(m => m.Hour == 8);
            }
            SelectedRunHourPartAgain = 1;
            IsCheckDailyAgain = false;
            MatchMultipleGRDocs = new CheckboxSettingsViewModel();
            IncludePOItemHistoryData = new CheckboxSettingsViewModel();

            SetConnectionStatus(false);

            InitSAPMapping(ImportSettings);
        }

        public SAPPOMatcherFieldsMappingListViewModel FieldsMappingModel
        {
            get { return _fieldsMappingModel; }
            set { this.ChangePropertyValue(ref _fieldsMappingModel, value); }
        }

        protected override void ApplySettings()
        {
            ApplySAPSettings(ImportSettings.SAPSettings);

            // A lookup that finds nothing sets the selection to null rather than keeping the
            // earlier value.
            SelectedStepName = StepNames.FirstOrDefault(m => m.Id == ImportSettings.StepFieldValue);
            SelectedApprovalPerson = ApprovalPersons.FirstOrDefault(m => m.Id == ImportSettings.ErrorApprovalPerson);
            SelectedReturnStepOnError = StepNames.FirstOrDefault(m => m.Id == ImportSettings.ReturnStepOnError);

            // Index 0 is the first daily run, and a missing time means continuous checking. For
            // 15:00 the hour is 15, giving RunHours item 15 % 12 = 3 and part 15 / 12 = 1. With no
            // time, the default 16 gives item 4 and part 1.
            var time = ParseScheduledHour24(ImportSettings.ScheduledTimes, 0);
            var hour = time?.Hours ?? 16;
            SelectedRunHour = RunHours.FirstOrDefault(m => m.Hour == hour % 12);
            SelectedRunHourPart = hour / 12;
            IsCheckContinuously = time == null;
            IsCheckDaily = !IsCheckContinuously;
            // Index 1 is the second daily run; its default of 20 gives item 8 and part 1.
            var timeAgain = ParseScheduledHour24(ImportSettings.ScheduledTimes, 1);
            hour = timeAgain?.Hours ?? 20;
            SelectedRunHourAgain = RunHours.FirstOrDefault(m => m.Hour == hour % 12);
            SelectedRunHourPartAgain = hour / 12;
            // A second time counts only when the first one makes this a daily schedule.
            IsCheckDailyAgain = IsCheckDaily && timeAgain != null;
            SyncItemConnectionText = $"To client {SAPSettings?.ClientId} on {SAPSettings?.Server}";
            MatchMultipleGRDocs.IsChecked = ImportSettings.MatchMultipleGRDocs;
            IncludePOItemHistoryData.IsChecked = ImportSettings.IncludePOItemHistoryData;
            // The summary is built from the parsed stored times, not from the controls.
            InitSyncItemScheduleTextAsExport(SelectedStepName, RunScheduleViewModel.BuildSyncScheduleText(IsCheckContinuously, time, timeAgain));

            InitSAPMapping(ImportSettings);
        }

        void InitSAPMapping(ImportSettings settings)
        {
            // The list is ordered by table, then by description. If the field collection is null,
            // null is passed on.
            var fields = SAPFieldsCollections.PurchaseOrderFields
                ?.OrderBy(m => m.Table).ThenBy(m => m.Description).ToArray();

            // A new list model replaces the old one, so applying the settings again drops mapping
            // choices that have not been saved.
            FieldsMappingModel = new SAPPOMatcherFieldsMappingListViewModel(Parent.Model.Fields, fields, settings.SAPMapping);
        }

        public ObservableCollection<StepNameItem> StepNames { get; private set; }
        public StepNameItem SelectedStepName
        {
            get { return _selectedStepName; }
            set { this.ChangePropertyValue(ref _selectedStepName, value); }
        }

        public StepNameItem SelectedReturnStepOnError
        {
            get { return _selectedReturnStepOnError; }
            set { this.ChangePropertyValue(ref _selectedReturnStepOnError, value); }
        }
        public ObservableCollection<Time12Item> RunHours { get; private set; }
        public Time12Item SelectedRunHour
        {
            get { return _selectedRunHour; }
            set { this.ChangePropertyValue(ref _selectedRunHour, value); }
        }

        public int? SelectedRunHourPart
        {
            get { return _selectedRunHourPart; }
            set { this.ChangePropertyValue(ref _selectedRunHourPart, value); }
        }

        public Time12Item SelectedRunHourAgain
        {
            get { return _selectedRunHourAgain; }
            set { this.ChangePropertyValue(ref _selectedRunHourAgain, value); }
        }

        public int? SelectedRunHourPartAgain
        {
            get { return _selectedRunHourPartAgain; }
            set { this.ChangePropertyValue(ref _selectedRunHourPartAgain, value); }
        }

        public bool IsCheckContinuously
        {
            get { return _isCheckContinuously; }
            set { this.ChangePropertyValue(ref _isCheckContinuously, value); }
        }

        public bool IsCheckDaily
        {
            get { return _isCheckDaily; }
            set { this.ChangePropertyValue(ref _isCheckDaily, value); }
        }

        public bool IsCheckDailyAgain
        {
            get { return _isCheckDailyAgain; }
            set { this.ChangePropertyValue(ref _isCheckDailyAgain, value); }
        }

        public CheckboxSettingsViewModel MatchMultipleGRDocs
        {
            get { return _matchMultipleGRDocs; }
            set { this.ChangePropertyValue(ref _matchMultipleGRDocs, value); }
        }

        public CheckboxSettingsViewModel IncludePOItemHistoryData
        {
            get { return _includePOItemHistoryData; }
            set { this.ChangePropertyValue(ref _includePOItemHistoryData, value); }
        }

        public ObservableCollection<PersonItem> ApprovalPersons { get; private set; }
        public PersonItem SelectedApprovalPerson
        {
            get { return _selectedApprovalPerson; }
            set { this.ChangePropertyValue(ref _selectedApprovalPerson, value); }
        }

        public override bool ValidateBeforeSave()
        {
            // Only the form fields and the approval step are checked; the checks stop at the first
            // failure.
            if (!ValidateFormFields(true))
                return false;
            if (!ValidateApprovalStep(SelectedStepName))
                return false;
            return true;
        }

        protected override JsonSettings BuildConfig()
        {
            // The schedule comes from the hour controls and checkboxes, not from ImportSettings,
            // so the saved config reflects the current edits.
            var scheduledTimes = RunScheduleViewModel.GetScheduledTimes(IsCheckContinuously, SelectedRunHour, SelectedRunHourPart, IsCheckDailyAgain, SelectedRunHourAgain, SelectedRunHourPartAgain);
            // Rows whose selection is cleared, or points at a null SAP field, have no
            // CurrentMapping and are left out.
            var fieldsMap = FieldsMappingModel.Fields
                .Where(m => m.CurrentMapping != null);
            var mappings = fieldsMap
                .Select(m => m.CurrentMapping);
            // New DataContract objects are created, so the saved array shares no instances with
            // the row view models, which keep changing while the form is open.
            var copiedMappings = mappings
                .Select(m => new TalraVan.DataContract.ExternalSourceMapping
                {
                    FieldId = m.FieldId,
                    Table = m.Table,
                    TableField = m.TableField
                }).ToArray();

            var jsonConfig = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.SAPPOMatcher,
                Name = ImportSettings.Name,
                ImportSettings = new JsonImportSettings
                {
                    StepNo = SelectedStepName?.Id,
                    ErrorApprovalPerson = SelectedApprovalPerson?.Id,
                    ReturnStepOnError = SelectedReturnStepOnError?.Id,
                    SAPSettings = JsonSettings.CreateJsonSAPSettings(SAPSettings?.ToSAPConnectionSettings()),
                    SAPMapping = JsonSettings.CreateJsonSAPMapping(copiedMappings),
                    MatchMultipleGRDocs = MatchMultipleGRDocs.IsChecked,
                    IncludePOItemHistoryData = IncludePOItemHistoryData.IsChecked
                }
            };

            BaseImportExportViewModel.UpdateSchedule(jsonConfig.ImportSettings, scheduledTimes);

            return jsonConfig;
        }

        protected override bool IsExport
        {
            get { return false; }
        }
        public override string CustomRunText
        {
            get { return "Custom Export"; }
        }

        /// <summary>
        /// Any connection test is stopped first, then the controls, including a newly built mapping
        /// list, are reset from the stored ImportSettings.
        /// </summary>
        public override void CleanTemp()
        {
            CancelTestConnection();
            ApplySettings();
            base.CleanTemp();
        }

        public override bool DropDownButtonVisible
        {
            get { return false; }
        }
    }
}
