/*
 * Edits an Oracle lookup import in the UI: connection details, form and items lookup SQL, field
 * mapping, target step, schedule, error handling and wait-for-data options. One constructor loads
 * an existing SyncConfig through ApplySettings, and the other starts a new import with defaults. A
 * successful connection test stores the detected platform bitness in CurrentPlatform. Editing
 * lookup SQL and saving both refuse to proceed until that value is set. Editing a query runs it
 * once to learn its column names, which InitMapping turns into source fields for the mapping.
 * ValidateBeforeSave checks the form, and BuildConfig writes the current state back into
 * JsonSettings.
 */
using Connector.Client;
using Newtonsoft.Json;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.View;
using TalroRio.ViewModel.Primitives;
using TalroRio.ViewModel.Primitives.ConnectionTesting;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Odbc;
using TalraVan.Resources;
using TalraVan.Utils;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/oracle-logo-3.png", "Oracle lookup")]
    internal class OracleLookupViewModel : UIConfigImportExportViewModel, ITestExporterConnectionModel
    {
        /// <summary>
        /// Minutes per day (24 × 60), used to convert between the stored wait period in minutes and
        /// the days shown in the form.
        /// </summary>
        private const int MinutesInDay = 1440;
        /// <summary>
        /// Row cap passed to BuildQueryWithLimit when a query is run only to discover its column
        /// names.
        /// </summary>
        private const int ColumnQueryRowLimit = 1;
        /// <summary>
        /// Time limit handed to the connection tester for each test run.
        /// </summary>
        private static readonly TimeSpan TestConnectionTimeout = TimeSpan.FromSeconds(30);

        private readonly ConnectionTester<ConnectionDiscoverResult> _connectionTester;

        /// <summary>
        /// Platform bitness reported by the last successful connection test, or the stored value.
        /// Null means no successful test is known, and this blocks both SQL editing and saving.
        /// </summary>
        private PlatformBitness? _currentPlatform;

        public OracleLookupViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            // Fails fast if the stored config has no import settings or belongs to a different
            // integration type.
            ImportSettings = config.GetSettings()?.GetImportSettings();
            if (ImportSettings == null || ImportSettings.IntegrationType != IntegrationType.OraDbLookup)
            {
                throw new Exception("invalid config");
            }

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            RunSchedule = new RunScheduleViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames);
            FieldMapping = new ImportFieldMappingViewModel();
            WaitForData = new WaitForDataViewModel(Parent.Model?.StepNames);
            AutoCloseTask = new AutoCloseTaskViewModel();

            // Runs after all child view models exist, because ApplySettings writes into
            // RunSchedule, ErrorAction, WaitForData and AutoCloseTask and rebuilds the mapping
            // through FieldMapping.
            ApplySettings();

            // The tester wraps a discovery call against the Oracle driver, built from the current
            // DataSource, UserLogin and UserPassword. Values are read when a test starts, not when
            // the tester is created.
            _connectionTester = new ConnectionTester<ConnectionDiscoverResult>(ct =>
                AsyncServiceClient.TestConnectionDiscoverAsync(
                    OdbcDriver.OraDB,
                    OraDbHelper.GetTestConnectionString(DataSource, UserLogin, UserPassword),
                    PlatformBitness.NA,
                    CancellationToken.None),
                TestConnectionTimeout);
            TestConnectionCommand = new TestExporterConnectionAsyncCommand(this);
        }

        public OracleLookupViewModel(FormViewModel parent)
            : base(parent)
        {
            // New imports start with empty settings, so OraDbSettings is null and every
            // null-conditional read of it falls back to defaults.
            ImportSettings = new ImportSettings();

            ImportName = GetName("Oracle Import: ");
            var personId = Parent.User?.Id;
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            // A new import targets the last step in the list by default.
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            RunSchedule = new RunScheduleViewModel();
            // Unlike the loading constructor, this one passes the current user's id, so error
            // approval can default to that person.
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, personId);
            FieldMapping = new ImportFieldMappingViewModel();
            WaitForData = new WaitForDataViewModel(Parent.Model?.StepNames);
            AutoCloseTask = new AutoCloseTaskViewModel();

            // No query settings exist yet, so this builds an empty source-field list and only the
            // model fields reach the mapping.
            InitMapping();

            _connectionTester = new ConnectionTester<ConnectionDiscoverResult>(ct =>
                AsyncServiceClient.TestConnectionDiscoverAsync(
                    OdbcDriver.OraDB,
                    OraDbHelper.GetTestConnectionString(DataSource, UserLogin, UserPassword),
                    PlatformBitness.NA,
                    CancellationToken.None), 
                TestConnectionTimeout);
            TestConnectionCommand = new TestExporterConnectionAsyncCommand(this);
        }

        protected override void ApplySettings()
        {
            // Missing Oracle settings become empty strings, so the validators see empty text
            // rather than null.
            DataSource = ImportSettings.OraDbSettings?.DataSource ?? string.Empty;
            UserLogin = ImportSettings.OraDbSettings?.UserLogin ?? string.Empty;
            UserPassword = ImportSettings.OraDbSettings?.UserPassword ?? string.Empty;
            CurrentPlatform = ImportSettings.OraDbSettings?.PratformBitness;

            // Stored query settings are copied into the editable JSON form. The SQL dialog
            // replaces these copies, and BuildConfig writes them back.
            _formFieldsQuerySettings = BuildJsonOraDbQuerySettings(ImportSettings.OraDbSettings?.FormFieldsQuerySettings);
            _tableFieldsQuerySettings = BuildJsonOraDbQuerySettings(ImportSettings.OraDbSettings?.TableFieldsQuerySettings);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ImportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ImportSettings.ScheduledTimes);
            ErrorAction.SelectErrorApprovalPerson(ImportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ImportSettings.ReturnStepOnError);

            // The checkbox is on if the flag is set or if wait settings exist at all.
            WaitForData.WaitForDataToBeImported.IsChecked = ImportSettings.WaitForDataToBeImported || ImportSettings.WaitForDataSettings != null;
            // Integer division drops partial days, so 2000 stored minutes show as 1 day. Null
            // minutes stay null.
            WaitForData.DaysToWaitForDataToBeImported = ConvertMinutesToDays(ImportSettings.WaitForDataSettings?.PeriodToWaitForDataToBeImported);
            // Return-on-error is the default when no wait settings are stored.
            WaitForData.WaitForDataTimeoutActionReturnOnError = ImportSettings.WaitForDataSettings == null || ImportSettings.WaitForDataSettings.WaitForDataTimeoutAction == WaitForDataTimeoutAction.ReturnOnError;
            WaitForData.WaitForDataTimeoutActionApprove = ImportSettings.WaitForDataSettings?.WaitForDataTimeoutAction == WaitForDataTimeoutAction.Approve;

            AutoCloseTask.IsAutoCloseTask = ImportSettings.CloseAfterImport;

            // Built from the stored settings rather than the edited fields, so it describes what
            // was last saved.
            SyncItemConnectionText = $"From {ImportSettings.OraDbSettings?.DataSource ?? ""}/{ImportSettings.OraDbSettings?.UserLogin ?? ""}";
            InitSyncItemScheduleText(SelectedStepName, "Import ", true, RunSchedule);
            InitMapping();

            // New imports keep the generated name. Existing ones take the saved name.
            if (!IsNew)
            {
                ImportName = ImportSettings.Name;
            }

            DescriptionName = ImportName;
        }

        /// <summary>
        /// Returns null for null input, so absent query settings stay absent in the editable state.
        /// </summary>
        private JsonOraDbQuerySettings BuildJsonOraDbQuerySettings(OraDbQuerySettings settings) => settings == null
            ? null
            : new JsonOraDbQuerySettings
            {
                SqlQuery = settings.SqlQuery,
                ColumnNames = settings.ColumnNames,
                NoResultRowsError = settings.NoResultRowsError,
                MultipleResultRowsError = settings.MultipleResultRowsError
            };

        /// <summary>
        /// Builds one source field per discovered column: form-query columns first, then
        /// items-query columns under the "TABLE" group. Keys are the 1-based position plus the
        /// name. For example, columns ["ID", ""] give keys "1:ID" and "2:", labelled "#1: ID" and
        /// "#2: column", or "Item #1: ID" for the items query. Blank names get a generic label but
        /// keep their position in the key.
        /// </summary>
        private void InitMapping()
        {
            var fields = new System.Collections.Generic.List<ExtSourceField>();
            if (_formFieldsQuerySettings?.ColumnNames != null)
            {
                fields.AddRange(_formFieldsQuerySettings.ColumnNames.Select((n, i) =>
                    new ExtSourceField("", $"{i + 1}:{n}", $"#{i + 1}: {(!string.IsNullOrWhiteSpace(n) ? n : "column")}", null, false)));
            }
            if (_tableFieldsQuerySettings?.ColumnNames != null)
            {
                fields.AddRange(_tableFieldsQuerySettings.ColumnNames.Select((n, i) =>
                    new ExtSourceField("TABLE", $"{i + 1}:{n}", $"Item #{i + 1}: {(!string.IsNullOrWhiteSpace(n) ? n : "column")}", null, false)));
            }

            // Combines the model fields, the source fields and any stored mapping into the mapping
            // editor.
            FieldMapping.SetFieldsMapping(Parent.Model?.Fields, fields.ToArray(), ImportSettings.OraDbSettings?.FieldMapping);
        }

        public PlatformBitness? CurrentPlatform
        {
            get => _currentPlatform;
            // Also raises a change for CurrentPlatformName, since that read-only property is
            // derived from this value.
            set => ChangePropertyValue(ref _currentPlatform, value, () => OnPropertyChanged(nameof(CurrentPlatformName)));
        }

        public string CurrentPlatformName => _currentPlatform?.ToString();

        private string _importName;
        public string ImportName
        {
            get => _importName;
            set => ChangePropertyValue(ref _importName, value);
        }

        private string _dataSource;
        public string DataSource
        {
            get => _dataSource;
            set => ChangePropertyValue(ref _dataSource, value);
        }

        private string _userLogin;
        public string UserLogin
        {
            get => _userLogin;
            set => ChangePropertyValue(ref _userLogin, value);
        }

        private string _userPassword;
        public string UserPassword
        {
            get => _userPassword;
            set => ChangePropertyValue(ref _userPassword, value);
        }

        private bool _connectionStatus;
        public bool ConnectionStatus
        {
            get => _connectionStatus;
            set => ChangePropertyValue(ref _connectionStatus, value);
        }

        private string _connectionDescription;
        public string ConnectionDescription
        {
            get => _connectionDescription;
            set => ChangePropertyValue(ref _connectionDescription, value);
        }

        /// <summary>
        /// When online, the description names the given server, or "server" if none is passed. When
        /// offline, it shows the offline text.
        /// </summary>
        protected void SetConnectionStatus(bool isOnline, string server = null)
        {
            ConnectionStatus = isOnline;
            ConnectionDescription = isOnline ? string.Format(SyncText.ConnectedTo, server ?? "server") : SyncText.Connection_Offline;
        }

        protected void CancelTestConnection() => _connectionTester.Cancel();

        /// <summary>
        /// Marks the connection offline first, so a failed, cancelled or timed-out test leaves it
        /// offline. On a result, the status and CurrentPlatform follow its success flag, which
        /// enables or blocks SQL editing and saving. Any exception, including a null result, is
        /// shown in a message box and logged instead of propagating.
        /// </summary>
        public async Task TestConnectionAsync()
        {
            SetConnectionStatus(false);
            try
            {
                var result = await _connectionTester.TestConnectionAsync();
                // For a cancellation, the result may throw for an exceeded timeout, which the
                // catch below reports. Otherwise the method returns quietly and the status stays
                // offline.
                if (result.IsCancelled)
                {
                    result.ThrowIfTimeoutExceeded();
                    return;
                }

                if (result.Result == null) throw new Exception("Unknown communication error");

                var isConnected = result.Result.IsSuccess;
                SetConnectionStatus(isConnected, DataSource);
                // A failed test clears the platform, so a new successful test is needed before
                // editing SQL or saving.
                CurrentPlatform = isConnected ? result.Result.UsePlatformBitness : null;
            }
            catch (Exception e)
            {
                MessageBox.Show(string.Format(SyncText.OraDb_ErrorConnection, e.Message), SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                Logger.Error(e);
            }
        }

        public override bool DropDownButtonVisible => false;

        private bool ValidateImportName()
        {
            if (string.IsNullOrWhiteSpace(ImportName))
            {
                MessageBox.Show(SyncText.Db_ImportNameEmpty, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only the data source and login are required; an empty password passes. Checks stop at
        /// the first empty field, so only one message is shown.
        /// </summary>
        private bool ValidateConnectionSettings()
        {
            if (string.IsNullOrEmpty(DataSource))
            {
                MessageBox.Show(SyncText.Db_DataSourceEmpty, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (string.IsNullOrEmpty(UserLogin))
            {
                MessageBox.Show(SyncText.Db_UserLoginEmpty, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same check as ValidateCurrentPlatformBeforeSave, but with a message about running the
        /// test before editing SQL.
        /// </summary>
        private bool ValidateCurrentPlatformBeforeLookupSql()
        {
            if (!CurrentPlatform.HasValue)
            {
                MessageBox.Show(SyncText.Db_ApplyTestConnection, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        private bool ValidateCurrentPlatformBeforeSave()
        {
            if (!CurrentPlatform.HasValue)
            {
                MessageBox.Show(SyncText.Db_ApplyTestConnectionBeforeSave, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        public System.Collections.ObjectModel.ObservableCollection<StepNameItem> StepNames { get; protected set; }

        private StepNameItem _selectedStepName;
        public StepNameItem SelectedStepName
        {
            get => _selectedStepName;
            set => ChangePropertyValue(ref _selectedStepName, value);
        }

        private RunScheduleViewModel _runSchedule;
        public RunScheduleViewModel RunSchedule
        {
            get => _runSchedule;
            set => ChangePropertyValue(ref _runSchedule, value);
        }

        private ErrorActionViewModel _errorAction;
        public ErrorActionViewModel ErrorAction
        {
            get => _errorAction;
            set => ChangePropertyValue(ref _errorAction, value);
        }

        private ImportFieldMappingViewModel _fieldMapping;
        public ImportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => ChangePropertyValue(ref _fieldMapping, value);
        }

        private WaitForDataViewModel _waitForData;
        public WaitForDataViewModel WaitForData
        {
            get => _waitForData;
            set => ChangePropertyValue(ref _waitForData, value);
        }

        private AutoCloseTaskViewModel _autoCloseTask;
        public AutoCloseTaskViewModel AutoCloseTask
        {
            get => _autoCloseTask;
            set => ChangePropertyValue(ref _autoCloseTask, value);
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, each showing its own message. If
        /// ErrorAction is null, the two `!= true` comparisons count as failures.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!ValidateImportName()) return false;
            if (!ValidateConnectionSettings()) return false;
            if (!ValidateCurrentPlatformBeforeSave()) return false;
            if (!ValidateApprovalStep(SelectedStepName)) return false;
            if (ErrorAction?.ValidateApprovalPerson() != true) return false;
            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) != true) return false;
            if (!ValidateDaysToWaitForDataToBeImported()) return false;
            return true;
        }

        /// <summary>
        /// Writes the edited form into a new JsonSettings. Query settings are the editable copies
        /// replaced by the SQL dialog. Wait settings are written only when waiting is checked, with
        /// days converted back to minutes.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var config = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.OraDbLookup,
                Name = ImportName,
                ImportSettings = new JsonImportSettings
                {
                    StepNo = SelectedStepName?.Id,
                    ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                    ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                    OraDbSettings = new JsonOraDbSettings
                    {
                        DataSource = DataSource, UserLogin = UserLogin, UserPassword = UserPassword,
                        PratformBitness = CurrentPlatform,
                        FormFieldsQuerySettings = _formFieldsQuerySettings,
                        TableFieldsQuerySettings = _tableFieldsQuerySettings,
                        FieldMapping = JsonSettings.CreateJsonSqlDbMapping(FieldMapping.GetMapping())
                    },
                    WaitForDataToBeImported = WaitForData.WaitForDataToBeImported.IsChecked,
                    WaitForDataSettings = !WaitForData.WaitForDataToBeImported.IsChecked ? null : new JsonWaitForDataSettings
                    {
                        PeriodToWaitForDataToBeImported = ConvertDaysToMinutes(WaitForData.DaysToWaitForDataToBeImported),
                        WaitForDataTimeoutAction = WaitForData.GetWaitForDataTimeoutAction()
                    },
                    CloseAfterImport = AutoCloseTask.IsAutoCloseTask
                }
            };

            // Schedule data is added after the object is built, from the RunSchedule view model.
            UpdateSchedule(config.ImportSettings, RunSchedule);

            return config;
        }

        protected override bool IsExport => false;

        /// <summary>
        /// Stops any running connection test, then reapplies the stored settings, which discards
        /// unsaved edits, before the base cleanup runs.
        /// </summary>
        public override void CleanTemp()
        {
            CancelTestConnection();
            ApplySettings();
            base.CleanTemp();
        }

        private AsyncCommand _editLookupSqlCommand;
        /// <summary>
        /// Created on first access and then reused.
        /// </summary>
        public AsyncCommand EditLookupSqlCommand => _editLookupSqlCommand ??= new AsyncCommand(_ => EditLookupSqlCommandHandlerAsync()) { IsEnabled = true };

        private AsyncCommand _editItemsLookupSqlCommand;
        public AsyncCommand EditItemsLookupSqlCommand => _editItemsLookupSqlCommand ??= new AsyncCommand(_ => EditItemsLookupSqlCommandHandlerAsync()) { IsEnabled = true };

        public TestExporterConnectionAsyncCommand TestConnectionCommand { get; }
        
        /// <summary>
        /// Current editable query settings for the form and items lookups. Null until loaded or set
        /// through the SQL dialog.
        /// </summary>
        private JsonOraDbQuerySettings _formFieldsQuerySettings { get; set; }
        private JsonOraDbQuerySettings _tableFieldsQuerySettings { get; set; }

        public override string CustomRunText => "Custom run";

        private Task EditLookupSqlCommandHandlerAsync()
        {
            // The form query shows the multiple-rows error option; the items query below hides it.
            return ShowChangeSQLDialogAsync(SyncText.Db_EditLookupSqlTitle, _formFieldsQuerySettings, true, settings => _formFieldsQuerySettings = settings);
        }

        private Task EditItemsLookupSqlCommandHandlerAsync()
        {
            return ShowChangeSQLDialogAsync(SyncText.Db_EditItemsLookupSqlTitle, _tableFieldsQuerySettings, false, settings => _tableFieldsQuerySettings = settings);
        }

        /// <summary>
        /// Requires a known platform, then opens the SQL dialog seeded with the current settings.
        /// If the user confirms, the query is run with a one-row limit to get its column names. The
        /// new settings are passed to the callback, and the mapping is rebuilt. If the dialog is
        /// cancelled, nothing changes. If column discovery fails, the SQL is still kept, with an
        /// empty column list.
        /// </summary>
        private async Task ShowChangeSQLDialogAsync(string title, JsonOraDbQuerySettings settings, bool multipleResultRowsErrorVisible,
            Action<JsonOraDbQuerySettings> action)
        {
            if (!ValidateCurrentPlatformBeforeLookupSql()) return;

            var dataContext = new ChangeSQLViewModel
            {
                Title = title,
                SqlQuery = settings?.SqlQuery ?? string.Empty,
                NoResultRowsError = settings?.NoResultRowsError ?? string.Empty,
                NoResultRowsErrorVisible = true,
                MultipleResultRowsError = settings?.MultipleResultRowsError ?? string.Empty,
                MultipleResultRowsErrorVisible = multipleResultRowsErrorVisible,
                CommentVisible = true
            };
            var win = new ChangeSqlWindow { DataContext = dataContext };
            if (win.ShowDialog() == true)
            {
                var columnNames = await GetColumnNamesForQueryAsync(DataConnectionHelper.BuildQueryWithLimit(OdbcDriver.OraDB, dataContext.SqlQuery, ColumnQueryRowLimit));

                var resultSettings = new JsonOraDbQuerySettings
                {
                    SqlQuery = dataContext.SqlQuery,
                    ColumnNames = columnNames,
                    NoResultRowsError = !string.IsNullOrWhiteSpace(dataContext.NoResultRowsError) ? dataContext.NoResultRowsError : null,
                    MultipleResultRowsError = !string.IsNullOrWhiteSpace(dataContext.MultipleResultRowsError) && dataContext.MultipleResultRowsErrorVisible ? dataContext.MultipleResultRowsError : null
                };
                
                action(resultSettings);
                InitMapping();
            }
        }

        /// <summary>
        /// Replaces template tokens with type-based placeholder values from LookupFormFieldValue
        /// before sending the query, so it can run without real form data. Returns the reported
        /// columns. A blank query, a service error or a missing column list gives an empty array,
        /// and the last two also show a message.
        /// </summary>
        private async Task<string[]> GetColumnNamesForQueryAsync(string query)
        {
            if (!string.IsNullOrWhiteSpace(query))
            {
                var filledQuery = TokenStringBuilder.BuildStringForTemplate(query, DateTime.Now, token => LookupFormFieldValue(token));
                var connectionString = OraDbHelper.GetTestConnectionString(DataSource, UserLogin, UserPassword);
                // Falls back to PlatformBitness.NA when no platform is known.
                var queryInfo = await AsyncServiceClient.GetQueryInfoAsync(OdbcDriver.OraDB, connectionString, filledQuery, CurrentPlatform ?? PlatformBitness.NA, 30);
                if (queryInfo?.ErrorMessage != null) MessageBox.Show(queryInfo.ErrorMessage, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                else if (queryInfo?.Columns == null) MessageBox.Show(SyncText.Db_NoColumnsInQuery, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                else
                {
                    return queryInfo.Columns;
                }
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// Finds a model field with exactly this name and returns a dummy value for its type: "0"
        /// for text-like types, "2000-01-01" for date-like ones, and an empty string for other
        /// known types. Returns null for a blank name or a name with no matching field.
        /// </summary>
        private string LookupFormFieldValue(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName)) return null;

            var field = Parent.Model?.Fields?.FirstOrDefault(f => f.Name == fieldName);
            if (field != null)
            {
                switch (field.FieldType)
                {
                    case FieldTypeId.Text:
                    case FieldTypeId.Phone:
                    case FieldTypeId.Percentage:
                    case FieldTypeId.Currency:
                    case FieldTypeId.Hyperlink:
                    case FieldTypeId.Email:
                    case FieldTypeId.Attachment:
                    case FieldTypeId.Barcode:
                    case FieldTypeId.qrCode:
                    case FieldTypeId.Radio:
                    case FieldTypeId.Author:
                        return 0.ToString();

                    case FieldTypeId.Date:
                    case FieldTypeId.Time:
                    case FieldTypeId.DateTime:
                    case FieldTypeId.AutoNumber:
                    case FieldTypeId.CreationDate:
                    case FieldTypeId.DueDate:
                        return "2000-01-01";

                    default:
                        return string.Empty;
                }
            }

            return null;
        }

        private bool ValidateDaysToWaitForDataToBeImported()
        {
            // Only checked when waiting is enabled. Null or negative days fail, and zero is
            // allowed.
            if ((WaitForData.WaitForDataToBeImported.IsChecked) && (WaitForData.DaysToWaitForDataToBeImported == null || WaitForData.DaysToWaitForDataToBeImported < 0))
            {
                MessageBox.Show(SyncText.DB_DaysToWaitForDataToBeImportedInvalid, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lifted int? arithmetic: null stays null, and 2 days become 2880 minutes.
        /// </summary>
        private int? ConvertDaysToMinutes(int? days) => days * MinutesInDay;

        private int? ConvertMinutesToDays(int? minutes) => minutes / MinutesInDay;
    }
}
