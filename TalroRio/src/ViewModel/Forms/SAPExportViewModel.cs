/*
 * Backs the editor for an SAP export task by turning stored ExportSettings into selectable UI
 * state and turning that state back into a JsonSettings on save. One constructor loads an existing
 * SyncConfig, and the other builds a new task with defaults. The schedule is held as an entry of a
 * 12-hour list plus a half-day part, with three flags choosing the run mode. ValidateBeforeSave
 * gates saving and BuildConfig produces what is saved. CleanTemp reverts edits by reapplying the
 * stored settings.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TalroRio.ViewModel;
using TalraVan;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/sap.png", "SAP: Export task")]
    internal class SAPExportViewModel : SAPBaseViewModel
    {
        private StepNameItem _selectedStepName;
        private Time12Item _selectedRunHour;
        /// <summary>
        /// Half-day part of the first run time, computed as hour / 12: 0 for hours 0–11 and 1 for
        /// hours 12–23.
        /// </summary>
        private int? _selectedRunHourPart;
        private Time12Item _selectedRunHourAgain;
        private int? _selectedRunHourPartAgain;
        private bool _isCheckContinuously;
        private bool _isCheckDaily;
        private bool _isCheckDailyAgain;
        private PersonItem _selectedApprovalPerson;


        /// <summary>
        /// Loads an existing task and throws unless its export settings are of the SAP integration
        /// type.
        /// </summary>
        public SAPExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            ExportSettings = config.GetSettings().GetExportSettings();
            if (ExportSettings.IntegrationType != IntegrationType.SAP)
                throw new System.Exception("invalid config");
            // The step, person and hour lists must exist before ApplySettings runs, because it
            // picks its selections out of them.
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            ApprovalPersons = BuildApprovalPersons(Parent.GetPersons());
            RunHours = BuildRunHours();
            ApplySettings();
        }

        public System.Threading.Tasks.Task TestConnectionIfEnabledAsync()
            => TestSAPConnectionIfSyncEnabled();

        /// <summary>
        /// New-task defaults: last step, the current user as approval person if listed, and
        /// continuous mode. The stored times are entry 4 with part 1 (16:00) and entry 8 with part
        /// 1 (20:00), the same hours ApplySettings falls back to.
        /// </summary>
        public SAPExportViewModel(FormViewModel parent) : base(parent)
        {
            ExportSettings = new ExportSettings();
            ExportSettings.Name = GetExportName();
            var currentUserId = Parent.User?.Id;

            InitDefaultSAPSettings();

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);

            ApprovalPersons = BuildApprovalPersons(Parent.GetPersons());
            SelectedApprovalPerson = ApprovalPersons.FirstOrDefault(m => m.Id == currentUserId);

            RunHours = BuildRunHours();
            SelectedRunHour = RunHours.FirstOrDefault(m => m.Hour == 4);
            SelectedRunHourPart = 1;
            // The assignment sets IsCheckContinuously first, and IsCheckDaily then takes its
            // negation, so exactly one of the two mode flags is true.
            IsCheckDaily = !(IsCheckContinuously = true);

            SelectedRunHourAgain = RunHours.FirstOrDefault(m => m.Hour == 8);
            SelectedRunHourPartAgain = 1;
            IsCheckDailyAgain = false;
        }

        /// <summary>
        /// Overwrites every selection from ExportSettings, so any unsaved edits in this view model
        /// are lost. A step or person whose id is not in its list becomes null.
        /// </summary>
        protected override void ApplySettings()
        {
            ApplySAPSettings(ExportSettings.SAPSettings);

            SelectedStepName = StepNames.FirstOrDefault(m => m.Id == ExportSettings?.StepFieldValue);
            SelectedApprovalPerson = ApprovalPersons.FirstOrDefault(m => m.Id == ExportSettings?.ErrorApprovalPerson);
            // Index 0 is the first scheduled time and index 1 the second.
            var runHour = ParseScheduledHour24(ExportSettings?.ScheduledTimes, 0);
            var hour = runHour?.Hours ?? 16;
            // A 24-hour value is split into the 12-hour entry and the half-day part. For example,
            // the fallback 16 gives entry 4 and part 1, and 9 would give entry 9 and part 0.
            SelectedRunHour = RunHours.FirstOrDefault(m => m.Hour == hour % 12);
            SelectedRunHourPart = hour / 12;

            // With no first scheduled time the task is continuous, otherwise it runs daily.
            IsCheckDaily = !(IsCheckContinuously = runHour == null);
            var runHourAgain = ParseScheduledHour24(ExportSettings?.ScheduledTimes, 1);
            hour = runHourAgain?.Hours ?? 20;
            SelectedRunHourAgain = RunHours.FirstOrDefault(m => m.Hour == hour % 12);
            SelectedRunHourPartAgain = hour / 12;
            // The second daily time counts only in daily mode and only when the settings store
            // one. Otherwise the 20:00 fallback just pre-fills the hidden picker.
            IsCheckDailyAgain = IsCheckDaily && runHourAgain != null;

            // Uses the SAPSettings restored by ApplySAPSettings above, so this must run after that
            // call.
            SyncItemConnectionText = $"To client {SAPSettings?.ClientId} on {SAPSettings?.Server}";
            // The summary text is built from the parsed times, not from the pickers, so it
            // reflects the stored schedule.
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
        /// true - каждый НН, иначе - ежедневно
        /// </summary>
        public bool IsCheckContinuously
        {
            get => _isCheckContinuously;
            set => ChangePropertyValue(ref _isCheckContinuously, value);
        }

        /// <summary>
        ///  true - ежедневно, иначе - каждый НН
        /// </summary>
        public bool IsCheckDaily
        {
            get => _isCheckDaily;
            set => ChangePropertyValue(ref _isCheckDaily, value);
        }

        /// <summary>
        ///  true - второе время запусков
        /// </summary>
        public bool IsCheckDailyAgain
        {
            get => _isCheckDailyAgain;
            set => ChangePropertyValue(ref _isCheckDailyAgain, value);
        }

        public ObservableCollection<PersonItem> ApprovalPersons { get; private set; }

        public PersonItem SelectedApprovalPerson
        {
            get => _selectedApprovalPerson;
            set => ChangePropertyValue(ref _selectedApprovalPerson, value);
        }

        /// <summary>
        /// The &amp;&amp; chain stops at the first failing check, so at most one error box is shown
        /// per save attempt.
        /// </summary>
        public override bool ValidateBeforeSave()
            => ValidateFormFields(true)
               && ValidateApprovalStep(SelectedStepName)
               && ValidateApprovalPerson();

        /// <summary>
        /// Rejects a save when no approval person is chosen and tells the user in a modal message
        /// box.
        /// </summary>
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
        /// Converts the current selections into the saved JSON form. The schedule is computed first
        /// from the mode flags and both pickers, then written into the export settings once they
        /// exist.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var scheduled = RunScheduleViewModel.GetScheduledTimes(
                IsCheckContinuously, SelectedRunHour, SelectedRunHourPart, IsCheckDailyAgain, SelectedRunHourAgain, SelectedRunHourPartAgain);
            var person = SelectedApprovalPerson;
            var config = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.SAP,
                Name = ExportSettings.Name,
                ExportSettings = new JsonExportSettings
                {
                    StepNo = SelectedStepName?.Id,
                    ErrorApprovalPerson = person?.Id,
                    SAPSettings = JsonSettings.CreateJsonSAPSettings(SAPSettings?.ToSAPConnectionSettings()),
                }
            };
            UpdateSchedule(config.ExportSettings, scheduled);
            return config;
        }

        protected override bool IsExport => true;
        public override string CustomRunText => "Custom Export";
        /// <summary>
        /// Stops any pending connection test before reapplying stored settings, and only then runs
        /// the base cleanup.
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
