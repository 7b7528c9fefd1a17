/*
 * A view model for a voucher export task to an SL server. It edits the connection, the approval
 * step that triggers export, the schedule, auto-close, error handling, the integer field that
 * receives the result transaction ID, and the field mapping. One constructor loads a saved
 * SyncConfig and the other builds defaults for a new task, and both create the same child view
 * models before filling them. ApplySettings copies the stored ExportSettings into those children,
 * BuildConfig reads them back into a JsonSettings, and ValidateBeforeSave gates saving. A
 * connection test runs through a ConnectionTester, updates the online status and loads the company
 * list on success.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows;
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
    [Description("pack://application:,,,/Images/dynamics-sl.png", "Dynamics SL: Export Voucher")]
    class SLVoucherExportViewModel : UIConfigImportExportViewModel, ITestExporterConnectionModel
    {
        /// <summary>
        /// This is the time limit handed to ConnectionTester for each test run.
        /// </summary>
        private static readonly TimeSpan TestConnectionTimeout = TimeSpan.FromSeconds(30);

        private readonly ConnectionTester<TestSLConnectionResult> _connectionTester;

        #region export settings

        private DynSLSettingsViewModel _slSettigs;
        public DynSLSettingsViewModel SLSettings
        {
            get => _slSettigs;
            set => this.ChangePropertyValue(ref _slSettigs, value);
        }

        public ObservableCollection<StepNameItem> StepNames { get; protected set; }

        private FieldSelectorViewModel _resultTxnID;
        public FieldSelectorViewModel ResultTxnID
        {
            get => _resultTxnID;
            set => this.ChangePropertyValue(ref _resultTxnID, value);
        }
        private StepNameItem _selectedStepName;
        public StepNameItem SelectedStepName
        {
            get => _selectedStepName;
            set => this.ChangePropertyValue(ref _selectedStepName, value);
        }

        private RunScheduleViewModel _runSchedule;
        public RunScheduleViewModel RunSchedule
        {
            get => _runSchedule;
            set => this.ChangePropertyValue(ref _runSchedule, value);
        }

        private AutoCloseTaskViewModel _autoCloseTask;
        public AutoCloseTaskViewModel AutoCloseTask
        {
            get => _autoCloseTask;
            set => this.ChangePropertyValue(ref _autoCloseTask, value);
        }

        private ErrorActionViewModel _errorAction;
        public ErrorActionViewModel ErrorAction
        {
            get => _errorAction;
            set => this.ChangePropertyValue(ref _errorAction, value);
        }

        private ExportFieldMappingViewModel _fieldMapping;
        public ExportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => this.ChangePropertyValue(ref _fieldMapping, value);
        }
        #endregion

        /// <summary>
        /// Opens an existing task. Its settings must be of the voucher mapping integration type, or
        /// construction throws, and that includes a config with no settings at all.
        /// </summary>
        public SLVoucherExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            TestConnectionCommand = new Commands.TestExporterConnectionAsyncCommand(this) { IsEnabled = true };

            ExportSettings = config.GetSettings()?.GetExportSettings();
            if (ExportSettings?.IntegrationType != IntegrationType.TaskVoucherMapping)
                throw new Exception("invalid config");

            SLSettings = new DynSLSettingsViewModel();
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);

            RunSchedule = new RunScheduleViewModel();

            AutoCloseTask = new AutoCloseTaskViewModel();

            // Only integer form fields are offered as targets for the returned transaction ID.
            ResultTxnID = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Integer, null);

            // The -1 passed here is only a placeholder person, because ApplySettings below selects
            // the saved approval person.
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);

            FieldMapping = new ExportFieldMappingViewModel();

            // This runs only after every child view model exists, since ApplySettings writes into
            // all of them and also calls InitMapping.
            ApplySettings();
            SetConnectionStatus(false, null);

            // The delegate reads SLSettings each time a test starts, so a test uses what the user
            // has entered by then, not the values present at construction.
            _connectionTester = new ConnectionTester<TestSLConnectionResult>
            (
                ct => AsyncServiceClient.TestSLConnectionAsync(SLSettings.ToDynSLConnectionConfig(), ct),
                TestConnectionTimeout
            );
        }


        /// <summary>
        /// Creates a new task with defaults: Windows authentication, the last approval step, the
        /// current user as error approval person, and a mapping built from the form model against
        /// the voucher field list. ApplySettings is not called here, so InitMapping is called
        /// directly.
        /// </summary>
        public SLVoucherExportViewModel(FormViewModel parent) : base(parent)
        {
            TestConnectionCommand = new Commands.TestExporterConnectionAsyncCommand(this) { IsEnabled = true };

            ExportSettings = new ExportSettings { Name = GetName("Dynamics SL Export Voucher") };

            var userID = Parent.User?.Id;

            SLSettings = new DynSLSettingsViewModel();
            SLSettings.ApplySettings(new DynSLConnectionSettings { AuthType = DynSLServerAuthType.Windows });
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            RunSchedule = new RunScheduleViewModel();

            AutoCloseTask = new AutoCloseTaskViewModel();

            ResultTxnID = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Integer, null);

            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userID, false);

            FieldMapping = new ExportFieldMappingViewModel();

            // This must be set before InitMapping, which reads ExportSettings.FieldsMapping.
            ExportSettings.FieldsMapping = BaseSettings.BuildMappingForFormFields(Parent?.Model, SLFields.Voucher_Fields);

            InitMapping(ExportSettings);

            SetConnectionStatus(false, null);

            _connectionTester = new ConnectionTester<TestSLConnectionResult>(
                ct => AsyncServiceClient.TestSLConnectionAsync(SLSettings.ToDynSLConnectionConfig(), ct),
                TestConnectionTimeout);
        }

        /// <summary>
        /// Resets every child view model to the stored ExportSettings, and CleanTemp relies on this
        /// to discard unsaved edits. The connection text uses the server and system database just
        /// applied, for example "To srv/SYS".
        /// </summary>
        protected override void ApplySettings()
        {
            SLSettings.ApplySettings(ExportSettings.SLSettings);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            AutoCloseTask.IsAutoCloseTask = ExportSettings.CloseAfterExport;
            ResultTxnID.SetFieldMapping(ExportSettings.ResultTxnIDFieldId);
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);

            SyncItemConnectionText = string.Format("To {0}/{1}", SLSettings.Server, SLSettings.SystemDatabase);
            InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);

            InitMapping(ExportSettings);
        }

        private void InitMapping(ExportSettings settings)
        {
            FieldMapping.SetFieldsMapping(Parent.Model?.Fields, SLFields.Voucher_Fields,
                settings.FieldsMapping, true, true);
        }

        /// <summary>
        /// Checks run in order and stop at the first failure. The connection check shows its own
        /// message box and, unlike the test button, also requires the company. A null ErrorAction
        /// or FieldMapping counts as invalid, because null != true.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!ValidateConnectionSettings(true))
                return false;

            if (!ValidateApprovalStep(SelectedStepName))
                return false;

            if (ErrorAction?.ValidateApprovalPerson() != true)
                return false;

            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) != true)
                return false;

            if (FieldMapping?.Validate() != true)
                return false;
            return true;
        }

        /// <summary>
        /// Captures the current UI state into the serialised settings, storing steps and persons by
        /// Id. UpdateSchedule then adds the schedule from RunSchedule.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var config = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.TaskVoucherMapping,
                Name = ExportSettings.Name,
                ExportSettings = new JsonExportSettings
                {
                    StepNo = SelectedStepName?.Id,
                    ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                    ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                    FieldsMapping = JsonSettings.CreateFieldsMapping(FieldMapping.GetMapping()),
                    CloseAfterExport = AutoCloseTask.IsAutoCloseTask,
                    ResultTxnIDFieldId = ResultTxnID.GetMappedField(),
                    SLSettings = SLSettings.ToDynSLConnectionConfig()                 
                }
            };

            UpdateSchedule(config.ExportSettings, RunSchedule);

            return config;
        }

        protected override bool IsExport => true;

        public override string CustomRunText => null;

        public override void CleanTemp()
        {
            // Cancelling first stops a pending test before the settings are reset from storage.
            CancelTestConnection();
            ApplySettings();
            base.CleanTemp();
        }

        public override bool DropDownButtonVisible => false;

        private bool _connectionStatus;
        public bool ConnectionStatus
        {
            get => _connectionStatus;
            set => this.ChangePropertyValue(ref _connectionStatus, value);
        }

        private string _connectionDescription;
        public string ConnectionDescription
        {
            get => _connectionDescription;
            set => this.ChangePropertyValue(ref _connectionDescription, value);
        }

        protected void SetConnectionStatus(bool isOnline, string server = null)
        {
            ConnectionStatus = isOnline;
            // For example, online with server "(srv/SYS)" formats SyncText.ConnectedTo with that
            // text, and a null server falls back to "server".
            ConnectionDescription = isOnline
                ? string.Format(SyncText.ConnectedTo, server ?? "server")
                : SyncText.Connection_Offline;
        }

        public Commands.TestExporterConnectionAsyncCommand TestConnectionCommand { get; }

        public Task TestConnectionAsync()
        {
            // Passing false means a missing company does not block the test; a successful test is
            // what loads the company list. A failed check returns a completed task without
            // testing.
            if (!ValidateConnectionSettings(false))
                return Task.CompletedTask; 
            return TestDynSLConnectionAsync(true);
        }

        private bool ValidateConnectionSettings(bool checkCompany)
        {
            // Validate returns null when the settings are valid and a list of messages otherwise.
            // A null SLSettings also yields null and so passes.
            var messages = SLSettings?.Validate(checkCompany);
            if (messages != null)
            {
                MessageBox.Show(string.Join(Environment.NewLine, messages),
                    SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        protected async Task TestDynSLConnectionAsync(bool showMessage)
        {
            try
            {
                // The connection is marked offline first, so any failure or cancellation below
                // leaves it offline.
                SetConnectionStatus(false, null);

                var result = await _connectionTester.TestConnectionAsync();
                // A cancelled run reaches the catch block only if ThrowIfTimeoutExceeded throws;
                // otherwise it returns quietly.
                if (result.IsCancelled)
                {
                    result.ThrowIfTimeoutExceeded();
                    return;
                }

                result.ThrowIfResultIsNull();

                var connectionSettings = SLSettings.ToDynSLConnectionConfig();

                var isConnected = result.Result.Code == TestConnectionResultCode.Ok;
                // Any code other than Ok counts as a failure.
                SetConnectionStatus(isConnected, $"({connectionSettings.Server}/{connectionSettings.SystemDatabase})");

                // A non-Ok result is turned into an exception so it takes the same path as
                // transport errors: it is shown when showMessage is set and always logged.
                if (isConnected)
                    SLSettings.SetCompanies(result.Result.Companies);
                else
                    throw new Exception(result.Result.BuildSLErrorMessage());
            }
            catch (Exception e)
            {
                if (showMessage)
                    MessageBox.Show(e.Message, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Stops a pending test; CleanTemp calls this.
        /// </summary>
        protected void CancelTestConnection() => _connectionTester.Cancel();
    }
}
