/*
 * Backs the editor for an SAP goods-receipt matching task, which is stored as import settings of
 * the SAPVendorMatching type. It maps those settings to UI selections and back to a JsonSettings
 * on save. Beyond the export editor's step, approval person and run schedule, it adds a return
 * step used on error and two option checkboxes. One constructor loads a SyncConfig, creating
 * import settings when the config has none, and the other builds a new task with defaults.
 * Validation requires the return step to come before the main step.
 */
using TalraVan;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/sap.png", "SAP: Goods Receipt matching")]
    internal class SAPGRMatcherViewModel : SAPBaseViewModel
    {
        private StepNameItem _selectedStepName;
        private StepNameItem _selectedReturnStepOnError;
        private Time12Item _selectedRunHour;
        private int? _selectedRunHourPart;
        private Time12Item _selectedRunHourAgain;
        private int? _selectedRunHourPartAgain;
        private bool _isCheckContinuously;
        private bool _isCheckDaily;
        private bool _isCheckDailyAgain;
        private CheckboxSettingsViewModel _matchMultipleGRDocs;
        private CheckboxSettingsViewModel _includePOItemHistoryData;
        private PersonItem _selectedApprovalPerson;


        /// <summary>
        /// Loads an existing task. It throws when the import settings are of another integration
        /// type.
        /// </summary>
        public SAPGRMatcherViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            ImportSettings = config.GetSettings().GetImportSettings();
            // When the config has no import settings, fresh ones are created with the
            // SAPVendorMatching type. Their name is taken from the export settings if any,
            // otherwise a generated "GR Matching" name is used.
            if (ImportSettings == null)
            {
                var exportSettings = config.GetSettings().GetExportSettings();
                ImportSettings = new ImportSettings
                {
                    Name = exportSettings?.Name ?? GetName("GR Matching"),
                    IntegrationType = IntegrationType.SAPVendorMatching,
                };
            }
            else if (ImportSettings.IntegrationType != IntegrationType.SAPVendorMatching)
                throw new System.Exception("invalid config");
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            ApprovalPersons = BuildApprovalPersons(Parent.GetPersons());
            RunHours = BuildRunHours();

            // The checkbox view models are created before ApplySettings because it assigns their
            // IsChecked values. Creating them later would make that call dereference null.
            MatchMultipleGRDocs = new CheckboxSettingsViewModel();
            IncludePOItemHistoryData = new CheckboxSettingsViewModel();
            ApplySettings();
        }

        public System.Threading.Tasks.Task TestConnectionIfEnabledAsync()
            => TestSAPConnectionIfSyncEnabled();

        /// <summary>
        /// New-task defaults: last step, the current user as approval person if listed, and the
        /// first step as the return step (null when there are no steps). It starts in continuous
        /// mode with pickers at 16:00 and 20:00.
        /// </summary>
        public SAPGRMatcherViewModel(FormViewModel parent) : base(parent)
        {
            ImportSettings = new ImportSettings();
            ImportSettings.Name = GetName("GR Matching");
            var currentUserId = Parent.User?.Id;

            InitDefaultSAPSettings();

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);

            ApprovalPersons = BuildApprovalPersons(Parent.GetPersons());
            SelectedApprovalPerson = ApprovalPersons.FirstOrDefault(m => m.Id == currentUserId);
            // The first step is the lowest-ordered choice, which fits the rule that the return
            // step must come before the main step.
            SelectedReturnStepOnError = StepNames.Count > 0 ? StepNames[0] : null;

            RunHours = BuildRunHours();
            SelectedRunHour = RunHours.FirstOrDefault(m => m.Hour == 4);
            SelectedRunHourPart = 1;
            // The assignment sets IsCheckContinuously first, then IsCheckDaily takes the opposite
            // value.
            IsCheckDaily = !(IsCheckContinuously = true);

            SelectedRunHourAgain = RunHours.FirstOrDefault(m => m.Hour == 8);
            SelectedRunHourPartAgain = 1;
            IsCheckDailyAgain = false;
            MatchMultipleGRDocs = new CheckboxSettingsViewModel();
            IncludePOItemHistoryData = new CheckboxSettingsViewModel();
        }

        /// <summary>
        /// Reapplies the stored import settings over all selections. Ids missing from the step or
        /// person lists leave that selection null.
        /// </summary>
        protected override void ApplySettings()
        {
            ApplySAPSettings(ImportSettings.SAPSettings);
            SelectedStepName = StepNames.FirstOrDefault(m => m.Id == ImportSettings?.StepFieldValue);
            SelectedApprovalPerson = ApprovalPersons.FirstOrDefault(m => m.Id == ImportSettings?.ErrorApprovalPerson);
            SelectedReturnStepOnError = StepNames.FirstOrDefault(m => m.Id == ImportSettings?.ReturnStepOnError);
            var runHour = ParseScheduledHour24(ImportSettings?.ScheduledTimes, 0);
            // The fallback 16 splits into 12-hour entry 4 and part 1. A stored 7 would give entry
            // 7 and part 0.
            var hour = runHour?.Hours ?? 16;
            SelectedRunHour = RunHours.FirstOrDefault(m => m.Hour == hour % 12);
            SelectedRunHourPart = hour / 12;

            // With no first scheduled time the task is continuous, otherwise daily.
            IsCheckDaily = !(IsCheckContinuously = runHour == null);
            var runHourAgain = ParseScheduledHour24(ImportSettings?.ScheduledTimes, 1);
            hour = runHourAgain?.Hours ?? 20;
            SelectedRunHourAgain = RunHours.FirstOrDefault(m => m.Hour == hour % 12);
            SelectedRunHourPartAgain = hour / 12;
            // The second time is active only in daily mode when a second time is stored.
            IsCheckDailyAgain = IsCheckDaily && runHourAgain != null;

            SyncItemConnectionText = $"To client {SAPSettings?.ClientId} on {SAPSettings?.Server}";
            // Copies the stored flags into the checkbox view models created by the constructors.
            MatchMultipleGRDocs.IsChecked = ImportSettings.MatchMultipleGRDocs;
            IncludePOItemHistoryData.IsChecked = ImportSettings.IncludePOItemHistoryData;
            // The schedule summary comes from the parsed stored times, so it describes what is
            // saved, not what is being edited.
            InitSyncItemScheduleTextAsExport(
                SelectedStepName,
                RunScheduleViewModel.BuildSyncScheduleText(IsCheckContinuously, runHour, runHourAgain));
        }

        public ObservableCollection<StepNameItem> StepNames { get; private set; }
        public StepNameItem SelectedStepName
        {
            get => _selectedStepName;
            set => ChangePropertyValue(ref _selectedStepName, value);
        }

        /// <summary>
        /// Step the document is sent back to when matching fails. It is validated to be lower than
        /// the selected main step.
        /// </summary>
        public StepNameItem SelectedReturnStepOnError
        {
            get => _selectedReturnStepOnError;
            set => ChangePropertyValue(ref _selectedReturnStepOnError, value);
        }


        public ObservableCollection<Time12Item> RunHours { get; private set; }
        public Time12Item SelectedRunHour
        {
            get => _selectedRunHour;
            set => ChangePropertyValue(ref _selectedRunHour, value);
        }
        public int? SelectedRunHourPart
        {
            get => _selectedRunHourPart;
            set => ChangePropertyValue(ref _selectedRunHourPart, value);
        }

        public Time12Item SelectedRunHourAgain
        {
            get => _selectedRunHourAgain;
            set => ChangePropertyValue(ref _selectedRunHourAgain, value);
        }
        public int? SelectedRunHourPartAgain
        {
            get => _selectedRunHourPartAgain;
            set => ChangePropertyValue(ref _selectedRunHourPartAgain, value);
        }
        /// <summary>
        /// true - каждые НН, иначе - ежедневно
        /// </summary>
        public bool IsCheckContinuously
        {
            get => _isCheckContinuously;
            set => ChangePropertyValue(ref _isCheckContinuously, value);
        }

        /// <summary>
        ///  true - ежедневно, иначе - каждые НН
        /// </summary>
        public bool IsCheckDaily
        {
            get => _isCheckDaily;
            set => ChangePropertyValue(ref _isCheckDaily, value);
        }

        /// <summary>
        ///  true - вторые время запусков
        /// </summary>
        public bool IsCheckDailyAgain
        {
            get => _isCheckDailyAgain;
            set => ChangePropertyValue(ref _isCheckDailyAgain, value);
        }

        /// <summary>
        /// These setters replace the whole checkbox view model, while ApplySettings only changes
        /// IsChecked on the existing instance.
        /// </summary>
        public CheckboxSettingsViewModel MatchMultipleGRDocs
        {
            get => _matchMultipleGRDocs;
            set => ChangePropertyValue(ref _matchMultipleGRDocs, value);
        }

        public CheckboxSettingsViewModel IncludePOItemHistoryData
        {
            get => _includePOItemHistoryData;
            set => ChangePropertyValue(ref _includePOItemHistoryData, value);
        }

        public ObservableCollection<PersonItem> ApprovalPersons { get; private set; }

        public PersonItem SelectedApprovalPerson
        {
            get => _selectedApprovalPerson;
            set => ChangePropertyValue(ref _selectedApprovalPerson, value);
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, so the return-step rule is checked
        /// only after the step and person pass.
        /// </summary>
        public override bool ValidateBeforeSave()
            => ValidateFormFields(true)
               && ValidateApprovalStep(SelectedStepName)
               && ValidateApprovalPerson()
               && ValidateReturnStepOnError();

        private bool ValidateApprovalPerson()
        {
            var variant = SelectedApprovalPerson?.Id;
            string error = null;
            if (variant == null)
                error = SyncText.FieldInvalidPerson;
            if (error != null)
            {
                MessageBox.Show(error, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Stop, MessageBoxResult.OK);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A missing return step is rejected. A return step id greater than or equal to the main
        /// step id is also rejected: return step 2 with main step 5 passes, while 5 with 5 fails.
        /// With no main step selected, the lifted comparison is false and this check adds no error.
        /// </summary>
        private bool ValidateReturnStepOnError()
        {
            var variant = SelectedReturnStepOnError?.Id;
            string error = null;
            if (variant == null)
                error = SyncText.InvalidReturnStep;
            else if (variant >= SelectedStepName?.Id)
                error = SyncText.InvalidImportReturnStepShouldBeLess;
            // Shows the chosen error in a modal box and blocks the save.
            if (error != null)
            {
                MessageBox.Show(error, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Stop, MessageBoxResult.OK);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the saved JSON, including the return step and the two checkbox values. The
        /// schedule times are computed first and written into the import settings after they are
        /// created.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var scheduled = RunScheduleViewModel.GetScheduledTimes(
                IsCheckContinuously, SelectedRunHour, SelectedRunHourPart, IsCheckDailyAgain, SelectedRunHourAgain, SelectedRunHourPartAgain);
            var person = SelectedApprovalPerson;
            var config = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.SAPVendorMatching,
                Name = ImportSettings.Name,
                ImportSettings = new JsonImportSettings
                {
                    StepNo = SelectedStepName?.Id,
                    ErrorApprovalPerson = person?.Id,
                    ReturnStepOnError = SelectedReturnStepOnError?.Id,
                    SAPSettings = JsonSettings.CreateJsonSAPSettings(SAPSettings?.ToSAPConnectionSettings()),
                    MatchMultipleGRDocs = MatchMultipleGRDocs.IsChecked,
                    IncludePOItemHistoryData = IncludePOItemHistoryData.IsChecked,
                }
            };
            // Runs after the object initializer, since the import settings it updates must exist
            // first.
            UpdateSchedule(config.ImportSettings, scheduled);
            return config;
        }

        protected override bool IsExport => false;
        public override string CustomRunText => "Custom Export";
        /// <summary>
        /// Cancels any running connection test, then discards edits by reapplying the stored
        /// settings before the base cleanup.
        /// </summary>
        public override void CleanTemp()
        {
            CancelTestConnection();
            ApplySettings();
            base.CleanTemp();
        }
        public override bool DropDownButtonVisible => false;
    }
}
