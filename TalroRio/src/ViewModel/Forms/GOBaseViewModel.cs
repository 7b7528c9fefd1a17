/*
 * Holds the editable connection settings for a DorraRio API export and tests the connection with
 * them. ApplySettings copies the saved ExportSettings into bindable properties, and derived
 * classes finish the setup through InitMapping and ApplyControlSettings. ValidateBeforeSave runs
 * the server, step, error-action and mapping checks in order before a save. The test command calls
 * TestConnectionAsync, which validates first and then runs the shared ConnectionTester. The tester
 * takes a snapshot of the current fields and reports the result through ConnectionStatus and
 * ConnectionDescription. CleanTemp cancels any running test before it restores the saved values.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Humanizer;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.ViewModel.Primitives;
using TalroRio.ViewModel.Primitives.ConnectionTesting;
using TalraVan.DataContract;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// Shared editor base for exports to the DorraRio API; it holds the server, key and client
    /// fields and runs the connection test.
    /// </summary>
    internal abstract class GOBaseViewModel : UIConfigImportExportViewModel, ITestExporterConnectionModel
    {
        /// <summary>
        /// All instances share this limit, and each tester built in the constructors receives it.
        /// </summary>
        private static readonly TimeSpan TestConnectionTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Each instance owns one tester, so Cancel and TestConnectionAsync act on the same run.
        /// </summary>
        private readonly ConnectionTester<TestConnectionResult> _connectionTester;

        /// <summary>
        /// Called as the last step of ApplySettings, after the server fields, step, schedule, error
        /// action and control settings are set.
        /// </summary>
        protected abstract void InitMapping(ExportSettings settings);

        public GOBaseViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            // Both constructors create the same command and tester; only the base constructor
            // differs.
            TestConnectionCommand = new TestExporterConnectionAsyncCommand(this)
            {
                IsEnabled = true
            };
            _connectionTester = new ConnectionTester<TestConnectionResult>(
                GetDorraRioConnectionTestResultAsync,
                TestConnectionTimeout);
        }

        public GOBaseViewModel(FormViewModel parent)
            : base(parent)
        {
            TestConnectionCommand = new TestExporterConnectionAsyncCommand(this)
            {
                IsEnabled = true
            };
            _connectionTester = new ConnectionTester<TestConnectionResult>(
                GetDorraRioConnectionTestResultAsync,
                TestConnectionTimeout);
        }

        protected override void ApplySettings()
        {
            // A null GOSettings leaves all three server fields null, which ValidateServerSettings
            // later rejects.
            ServerUrl = ExportSettings.GOSettings?.ServerUrl;
            APIKey = ExportSettings.GOSettings?.APIKey;
            ClientID = ExportSettings.GOSettings?.ClientID;
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
            ApplyControlSettings(ExportSettings);
            // With no ClientID the text falls back to "To DorraRio API"; with ClientID "c1" it
            // reads "To c1".
            SyncItemConnectionText = $"To {ClientID ?? "DorraRio API"}";
            InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);
            InitMapping(ExportSettings);
        }

        /// <summary>
        /// Hook for derived classes; the base does nothing, and ApplySettings calls it before the
        /// sync texts and the mapping.
        /// </summary>
        protected virtual void ApplyControlSettings(ExportSettings settings)
        {
        }

        public string ServerUrl
        {
            get => _serverUrl;
            set => ChangePropertyValue(ref _serverUrl, value);
        }
        private string _serverUrl;

        public string APIKey
        {
            get => _apiKey;
            set => ChangePropertyValue(ref _apiKey, value);
        }
        private string _apiKey;

        public string ClientID
        {
            get => _clientID;
            set => ChangePropertyValue(ref _clientID, value);
        }
        private string _clientID;

        public ObservableCollection<StepNameItem> StepNames { get; protected set; }

        public StepNameItem SelectedStepName
        {
            get => _selectedStepName;
            set => ChangePropertyValue(ref _selectedStepName, value);
        }
        private StepNameItem _selectedStepName;

        public RunScheduleViewModel RunSchedule
        {
            get => _runSchedule;
            set => ChangePropertyValue(ref _runSchedule, value);
        }
        private RunScheduleViewModel _runSchedule;

        public AutoCloseTaskViewModel AutoCloseTask
        {
            get => _autoCloseTask;
            set => ChangePropertyValue(ref _autoCloseTask, value);
        }
        private AutoCloseTaskViewModel _autoCloseTask;

        public ErrorActionViewModel ErrorAction
        {
            get => _errorAction;
            set => ChangePropertyValue(ref _errorAction, value);
        }
        private ErrorActionViewModel _errorAction;

        public ExportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => ChangePropertyValue(ref _fieldMapping, value);
        }
        private ExportFieldMappingViewModel _fieldMapping;

        public override bool ValidateBeforeSave()
        {
            // Each check short-circuits, so at most one error box appears. A null ErrorAction or
            // FieldMapping makes the whole check fail, because a null result is not equal to true.
            return ValidateServerSettings()
                && ValidateApprovalStep(SelectedStepName)
                && ErrorAction?.ValidateApprovalPerson() == true
                && ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) == true
                && FieldMapping?.Validate() == true;
        }

        private bool ValidateServerSettings()
        {
            // The checks run in order URL, key, client ID and stop at the first one that is blank
            // or whitespace-only.
            if (string.IsNullOrWhiteSpace(ServerUrl))
            {
                MessageBox.Show(SyncText.ServerUrlEmpty, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }
            if (string.IsNullOrWhiteSpace(APIKey))
            {
                MessageBox.Show(SyncText.DorraRio_APIKeyEmpty, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }
            if (string.IsNullOrWhiteSpace(ClientID))
            {
                MessageBox.Show(SyncText.DorraRio_ClientIDEmpty, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }
            return true;
        }

        protected override bool IsExport => true;
        public override string CustomRunText => null;

        public override void CleanTemp()
        {
            // A running test is cancelled first so it cannot update the status after the saved
            // settings are restored.
            CancelTestConnection();
            // Restoring the saved settings throws away unsaved edits before the base cleanup runs.
            ApplySettings();
            base.CleanTemp();
        }

        public override bool DropDownButtonVisible => false;

        public bool ConnectionStatus
        {
            get => _connectionStatus;
            set => ChangePropertyValue(ref _connectionStatus, value);
        }
        private bool _connectionStatus;

        public string ConnectionDescription
        {
            get => _connectionDescription;
            set => ChangePropertyValue(ref _connectionDescription, value);
        }
        private string _connectionDescription;

        /// <summary>
        /// An offline status ignores server; an online status with no server formats the literal
        /// "server" into the text.
        /// </summary>
        protected void SetConnectionStatus(bool isOnline, string server = null)
        {
            ConnectionStatus = isOnline;
            ConnectionDescription = isOnline
                ? string.Format(SyncText.ConnectedTo, server ?? "server")
                : SyncText.Connection_Offline;
        }

        public TestExporterConnectionAsyncCommand TestConnectionCommand { get; }

        public Task TestConnectionAsync()
        {
            // If validation fails, the message box has already been shown and a completed task is
            // returned, so no request is sent.
            return ValidateServerSettings() ? TestDorraRioConnectionAsync(true) : Task.CompletedTask;
        }

        protected async Task TestDorraRioConnectionAsync(bool showMessage)
        {
            try
            {
                // The status is reset to offline first, so a stale online state never shows while
                // a test runs or after it fails.
                SetConnectionStatus(false);
                var result = await _connectionTester.TestConnectionAsync();

                // A cancelled result goes through ThrowIfTimeoutExceeded. If that does not throw,
                // the method returns quietly and the status stays offline.
                if (result.IsCancelled)
                {
                    result.ThrowIfTimeoutExceeded();
                    return;
                }

                result.ThrowIfResultIsNull();

                var isConnected = result.Result.Code == TestConnectionResultCode.Normal;

                // The server text is ClientID in parentheses, so ClientID "c1" gives "(c1)".
                SetConnectionStatus(isConnected, $"({ClientID})");

                // A non-normal code is turned into an exception, so it reaches the same catch
                // block as transport errors.
                if (!isConnected)
                    throw new Exception(result.Result.BuildDorraRioErrorMessage());
            }
            catch (Exception e)
            {
                // Background callers pass false to skip the dialog, but every failure is still
                // logged.
                if (showMessage)
                    MessageBox.Show(e.Message, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);

                Logger.Error(e);
            }
        }

        private Task<TestConnectionResult> GetDorraRioConnectionTestResultAsync(
            CancellationToken cancellationToken)
        {
            // The fields are copied when the tester makes the call, so edits made during a test do
            // not change that request.
            var connectionSettings = new DorraRioConnectionSettings
            {
                ServerUrl = ServerUrl,
                APIKey = APIKey,
                ClientID = ClientID
            };
            return AsyncServiceClient.TestDorraRioConnectionAsync(connectionSettings, cancellationToken);
        }

        protected void CancelTestConnection()
        {
            _connectionTester.Cancel();
        }
    }
}
