/*
 * Backs an editor for one import or export job whose settings are JSON text. The constructor loads
 * the stored config, and EditableConfig holds the user's edits. Each edit starts a throttled
 * re-check of SaveCommand, whose CanSave parses the text and reports problems through ErrorMessage
 * and HighlitedLine. Save sends the text to the service and restores the name and config if the
 * call fails; OnSaved and the schedule helpers build the summary text shown for the job.
 * DataUpdated refreshes the config, the sync switch and the next-run text from
 * SyncItemsContainerHolder, while running checks paths first, deleting asks for confirmation, and
 * SwitchSync changes the sync state on the service in the background.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.View;
using TalraVan.Exceptions;
using TalraVan.Logging;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using TalraVan.Utils;

namespace TalroRio.ViewModel.Forms
{
    class BaseCsvImportExportViewModel : BaseImportExportViewModel
    {
        /// <summary>
        /// Shown as NextRun whenever no matching config or schedule is found.
        /// </summary>
        const string NotScheduledText = "Not scheduled";
        ICommand _switchSyncCommand = null;
        RunProcessCommand _openDocumentationCommand;
        CopyToClipboardCommand _copyCommand;
        ChooseFolderCommand _chooseFilesFolderCommand;
        RunWithParamsCommand _runWithParamsCommand;
        ShowLogCommand _showLogCommand;
        /// <summary>
        /// Config as last received from the store; null for a job created with the parameterless
        /// constructor until its first successful Save.
        /// </summary>
        CsvConfig _config;

        /// <summary>
        /// Identifies the job to the sync-state service: the Id from the parsed settings when there
        /// is one, otherwise a fresh GUID that stays fixed for this view model's lifetime.
        /// </summary>
        protected string JsonSettingsId { get; private set; }

        #region Constructor
        /// <summary>
        /// Merges rapid EditableConfig changes so SaveCommand re-queries CanSave once per 600 ms
        /// burst rather than on every keystroke.
        /// </summary>
        private readonly ThrottledEventHandler _throttler;

        public BaseCsvImportExportViewModel(FormViewModel parent, CsvConfig config)
            : base(parent, config.Name)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            // Invoke moves the CanExecute notification onto the dispatcher thread, where WPF
            // command bindings expect it.
            _throttler = new ThrottledEventHandler(() => Application.Current.Dispatcher.Invoke(SaveCommand.RaiseCanExecuteChanged), TimeSpan.FromMilliseconds(600));
            _config = config;
            Name = _config.Name;
            // Goes through the setter, so loading the text also starts the throttled CanSave
            // check.
            EditableConfig = _config.Config;
            var dataSyncConfig = _config.GetSettings();
            // Managers always see the job; other users only when the settings allow their user id.
            // Settings that cannot be parsed keep the job hidden from other users.
            IsVisible = Parent.Model.IsManager || dataSyncConfig?.IsVisibleForUser(SyncItemsContainerHolder.Instance.User.Id.Value) == true;
            JsonSettingsId = dataSyncConfig?.Id ?? Guid.NewGuid().ToString();
            ShowSyncSwitch = true;
            IsSyncEnabled = config.IsSyncEnabled;
            // A folder picked in the files-folder dialog is written straight into LocalFilesPath.
            ChooseFilesFolderCommand.FolderChoosen += path => LocalFilesPath = path;
            Log = new LogViewModel(this);
        }
        /// <summary>
        /// Creates an unsaved job with no _config, visible to everyone and with sync on. IsNew
        /// makes CanSave apply the name-uniqueness check and keeps CanDelete false.
        /// </summary>
        public BaseCsvImportExportViewModel(FormViewModel parent) : base(parent, "")
        {
            // The null-conditional skips the notification when no WPF Application exists.
            _throttler = new ThrottledEventHandler(() => { Application.Current?.Dispatcher.Invoke(SaveCommand.RaiseCanExecuteChanged); }, TimeSpan.FromMilliseconds(600));
            Log = new LogViewModel(this);
            IsVisible = true;
            JsonSettingsId = Guid.NewGuid().ToString();
            ShowSyncSwitch = true;
            IsSyncEnabled = true;
            IsNew = true;
            ChooseFilesFolderCommand.FolderChoosen += path => LocalFilesPath = path;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Replaces the editor text only when the config reports NeedToRefresh, so ordinary
        /// refreshes keep unsaved edits. IsSyncEnabled is changed on the UI thread only when it
        /// differs, and NextRun is recomputed on every call.
        /// </summary>
        public override void DataUpdated()
        {
            if (_config.NeedToRefresh)
                EditableConfig = _config.Config;
            if (_config.IsSyncEnabled != IsSyncEnabled)
                ProcessInUIThread(() => IsSyncEnabled = _config.IsSyncEnabled);
            ProcessInUIThread(ChangeSettingCommand.RaiseCanExecuteChanged);
            NextRun = UpdateNextRunTime();
        }

        /// <summary>
        /// Looks through this form's configs for one whose parsed settings carry this job's Name
        /// and uses the first match. Within a config, export settings take precedence over import
        /// settings; the result is NotScheduledText when the container has no configs or nothing
        /// matches.
        /// </summary>
        private string UpdateNextRunTime()
        {
            if (SyncItemsContainerHolder.Instance.DataSyncConfigs == null)
                return NotScheduledText;

            // The inner query pairs each config with its parsed settings, so GetSettings runs once
            // per config. The outer filter drops configs whose settings are null or have another
            // name.
            var dataSyncs = from x in
                            from x in SyncItemsContainerHolder.Instance.DataSyncConfigs
                            where x.FormId == Parent.Model.Id.Value
                            select new { config = x, settings = x.GetSettings() }
                            where x.settings?.Name == Name
                            select x;

            foreach (var ds in dataSyncs)
            {
                if (ds.settings.ExportSettings != null)
                    return GetNextRunTime(ds.settings.ExportSettings, ds.config);
                if (ds.settings.ImportSettings != null)
                    return GetNextRunTime(ds.settings.ImportSettings, ds.config);
            }

            return NotScheduledText;
        }

        /// <summary>
        /// Takes the first value available: for realtime jobs, the config's realtime time in local
        /// time; then a stored NextRun; then the next run computed from now by the schedule;
        /// otherwise NotScheduledText.
        /// </summary>
        private string GetNextRunTime(JsonBaseSettings settings, CsvConfig config)
        {
            // The realtime time is read from the matched config passed in.
            if (settings.ScheduledRealtime == true && config?.RealtimeNextRunTime != null)
            {
                return config.RealtimeNextRunTime.Value.ToLocalTime().ToString();
            }
            if (settings.NextRun != null)
            {
                return settings.NextRun.Value.ToString();
            }
            return settings.GetNextRun(DateTime.Now, 5, null)?.ToString() ?? NotScheduledText;
        }

        /// <summary>
        /// Text as last loaded or saved, unlike EditableConfig, which also holds unsaved edits.
        /// </summary>
        public string CurrentConfig => _config?.Config;

        string _editableConfig;
        public string EditableConfig
        {
            get { return _editableConfig; }
            // Every assignment restarts the throttled CanSave re-check, including the ones made in
            // DataUpdated and SwitchSync.
            set { _editableConfig = value; _throttler.Rise(); }
        }

        bool _customButtonVisible;
        public override bool CustomButtonVisible
        {
            get => _customButtonVisible;
            set => this.ChangePropertyValue(ref _customButtonVisible, value);
        }

        public override int RunButtonSpan => 1;
        public override int RunButtonWidth => 100;

        public override bool DropDownButtonVisible => true;

        bool _isVisible;
        /// <summary>
        /// Set in the constructors: a loaded job is visible to managers or to users allowed by its
        /// settings, and a new job is visible to everyone.
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set => this.ChangePropertyValue(ref _isVisible, value);
        }

        string _errorMessage;
        #endregion

        #region Fields
        public string ErrorMessage
        {
            get => _errorMessage;
            set => this.ChangePropertyValue(ref _errorMessage, value);
        }

        public RunProcessCommand OpenDocumentationCommand => _openDocumentationCommand ?? (_openDocumentationCommand = new RunProcessCommand());

        public CopyToClipboardCommand CopyCommand => _copyCommand ?? (_copyCommand = new CopyToClipboardCommand());

        /// <summary>
        /// The help locale is Russian for users with the Ru locale and English for everyone else.
        /// </summary>
        public Uri ImportDocumentation => new Uri($"https://help.example/{GetHelpLocale()}/help/connector");

        public Uri ExportDocumentation => new Uri($"https://help.example/{GetHelpLocale()}/help/connector/export");

        /// <summary>
        /// Cache for CanSave, holding the last text checked and its result, so frequent CanExecute
        /// queries parse JSON only after the text changes.
        /// </summary>
        private string _lastText;
        private bool _lastCanSave = false;

        /// <summary>
        /// Only managers can save, even with valid text. A cached result is reused until the text
        /// changes, even if DataSyncConfigs changes in the meantime, and ErrorMessage and
        /// HighlitedLine are updated only on a re-parse.
        /// </summary>
        public override bool CanSave()
        {
            var currentText = EditableConfig;
            if (currentText != _lastText)
            {
                _lastCanSave = GetCanSaveValue(currentText);
                _lastText = currentText;
            }

            return _lastCanSave && Parent.Model.IsManager;
        }

        private string GetHelpLocale()
        {
            return SyncItemsContainerHolder.Instance?.User?.Locale == TalraVan.Models.Locale.Ru ? "ru" : "en";
        }

        /// <summary>
        /// Checks the text in order: it is not blank, it parses as JsonSettings, it has a Name, and
        /// the Name is unique within the form when the job is new or renamed. It must also have an
        /// import or export section, and the stored import scheme version must be at most 2. Each
        /// failure sets ErrorMessage and returns false.
        /// </summary>
        private bool GetCanSaveValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            try
            {
                var configDetails = JsonConvert.DeserializeObject<JsonSettings>(text);
                // Text that deserializes to null, such as the literal null, makes this Name access
                // throw, and the general catch then reports Unknown error.
                if (string.IsNullOrWhiteSpace(configDetails.Name))
                {
                    ErrorMessage = "Unable to get config 'Name'";
                    HighlitedLine = 0;
                    return false;
                }
                var prevName = Name;
                var newName = configDetails.Name;
                // A new or renamed job must not share a name with another config of this form,
                // while an existing job that keeps its name skips the check so it cannot clash
                // with itself. Example: renaming job A to B fails if the form already has a config
                // named B.
                if ((IsNew || prevName != newName) && !SyncItemsContainerHolder.Instance.DataSyncConfigs.All(x => x.FormId != Parent.Model.Id || x.Name != newName))
                {
                    ErrorMessage = "Import or export '" + newName + "' already exists. Name must be unique.";
                    return false;
                }
                if (configDetails.ImportSettings == null && configDetails.ExportSettings == null)
                {
                    ErrorMessage = "ImportSettings or ExportSettings section should be present in configuration";
                    return false;
                }
                // The version comes from the shared container, not from the text being edited, so
                // it blocks every save once a newer import scheme is recorded.
                if (SyncItemsContainerHolder.Instance.SchemeVersions.ContainsKey(SettingsType.ImportSettings) && SyncItemsContainerHolder.Instance.SchemeVersions[SettingsType.ImportSettings] > 2)
                {
                    ErrorMessage = "Form settings saved in newer version of TalroRio. Please update TalroRio";
                    return false;
                }
                HighlitedLine = 0;
                ErrorMessage = "";
                return true;
            }
            catch (JsonReaderException ex)
            {
                // Syntax errors carry a line number, which is passed to the editor highlight.
                HighlitedLine = ex.LineNumber;
                ErrorMessage = ex.Message;
                return false;
            }
            catch (JsonSerializationException e)
            {
                Regex rg = new Regex(@"line (\d+), position");
                var match = rg.Match(e.Message);
                if (match.Success)
                {
                    // If the digits overflow int, TryParse leaves line at 0.
                    int.TryParse(match.Groups[1].Value, out int line);
                    HighlitedLine = line;
                }
                else
                {
                    HighlitedLine = 0;
                }

                ErrorMessage = e.Message;
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and shown to the user only as a generic message.
                Logger.Log(ex);
                HighlitedLine = 0;
                ErrorMessage = "Unknown error";
                return false;
            }
        }

        int _highlitedLine;
        public int HighlitedLine
        {
            get => _highlitedLine;
            set => this.ChangePropertyValue(ref _highlitedLine, value);
        }

        /// <summary>
        /// async void: a failed service call is logged and Name and the config are restored; Name
        /// is already changed before the await.
        /// </summary>
        public override async void Save()
        {
            // Saves the name, the config object and its text first, so the catch can restore all
            // three.
            var editableConfig = EditableConfig;
            var prevName = Name;
            var prevConfig = _config;
            var prevConfigText = _config?.Config;
            var conf = JsonConvert.DeserializeObject<JsonSettings>(editableConfig);
            Name = conf.Name;
            // An existing config object is updated in place, so anything else holding it sees the
            // new text at once. A new job gets a fresh CsvConfig for this form.
            if (_config != null)
                _config.Config = editableConfig;
            else
                _config = new CsvConfig(Parent.Model.Id.Value, editableConfig, IsSyncEnabled);
            try
            {
                // A new job (empty previous name) or an unchanged name is a plain add-or-update,
                // while a rename also sends the previous name. Example: renaming A to B sends B
                // together with A.
                if (string.IsNullOrEmpty(prevName) || prevName == Name)
                    await AsyncServiceClient.AddOrUpdate(Parent.Model.Id.Value, editableConfig, conf.Name);
                else
                    await AsyncServiceClient.AddOrUpdate(Parent.Model.Id.Value, editableConfig, conf.Name, prevName);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                Name = prevName;
                if (prevConfig != null)
                    prevConfig.Config = prevConfigText;
                _config = prevConfig;
                return;
            }
            // Runs only after success: the job stops being new, which enables Delete; sync is
            // switched on, and the summary text is rebuilt.
            IsNew = false;
            IsSyncEnabled = true;
            OnSaved(_config);
        }

        /// <summary>
        /// Builds the summary shown for export jobs, with a destination line from the settings'
        /// Path and a line naming the source step and the schedule. Jobs without export settings
        /// get empty texts. Example: StepNo 2, step names Draft and Review, and ScheduledPeriod 15
        /// give "Tasks from step 2 Review every 15 min.".
        /// </summary>
        public override void OnSaved(CsvConfig config)
        {
            var settings = config.GetSettings();
            if (settings.ExportSettings != null)
            {
                SyncItemConnectionText = $"To {settings?.Path}";

                string dataSource = null;
                // StepNo is 1-based. The step name is added only when the number falls within
                // StepNames; otherwise only the number is shown, and a null or non-positive StepNo
                // means all steps.
                if (settings.ExportSettings.StepNo > 0 && settings.ExportSettings.StepNo - 1 < Parent.Model?.StepNames?.Length)
                {
                    dataSource = $"step {settings.ExportSettings.StepNo} {Parent.Model?.StepNames[settings.ExportSettings.StepNo.Value - 1]}";
                }
                else if (settings.ExportSettings.StepNo > 0)
                {
                    dataSource = $"step {settings.ExportSettings.StepNo}";
                }
                else
                {
                    dataSource = "all steps";
                }

                string scheduling = null;
                // ScheduledPeriod takes precedence over ScheduledTimes. With neither, scheduling
                // stays null and the text ends after the step part.
                if (settings.ExportSettings.ScheduledPeriod != null)
                    scheduling = $"every {settings.ExportSettings.ScheduledPeriod} min.";
                else if (settings.ExportSettings.ScheduledTimes?.Length > 0)
                    scheduling = $"daily at {string.Join(", ", settings.ExportSettings.ScheduledTimes)}";
                SyncItemScheduleText = $"Tasks from {dataSource} {scheduling}";
            }
            else
            {
                SyncItemConnectionText = "";
                SyncItemScheduleText = "";
            }
        }

        /// <summary>
        /// Chooses the confirmation text by runtime type: the listed import view models get the
        /// import wording and the listed export view models get the export wording. Any other type
        /// keeps the generic question, and No is the default button.
        /// </summary>
        public override async void Delete()
        {
            var text = "Are you sure?";
            switch (this)
            {
                case CsvImportViewModel _:
                case SAPPOMatcherViewModel _:
                case SAPGRMatcherViewModel _:
                case QBPOImportViewModel _:
                case SAPB1PurchaseOrderImportViewModel _:
                case SAPB1GrMatchingImportViewModel _:
                case OracleLookupViewModel _:
                case InfVPurchaseOrderImportViewModel _:
                case InfVGRMatchingViewModel _:
                case MySQLImportViewModel _:
                    text = SyncText.ImportDeleteConfirmation;
                    break;
                case CsvExportViewModel _:
                case GPInvoiceExportViewModel _:
                case SAPExportViewModel _:
                case SAPCheckingPaidStatusViewModel _:
                case SAPB1ApInvoiceExportViewModel _:
                case SAPB1ArInvoiceExportViewModel _:
                case SAPB1GoodsReceiptExportViewModel _:
                case QBBillExportViewModel _:
                case QBInvoiceExportViewModel _:
                case QBPOExportViewModel _:
                case QBTimesheetExportViewModel _:
                case OneSPaymentOrderExportViewModel _:
                case OneSSaleOfServiceExportViewModel _:
                case OneSContractorsExportViewModel _:
                case QBInvoiceCheckingDuplicateViewModel _:
                case InvoiceXMLExportViewModel _:
                case GOInvoiceExportViewModel _:
                case GOCheckingPaidViewModel _:
                case SLVoucherExportViewModel _:
                    text = SyncText.ExportDeleteConfirmation;
                    break;
            }
            if (MessageBox.Show(text, "Question", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                // The config is removed using the stored config text and the saved name, so unsaved
                // edits do not change which config is removed.
                await AsyncServiceClient.RemoveConfig(Parent.Model.Id.Value, _config.Config, Name);
            }
        }

        /// <summary>
        /// Windows shell call that reports whether a path string denotes a network resource.
        /// CanRunNow skips its local existence checks for such paths.
        /// </summary>
        [DllImport("shlwapi.dll")]
        public static extern bool PathIsNetworkPath(string pszPath);

        string _localCsvPath;
        public string LocalCsvPath
        {
            get => _localCsvPath;
            set => this.ChangePropertyValue(ref _localCsvPath, value);
        }

        string _localFilesPath;
        public string LocalFilesPath
        {
            get => _localFilesPath;
            set => this.ChangePropertyValue(ref _localFilesPath, value);
        }

        /// <summary>
        /// Created on first use; both constructors subscribe to FolderChoosen, so it is always
        /// created during construction.
        /// </summary>
        public ChooseFolderCommand ChooseFilesFolderCommand =>
            _chooseFilesFolderCommand ?? (_chooseFilesFolderCommand = new ChooseFolderCommand(2000));

        public ShowLogCommand ShowLogCommand => _showLogCommand ?? (_showLogCommand = new ShowLogCommand(this));

        CustomCommand<BaseCsvImportExportViewModel> _startWithParams;
        /// <summary>
        /// Runs with the paths typed into the run-with-parameters window. The tuple makes CanRunNow
        /// check those paths instead of the saved settings, and the window closes only when the run
        /// starts.
        /// </summary>
        public CustomCommand<BaseCsvImportExportViewModel> StartWithCommand => _startWithParams ?? (_startWithParams = new CustomCommand<BaseCsvImportExportViewModel>(
                                                                                   this,
                                                                                   (vm, wnd) =>
                                                                                   {
                                                                                       var tuple = Tuple.Create(LocalCsvPath, LocalFilesPath);
                                                                                       if (vm.CanRunNow(tuple))
                                                                                       {
                                                                                           vm.RunNow(tuple);
                                                                                           (wnd as Window)?.Close();
                                                                                       }
                                                                                   },
                                                                                   (vm, wnd) => true
                                                                               ));

        public RunWithParamsCommand RunWithParamsCommand => _runWithParamsCommand ?? (_runWithParamsCommand = new RunWithParamsCommand(this));
        RunWithParamsVisibilityChangeCommand _runParamVisibilityChange;
        public RunWithParamsVisibilityChangeCommand RunParamVisibilityChange
        {
            get => _runParamVisibilityChange ?? (_runParamVisibilityChange = new RunWithParamsVisibilityChangeCommand(this));
        }
        #endregion

        /// <summary>
        /// Deleting requires a saved job and a manager.
        /// </summary>
        public override bool CanDelete() => !IsNew && CanEdit();
        public override bool CanEdit() => Parent.Model.IsManager;


        /// <summary>
        /// The base returns null, so CanRunNow without parameters finds no path and warns that the
        /// directory is not specified, unless a derived class supplies settings.
        /// </summary>
        protected virtual BaseSettings GetSettings()
        {
            return null;
        }

        /// <summary>
        /// The base treats every path as missing, so any local path fails CanRunNow unless a
        /// derived class overrides this.
        /// </summary>
        protected virtual bool CheckPath(string path)
        {
            return false;
        }

        /// <summary>
        /// Paths in an explicit tuple are checked as given; otherwise they come from GetSettings.
        /// The main path must not be blank and, unless it is a network path, must pass CheckPath.
        /// The files path is optional, but if it is given and is local, it must exist, and each
        /// failure shows a warning and returns false.
        /// </summary>
        public override bool CanRunNow(object param = null)
        {
            string epath, lpath;
            bool doCheck = true;
            if (param is Tuple<string, string> tuple)
            {
                epath = tuple.Item1;
                lpath = tuple.Item2;
            }
            else
            {
                var settings = GetSettings();
                // && binds tighter than ||, so checks are skipped for any ODBC source, or for a
                // CSV source with a non-blank Database.
                if (settings?.DataSource is OdbcDataSource || settings?.DataSource is CsvDataSource && !string.IsNullOrWhiteSpace(settings.Database))
                    doCheck = false;
                epath = settings?.Path;
                lpath = settings?.FilesPath;
            }
            if (doCheck)
            {
                if (string.IsNullOrWhiteSpace(epath))
                {
                    MessageBoxShower.ShowWarning(SyncText.ExportDirectoryNotSpecified);
                    return false;
                }

                if (!PathIsNetworkPath(epath) && !CheckPath(epath))
                {
                    MessageBoxShower.ShowWarning(string.Format(SyncText.ExportDirectoryNotFound, epath));
                    return false;
                }
                if (lpath != null && !PathIsNetworkPath(lpath) && !Directory.Exists(lpath))
                {
                    MessageBoxShower.ShowWarning(string.Format(SyncText.ExportDirectoryNotFound, lpath));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Per-property error lookup: only EditableConfig is validated, and only for whether it
        /// deserializes. The name and section rules are applied by CanSave.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case nameof(EditableConfig):
                        try
                        {
                            JsonConvert.DeserializeObject<JsonSettings>(EditableConfig);
                            return String.Empty;
                        }
                        catch (Exception)
                        {
                            return "Wrong format";
                        }
                    default:
                        return String.Empty;
                }
            }
        }

        public string Error { get; private set; }

        /// <summary>
        /// Returns the caption followed by "on step X" for imports or "from step X" for exports, or
        /// the caption alone when no step is chosen. The result always ends with a space so the
        /// schedule text can follow; for example, Review, Export and false give "Export from step
        /// Review ".
        /// </summary>
        string BuildSyncStepText(string fromStepName, string caption, bool isImport)
        {
            if (fromStepName != null)
                return $"{caption} {(isImport ? "on" : "from")} step {fromStepName} ";

            return $"{caption} ";
        }

        /// <summary>
        /// Parses the entry at index when the array is that long; a null or shorter array gives
        /// null.
        /// </summary>
        protected TimeSpan? ParseScheduledHour24(string[] times, int index = 0)
        {
            if (times?.Length > index)
            {
                return Util.GetTime(times[index]);
            }

            return null;
        }

        protected static void UpdateSchedule(JsonBaseSettings settings, RunScheduleViewModel runSchedule)
        {
            UpdateSchedule(settings, runSchedule.GetScheduledTimes());
        }

        /// <summary>
        /// Scheduled hours become sorted "H:00" strings and clear the realtime flag, while an empty
        /// list clears the times and marks the job realtime. Example: hours 14 and 9 give 9:00 and
        /// 14:00, with ScheduledRealtime null.
        /// </summary>
        protected static void UpdateSchedule(JsonBaseSettings settings, int[] scheduledTimes)
        {
            settings.ScheduledTimes = scheduledTimes.Any() ? scheduledTimes.OrderBy(m => m).Select(m => $"{m}:00").ToArray() : null;
            settings.ScheduledRealtime = scheduledTimes.Any() ? null : (bool?)true;
        }

        protected void InitSyncItemScheduleTextAsExport(StepNameItem selectedStepName, RunScheduleViewModel runSchedule)
        {
            InitSyncItemScheduleTextAsExport(selectedStepName, runSchedule.BuildSyncScheduleText());
        }

        protected void InitSyncItemScheduleText(StepNameItem selectedStepName, string caption, bool isImport, RunScheduleViewModel runSchedule)
        {
            InitSyncItemScheduleText(selectedStepName, caption, isImport, runSchedule.BuildSyncScheduleText());
        }

        protected void InitSyncItemScheduleTextAsExport(StepNameItem selectedStepName, string scheduleText)
        {
            InitSyncItemScheduleText(selectedStepName, "Export", false, scheduleText);
        }

        void InitSyncItemScheduleText(StepNameItem selectedStepName, string caption, bool isImport,
            string scheduleText)
        {
            SyncItemScheduleText = BuildSyncStepText(selectedStepName?.Caption, caption, isImport) + scheduleText;
        }

        public ICommand SwitchSyncCommand => _switchSyncCommand ?? (_switchSyncCommand = new SwitchImportExportSyncCommand(this));

        /// <summary>
        /// Does nothing while the switch is hidden. Otherwise IsSyncEnabled flips locally at once,
        /// and a background task sends the new state to the service and refills the shared
        /// container with the items it returns.
        /// </summary>
        public void SwitchSync()
        {
            if (ShowSyncSwitch)
            {
                var newSyncState = !IsSyncEnabled;
                IsSyncEnabled = newSyncState;

                string configName = null;
                // Stamping the Id happens only when sync is turned off and the stored settings
                // have no Id yet.
                if (!newSyncState)
                {
                    // Если отключается выгрузка с несохраненными изменениями - добавляем в конфиг новый guid Id, чтобы отличать свежую конфигурацию с ведгетов от сохраненной
                    if (_config != null && _config.GetSettings()?.Id == null)
                    {
                        var configDetails = JsonConvert.DeserializeObject<JsonSettings>(EditableConfig);
                        if (configDetails != null)
                        {
                            configDetails.Id = JsonSettingsId;
                            configName = configDetails.Name;
                            EditableConfig = JsonConvert.SerializeObject(configDetails);
                        }
                    }
                }

                Task.Run(async () =>
                {
                    // Runs only when an Id was just stamped into the text. That text is saved
                    // first, so the service has the config under JsonSettingsId before its sync
                    // state is set.
                    if (configName != null)
                    {
                        await AsyncServiceClient.AddOrUpdate(Parent.Model.Id.Value, EditableConfig, configName);
                    }
                    // The job is identified by JsonSettingsId, matching the Id stamped into the
                    // text above.
                    var syncItems = await AsyncServiceClient.SetImportExportSyncState(Parent.Model.Id.Value, JsonSettingsId, newSyncState);
                    SyncItemsContainerHolder.Instance.Fill(syncItems);
                });
            }
        }
    }
}
