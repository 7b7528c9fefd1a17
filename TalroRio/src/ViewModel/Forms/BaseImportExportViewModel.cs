/*
 * Base view model for one import or export sync entry of a form: it holds the JSON config text the
 * user edits, checks it, saves and deletes it, and starts runs through AsyncServiceClient. Each
 * edit of EditableConfig triggers a 600 ms throttler that re-raises SaveCommand's can-execute, and
 * CanSave reruns GetCanSaveValue only when the text has changed. ApplyConfig turns a SyncConfig
 * into typed ImportSettings or ExportSettings and hands them to the subclass through
 * ApplySettings. DataUpdated is the refresh path: it reloads from _config when needed and
 * recomputes the next-run text from SyncItemsContainerHolder's configs. Subclasses decide
 * direction through IsExport and map between typed settings and form fields.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.View;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using TalraVan.Utils;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// Derived classes provide IsExport, BuildConfig, GetSettings, ApplySettings and CheckPath; the
    /// base class drives saving, running, scheduling text and validation through them.
    /// </summary>
    internal abstract class BaseImportExportViewModel: InfoViewModel, ISwitchableInfoViewModel
    {
        /// <summary>
        /// Fallback shown by UpdateNextRunTime and GetNextRunTime when no next run time can be
        /// found or computed.
        /// </summary>
        private const string NotScheduledText = "Not scheduled";

        /// <summary>
        /// Assigned in each public constructor, because the private constructor they chain to does
        /// not create it.
        /// </summary>
        private readonly ThrottledEventHandler _throttler;

        /// <summary>
        /// The stored config behind this entry; SaveAsync creates it when it is null.
        /// </summary>
        private SyncConfig _config;
        /// <summary>
        /// Together with _lastCanSave, caches the last text checked by CanSave so that a repeated
        /// query on unchanged text skips JSON parsing.
        /// </summary>
        private string _lastText;
        private bool _lastCanSave;

        private RunNowCommand _runCommand;
        private SaveCommand _saveCommand;
        private DeleteCommand _deleteCommand;

        private bool _isDeleteCommandHidden;

        private ChangeImportExportCommand _changeSetting;
        private ChangeIntegrationSettingsCommand _changeIntegrationSetting;

        private DescriptionAttribute _description;
        private string _descriptionName;
        private string _syncItemConnectionText;
        private string _syncItemScheduleText;
        private LogViewModel _logVm;
        private string _nextRun;
        private bool _showSyncSwitch;
        private bool _isSyncEnabled;

        /// <summary>
        /// Comes from the stored settings Id for an existing entry or is freshly generated for a
        /// new one; SaveAsync stamps it into the built config, UpdateNextRunTime matches configs by
        /// it, and SwitchSync sends it to the service.
        /// </summary>
        public SyncId JsonSettingsId { get; private set; }
        /// <summary>
        /// True only for an entry built with the form-only constructor, and only until SaveAsync's
        /// server call completes.
        /// </summary>
        protected bool IsNew { get; private set; }
        public FormViewModel Parent { get; }
        /// <summary>
        /// Each command is created on first read and then reused, so every binding gets the same
        /// instance.
        /// </summary>
        public RunNowCommand RunNowCommand => _runCommand ?? (_runCommand = new RunNowCommand(this));
        public SaveCommand SaveCommand => _saveCommand ?? (_saveCommand = new SaveCommand(this));
        public DeleteCommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new DeleteCommand(this));
        public bool IsDeleteCommandHidden { get => _isDeleteCommandHidden; set => ChangePropertyValue(ref _isDeleteCommandHidden, value); }
        public ChangeImportExportCommand ChangeSettingCommand => _changeSetting ?? (_changeSetting = new ChangeImportExportCommand(this, true));
        public ChangeIntegrationSettingsCommand ChangeIntegrationSettingCommand => _changeIntegrationSetting ?? (_changeIntegrationSetting = new ChangeIntegrationSettingsCommand(this));
        public string RunNowText => "Run Now";
        public string ConfigureText => "Configure";
        public int RunButtonWidth => 100;
        public int RunButtonSpan => 1;

        public virtual bool IsSupportIntegration => false;

        public DescriptionAttribute Description { get => _description; set => ChangePropertyValue(ref _description, value); }
        public string DescriptionName { get => _descriptionName; set => ChangePropertyValue(ref _descriptionName, value); }
        public string SyncItemConnectionText { get => _syncItemConnectionText; set => ChangePropertyValue(ref _syncItemConnectionText, value); }
        public string SyncItemScheduleText { get => _syncItemScheduleText; set => ChangePropertyValue(ref _syncItemScheduleText, value); }
        public LogViewModel Log { get => _logVm; set => ChangePropertyValue(ref _logVm, value); }
        /// <summary>
        /// NextRunTitle is derived from NextRun, ShowSyncSwitch and IsSyncEnabled, so each of these
        /// setters also raises its change.
        /// </summary>
        public string NextRun { get => _nextRun; set => ChangePropertyValue(ref _nextRun, value, () => OnPropertyChanged(nameof(NextRunTitle))); }
        /// <summary>
        /// Example: ShowSyncSwitch true and IsSyncEnabled false show the fixed phrase whatever
        /// NextRun holds; otherwise NextRun is shown as is.
        /// </summary>
        public string NextRunTitle => ShowSyncSwitch && !IsSyncEnabled ? "not scheduled on this workstation" : NextRun;
        public bool ShowSyncSwitch { get => _showSyncSwitch; set => ChangePropertyValue(ref _showSyncSwitch, value, () => OnPropertyChanged(nameof(NextRunTitle))); }
        public bool IsSyncEnabled { get => _isSyncEnabled; set => ChangePropertyValue(ref _isSyncEnabled, value, () => OnPropertyChanged(nameof(NextRunTitle))); }

        protected ImportSettings ImportSettings { get; set; }
        protected ExportSettings ExportSettings { get; set; }

        public bool IsManager => Parent.Model.IsManager;
        public string CurrentConfig => _config?.Config;

        private string _editableConfig;

        /// <summary>
        /// Raw JSON shown in the editor; SaveAsync and DataUpdated overwrite it with serialized or
        /// stored config text.
        /// </summary>
        public string EditableConfig
        {
            get => _editableConfig;
            set
            {
                _editableConfig = value;
                // Raises no property change itself; it only triggers the throttler, whose action
                // re-raises SaveCommand's can-execute so the save button calls CanSave again after
                // typing.
                _throttler.Rise();
            }
        }

        private bool _customButtonVisible;
        public bool CustomButtonVisible { get => _customButtonVisible; set => ChangePropertyValue(ref _customButtonVisible, value); }

        public virtual bool DropDownButtonVisible => true;

        private bool _isVisible;
        public bool IsVisible { get => _isVisible; set => ChangePropertyValue(ref _isVisible, value); }
        public abstract string CustomRunText { get; }

        /// <summary>
        /// Shared setup: Parent must not be null, and the DescriptionAttribute is read from the
        /// runtime subclass, so each derived type shows its own description.
        /// </summary>
        private BaseImportExportViewModel(FormViewModel parent, string name) : base(name)
        {
            Parent = parent ?? throw new ArgumentNullException(nameof(parent));
            Description = GetType().GetCustomAttribute(typeof(DescriptionAttribute)) as DescriptionAttribute;
            DescriptionName = Description?.Name;
        }

        /// <summary>
        /// Builds the view model for an existing stored config; the settings are parsed once here
        /// only to take their Id.
        /// </summary>
        public BaseImportExportViewModel(FormViewModel parent, SyncConfig config) : this(parent, config.Name)
        {
            // Dispatcher.Invoke runs the can-execute update on the UI thread.
            _throttler = new ThrottledEventHandler(() => Application.Current.Dispatcher.Invoke(SaveCommand.RaiseCanExecuteChanged), TimeSpan.FromMilliseconds(600));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = _config.Name;
            EditableConfig = _config.Config;
            JsonSettings jsonSettings = _config.GetSettings();
            // Only managers see existing entries.
            IsVisible = Parent.Model.IsManager;
            JsonSettingsId = new SyncId(jsonSettings.Id);
            ShowSyncSwitch = true;
            IsSyncEnabled = config.IsSyncEnabled;
            // A folder picked through ChooseFilesFolderCommand lands in LocalFilesPath, which
            // StartWithCommand later passes to the run.
            ChooseFilesFolderCommand.FolderChoosen += (path) => LocalFilesPath = path;
            Log = new LogViewModel(this);
        }

        /// <summary>
        /// Builds a new, unsaved entry: empty name, generated short Id, sync on, visible to
        /// everyone and IsNew set.
        /// </summary>
        public BaseImportExportViewModel(FormViewModel parent) : this(parent, "")
        {
            // The null-conditional on Application.Current skips the dispatcher call when no
            // application object exists.
            _throttler = new ThrottledEventHandler(() => Application.Current?.Dispatcher.Invoke(SaveCommand.RaiseCanExecuteChanged), TimeSpan.FromMilliseconds(600));
            Log = new LogViewModel(this);
            IsVisible = true;
            JsonSettingsId = new SyncId(Util.GenerateShortId());
            ShowSyncSwitch = true;
            IsSyncEnabled = true;
            IsNew = true;
            ChooseFilesFolderCommand.FolderChoosen += (path) => LocalFilesPath = path;
        }

        public virtual void BeforeChangeSettings()
        { }

        public string LocalCsvPath { get => _localCsvPath; set => ChangePropertyValue(ref _localCsvPath, value); }
        public string LocalFilesPath { get => _localFilesPath; set => ChangePropertyValue(ref _localFilesPath, value); }

        /// <summary>
        /// A new entry has nothing stored to remove, so deletion needs a saved entry and a manager.
        /// </summary>
        public bool CanDelete()
        {
            return !IsNew && Parent.Model.IsManager;
        }

        public virtual bool ValidateBeforeSave()
        {
            return true;
        }

        /// <summary>
        /// Name is set before the try, so it updates even when conversion fails; any failure in
        /// conversion or in ApplySettings is logged and swallowed, leaving the earlier typed
        /// settings in place.
        /// </summary>
        public void ApplyConfig(SyncConfig config)
        {
            Name = config.Name;
            JsonSettings settings = config.GetSettings();
            try
            {
                // A null result from either conversion is turned into an exception so that it
                // reaches the same log path.
                if (IsExport)
                {
                    ExportSettings exportSettings = settings.GetExportSettings();
                    if (exportSettings == null)
                        throw new Exception("Export settings conversion failed.");
                    ExportSettings = exportSettings;
                }
                else
                {
                    ImportSettings importSettings = settings.GetImportSettings();
                    if (importSettings == null)
                        throw new Exception("Import settings conversion failed.");
                    ImportSettings = importSettings;
                }
                ApplySettings();
            }
            catch (Exception e)
            {
                Logger.Error("Skipping refresh of sync '" + config.Name + "' on form '" + Parent.Model.Name + "': " + e.Message);
            }
        }

        /// <summary>
        /// Returns an automatically generated name based on the title and the name of the parent form.
        /// </summary>
        /// <param name="title">The part of the name that comes first.</param>
        protected string GetName(string title)
        {
            // Example: title Export on a form whose configs already use the first name tries the
            // title and form name, then the same with (1), (2) and so on until no config of this
            // form has that name.
            int count = 0;
            string name = title + " " + Parent.Model.Name;
            // All(...) is false while some config on the same form already carries this name;
            // configs of other forms never block a name.
            while (!SyncItemsContainerHolder.Instance.DataSyncConfigs.All(x => x.FormId != Parent.Model.Id || x.Name != name))
            {
                name = $"{title}  {Parent.Model.Name} ({++count})";
            }
            return name;
        }

        protected string GetExportName()
        {
            return GetName("Export");
        }

        protected string GetImportName()
        {
            return GetName("Import");
        }

        protected static bool ValidateApprovalStep(StepNameItem stepName) => StepNameItem.ValidateApprovalStep(stepName);

        /// <summary>
        /// Called when shared sync data changes; text and typed settings reload only when _config
        /// reports NeedToRefresh, and ApplyConfig runs on the UI thread.
        /// </summary>
        public override void DataUpdated()
        {
            if (_config.NeedToRefresh)
            {
                EditableConfig = _config.Config;
                ProcessInUIThread(() => ApplyConfig(_config));
            }

            // The stored enabled state overrides the local switch only when the two differ.
            if (_config.IsSyncEnabled != IsSyncEnabled)
                ProcessInUIThread(() => IsSyncEnabled = _config.IsSyncEnabled);

            ProcessInUIThread(ChangeSettingCommand.RaiseCanExecuteChanged);
            // Recomputed on every update, even when nothing else changed.
            NextRun = UpdateNextRunTime();
        }

        /// <summary>
        /// Looks up configs whose SyncId equals JsonSettingsId, prefers export settings over import
        /// when both exist, and returns the first non-null time; a null config list or no match
        /// yields NotScheduledText.
        /// </summary>
        private string UpdateNextRunTime()
        {
            return SyncItemsContainerHolder.Instance.DataSyncConfigs == null
                ? NotScheduledText
                : SyncItemsContainerHolder.Instance.DataSyncConfigs
                    .Where(x => x.SyncId == JsonSettingsId)
                    .Select(x => new {config = x, settings = x.GetSettings()})
                    .Select(i => i.settings.ExportSettings != null
                                 ? GetNextRunTime(i.settings.ExportSettings, i.config)
                                 : i.settings.ImportSettings != null
                                     ? GetNextRunTime(i.settings.ImportSettings, i.config)
                                     : null)
                    .FirstOrDefault(r => r != null) ?? NotScheduledText;
        }

        /// <summary>
        /// Order of precedence: the config's realtime next run, converted to local time, when
        /// realtime scheduling is on; then the stored NextRun as is; then a time computed from now;
        /// else NotScheduledText.
        /// </summary>
        private string GetNextRunTime(JsonBaseSettings settings, SyncConfig config)
        {
            // The realtime time is read from the matching config passed in, the same config whose
            // value the check tests.
            if (settings.ScheduledRealtime == true && config?.RealtimeNextRunTime != null)
                return config.RealtimeNextRunTime.Value.ToLocalTime().ToString();
            if (settings.NextRun != null)
                return settings.NextRun.Value.ToString();
            return settings.GetNextRun(DateTime.Now)?.ToString() ?? NotScheduledText;
        }

        /// <summary>
        /// Example: asking twice with unchanged text parses once and reuses _lastCanSave; the
        /// manager check is not cached and is applied on every call.
        /// </summary>
        public virtual bool CanSave()
        {
            string text = EditableConfig;
            if (text != _lastText)
            {
                _lastCanSave = GetCanSaveValue(text);
                _lastText = text;
            }
            return _lastCanSave && Parent.Model.IsManager;
        }

        /// <summary>
        /// Gives ru only for RU users; any other locale, or a missing holder or user, gives en.
        /// </summary>
        private string GetHelpLocale() => SyncItemsContainerHolder.Instance?.User?.Locale == Locale.RU ? "ru" : "en";

        /// <summary>
        /// Checks run in order and the first failure sets ErrorMessage and returns false; blank
        /// text returns false without touching ErrorMessage or HighlitedLine.
        /// </summary>
        private bool GetCanSaveValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            try
            {
                JsonSettings jsonSettings = JsonConvert.DeserializeObject<JsonSettings>(text);
                if (string.IsNullOrWhiteSpace(jsonSettings.Name))
                {
                    ErrorMessage = "Unable to get config 'Name'";
                    HighlitedLine = 0;
                    return false;
                }
                string oldName = Name;
                string newName = jsonSettings.Name;
                // Uniqueness within the form is checked only for a new entry or a changed name, so
                // saving an existing entry under its own name is not rejected as a duplicate.
                if (IsNew || oldName != newName)
                    if (!SyncItemsContainerHolder.Instance.DataSyncConfigs.All(x => x.FormId != Parent.Model.Id || x.Name != newName))
                    {
                        ErrorMessage = "Import or export '" + newName + "' already exists. Name must be unique.";
                        return false;
                    }
                if (jsonSettings.ImportSettings == null && jsonSettings.ExportSettings == null)
                {
                    ErrorMessage = "ImportSettings or ExportSettings section should be present in configuration";
                    return false;
                }

                // ContainsKey guards the indexer; a stored form scheme version above 2 blocks
                // saving.
                if (SyncItemsContainerHolder.Instance.SchemeVersions.ContainsKey(SettingsType.Form) && SyncItemsContainerHolder.Instance.SchemeVersions[SettingsType.Form] > 2)
                {
                    ErrorMessage = "Form settings saved in newer version of TalroRio. Please update TalroRio";
                    return false;
                }

                // Conditions rules apply only when at least one export rule has a non-empty
                // Conditions array.
                bool exportWithConditions = jsonSettings.ExportSettings?.ExportRules?.Any(r => r.Conditions?.Length > 0) == true;
                if (exportWithConditions)
                {
                    if (jsonSettings.ExportSettings.ExportRules.Length < 2)
                    {
                        ErrorMessage = "At least 2 rules are required when using Conditions";
                        return false;
                    }
                    for (int i = 0; i < jsonSettings.ExportSettings.ExportRules.Length; i++)
                    {
                        // Every rule except the last must have non-empty Conditions, and the last
                        // must have none; example: [a],[b],[] passes, [a],[],[] fails at index 1,
                        // and [a],[b],[c] fails at index 2.
                        bool noConditions = i >= jsonSettings.ExportSettings.ExportRules.Length - 1
                                            ? jsonSettings.ExportSettings.ExportRules[i].Conditions == null || jsonSettings.ExportSettings.ExportRules[i].Conditions.Length == 0
                                            : jsonSettings.ExportSettings.ExportRules[i].Conditions?.Length > 0;
                        if (!noConditions)
                        {
                            ErrorMessage = "Conditions (when used) should be set in all rules except the last";
                            return false;
                        }
                    }
                }
                // On success both error outputs are cleared so the editor drops any earlier
                // highlight.
                HighlitedLine = 0;
                ErrorMessage = "";
                return true;
            }
            catch (JsonReaderException e)
            {
                HighlitedLine = e.LineNumber;
                ErrorMessage = e.Message;
            }
            catch (JsonSerializationException e)
            {
                // Serialization errors give the line only inside the message text, so it is pulled
                // out of "line N, position"; with no match the highlight resets to 0.
                Regex lineNumLocator = new Regex(@"line (\d+), position");
                Match match = lineNumLocator.Match(e.Message);
                if (match.Success)
                {
                    int.TryParse(match.Groups[1].Value, out int lineNum);
                    HighlitedLine = lineNum;
                }
                else
                {
                    HighlitedLine = 0;
                }
                ErrorMessage = e.Message;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                HighlitedLine = 0;
                ErrorMessage = "Unknown error";
            }
            return false;
        }

        /// <summary>
        /// Builds JSON from the form fields, stamps the Id and writes it back into the editor, so
        /// the editor shows the serialized form; _config is updated or created before the server
        /// call.
        /// </summary>
        public async Task SaveAsync()
        {
            JsonSettings conf = BuildConfig();
            conf.Id = JsonSettingsId.Value;
            string editableConfig = JsonConvert.SerializeObject(conf);
            EditableConfig = editableConfig;

            if (_config != null)
                _config.Config = editableConfig;
            else
                _config = new SyncConfig(Parent.Model.Id, editableConfig, IsSyncEnabled);

            // If this call throws, the following steps do not run and IsNew keeps its value.
            await AsyncServiceClient.AddOrUpdateAsync(Parent.Model.Id, editableConfig);
            IsNew = false;
            // Saving always switches sync on for this workstation, whatever the switch showed
            // before.
            IsSyncEnabled = true;
            ApplyConfig(_config);
        }

        /// <summary>
        /// Picks the confirmation text by the runtime type; a type not listed keeps the generic
        /// question.
        /// </summary>
        public async Task DeleteAsync()
        {
            string text = "Are you sure?";
            switch (this)
            {
                case CsvImportViewModel _:
                case SAPPOMatcherViewModel _:
                case SAPGRMatcherViewModel _:
                case QBPOImportViewModel _:
                case QBEstimateImportViewModel _:
                case SAPB1PurchaseOrderImportViewModel _:
                case SAPB1GrMatchingImportViewModel _:
                case OracleLookupViewModel _:
                case InfVPurchaseOrderImportViewModel _:
                case InfVGRMatchingViewModel _:
                case MySQLImportViewModel _:
                case PostgreSQLImportViewModel _:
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
                case QBSalesOrderExportViewModel _:
                case QBEstimateExportViewModel _:
                case QBEstimateModExportViewModel _:
                case QBSalesOrderModExportViewModel _:
                case QBPOModExportViewModel _:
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
            // No is the default button, so pressing Enter does not delete.
            if (MessageBox.Show(text, "Question", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                // Sends the current editor text, not the stored config, to identify what to
                // remove.
                await AsyncServiceClient.RemoveConfigAsync(Parent.Model.Id, EditableConfig);
            }
        }

        /// <summary>
        /// Windows shell API that reports whether a path is a network path; network paths skip the
        /// local existence checks below.
        /// </summary>
        [DllImport("shlwapi.dll")]
        public static extern bool PathIsNetworkPath(string pszPath);

        /// <summary>
        /// A Tuple parameter supplies the run and files paths directly, as StartWithCommand does;
        /// then the path checks always run, because isSourceOdbc keeps its initial true.
        /// </summary>
        public virtual bool CanRunNow(object param = null)
        {
            string localPath, filePath;
            bool isSourceOdbc = true;
            if (param is Tuple<string, string> strings)
            {
                localPath = strings.Item1;
                filePath = strings.Item2;
            }
            else
            {
                BaseSettings s = GetSettings();
                // && binds tighter than ||, so checks are skipped for an OdbcDataSource, or for a
                // CsvDataSource with a non-blank Database.
                if (s?.DataSource is OdbcDataSource || s?.DataSource is CsvDataSource && !string.IsNullOrWhiteSpace(s.Database))
                    isSourceOdbc = false;
                localPath = s?.Path;
                filePath = s?.FilesPath;
            }

            if (isSourceOdbc)
            {
                if (string.IsNullOrWhiteSpace(localPath))
                {
                    MessageBoxShower.ShowWarning(SyncText.ExportDirectoryNotSpecified);
                    return false;
                }
                // Example: a blank path, or a local path that CheckPath rejects, shows a warning
                // and returns false.
                if (!PathIsNetworkPath(localPath) && !CheckPath(localPath))
                {
                    MessageBoxShower.ShowWarning(string.Format(SyncText.ExportDirectoryNotFound, localPath));
                    return false;
                }

                // FilesPath is optional: null skips the check, while any other non-network value
                // must be an existing directory.
                if (filePath != null && !PathIsNetworkPath(filePath) && !System.IO.Directory.Exists(filePath))
                {
                    MessageBoxShower.ShowWarning(string.Format(SyncText.ExportDirectoryNotFound, filePath));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs from CurrentConfig, the stored config, so unsaved editor changes are not used; a
        /// Tuple parameter overrides Path and FilesPath on the job's settings only.
        /// </summary>
        public virtual async Task RunNowAsync(object param = null)
        {
            var jsonSettings = JsonConvert.DeserializeObject<JsonSettings>(CurrentConfig);
            if (IsExport)
            {
                var settings = jsonSettings.GetExportSettings();
                var job = new ExportJob() { FormId = Parent.Model.Id, Settings = settings };
                if(param is Tuple<string,string> strings)
                {
                    job.Settings.Path = strings.Item1;
                    job.Settings.FilesPath = strings.Item2;
                }

                await AsyncServiceClient.StartExportAsync(job);
            }
            else
            {
                var settings = jsonSettings.GetImportSettings();
                var job = new ImportJob() { FormId = Parent.Model.Id, Settings = settings };
                if(param is Tuple<string, string> strings)
                {
                    job.Settings.Path = strings.Item1;
                    job.Settings.FilesPath = strings.Item2;
                }
                await AsyncServiceClient.StartImportAsync(job);
            }
        }

        /// <summary>
        /// Example: step Approval with caption Import gives "Import on step Approval ", an export
        /// gives "Export from step Approval ", and no step gives "Export "; the trailing space
        /// separates it from the schedule text.
        /// </summary>
        private string BuildSyncStepText(string fromStepName, string caption, bool isImport)
            => fromStepName != null ? $"{caption} {(isImport ? "on" : "from")} step {fromStepName} " : $"{caption} ";

        protected TimeSpan? ParseScheduledHour24(string[] times, int index = 0)
        {
            // Returns null when times is null or index is out of range.
            return times != null && times.Length > index ? Util.GetTime(times[index]) : null;
        }

        protected static void UpdateSchedule(JsonBaseSettings settings, RunScheduleViewModel runSchedule)
        {
            UpdateSchedule(settings, runSchedule.GetScheduledTimes());
        }

        /// <summary>
        /// Example: [14, 9] gives ["9:00", "14:00"] and clears ScheduledRealtime; an empty array
        /// clears ScheduledTimes and sets ScheduledRealtime true, which makes GetNextRunTime use
        /// the config's realtime time.
        /// </summary>
        protected static void UpdateSchedule(JsonBaseSettings settings, int[] scheduledTimes)
        {
            settings.ScheduledTimes = scheduledTimes.Any()
                ? scheduledTimes.OrderBy(m => m).Select(m => $"{m}:00").ToArray()
                : null;
            settings.ScheduledRealtime = scheduledTimes.Any() ? new bool?() : true;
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

        /// <summary>
        /// SyncItemScheduleText is the step prefix from BuildSyncStepText followed by the schedule
        /// text.
        /// </summary>
        private void InitSyncItemScheduleText(StepNameItem selectedStepName, string caption, bool isImport, string scheduleText)
        {
            SyncItemScheduleText = BuildSyncStepText(selectedStepName?.Caption, caption, isImport) + scheduleText;
        }

        private RunProcessCommand _openDocumentationCommand;
        private CopyToClipboardCommand _copyCommand;
        private int _highlitedLine;

        /// <summary>
        /// The help addresses below take their language from GetHelpLocale on every read.
        /// </summary>
        public RunProcessCommand OpenDocumentationCommand => _openDocumentationCommand ?? (_openDocumentationCommand = new RunProcessCommand());
        public CopyToClipboardCommand CopyCommand => _copyCommand ?? (_copyCommand = new CopyToClipboardCommand());
        public Uri ImportDocumentation => new Uri($"https://docs.example/{GetHelpLocale()}/help/sync");
        public Uri ExportDocumentation => new Uri($"https://docs.example/{GetHelpLocale()}/help/sync/export");

        /// <summary>
        /// Line of the JSON error found by GetCanSaveValue, or 0 when there is none.
        /// </summary>
        public int HighlitedLine
        {
            get { return _highlitedLine; }
            set { ChangePropertyValue(ref _highlitedLine, value); }
        }

        private string _errorMessage;
        public string ErrorMessage { get => _errorMessage; set => ChangePropertyValue(ref _errorMessage, value); }

        private string _localCsvPath;
        private string _localFilesPath;
        private ChooseFolderCommand _chooseFilesFolderCommand;
        private ShowLogCommand _showLogCommand;
        private CustomCommand<BaseImportExportViewModel> _startWithParams;
        private RunWithParamsCommand _runWithParamsCommand;
        private RunWithParamsVisibilityChangeCommand _runParamVisibilityChange;

        /// <summary>
        /// Both constructors subscribe to FolderChoosen on this instance, so the getter must keep
        /// returning the same object.
        /// </summary>
        public ChooseFolderCommand ChooseFilesFolderCommand
        {
            get
            {
                return _chooseFilesFolderCommand ?? (_chooseFilesFolderCommand = new ChooseFolderCommand(2000));
            }
        }

        public ShowLogCommand ShowLogCommand
        {
            get
            {
                return _showLogCommand ?? (_showLogCommand = new ShowLogCommand(this));
            }
        }

        /// <summary>
        /// Runs with the folders entered in the run-with-parameters window; the window passed in is
        /// closed only after a run that passed CanRunNow has finished, and it stays open when
        /// validation fails.
        /// </summary>
        public CustomCommand<BaseImportExportViewModel> StartWithCommand => _startWithParams ?? (_startWithParams = new CustomCommand<BaseImportExportViewModel>(this, async (vm, wnd) =>
        {
            var s = Tuple.Create(LocalCsvPath, LocalFilesPath);
            if (vm.CanRunNow(s))
            {
                await vm.RunNowAsync(s);
                (wnd as Window)?.Close();
            }
        }, (vm, wnd) => true));

        public RunWithParamsCommand RunWithParamsCommand
        {
            get
            {
                return _runWithParamsCommand ?? (_runWithParamsCommand = new RunWithParamsCommand(this));
            }
        }

        public RunWithParamsVisibilityChangeCommand RunParamVisibilityChange
        {
            get
            {
                return _runParamVisibilityChange ?? (_runParamVisibilityChange = new RunWithParamsVisibilityChangeCommand(this));
            }
        }

        /// <summary>
        /// Decides whether ApplyConfig, RunNowAsync and the rest treat this entry as an export or
        /// an import.
        /// </summary>
        protected abstract bool IsExport { get; }

        protected abstract JsonSettings BuildConfig();
        protected abstract BaseSettings GetSettings();
        protected abstract void ApplySettings();
        protected abstract bool CheckPath(string path);

        private ICommand _switchSyncCommand;
        public ICommand SwitchSyncCommand => _switchSyncCommand ?? (_switchSyncCommand = new SwitchImportExportSyncCommand(this));

        /// <summary>
        /// Ignored while the switch is hidden; the new state shows at once, the service is updated
        /// on a thread pool task, and the returned items refill the shared container.
        /// </summary>
        public void SwitchSync()
        {
            if (ShowSyncSwitch)
            {
                // Captured before the toggle, so the background call sends the state chosen by
                // this click.
                var newSyncState = !IsSyncEnabled;
                IsSyncEnabled = newSyncState;
                Task.Run(async () =>
                {
                    var syncItems = await AsyncServiceClient.SetImportExportSyncStateAsync(JsonSettingsId.Value, newSyncState);
                    SyncItemsContainerHolder.Instance.Fill(syncItems);
                });
            }
        }
    }
}
