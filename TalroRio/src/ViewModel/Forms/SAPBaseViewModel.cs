/*
 * Shared base for SAP import and export forms. It holds the SAP connection settings and tests the
 * connection through a ConnectionTester with a 30 second timeout. Both constructors set up the
 * tester and the test command and start in the offline state. A derived form must fill
 * SAPSettings, through InitDefaultSAPSettings or ApplySAPSettings, before a test is run. The
 * tester's delegate reads SAPSettings each time a test starts, so a test always uses the current
 * values. The base also builds helper lists for hour pickers and approval person pickers.
 */
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.View;
using TalroRio.ViewModel.Primitives;
using TalroRio.ViewModel.Primitives.ConnectionTesting;
using TalraVan.DataContract;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace TalroRio.ViewModel.Forms
{
    abstract class SAPBaseViewModel : UIConfigImportExportViewModel, ITestExporterConnectionModel
    {
        private static readonly TimeSpan TestConnectionTimeout = TimeSpan.FromSeconds(30);

        private readonly ConnectionTester<TestConnectionResult> _connectionTester;
        protected const int DefaultRunHour = 16;
        protected const int DefaultRunHourAgain = 20;

        public SAPBaseViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            // The lambda reads SAPSettings when the test starts, not when the form is built, so
            // later edits are picked up.
            _connectionTester = new ConnectionTester<TestConnectionResult>(
                ct => AsyncServiceClient.TestSAPConnectionAsync(SAPSettings.ToSAPConnectionSettings(), ct),
                TestConnectionTimeout);

            SetConnectionStatus(false);
            TestConnectionCommand = new TestExporterConnectionAsyncCommand(this);
        }

        public SAPBaseViewModel(FormViewModel parent)
            : base(parent)
        {
            _connectionTester = new ConnectionTester<TestConnectionResult>(
                ct => AsyncServiceClient.TestSAPConnectionAsync(SAPSettings.ToSAPConnectionSettings(), ct),
                TestConnectionTimeout);

            SetConnectionStatus(false);
            TestConnectionCommand = new TestExporterConnectionAsyncCommand(this);
        }

        private SAPSettingsViewModel _sapSettings;
        public SAPSettingsViewModel SAPSettings
        {
            get { return _sapSettings; }
            set { this.ChangePropertyValue(ref _sapSettings, value); }
        }

        /// <summary>
        /// Values for a new connection. Every field except Server starts empty, and RequestLogging
        /// keeps its default.
        /// </summary>
        protected void InitDefaultSAPSettings()
        {
            SAPSettings = new SAPSettingsViewModel
            {
                Server = "localhost",
                ClientId = string.Empty,
                SystemId = string.Empty,
                UserLogin = string.Empty,
                UserPassword = string.Empty,
                CompanyCode = string.Empty,
                CostCenterId = string.Empty
            };
        }

        /// <summary>
        /// A null settings object still gives a SAPSettingsViewModel. Its text fields are null and
        /// RequestLogging is false.
        /// </summary>
        protected void ApplySAPSettings(SAPConnectionSettings settings)
        {
            SAPSettings = new SAPSettingsViewModel
            {
                Server = settings?.Server,
                ClientId = settings?.ClientId,
                SystemId = settings?.SystemId,
                UserLogin = settings?.UserLogin,
                UserPassword = settings?.UserPassword,
                CompanyCode = settings?.CompanyCode,
                CostCenterId = settings?.CostCenterId,
                RequestLogging = settings?.RequestLogging ?? false
            };
        }

        /// <summary>
        /// A test run by the user first checks only the basic fields. If that check fails, the
        /// errors are shown and no connection attempt is made.
        /// </summary>
        public Task TestConnectionAsync()
        {
            if (!ValidateFormFields(false))
                return Task.CompletedTask;

            return TestSAPConnectionAsync();
        }

        /// <summary>
        /// Errors from the tester and from a failed SAP response are all caught here. They are
        /// always logged and shown to the user only when showMessage is true.
        /// </summary>
        private async Task TestSAPConnectionAsync(bool showMessage = true)
        {
            try
            {
                var result = await _connectionTester.TestConnectionAsync();
                // A cancelled test leaves the connection status as it was. ThrowIfTimeoutExceeded
                // can turn a timeout into an error, which the catch below reports.
                if (result.IsCancelled)
                {
                    result.ThrowIfTimeoutExceeded();
                    return;
                }

                bool isConnected = result.Result.Code == TestConnectionResultCode.Success;

                SetConnectionStatus(isConnected);

                // A failed response has already set the status to offline. The exception only
                // carries the SAP error text to the catch block.
                if (!isConnected)
                {
                    var errorMessage = result.Result.BuildSAPErrorMessage();
                    throw new Exception(errorMessage);
                }
            }
            catch (Exception e)
            {
                if (showMessage)
                    MessageBoxShower.ShowError(null, e.Message);

                Logger.Error(e);
            }
        }

        /// <summary>
        /// Runs a silent test only when sync is on, so a background check never shows a message
        /// box.
        /// </summary>
        protected async Task TestSAPConnectionIfSyncEnabled()
        {
            if (IsSyncEnabled)
                await TestSAPConnectionAsync(false);
        }

        /// <summary>
        /// SAPSettings.Validate returns null when the fields pass. Any other result is joined into
        /// one message. With isFull false, only the fields needed for a connection test are passed
        /// as required.
        /// </summary>
        protected virtual bool ValidateFormFields(bool isFull)
        {
            string[] fieldErrors = SAPSettings?.Validate(isFull, isFull);
            if (fieldErrors != null)
            {
                MessageBoxShower.ShowError(string.Join(Environment.NewLine, fieldErrors), null);
                return false;
            }

            return true;
        }

        protected void CancelTestConnection()
        {
            _connectionTester.Cancel();
        }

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

        /// <summary>
        /// Keeps the status flag and its text in step. Every status change should go through here.
        /// </summary>
        protected void SetConnectionStatus(bool isOnline)
        {
            ConnectionStatus = isOnline;
            ConnectionDescription = isOnline ? SyncText.SAP_Connected : SyncText.SAP_Offline;
        }

        /// <summary>
        /// Gives 12 items with hours 0 to 11, for a 12-hour picker.
        /// </summary>
        protected ObservableCollection<Time12Item> BuildRunHours()
        {
            var collection = new ObservableCollection<Time12Item>();
            for (int i = 0; i < 12; i++)
            {
                collection.Add(new Time12Item { Hour = i });
            }

            return collection;
        }

        /// <summary>
        /// Lists people as "First Last" in name order and then adds a " * Nobody * " entry with Id
        /// -1. With null persons, the list holds only that entry.
        /// </summary>
        protected ObservableCollection<PersonItem> BuildApprovalPersons(IEnumerable<Person> persons)
        {
            var persCol = new ObservableCollection<PersonItem>();
            if (persons != null)
            {
                foreach (var p in persons.Select(a => new PersonItem { Id = a.Id, Name = a.FirstName + " " + a.LastName }).OrderBy(p => p.Name))
                {
                    persCol.Add(p);
                }
            }

            persCol.Add(new PersonItem { Id = -1, Name = " * Nobody * " });
            return persCol;
        }

        public TestExporterConnectionAsyncCommand TestConnectionCommand { get; }
    }
}
