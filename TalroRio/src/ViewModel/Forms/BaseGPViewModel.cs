/*
 * Base view model for a sync form that exports to a GP server and database. It holds the
 * connection fields, the step, schedule and error-action choices, checks them before saving and
 * tests the connection asynchronously. Both constructors build the same connection tester.
 * ApplySettings copies saved BaseSettings into the properties, builds the summary texts and then
 * hands over to the derived class's InitFieldMapping. TestConnectionAsync checks the fields,
 * awaits the tester, updates ConnectionStatus and ConnectionDescription, and reports failures
 * through a message box or a callback and the log; CleanTemp cancels a pending test before the
 * base cleanup.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Connector;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.ViewModel.Primitives;
using TalroRio.ViewModel.Primitives.ConnectionTesting;

namespace TalroRio.ViewModel.Forms
{
    internal abstract class BaseGPViewModel : UIConfigImportExportViewModel, ITestExporterConnectionModel
    {
        private ExternalFieldsMappingListViewModel _fieldsMappingModel;
        /// <summary>
        /// The limit given to the connection tester for one test call.
        /// </summary>
        private static readonly TimeSpan TestConnectionTimeout = TimeSpan.FromSeconds(30);
        private readonly ConnectionTester<TestGPConnectionResult>
            _connectionTester;

        private string _gpServer;
        private string _gpDatabase;
        private bool _importOpenPOLinesOnly;
        private StepNameItem _selectedStepName;
        private string _batchNameTemplate;
        private RunScheduleViewModel _runSchedule;
        private ErrorActionViewModel _errorAction;
        private bool _connectionStatus;
        private string _connectionDescription;

        /// <summary>
        /// Constructor for an existing config: server, database and the selected step stay unset
        /// until ApplySettings runs, and ErrorAction gets -1 and false instead of the current
        /// user's id.
        /// </summary>
        public BaseGPViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            RunSchedule = new RunScheduleViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);
            TestConnectionCommand = new TestExporterConnectionAsyncCommand(this) { IsEnabled = true };
            // GPServer and GPDatabase are read when the lambda runs, not when it is created, so
            // each test uses the values currently in the form; the lambda's parameter is passed on
            // as the third argument.
            _connectionTester = new ConnectionTester<TestGPConnectionResult>(
                                                                             _ => AsyncServiceClient.TestGPConnectionAsync(GPServer, GPDatabase, _),
                                                                             TestConnectionTimeout);
        }

        /// <summary>
        /// Constructor for a new item: server defaults to "localhost", database to empty, the last
        /// step is preselected and the current user's id (null when there is no user) goes to the
        /// error action.
        /// </summary>
        public BaseGPViewModel(FormViewModel parent)
            : base(parent)
        {
            int? userId = Parent.User?.Id;
            GPServer = "localhost";
            GPDatabase = string.Empty;
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            RunSchedule = new RunScheduleViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId);
            TestConnectionCommand = new TestExporterConnectionAsyncCommand(this) { IsEnabled = true };
            _connectionTester = new ConnectionTester<TestGPConnectionResult>(
                                                                             _ => AsyncServiceClient.TestGPConnectionAsync(GPServer, GPDatabase, _),
                                                                             TestConnectionTimeout);
        }

        /// <summary>
        /// A missing GPSettings block gives null server and database and ImportOpenPOLinesOnly
        /// false.
        /// </summary>
        protected void ApplySettings(BaseSettings settings)
        {
            GPServer = settings?.GPSettings?.Server;
            GPDatabase = settings?.GPSettings?.DataBase;
            ImportOpenPOLinesOnly = settings?.GPSettings?.ImportOpenPOLinesOnly ?? false;
            // SelectedStepName becomes null when no step has the saved id.
            SelectedStepName = StepNames.FirstOrDefault(m => m.Id == settings.StepFieldValue);
            RunSchedule.SetScheduledTimes(settings.ScheduledTimes);
            ErrorAction.SelectErrorApprovalPerson(settings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(settings.ReturnStepOnError);
            // For example, database "Sales" on server "localhost" gives "To Sales on localhost".
            SyncItemConnectionText = string.Format("To {0} on {1}", GPDatabase, GPServer);
            InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);
            // Runs last, so the derived mapping setup sees every other property already applied.
            InitFieldMapping(settings);
        }

        public TestExporterConnectionAsyncCommand TestConnectionCommand { get; }

        public string GPServer
        {
            get => _gpServer;
            set => this.ChangePropertyValue(ref _gpServer, value, null, nameof(GPServer));
        }

        public string GPDatabase
        {
            get => _gpDatabase;
            set => this.ChangePropertyValue(ref _gpDatabase, value, null, nameof(GPDatabase));
        }

        public bool ImportOpenPOLinesOnly
        {
            get => _importOpenPOLinesOnly;
            set => this.ChangePropertyValue(ref _importOpenPOLinesOnly, value, null, nameof(ImportOpenPOLinesOnly));
        }

        public ObservableCollection<StepNameItem> StepNames { get; private set; }

        public StepNameItem SelectedStepName
        {
            get => _selectedStepName;
            set => this.ChangePropertyValue(ref _selectedStepName, value, null, nameof(SelectedStepName));
        }

        public string BatchNameTemplate
        {
            get => _batchNameTemplate;
            set => this.ChangePropertyValue(ref _batchNameTemplate, value, null, nameof(BatchNameTemplate));
        }

        public RunScheduleViewModel RunSchedule
        {
            get => _runSchedule;
            set => this.ChangePropertyValue(ref _runSchedule, value, null, nameof(RunSchedule));
        }

        public ErrorActionViewModel ErrorAction
        {
            get => _errorAction;
            set => this.ChangePropertyValue(ref _errorAction, value, null, nameof(ErrorAction));
        }

        public async Task TestConnectionAsync()
        {
            // ValidateFormFields has already shown its message box, so this returns without
            // testing.
            if (!ValidateFormFields()) return;

            // showMessage is true, so a failed test shows a message box.
            await TestGPConnectionAsync(GPServer, GPDatabase, true).ConfigureAwait(true);
        }

        public override void CleanTemp()
        {
            _connectionTester.Cancel();
            base.CleanTemp();
        }

        /// <summary>
        /// Whitespace-only values count as blank; both blank gives the combined server/database
        /// message, otherwise the message names the one blank field.
        /// </summary>
        private bool ValidateFormFields()
        {
            bool isValidServer = !string.IsNullOrWhiteSpace(GPServer);
            bool isValidDatabase = !string.IsNullOrWhiteSpace(GPDatabase);

            string messageText = null;
            if (!isValidServer && !isValidDatabase) messageText = SyncText.GP_FieldInvalidServerDatabase;
            else if (!isValidServer) messageText = SyncText.GP_FieldInvalidServer;
            else if (!isValidDatabase) messageText = SyncText.GP_FieldInvalidDatabase;

            if (messageText != null)
            {
                MessageBox.Show(messageText, SyncText.ErrorTitle,
                                MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure; a null ErrorAction fails because null
        /// is not equal to true.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!ValidateFormFields()) return false;
            if (!ValidateApprovalStep(SelectedStepName)) return false;
            if (ErrorAction?.ValidateApprovalPerson() != true) return false;
            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id) != true) return false;
            return true;
        }

        public ExternalFieldsMappingListViewModel FieldsMappingModel
        {
            get => _fieldsMappingModel;
            set => this.ChangePropertyValue(ref _fieldsMappingModel, value, null, nameof(FieldsMappingModel));
        }

        protected abstract void InitFieldMapping(BaseSettings settings);

        protected async Task TestGPConnectionAsync(string server, string database, bool showMessage, Action<string> showMessageAction = null)
        {
            try
            {
                var result = await _connectionTester.TestConnectionAsync();
                // A cancelled result only raises an error when the timeout was exceeded; any other
                // cancellation returns without changing the connection status.
                if (result.IsCancelled)
                {
                    result.ThrowIfTimeoutExceeded();
                    return;
                }
                result.ThrowIfResultIsNull();

                // Only the Success code counts as connected; the status is set before the throw,
                // so the form shows offline even while the error is reported.
                bool isConnected = result.Result.Code == TestGPConnectionResultCode.Success;
                SetConnectionStatus(isConnected);
                if (!isConnected) 
                    throw new Exception(result.Result.BuildGPErrorMessage());
            }
            catch (Exception e)
            {
                // A supplied showMessageAction replaces the message box; the error is logged in
                // every case.
                if (showMessage)
                {
                    if (showMessageAction != null) showMessageAction.Invoke(e.Message);
                    else MessageBox.Show(e.Message, SyncText.ErrorTitle,
                                         MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
                }

                Logger.Error(e);
            }
        }

        public bool ConnectionStatus
        {
            get => _connectionStatus;
            set => this.ChangePropertyValue(ref _connectionStatus, value, null, nameof(ConnectionStatus));
        }

        public string ConnectionDescription
        {
            get => _connectionDescription;
            set => this.ChangePropertyValue(ref _connectionDescription, value, null, nameof(ConnectionDescription));
        }

        /// <summary>
        /// Without a server argument the description is formatted with the word "server".
        /// </summary>
        protected void SetConnectionStatus(bool isOnline, string server = null)
        {
            ConnectionStatus = isOnline;
            ConnectionDescription = isOnline ? string.Format(SyncText.GP_ConnectedTo, server ?? "server") : SyncText.GP_Offline;
        }
    }
}
