/*
 * View models for parts of import and export settings forms: field pickers over form fields, the
 * run schedule, waiting for data, de-duplication, a single checkbox, and connection fields for
 * SAP, SAP Business One and Dynamics SL. Each class derives from NoParentBaseViewModel and sets
 * its bound properties through ChangePropertyValue. The field pickers filter the offered fields
 * with a predicate and keep a selection across list rebuilds by matching LocalId. The connection
 * groups follow one pattern: Validate returns null or one message per missing value, and a To…
 * method builds the settings object with text fields trimmed and the password left as typed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TalroRio.View;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Utils;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// Picks one form field among those the filter allows; the field is stored by its LocalId.
    /// </summary>
    internal class FieldSelectorViewModel : NoParentBaseViewModel
    {
        /// <summary>
        /// Null makes the selection optional: GetError then returns null and Validate passes with
        /// nothing selected.
        /// </summary>
        private readonly string _notSelectedError;
        private ObservableCollection<FieldMetaData> _fields;
        private FieldMetaData _selectedField;

        /// <summary>
        /// UpdateFields runs here before any field has been selected, so there is no earlier
        /// selection for it to carry over.
        /// </summary>
        public FieldSelectorViewModel(IEnumerable<FieldMetaData> fields, Func<FieldMetaData, bool> filter, string notSelectedError = null)
        {
            _notSelectedError = notSelectedError;
            UpdateFields(fields, filter);
        }

        public ObservableCollection<FieldMetaData> Fields
        {
            get => _fields;
            private set => ChangePropertyValue(ref _fields, value);
        }

        public FieldMetaData SelectedField
        {
            get => _selectedField;
            set => ChangePropertyValue(ref _selectedField, value);
        }

        /// <summary>
        /// Rebuilds the list; the selection is kept when the field is still offered.
        /// </summary>
        public void UpdateFields(IEnumerable<FieldMetaData> fields, Func<FieldMetaData, bool> filter)
        {
            // The id is captured before Fields is replaced because the new list may hold different
            // instances; e.g. a selection with LocalId 5 stays selected only if the new filtered
            // list has a field with LocalId 5, otherwise it becomes null.
            var selectedId = SelectedField?.LocalId;
            // A null field list gives an empty list, and a null filter keeps every field.
            Fields = new ObservableCollection<FieldMetaData>((fields ?? Enumerable.Empty<FieldMetaData>()).Where(m => filter == null || filter(m)));
            SelectedField = Fields.FirstOrDefault(m => m.LocalId == selectedId);
        }

        /// <summary>
        /// Null when no field is selected; this is the value stored for the mapping.
        /// </summary>
        public int? GetMappedField() => SelectedField?.LocalId;

        /// <summary>
        /// Selects the field with this id; an id no longer offered (or null) clears the selection.
        /// </summary>
        public void SetFieldMapping(int? fieldId = null)
        {
            // Looks only in the currently offered Fields, so call it after UpdateFields has loaded
            // the list that should contain the field.
            SelectedField = fieldId == null ? null : Fields.FirstOrDefault(m => m.LocalId == fieldId.Value);
        }

        /// <summary>
        /// The message for a missing selection, or null when the selection is valid or optional.
        /// </summary>
        public string GetError() => SelectedField == null ? _notSelectedError : null;

        /// <summary>
        /// Shows the message in an error box and returns false; returns true without any UI when
        /// GetError gives null.
        /// </summary>
        public bool Validate()
        {
            var error = GetError();
            if (error == null) return true;
            MessageBoxShower.ShowError(error);
            return false;
        }
    }

    /// <summary>
    /// A source a mapped field's value is taken from (e.g. "Master PO" or "Doc Num").
    /// </summary>
    internal class FieldSelectorSourceItem
    {
        /// <summary>
        /// Matched against the stored source id by SetFieldMappingWithSource.
        /// </summary>
        public int Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// A field selector with a choice of the source the value comes from.
    /// </summary>
    internal class FieldSelectorWithSourceViewModel : FieldSelectorViewModel
    {
        private FieldSelectorSourceItem _selectedSourceItem;

        public FieldSelectorWithSourceViewModel(IEnumerable<FieldMetaData> fields, Func<FieldMetaData, bool> filter,
            FieldSelectorSourceItem[] sourceItems, string notSelectedError = null)
            : base(fields, filter, notSelectedError)
        {
            // Null source items give an empty list, in which case SelectedSourceItem stays null.
            SourceItems = new ObservableCollection<FieldSelectorSourceItem>(sourceItems ?? new FieldSelectorSourceItem[0]);
            // The first source is preselected so a new mapping always has a source when any exist.
            SelectedSourceItem = SourceItems.FirstOrDefault();
        }

        public ObservableCollection<FieldSelectorSourceItem> SourceItems { get; }

        public FieldSelectorSourceItem SelectedSourceItem
        {
            get => _selectedSourceItem;
            set => ChangePropertyValue(ref _selectedSourceItem, value);
        }

        public void SetFieldMappingWithSource(int? fieldId, int sourceId)
        {
            SetFieldMapping(fieldId);
            // An unknown source id falls back to the first item; e.g. with sources 1 and 2,
            // sourceId 7 selects source 1, and with no sources the selection is null.
            SelectedSourceItem = SourceItems.FirstOrDefault(m => m.Id == sourceId) ?? SourceItems.FirstOrDefault();
        }
    }

    /// <summary>
    /// Picks the checkmark field a result is written to.
    /// </summary>
    internal class CheckMarkSelectorViewModel : FieldSelectorViewModel
    {
        /// <summary>
        /// Offers only checkmark fields; the error is the resource text with "{0}" replaced by
        /// "Checkmark", and if that resource is null the message is null and no selection is
        /// required.
        /// </summary>
        public CheckMarkSelectorViewModel(IEnumerable<FieldMetaData> fields)
            : base(fields, m => m.FieldType == FieldTypeId.Checkmark, TalraVan.Resources.SyncText.RequiredFieldUnmapped?.Replace("{0}", "Checkmark"))
        {
        }
    }

    /// <summary>
    /// A single bound flag; WaitForDataViewModel uses it for whether the import waits for data.
    /// </summary>
    internal class CheckboxSettingsViewModel : NoParentBaseViewModel
    {
        private bool _isChecked;

        public bool IsChecked
        {
            get => _isChecked;
            set => ChangePropertyValue(ref _isChecked, value);
        }
    }

    internal class DeduplicateSettingsViewModel : NoParentBaseViewModel
    {
        private bool _isUniqueCheck;

        /// <summary>
        /// True: a document already in the target is not sent again.
        /// </summary>
        public bool IsUniqueCheck
        {
            get => _isUniqueCheck;
            set => ChangePropertyValue(ref _isUniqueCheck, value);
        }
    }

    /// <summary>
    /// When a job runs: continuously, or daily at one hour and optionally at a second one. Hours
    /// are picked as 12-hour items plus an AM (0) / PM (1) part and stored as 24-hour "H:00".
    /// </summary>
    internal class RunScheduleViewModel : NoParentBaseViewModel
    {
        /// <summary>
        /// A new schedule starts as continuous, with both hour parts set to 1 (PM).
        /// </summary>
        private bool _isCheckContinuously = true;
        private bool _isCheckDaily;
        private bool _isCheckDailyAgain;
        private Time12Item _selectedRunHour;
        /// <summary>
        /// The part is the multiple of 12 added to the item hour: 0 for AM, 1 for PM.
        /// </summary>
        private int? _selectedRunHourPart = 1;
        private Time12Item _selectedRunHourAgain;
        private int? _selectedRunHourPartAgain = 1;

        public RunScheduleViewModel()
        {
            // Items hold hours 0 to 11; the 24-hour value is Hour plus 12 times the part.
            RunHours = new ObservableCollection<Time12Item>(Enumerable.Range(0, 12).Select(i => new Time12Item { Hour = i }));
            // With part 1 these defaults mean 16:00 and 20:00, the same hours SetScheduledTimes
            // falls back to.
            SelectedRunHour = RunHours.First(m => m.Hour == 4);
            SelectedRunHourAgain = RunHours.First(m => m.Hour == 8);
        }

        public ObservableCollection<Time12Item> RunHours { get; }

        public bool IsCheckContinuously
        {
            get => _isCheckContinuously;
            // IsCheckContinuously and IsCheckDaily act as a radio pair: each setter sets the other
            // to the opposite value.
            set => ChangePropertyValue(ref _isCheckContinuously, value, () => IsCheckDaily = !value);
        }

        public bool IsCheckDaily
        {
            get => _isCheckDaily;
            set => ChangePropertyValue(ref _isCheckDaily, value, () => IsCheckContinuously = !value);
        }

        public bool IsCheckDailyAgain
        {
            get => _isCheckDailyAgain;
            // Independent of the pair above; GetScheduledTimes ignores it when the schedule is
            // continuous.
            set => ChangePropertyValue(ref _isCheckDailyAgain, value);
        }

        public Time12Item SelectedRunHour { get => _selectedRunHour; set => ChangePropertyValue(ref _selectedRunHour, value); }

        public int? SelectedRunHourPart { get => _selectedRunHourPart; set => ChangePropertyValue(ref _selectedRunHourPart, value); }

        public Time12Item SelectedRunHourAgain { get => _selectedRunHourAgain; set => ChangePropertyValue(ref _selectedRunHourAgain, value); }

        public int? SelectedRunHourPartAgain { get => _selectedRunHourPartAgain; set => ChangePropertyValue(ref _selectedRunHourPartAgain, value); }

        /// <summary>
        /// Reads stored times: none means continuous; the first is the daily hour, a second one the
        /// hour to run again.
        /// </summary>
        public void SetScheduledTimes(string[] times)
        {
            // ParseHour gives null when the array is null or too short, otherwise whatever
            // Util.GetTime returns for that entry.
            var runHour = ParseHour(times, 0);
            var runHourAgain = ParseHour(times, 1);
            // The assignment sets continuous exactly when no first time was read, and daily to the
            // opposite.
            IsCheckDaily = !(IsCheckContinuously = runHour == null);
            // Only the hours of the stored time are used, so minutes are dropped; a missing time
            // falls back to 16. E.g. "16:00" gives hour 16, item 16 % 12 = 4 and part 16 / 12 = 1
            // (PM); "9:00" gives item 9 and part 0.
            var hour = runHour?.Hours ?? 16;
            SelectedRunHour = RunHours.FirstOrDefault(m => m.Hour == hour % 12);
            SelectedRunHourPart = hour / 12;
            // The second hour falls back to 20, i.e. item 8 with part 1 (8 PM).
            hour = runHourAgain?.Hours ?? 20;
            SelectedRunHourAgain = RunHours.FirstOrDefault(m => m.Hour == hour % 12);
            SelectedRunHourPartAgain = hour / 12;
            // Running again is on only when the schedule is daily and a second time was stored.
            IsCheckDailyAgain = IsCheckDaily && runHourAgain != null;
        }

        /// <summary>
        /// Uses the current selections; see the static overload for how they become 24-hour values.
        /// </summary>
        public int[] GetScheduledTimes() =>
            GetScheduledTimes(IsCheckContinuously, SelectedRunHour, SelectedRunHourPart, IsCheckDailyAgain, SelectedRunHourAgain, SelectedRunHourPartAgain);

        public string BuildSyncScheduleText()
        {
            // The text is built from the hours that would be stored, so it matches the saved
            // schedule; a second hour equal to the first is not shown. E.g. times {16, 20} give
            // "daily at 4:00 PM and 8:00 PM".
            var times = GetScheduledTimes();
            return BuildSyncScheduleText(IsCheckContinuously,
                times.Length > 0 ? TimeSpan.FromHours(times[0]) : (TimeSpan?)null,
                times.Length > 1 ? TimeSpan.FromHours(times[1]) : (TimeSpan?)null);
        }

        /// <summary>
        /// The 24-hour times to store: none when continuous; a second hour only when it is asked
        /// for and differs from the first.
        /// </summary>
        public static int[] GetScheduledTimes(bool isContinuously, Time12Item runHour, int? runHourPart,
            bool isDailyAgain, Time12Item runHourAgain, int? runHourPartAgain)
        {
            // Continuous, or no first hour picked, stores no times at all.
            if (isContinuously || runHour == null) return new int[0];
            // A null part counts as AM; e.g. item 4 with part 1 gives 16, item 0 with part 0 gives
            // 0 (midnight).
            var first = runHour.Hour % 12 + 12 * (runHourPart ?? 0);
            if (!isDailyAgain || runHourAgain == null) return new[] { first };
            var second = runHourAgain.Hour % 12 + 12 * (runHourPartAgain ?? 0);
            // A second hour equal to the first is collapsed into a single entry, so {16, 16} is
            // stored as {16}.
            return second == first ? new[] { first } : new[] { first, second };
        }

        /// <summary>
        /// E.g. "continuously", "daily at 4:00 PM", "daily at 4:00 PM and 8:00 PM".
        /// </summary>
        public static string BuildSyncScheduleText(bool isContinuously, TimeSpan? runHour, TimeSpan? runHourAgain)
        {
            // A missing first hour reads as continuous even when isContinuously is false.
            if (isContinuously || runHour == null) return "continuously";
            var text = "daily at " + FormatHour(runHour.Value);
            if (runHourAgain != null) text += " and " + FormatHour(runHourAgain.Value);
            return text;
        }

        private static string FormatHour(TimeSpan time)
        {
            // Hours 0 and 12 both display as 12; e.g. 0:00 gives "12:00 AM", 12:00 gives "12:00
            // PM", 13:30 gives "1:30 PM".
            var hour = time.Hours % 12;
            return $"{(hour == 0 ? 12 : hour)}:{time.Minutes:00} {(time.Hours < 12 ? "AM" : "PM")}";
        }

        private static TimeSpan? ParseHour(string[] times, int index) =>
            times != null && times.Length > index ? Util.GetTime(times[index]) : null;
    }

    /// <summary>
    /// Whether an import waits for its data to appear, how many days, and what happens when the
    /// wait runs out.
    /// </summary>
    internal class WaitForDataViewModel : NoParentBaseViewModel
    {
        /// <summary>
        /// Null means no number of days has been entered.
        /// </summary>
        private int? _daysToWaitForDataToBeImported;
        private bool _waitForDataTimeoutActionApprove;
        /// <summary>
        /// The two timeout flags are bound separately; ReturnOnError starts selected.
        /// </summary>
        private bool _waitForDataTimeoutActionReturnOnError = true;

        public WaitForDataViewModel(string[] stepNames)
        {
            // A null array becomes empty so bindings never see null.
            StepNames = stepNames ?? new string[0];
        }

        public string[] StepNames { get; }

        public CheckboxSettingsViewModel WaitForDataToBeImported { get; } = new CheckboxSettingsViewModel();

        public int? DaysToWaitForDataToBeImported
        {
            get => _daysToWaitForDataToBeImported;
            set => ChangePropertyValue(ref _daysToWaitForDataToBeImported, value);
        }

        public bool WaitForDataTimeoutActionApprove
        {
            get => _waitForDataTimeoutActionApprove;
            set => ChangePropertyValue(ref _waitForDataTimeoutActionApprove, value);
        }

        public bool WaitForDataTimeoutActionReturnOnError
        {
            get => _waitForDataTimeoutActionReturnOnError;
            set => ChangePropertyValue(ref _waitForDataTimeoutActionReturnOnError, value);
        }

        /// <summary>
        /// Approve wins whenever its flag is set; otherwise the result is ReturnOnError, even if
        /// that flag is false too.
        /// </summary>
        public WaitForDataTimeoutAction GetWaitForDataTimeoutAction() =>
            WaitForDataTimeoutActionApprove ? WaitForDataTimeoutAction.Approve : WaitForDataTimeoutAction.ReturnOnError;
    }

    /// <summary>
    /// SAP (RFC) connection fields.
    /// </summary>
    internal class SAPSettingsViewModel : NoParentBaseViewModel
    {
        private string _server, _systemId, _clientId, _companyCode, _costCenterId, _userLogin, _userPassword;
        private bool _requestLogging;

        public string Server { get => _server; set => ChangePropertyValue(ref _server, value); }
        public string SystemId { get => _systemId; set => ChangePropertyValue(ref _systemId, value); }
        public string ClientId { get => _clientId; set => ChangePropertyValue(ref _clientId, value); }
        public string CompanyCode { get => _companyCode; set => ChangePropertyValue(ref _companyCode, value); }
        public string CostCenterId { get => _costCenterId; set => ChangePropertyValue(ref _costCenterId, value); }
        public string UserLogin { get => _userLogin; set => ChangePropertyValue(ref _userLogin, value); }
        public string UserPassword { get => _userPassword; set => ChangePropertyValue(ref _userPassword, value); }
        public bool RequestLogging { get => _requestLogging; set => ChangePropertyValue(ref _requestLogging, value); }

        /// <summary>
        /// Null when valid, otherwise one message per missing field. The connection fields are
        /// always needed; the company code and cost center only with checkCompany.
        /// </summary>
        public string[] Validate(bool checkCompany, bool checkCostCenter)
        {
            // Every missing value is collected rather than stopping at the first; the cost center
            // is checked by checkCostCenter, independently of checkCompany.
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(Server)) errors.Add("Server is not specified");
            if (string.IsNullOrWhiteSpace(SystemId)) errors.Add("System ID is not specified");
            if (string.IsNullOrWhiteSpace(ClientId)) errors.Add("Client ID is not specified");
            if (string.IsNullOrWhiteSpace(UserLogin)) errors.Add("User is not specified");
            if (checkCompany && string.IsNullOrWhiteSpace(CompanyCode)) errors.Add("Company code is not specified");
            if (checkCostCenter && string.IsNullOrWhiteSpace(CostCenterId)) errors.Add("Cost center is not specified");
            // Null instead of an empty array, so callers test for null to know the fields are
            // valid.
            return errors.Any() ? errors.ToArray() : null;
        }

        /// <summary>
        /// Does not validate: text fields are trimmed (null stays null) and the password is copied
        /// as typed.
        /// </summary>
        public SAPConnectionSettings ToSAPConnectionSettings() => new SAPConnectionSettings
        {
            Server = Server?.Trim(),
            SystemId = SystemId?.Trim(),
            ClientId = ClientId?.Trim(),
            CompanyCode = CompanyCode?.Trim(),
            CostCenterId = CostCenterId?.Trim(),
            UserLogin = UserLogin?.Trim(),
            UserPassword = UserPassword,
            RequestLogging = RequestLogging
        };
    }

    /// <summary>
    /// SAP Business One connection fields.
    /// </summary>
    internal class SAPB1SettingsViewModel : NoParentBaseViewModel
    {
        private string _server, _companyDB, _userLogin, _userPassword;
        /// <summary>
        /// Null means no server type is chosen, which Validate reports.
        /// </summary>
        private KeyValuePair<int, string>? _selectedServerType;
        private SAPb1AppVesion _appVersion;
        private Connector.Client.PlatformBitness _platformBitness;

        /// <summary>
        /// The database server types the B1 connector sets on its company object.
        /// </summary>
        public static readonly KeyValuePair<int, string>[] ServerTypes =
        {
            new KeyValuePair<int, string>(7, "Microsoft SQL Server"),
            new KeyValuePair<int, string>(9, "SAP HANA"),
        };

        public string Server { get => _server; set => ChangePropertyValue(ref _server, value); }
        public string CompanyDB { get => _companyDB; set => ChangePropertyValue(ref _companyDB, value); }
        public string UserLogin { get => _userLogin; set => ChangePropertyValue(ref _userLogin, value); }
        public string UserPassword { get => _userPassword; set => ChangePropertyValue(ref _userPassword, value); }
        /// <summary>
        /// Exposes the static list as an instance property so the view can bind to it.
        /// </summary>
        public KeyValuePair<int, string>[] AvailableServerTypes => ServerTypes;
        public KeyValuePair<int, string>? SelectedServerType { get => _selectedServerType; set => ChangePropertyValue(ref _selectedServerType, value); }
        public SAPb1AppVesion AppVersion { get => _appVersion; set => ChangePropertyValue(ref _appVersion, value); }
        public Connector.Client.PlatformBitness PlatformBitness { get => _platformBitness; set => ChangePropertyValue(ref _platformBitness, value); }

        /// <summary>
        /// An unknown or missing type selects the first one for a new config and nothing otherwise.
        /// </summary>
        public void SetServerType(int? serverType, bool isNew)
        {
            // Casting to a nullable pair makes FirstOrDefault return null when nothing matches,
            // instead of a default pair with key 0; a null serverType matches nothing.
            var match = ServerTypes.Where(m => m.Key == serverType).Select(m => (KeyValuePair<int, string>?)m).FirstOrDefault();
            // E.g. an unknown type on a new config selects the first entry, while on an existing
            // config it leaves no selection so Validate reports it.
            SelectedServerType = match ?? (isNew ? ServerTypes[0] : (KeyValuePair<int, string>?)null);
        }

        /// <summary>
        /// Both values are stored as given.
        /// </summary>
        public void SetAppInfo(SAPb1AppVesion appVersion, Connector.Client.PlatformBitness platformBitness, bool isNew)
        {
            AppVersion = appVersion;
            PlatformBitness = platformBitness;
        }

        /// <summary>
        /// Server type is checked like the text fields; the password is never required.
        /// </summary>
        public string[] Validate()
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(Server)) errors.Add("Server is not specified");
            if (string.IsNullOrWhiteSpace(CompanyDB)) errors.Add("Company database is not specified");
            if (string.IsNullOrWhiteSpace(UserLogin)) errors.Add("User is not specified");
            if (SelectedServerType == null) errors.Add("Server type is not selected");
            return errors.Any() ? errors.ToArray() : null;
        }

        /// <summary>
        /// ServerType is null when no type is selected.
        /// </summary>
        public SAPB1ConnectionSettings ToSAPB1ConnectionSettings() => new SAPB1ConnectionSettings
        {
            Server = Server?.Trim(),
            CompanyDB = CompanyDB?.Trim(),
            UserLogin = UserLogin?.Trim(),
            UserPassword = UserPassword,
            ServerType = SelectedServerType?.Key,
            AppVersion = AppVersion,
            PlatformBitness = PlatformBitness
        };
    }

    /// <summary>
    /// Microsoft Dynamics SL connection fields and the company picked among those the test found.
    /// </summary>
    internal class DynSLSettingsViewModel : NoParentBaseViewModel
    {
        private string _server, _systemDatabase, _userLogin, _userPassword;
        private ServerAuthTypeItem _selectedAuthType;
        /// <summary>
        /// Starts empty so the company list is bindable before any settings are applied.
        /// </summary>
        private ObservableCollection<DynSLCompanyInfo> _companies = new ObservableCollection<DynSLCompanyInfo>();
        private DynSLCompanyInfo _selectedCompany;

        public DynSLSettingsViewModel()
        {
            AuthTypes = new[]
            {
                new ServerAuthTypeItem { AuthType = DynSLServerAuthType.Windows, Description = "Windows authentication" },
                new ServerAuthTypeItem { AuthType = DynSLServerAuthType.SQL, Description = "SQL Server authentication" },
            };
            // The backing field is set directly, so Windows authentication is the initial choice.
            _selectedAuthType = AuthTypes[0];
        }

        public ServerAuthTypeItem[] AuthTypes { get; }
        public string Server { get => _server; set => ChangePropertyValue(ref _server, value); }
        public string SystemDatabase { get => _systemDatabase; set => ChangePropertyValue(ref _systemDatabase, value); }
        public string UserLogin { get => _userLogin; set => ChangePropertyValue(ref _userLogin, value); }
        public string UserPassword { get => _userPassword; set => ChangePropertyValue(ref _userPassword, value); }
        public ServerAuthTypeItem SelectedAuthType { get => _selectedAuthType; set => ChangePropertyValue(ref _selectedAuthType, value); }
        public ObservableCollection<DynSLCompanyInfo> Companies { get => _companies; private set => ChangePropertyValue(ref _companies, value); }
        public DynSLCompanyInfo SelectedCompany { get => _selectedCompany; set => ChangePropertyValue(ref _selectedCompany, value); }

        /// <summary>
        /// Null settings clear every field and leave Windows authentication selected.
        /// </summary>
        public void ApplySettings(DynSLConnectionSettings settings)
        {
            Server = settings?.Server;
            SystemDatabase = settings?.SystemDatabase;
            UserLogin = settings?.UserLogin;
            UserPassword = settings?.UserPassword;
            // A missing auth type falls back to Windows.
            SelectedAuthType = AuthTypes.FirstOrDefault(m => m.AuthType == (settings?.AuthType ?? DynSLServerAuthType.Windows));
            // The stored company is listed until a connection test brings the full list.
            SetCompanies(settings?.CompanyId == null ? null
                : new[] { new DynSLCompanyInfo { Id = settings.CompanyId, Name = settings.CompanyName } });
        }

        /// <summary>
        /// Replaces the list, keeping the selected company when it is still there.
        /// </summary>
        public void SetCompanies(DynSLCompanyInfo[] companies)
        {
            // The id is taken before the list is replaced so the same company can be found again
            // in the new instances.
            var selectedId = SelectedCompany?.Id;
            Companies = new ObservableCollection<DynSLCompanyInfo>(companies ?? new DynSLCompanyInfo[0]);
            // Falls back to the only company when the list has exactly one; e.g. after
            // ApplySettings the single stored company becomes selected even though nothing was
            // selected before.
            SelectedCompany = Companies.FirstOrDefault(m => m.Id == selectedId) ?? (Companies.Count == 1 ? Companies[0] : null);
        }

        public string[] Validate(bool checkCompany)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(Server)) errors.Add("Server is not specified");
            if (string.IsNullOrWhiteSpace(SystemDatabase)) errors.Add("System database is not specified");
            // A user name is needed only for SQL Server authentication.
            if (SelectedAuthType?.AuthType == DynSLServerAuthType.SQL && string.IsNullOrWhiteSpace(UserLogin)) errors.Add("User is not specified");
            if (checkCompany && SelectedCompany == null) errors.Add("Company is not selected");
            return errors.Any() ? errors.ToArray() : null;
        }

        /// <summary>
        /// Auth type falls back to Windows; company id and name come from the selection and are
        /// null when none is selected.
        /// </summary>
        public DynSLConnectionSettings ToDynSLConnectionConfig() => new DynSLConnectionSettings
        {
            Server = Server?.Trim(),
            SystemDatabase = SystemDatabase?.Trim(),
            AuthType = SelectedAuthType?.AuthType ?? DynSLServerAuthType.Windows,
            UserLogin = UserLogin?.Trim(),
            UserPassword = UserPassword,
            CompanyId = SelectedCompany?.Id,
            CompanyName = SelectedCompany?.Name
        };
    }
}
