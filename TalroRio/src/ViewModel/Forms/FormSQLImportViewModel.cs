/*
 * Configures a scheduled import of rows from an SQL database, reached through an ODBC driver, into
 * the fields of a form. Derived classes supply the driver, the connection string, the table-list
 * query, the table query and the integration types. This base class holds the connection and
 * schedule state, runs connection tests and column probes through two ConnectionTester instances,
 * and turns the state into JsonSettings on save. A typical path runs like this: the constructor
 * calls ApplySettings or InitMapping, a successful test sets CurrentPlatform and loads the table
 * list, and choosing a table or editing SQL probes the columns and rebuilds the field mapping.
 * Saving then calls ValidateBeforeSave and BuildConfig. CurrentPlatform must be set, either by a
 * test or from saved settings, before SQL can be edited or the import saved, and
 * _tableSourceSettings holds the current source that mapping, preview and saving read.
 */
using Connector.Client;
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
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace TalroRio.ViewModel.Forms
{
    internal abstract class FormSQLImportViewModel : UIConfigImportExportViewModel, ITestExporterConnectionModel
    {
        /// <summary>
        /// The schedule range runs from 30 to 1439 minutes, one less than the 1440 minutes in a
        /// day. The default equals the minimum, so a new import passes
        /// ValidateSchedulePeriodBeforeSave without any change.
        /// </summary>
        protected const int DefaultSchedulePeriodInMinutes = 30;
        protected const int MinSchedulePeriodInMinutes = 30;
        protected const int MaxSchedulePeriodInMinutes = 60 * 24 - 1;
        /// <summary>
        /// Every column probe runs its query with this one-row limit.
        /// </summary>
        protected const int ColumnQueryRowLimit = 1;
        /// <summary>
        /// The 30-second value goes to the connection tester and the 5-minute value to the query
        /// executor, both set up in the constructors.
        /// </summary>
        protected static TimeSpan DefaultTestConnectionTimeout = TimeSpan.FromSeconds(30);
        private static TimeSpan LongQueryExecutionTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Holds the current table or query source. Table selection and the SQL dialog replace it,
        /// and InitMapping, the preview and FillJsonFormImportSettings read it. It stays null until
        /// saved settings or the user supply a source.
        /// </summary>
        protected JsonTableSourceSettings _tableSourceSettings;

        /// <summary>
        /// Wraps GetQueryInfoResultAsync with the 5-minute timeout, and only GetColumnNamesAsync
        /// uses it, for custom SQL.
        /// </summary>
        private readonly ConnectionTester<QueryInfoResult> _queryExecutor;

        #region Properties

        private PlatformBitness? _currentPlatform;
        private string _importName;
        private string _serverName;
        private string _databaseName;
        private string _userLogin;
        private string _userPassword;
        private bool _connectionStatus;
        private string _connectionDescription;
        private int _schedulePeriod;
        private TableSourceViewModel _tableSource;
        private FieldSelectorViewModel _primaryKeyField;
        /// <summary>
        /// SetUnmatchedTaskAction looks saved actions up in this list, so an action that isn't
        /// listed leaves nothing selected.
        /// </summary>
        private ObservableCollection<TaskActionDescription> _unmatchedTaskActions = new ObservableCollection<TaskActionDescription>()
        {
            new TaskActionDescription(){ TaskAction = TaskAction.NoAction, Name = "No action required"},
            new TaskActionDescription(){ TaskAction = TaskAction.CloseTask, Name = "Close task"}
        };
        private TaskActionDescription _unmatchedTaskSelectedAction;
        private ImportFieldMappingViewModel _fieldMapping;
        private ObservableCollection<PersonItem> _availableManagers;
        private PersonItem _selectedSyncManager;

        private AsyncCommand _editSqlQueryCommand;
        private Command _previewTableCommand;
        private string _queryText;
        /// <summary>
        /// Wraps TestConnectionAction with the 30-second timeout. ProcessTestConnectionAsync awaits
        /// it and CancelTestConnection cancels it.
        /// </summary>
        protected ConnectionTester<ConnectionDiscoverResult> ConnectionTester;

        public PlatformBitness? CurrentPlatform
        {
            get { return _currentPlatform; }
            set
            {
                // CurrentPlatformName is computed from this field, so its change notice is raised
                // in the callback.
                ChangePropertyValue(ref _currentPlatform, value,
                    () => OnPropertyChanged(nameof(CurrentPlatformName)));
            }
        }

        public string CurrentPlatformName => _currentPlatform?.ToString();

        public string ImportName
        {
            get { return _importName; }
            set { ChangePropertyValue(ref _importName, value); }
        }

        public string ServerName
        {
            get { return _serverName; }
            set { ChangePropertyValue(ref _serverName, value); }
        }

        public string DatabaseName
        {
            get { return _databaseName; }
            set { ChangePropertyValue(ref _databaseName, value); }
        }

        public string UserLogin
        {
            get { return _userLogin; }
            set { ChangePropertyValue(ref _userLogin, value); }
        }

        public string UserPassword
        {
            get { return _userPassword; }
            set { ChangePropertyValue(ref _userPassword, value); }
        }

        public bool ConnectionStatus
        {
            get
            {
                return _connectionStatus;
            }
            set
            {
                ChangePropertyValue(ref _connectionStatus, value);
            }
        }

        public string ConnectionDescription
        {
            get
            {
                return _connectionDescription;
            }
            set
            {
                ChangePropertyValue(ref _connectionDescription, value);
            }
        }

        protected void SetConnectionStatus(bool isOnline, string server = null)
        {
            ConnectionStatus = isOnline;
            // A null server shows the literal "server". The offline text ignores the server
            // argument.
            ConnectionDescription = isOnline ? string.Format(SyncText.ConnectedTo, server ?? "server") : SyncText.Connection_Offline;
        }

        public int SchedulePeriod
        {
            get
            {
                return _schedulePeriod;
            }
            set
            {
                ChangePropertyValue(ref _schedulePeriod, value);
            }
        }

        public string SchedulePeriodRangeText
        {
            get
            {
                // Built from the constants, which gives "(from range 30 - 1439)".
                return $"(from range {MinSchedulePeriodInMinutes} - {MaxSchedulePeriodInMinutes})";
            }
        }

        public TableSourceViewModel TableSource
        {
            get { return _tableSource; }
            set { ChangePropertyValue(ref _tableSource, value); }
        }

        public FieldSelectorViewModel PrimaryKeyField
        {
            get { return _primaryKeyField; }
            set { ChangePropertyValue(ref _primaryKeyField, value); }
        }

        public ObservableCollection<TaskActionDescription> UnmatchedTaskActions
        {
            get { return _unmatchedTaskActions; }
            set { ChangePropertyValue(ref _unmatchedTaskActions, value); }
        }

        public TaskActionDescription UnmatchedTaskSelectedAction
        {
            get { return _unmatchedTaskSelectedAction; }
            set { ChangePropertyValue(ref _unmatchedTaskSelectedAction, value); }
        }

        public ImportFieldMappingViewModel FieldMapping
        {
            get { return _fieldMapping; }
            set { ChangePropertyValue(ref _fieldMapping, value); }
        }

        public ObservableCollection<PersonItem> AvailableManagers
        {
            get { return _availableManagers; }
            set { ChangePropertyValue(ref _availableManagers, value); }
        }

        public PersonItem SelectedSyncManager
        {
            get { return _selectedSyncManager; }
            set { ChangePropertyValue(ref _selectedSyncManager, value); }
        }

        /// <summary>
        /// Created on first access and cached after that.
        /// </summary>
        public AsyncCommand EditSqlQueryCommand => _editSqlQueryCommand ??
            (_editSqlQueryCommand = new AsyncCommand(_ => EditSqlCommandHandlerAsync()) {IsEnabled = true});

        public Command PreviewTableCommand => _previewTableCommand ??
            (_previewTableCommand = new Command(PreviewTableCommandHandler) {IsEnabled = true});

        #endregion

        #region Exporter.ConnectionSuccess

        public ICommand TestConnectionCommand { get; }

        public async Task TestConnectionAsync()
        {
            // This is the entry point for the test command, and it passes true so that failures
            // show a dialog.
            await ProcessTestConnectionAsync(true);
        }

        /// <summary>
        /// Sends PlatformBitness.Unknown rather than CurrentPlatform, and the UsePlatformBitness
        /// reported in the result is what gets stored on success. The second tuple element is empty
        /// here, though overrides may fill it.
        /// </summary>
        protected virtual async Task<(ConnectionDiscoverResult, IEnumerable<string>)> TestConnectionAction(CancellationToken cancellationToken)
        {
            var result = await AsyncServiceClient.TestConnectionDiscoverAsync(
                ConnectionOdbcDriver, BuildConnectionString(), PlatformBitness.Unknown, cancellationToken);
            return (result, Enumerable.Empty<string>());
        }

        protected virtual async Task ProcessTestConnectionAsync(bool showMessage)
        {
            try
            {
                var result = await ConnectionTester.TestConnectionAsync();
                // On cancellation, ThrowIfTimeoutExceeded gets the chance to throw, and anything
                // it throws reaches the catch below and is shown as a failed connection. If it
                // doesn't throw, the method returns with the connection status unchanged.
                if (result.IsCancelled)
                {
                    result.ThrowIfTimeoutExceeded();
                    return;
                }

                // Success needs a non-null result whose IsSuccess is true.
                if (result.Result?.IsSuccess == true)
                    await HandleSuccessfulConnectionAsync(result.Result.UsePlatformBitness);
                else
                {
                    // Collects ErrorMessage and Message when each is present. If both are null,
                    // the list stays empty and the connection is marked offline without a dialog.
                    var errors = new List<string>();
                    if (result.Result == null)
                        errors.Add("Unknown communication error with the service");
                    else
                    {
                        if (result.Result.ErrorMessage != null) errors.Add(result.Result.ErrorMessage);
                        if (result.Result.Message != null) errors.Add(result.Result.Message);
                    }
                    HandleFailedConnection(errors, showMessage);
                }
            }
            catch (Exception ex)
            {
                HandleFailedConnection(ex.Message, showMessage);
            }
        }

        protected async Task HandleSuccessfulConnectionAsync(PlatformBitness? usePlatformBitness)
        {
            // The platform must be stored first because GetTableInfoAsync below is given
            // CurrentPlatform.
            CurrentPlatform = usePlatformBitness;
            SetConnectionStatus(true, ServerName ?? "");

            var tableInfoResult = await AsyncServiceClient.GetTableInfoAsync(ConnectionOdbcDriver,
                BuildConnectionString(), BuildAllTablesQuery(),
                CurrentPlatform ?? PlatformBitness.Unknown);
            // The table list is replaced only when the service reports no error. Otherwise the
            // previous list stays and nothing is shown.
            if (tableInfoResult != null && string.IsNullOrEmpty(tableInfoResult.ErrorMessage))
                TableSource.UpdateTablesCollection(
                    tableInfoResult.Tables.Select(
                    t => new TableSourceViewModel.TableInfo(t.Name, t.SqlName)));
        }

        protected void HandleFailedConnection(string error, bool showMessage)
        {
            HandleFailedConnection(new string[] { error }, showMessage);
        }

        /// <summary>
        /// Always marks the connection offline. A dialog and log entry appear only when showMessage
        /// is true and there is at least one error, with several errors joined by newlines.
        /// </summary>
        protected void HandleFailedConnection(IReadOnlyCollection<string> errors, bool showMessage)
        {
            SetConnectionStatus(false);
            if (showMessage && errors.Count > 0)
            {
                var error = string.Join(Environment.NewLine, errors);
                MessageBox.Show(string.Format(SyncText.SqlDb_ErrorConnection, error), SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                Logger.Error(error);
            }
        }

        private void CancelTestConnection()
        {
            ConnectionTester.Cancel();
        }

        #endregion

        #region Data manipulations

        /// <summary>
        /// Reads _queryText, which ShowChangeSQLDialogAsync sets just before calling. A blank query
        /// returns an empty array without contacting the service, and a timeout, cancellation or
        /// null result shows an error and returns an empty array.
        /// </summary>
        private async Task<string[]> GetColumnNamesAsync()
        {
            if (string.IsNullOrWhiteSpace(_queryText))
                return new string[] { };

            var result = await _queryExecutor.TestConnectionAsync();
            if (result.IsCancelled)
            {
                MessageBox.Show(SyncText.DbQueryTimeout, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return new string[] { };
            }

            if (result.Result == null)
            {
                MessageBox.Show("Unknown communication error", SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return new string[] { };
            }

            // After an error message is shown, Columns is still returned.
            if (!string.IsNullOrEmpty(result.Result.ErrorMessage))
                MessageBox.Show(result.Result.ErrorMessage, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);

            return result.Result.Columns;
        }

        /// <summary>
        /// Starts the query on the service and returns at once if it has already completed.
        /// Otherwise it polls the status every 2 seconds while it is InProgress, checking the
        /// executor's token before each poll, so the 5-minute timeout ends the loop.
        /// </summary>
        private async Task<QueryInfoResult> GetQueryInfoResultAsync(CancellationToken cancellationToken)
        {
            var result = await AsyncServiceClient.StartQueryInfoExecutionAsync(ConnectionOdbcDriver, BuildConnectionString(),
                DataConnectionHelper.BuildQueryWithLimit(ConnectionOdbcDriver, _queryText, ColumnQueryRowLimit),
                CurrentPlatform ?? PlatformBitness.Unknown, 300, cancellationToken);
            if (result.Status == AsyncOperationStatus.Completed)
                return result.Result;

            // The id from the start call names the operation in every later status check.
            var operationId = result.Id;
            while (result.Status == AsyncOperationStatus.InProgress)
            {
                cancellationToken.ThrowIfCancellationRequested();
                result = await AsyncServiceClient.CheckQueryInfoStatusAsync(operationId, cancellationToken);
                if (result == null)
                    throw new Exception("Race condition");

                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            }

            if (result == null)
                throw new ArgumentNullException("Unknown error");

            // After polling, a completed operation carrying an error message becomes an exception,
            // and a cancelled status becomes OperationCanceledException.
            if (result.Status == AsyncOperationStatus.Completed && !string.IsNullOrEmpty(result.ErrorMessage))
                throw new Exception(result.ErrorMessage);
            if (result.Status == AsyncOperationStatus.Cancelled)
                throw new OperationCanceledException();

            return result.Result;
        }

        public override bool DropDownButtonVisible { get => false; }

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure, so each save attempt
        /// shows at most one dialog.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!ValidateImportName()) return false;
            if (!ValidateConnectionSettings()) return false;
            if (!ValidateCurrentPlatformBeforeSave()) return false;
            if (!ValidatePrimaryKeyBeforeSave()) return false;
            if (!ValidateSchedulePeriodBeforeSave()) return false;
            return true;
        }
        private bool ValidateImportName()
        {
            if (string.IsNullOrWhiteSpace(ImportName))
            {
                MessageBox.Show(SyncText.Db_ImportNameEmpty, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }
            return true;
        }
        private bool ValidateConnectionSettings()
        {
            if (string.IsNullOrEmpty(ServerName))
            {
                MessageBox.Show(SyncText.Db_DataSourceEmpty, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }
            if (string.IsNullOrEmpty(DatabaseName))
            {
                MessageBox.Show(SyncText.Db_DataSourceEmpty, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }
            if (string.IsNullOrEmpty(UserLogin))
            {
                MessageBox.Show(SyncText.Db_UserLoginEmpty, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Guards the SQL dialog, because column probes pass CurrentPlatform to the service.
        /// </summary>
        private bool ValidateCurrentPlatformBeforeLookupSql()
        {
            if (CurrentPlatform == null)
            {
                MessageBox.Show(SyncText.Db_ApplyTestConnection, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }
            return true;
        }
        private bool ValidateCurrentPlatformBeforeSave()
        {
            if (CurrentPlatform == null)
            {
                MessageBox.Show(SyncText.Db_ApplyTestConnectionBeforeSave, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }
            return true;
        }
        private bool ValidatePrimaryKeyBeforeSave()
        {
            // Passes when no primary key field is chosen. When one is chosen, its mapping entry
            // must exist and have a non-blank TableField.
            if (PrimaryKeyField.GetMappedField() != null && string.IsNullOrWhiteSpace(FieldMapping.GetMapping().FirstOrDefault(m => m.FieldId == PrimaryKeyField.GetMappedField())?.TableField))
            {
                MessageBox.Show(string.Format(SyncText.RequiredFieldUnmapped, PrimaryKeyField.SelectedField?.Name), SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }
            return true;
        }
        private bool ValidateSchedulePeriodBeforeSave()
        {
            // Both bounds are inclusive, so 30 and 1439 are accepted while 29 and 1440 are
            // rejected.
            if (SchedulePeriod < MinSchedulePeriodInMinutes || SchedulePeriod > MaxSchedulePeriodInMinutes)
            {
                MessageBox.Show(string.Format(SyncText.OutOfRangeValue, MinSchedulePeriodInMinutes, MaxSchedulePeriodInMinutes), SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }
            return true;
        }

        protected override JsonSettings BuildConfig()
        {
            var mapping = FieldMapping.GetMapping();
            // Sync mode is on only when the selected primary key field has a LocalId. PkFields
            // then holds the single table column mapped to that field, or a null element if it is
            // unmapped. In plain import mode PkFields is null.
            var isSync = PrimaryKeyField.SelectedField?.LocalId != null;
            var config = new JsonSettings()
            {
                IntegrationType = JsonIntegrationType,
                Name = ImportName,
                ImportSettings = new JsonImportSettings
                {
                    JustImport = !isSync,
                    SyncExistingTasks = isSync,
                    ScheduledPeriod = _schedulePeriod,
                    PkFields = isSync
                        ? new string[] { mapping.FirstOrDefault(m => m.FieldId == PrimaryKeyField.SelectedField.LocalId)?.TableField }
                        : null
                }
            };
            // The derived class adds its source-specific settings to the ImportSettings built
            // above.
            FillConfigImportSettings(config.ImportSettings, mapping);

            // Only a manager with a positive Id is saved, and otherwise the list is empty.
            config.SyncManagers = SelectedSyncManager != null && SelectedSyncManager.Id > 0
                ? new[] { SelectedSyncManager.Id }
                : Array.Empty<int>();
            return config;
        }

        /// <summary>
        /// Copies the connection fields, CurrentPlatform, the current table source and the
        /// converted mapping into the given settings, and throws if those settings are null. With
        /// no selected action, UnmatchedTaskAction defaults to NoAction.
        /// </summary>
        protected void FillJsonFormImportSettings(JsonFormImportSettings jsonSettings, ExternalSourceMapping[] fieldMappings)
        {
            if (jsonSettings == null)
                throw new ArgumentNullException(nameof(jsonSettings));

            jsonSettings.ServerName = ServerName;
            jsonSettings.DatabaseName = DatabaseName;
            jsonSettings.UserLogin = UserLogin;
            jsonSettings.UserPassword = UserPassword;
            jsonSettings.PratformBitness = CurrentPlatform;
            jsonSettings.TableSource = _tableSourceSettings;
            jsonSettings.FieldMapping = JsonSettings.CreateJsonSqlDbMapping(fieldMappings);
            jsonSettings.UnmatchedTaskAction = UnmatchedTaskSelectedAction?.TaskAction ?? TaskAction.NoAction;
        }

        #endregion

        /// <summary>
        /// Loads an existing import and throws when the saved integration type doesn't match
        /// FormIntegrationType. The abstract members called here run their overrides before the
        /// derived constructor body has run.
        /// </summary>
        protected FormSQLImportViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            TestConnectionCommand = new TestExporterConnectionAsyncCommand(this);
            ImportSettings = config.GetSettings()?.GetImportSettings();
            if (ImportSettings?.IntegrationType != FormIntegrationType)
                throw new Exception("Invalid config");

            AvailableManagers = ViewModelHelper.BuildPersonList(Parent.GetPersons());

            var formSQLImportSettings = FormImportSettings;
            // Only a saved table source seeds the table list. A saved query starts with an empty
            // list and query mode.
            var tableSources = formSQLImportSettings?.TableSource?.Type == DataSourceObjectType.Table
                ? new[] { new TableSourceViewModel.TableInfo(FormImportSettings.TableSource.Name, FormImportSettings.TableSource.SqlName) }
                : Array.Empty<TableSourceViewModel.TableInfo>();
            TableSource = new TableSourceViewModel(
                tableSources,
                SelectTableCommandHandlerAsync,
                EditSqlCommandHandlerAsync,
                null);
            TableSource.IsTableSource = FormImportSettings?.TableSource?.Type == DataSourceObjectType.Table;
            TableSource.IsQuerySource = !TableSource.IsTableSource;
            PrimaryKeyField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text);
            FieldMapping = new ImportFieldMappingViewModel();
            // ApplySettings calls into TableSource, PrimaryKeyField and FieldMapping, so those
            // must be created first.
            ApplySettings();
            InitConnectionStatus();

            ConnectionTester = new ConnectionTester<ConnectionDiscoverResult>(TestConnectionAction, DefaultTestConnectionTimeout);
            _queryExecutor = new ConnectionTester<QueryInfoResult>(GetQueryInfoResultAsync, LongQueryExecutionTimeout);
        }

        /// <summary>
        /// Creates a new import with empty ImportSettings, a generated name, the default period and
        /// table mode. CurrentPlatform stays null, so a test connection is needed before editing
        /// SQL or saving.
        /// </summary>
        protected FormSQLImportViewModel(FormViewModel parent) : base(parent)
        {
            TestConnectionCommand = new TestExporterConnectionAsyncCommand(this);
            ImportSettings = new ImportSettings();
            AvailableManagers = ViewModelHelper.BuildPersonList(Parent.GetPersons());
            ImportName = GetName(ImportNameTitle);
            // Assigned to the backing field rather than through the property.
            _schedulePeriod = DefaultSchedulePeriodInMinutes;
            TableSource = new TableSourceViewModel(Array.Empty<TableSourceViewModel.TableInfo>(),
                SelectTableCommandHandlerAsync, EditSqlCommandHandlerAsync, null)
            { IsTableSource = true, IsQuerySource = false };
            PrimaryKeyField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text);
            FieldMapping = new ImportFieldMappingViewModel();
            // A new import has no saved source, so the mapping starts with no source columns.
            InitMapping();
            InitConnectionStatus();

            ConnectionTester = new ConnectionTester<ConnectionDiscoverResult>(TestConnectionAction, DefaultTestConnectionTimeout);
            _queryExecutor = new ConnectionTester<QueryInfoResult>(GetQueryInfoResultAsync, LongQueryExecutionTimeout);
        }

        protected abstract IntegrationType FormIntegrationType { get; }

        protected abstract JsonIntegrationType JsonIntegrationType { get; }

        protected abstract FormSQLImportSettings FormImportSettings { get; }

        protected abstract string ImportNameTitle { get; }

        protected abstract OdbcDriver ConnectionOdbcDriver { get; }

        /// <summary>
        /// Reloads all editable state from the saved settings, and the constructor and CleanTemp
        /// both call it. Missing strings become empty strings.
        /// </summary>
        protected override void ApplySettings()
        {
            ServerName = FormImportSettings?.ServerName ?? string.Empty;
            DatabaseName = FormImportSettings?.DatabaseName ?? string.Empty;
            UserLogin = FormImportSettings?.UserLogin ?? string.Empty;
            UserPassword = FormImportSettings?.UserPassword ?? string.Empty;
            CurrentPlatform = FormImportSettings?.PratformBitness;

            _tableSourceSettings = BuildJsonTableSourceSettings(FormImportSettings?.TableSource);
            if (FormImportSettings?.TableSource?.Type == DataSourceObjectType.Table)
                TableSource.SetMappedTable(FormImportSettings.TableSource.SqlName);

            // Finds the primary key by taking the first PkFields column and looking up the saved
            // mapping entry with that TableField to get its field id.
            PrimaryKeyField.SetFieldMapping(ImportSettings.PkFields?.Any() == true
                ? FormImportSettings?.FieldMapping?.FirstOrDefault(m => m.TableField == ImportSettings.PkFields.First())?.FieldId
                : null);

            UnmatchedTaskSelectedAction = SetUnmatchedTaskAction(FormImportSettings?.UnmatchedTaskAction);

            // Gives text such as "From srv/db/Orders", with any missing part left empty between
            // the slashes.
            SyncItemConnectionText = "From " + FormImportSettings?.ServerName + "/" + FormImportSettings?.DatabaseName + "/" + FormImportSettings?.TableSource?.Name;

            // A null SyncManagers gives null here and an empty array gives 0, while BuildConfig
            // saves only positive Ids.
            var managerId = ImportSettings.SyncManagers?.FirstOrDefault();
            SelectedSyncManager = AvailableManagers.FirstOrDefault(m => m.Id == managerId);

            SchedulePeriod = ImportSettings.ScheduledPeriod ?? DefaultSchedulePeriodInMinutes;

            // The mapping is rebuilt from the restored source. The name is overwritten only for
            // existing imports, so a new import keeps its generated name.
            InitMapping();
            if (!IsNew)
                ImportName = ImportSettings.Name;
            DescriptionName = ImportName;
        }

        protected virtual void InitMapping()
        {
            // Makes one source field per column, labelled "#index: name". For example, columns
            // ["Id", ""] give "#1: Id" and "#2: column". With no source or no columns the list is
            // empty, and the saved mapping is still passed in.
            var fields = new List<ExtSourceField>();
            if (_tableSourceSettings?.ColumnNames != null)
                fields.AddRange(_tableSourceSettings.ColumnNames
                    .Select((n, i) => new ExtSourceField("", n, $"#{i + 1}: {(!string.IsNullOrWhiteSpace(n) ? n : "column")}")));

            FieldMapping.SetFieldsMapping(Parent.Model?.Fields, fields.ToArray(), FormImportSettings?.FieldMapping);
        }

        protected virtual void InitConnectionStatus()
        {
            SetConnectionStatus(false);
        }

        protected abstract string BuildConnectionString();

        protected abstract string BuildAllTablesQuery();

        protected abstract void FillConfigImportSettings(JsonImportSettings importSettings, ExternalSourceMapping[] fieldMappings);

        private JsonTableSourceSettings BuildJsonTableSourceSettings(TableSourceSettings settings)
        {
            return settings != null
                ? new JsonTableSourceSettings
                    {
                        Type = settings.Type,
                        Name = settings.Name,
                        SqlTableName = settings.SqlName,
                        QueryText = settings.QueryText,
                        ColumnNames = settings.ColumnNames
                    }
                : null;
        }

        protected abstract string BuildTableQuery(string tableName, string[] fieldNames = null, int? limit = null);

        protected override bool IsExport { get => false; }

        public override void CleanTemp()
        {
            // Cancels any pending test and reloads the saved settings before the base cleanup,
            // which drops unsaved edits.
            CancelTestConnection();
            ApplySettings();

            base.CleanTemp();
        }

        public override string CustomRunText
        {
            get => "Custom run";
        }

        #region Commands

        private async Task SelectTableCommandHandlerAsync()
        {
            // The column probe uses the SQL name with a one-row limit. The saved QueryText is
            // built from the SQL name with the columns found and no limit.
            var columnNames = await GetColumnNamesForQueryAsync(BuildTableQuery(TableSource.SelectedTable?.SqlName, limit: ColumnQueryRowLimit));
            var resultSettings = new JsonTableSourceSettings()
            {
                Type = DataSourceObjectType.Table,
                Name = TableSource.SelectedTable?.Name,
                SqlTableName = TableSource.SelectedTable?.SqlName,
                QueryText = BuildTableQuery(TableSource.SelectedTable?.SqlName, columnNames),
                ColumnNames = columnNames
            };
            _tableSourceSettings = resultSettings;

            InitMapping();
        }

        /// <summary>
        /// The callback replaces _tableSourceSettings with the query source that comes back from
        /// the dialog.
        /// </summary>
        private Task EditSqlCommandHandlerAsync()
        {
            return ShowChangeSQLDialogAsync(SyncText.Db_EditLookupSqlTitle, _tableSourceSettings,
                settings => _tableSourceSettings = settings);
        }

        private async Task ShowChangeSQLDialogAsync(string title, JsonTableSourceSettings settings,
            Action<JsonTableSourceSettings> action)
        {
            // Returns without opening a dialog unless CurrentPlatform is set.
            if (!ValidateCurrentPlatformBeforeLookupSql()) return;

            var dataContext = new ChangeSQLViewModel()
            {
                Title = title,
                SqlQuery = settings?.QueryText,
                NoResultRowsError = string.Empty,
                NoResultRowsErrorVisible = false,
                MultipleResultRowsError = string.Empty,
                MultipleResultRowsErrorVisible = false,
                CommentVisible = false
            };
            var win = new ChangeSqlWindow() { DataContext = dataContext };

            // Closing the dialog without OK leaves the source unchanged. After OK, the source
            // becomes a query even if it was a table before.
            if (win.ShowDialog() == true)
            {
                // Has to be stored before GetColumnNamesAsync, because the executor's
                // GetQueryInfoResultAsync reads this field.
                _queryText = dataContext.SqlQuery;
                var columnNames = await GetColumnNamesAsync();
                var resultSettings = new JsonTableSourceSettings()
                {
                    Type = DataSourceObjectType.Query,
                    Name = "custom query",
                    SqlTableName = null,
                    QueryText = dataContext.SqlQuery,
                    ColumnNames = columnNames
                };
                // Applied before InitMapping so that the mapping is built from the new columns.
                action(resultSettings);
                InitMapping();
            }
        }

        /// <summary>
        /// Makes a single call with no polling. A service error message takes precedence over
        /// missing columns, and a blank query, an error or a lack of columns all return an empty
        /// array.
        /// </summary>
        private async Task<string[]> GetColumnNamesForQueryAsync(string query)
        {
            if (!string.IsNullOrWhiteSpace(query))
            {
                var queryInfo = await AsyncServiceClient.GetQueryInfoAsync(ConnectionOdbcDriver, BuildConnectionString(),
                    DataConnectionHelper.BuildQueryWithLimit(ConnectionOdbcDriver, query, ColumnQueryRowLimit), CurrentPlatform ?? PlatformBitness.Unknown, 30);
                if (queryInfo?.ErrorMessage != null)
                    MessageBox.Show(queryInfo.ErrorMessage, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                else if (queryInfo?.Columns == null)
                    MessageBox.Show(SyncText.Db_NoColumnsInQuery, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                else
                {
                    return queryInfo.Columns;
                }
            }

            return Array.Empty<string>();
        }

        private void PreviewTableCommandHandler(EventArgs e)
        {
            // Does nothing until a source exists. Otherwise it previews the stored QueryText with
            // the current connection string and platform.
            if (_tableSourceSettings == null)
                return;
            var dataContext = new PreviewViewModel();
            dataContext.ConnectionViewModel = new ConnectionWizardViewModel(BuildConnectionString(), ConnectionStatus, false, null, dataContext, false);
            dataContext.Platform = CurrentPlatform;
            dataContext.Query = _tableSourceSettings.QueryText;
            // The preview query runs before the window opens.
            dataContext.ShowPreview.Execute(null);
            var win = new PreviewTableWindow() { DataContext = dataContext };
            win.ShowDialog();
        }

        private TaskActionDescription SetUnmatchedTaskAction(TaskAction? action)
        {
            // A null saved action leaves the selection empty.
            return action != null
                ? UnmatchedTaskActions.FirstOrDefault(x => x.TaskAction == action)
                : null;
        }

        #endregion
    }
}
