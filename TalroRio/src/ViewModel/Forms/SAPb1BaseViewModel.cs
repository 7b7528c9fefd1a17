/*
 * Gives SAP Business One form integrations their shared behaviour: the editable connection
 * settings, a connection test with a 30-second timeout and its online/offline status text, and the
 * step, schedule and error-action properties. The tester's delegate reads SAPB1Settings each time
 * a test runs, so a subclass must assign it through InitDefaultSAPB1Settings or ApplySAPB1Settings
 * before a test can succeed. Helpers bind field mappings against the subclass's ExternalFields and
 * copy the shared values into a JSON configuration. Through the interface, TestConnectionAsync
 * runs the test and shows any error in a message box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using TalroRio.Commands;
using TalroRio.ViewModel.Primitives;
using TalroRio.ViewModel.Primitives.ConnectionTesting;
using TalroRio.Models;
using TalraVan.Models.Settings;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;

using TalraVan.Logging;
using TalraVan.Resources;

namespace TalroRio.ViewModel.Forms
{
    internal abstract class SAPB1BaseViewModel : UIConfigImportExportViewModel, ITestExporterConnectionModel
    {
        #region props
        private bool _connectionStatus;
        private string _connectionDescription;

        private readonly ConnectionTester<TestConnectionResult> _connectionTester;
        private SAPB1SettingsViewModel _sapB1Settings;
		/// <summary>
		/// Every test gets this timeout; once it is exceeded, the cancelled result turns into an
		/// error in TestSAPB1ConnectionAsync.
		/// </summary>
		private static readonly TimeSpan TestConnectionTimeout = TimeSpan.FromSeconds(30);
        #endregion

        #region abstract members
        protected abstract ExtSourceField[] ExternalFields { get; }
        #endregion
        #region constructor
        public SAPB1BaseViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            TestConnectionCommand = new TestExporterConnectionAsyncCommand(this) { IsEnabled = true };
            // The lambda reads SAPB1Settings when the test starts, not when the view model is
            // built, so later edits to the settings are tested.
            _connectionTester = new ConnectionTester<TestConnectionResult>(ct => AsyncServiceClient.TestSAPB1ConnectionAsync(SAPB1Settings.ToSAPB1ConnectionSettings(), ct), TestConnectionTimeout);
        }
        public SAPB1BaseViewModel(FormViewModel parent) : base(parent)
        {
            TestConnectionCommand = new TestExporterConnectionAsyncCommand(this) { IsEnabled = true };
            _connectionTester = new ConnectionTester<TestConnectionResult>(ct => AsyncServiceClient.TestSAPB1ConnectionAsync(SAPB1Settings.ToSAPB1ConnectionSettings(), ct), TestConnectionTimeout);
        }
        #endregion
        #region SAPB1 Settings region
        public SAPB1SettingsViewModel SAPB1Settings
        {
            get => _sapB1Settings;
            set => this.ChangePropertyValue(ref _sapB1Settings, value);
        }

        /// <summary>
        /// A new item starts with a blank server, company, login and password, app version B1UP10_0
        /// and a 64-bit platform.
        /// </summary>
        protected void InitDefaultSAPB1Settings()
        {
            var settings = new SAPB1SettingsViewModel
            {
                Server = string.Empty,
                CompanyDB = string.Empty,
                UserLogin = string.Empty,
                UserPassword = string.Empty
            };
            settings.SetServerType(null, true);
            settings.SetAppInfo(SAPb1AppVesion.B1UP10_0, Connector.Client.PlatformBitness.x86_64, true);
            SAPB1Settings = settings;
        }

        /// <summary>
        /// A null settings object still yields a usable view model: all text fields are null, the
        /// version is UnknownVersion and the platform is 64-bit.
        /// </summary>
        protected void ApplySAPB1Settings(SAPB1ConnectionSettings settings)
        {
            var result = new SAPB1SettingsViewModel
            {
                Server = settings?.Server,
                CompanyDB = settings?.CompanyDB,
                UserLogin = settings?.UserLogin,
                UserPassword = settings?.UserPassword
            };
            result.SetServerType(settings?.ServerType, false);
            result.SetAppInfo(settings?.AppVersion ?? SAPb1AppVesion.UnknownVersion,
                            settings?.PlatformBitness ?? Connector.Client.PlatformBitness.x86_64, false);

            SAPB1Settings = result;
        }

        public bool ConnectionStatus
        {
            get => _connectionStatus;
            set => this.ChangePropertyValue(ref _connectionStatus, value);
        }

        public string ConnectionDescription
        {
            get => _connectionDescription;
            set => this.ChangePropertyValue(ref _connectionDescription, value);
        }

        /// <summary>
        /// When online with no server text given, the description shows the word "server".
        /// </summary>
        protected void SetConnectionStatus(bool isOnline, string server = null)
        {
            ConnectionStatus = isOnline;
            ConnectionDescription =
                isOnline ? string.Format(SyncText.ConnectedTo, server ?? "server") : SyncText.Connection_Offline;
        }

        public TestExporterConnectionAsyncCommand TestConnectionCommand { get; }
        
        /// <summary>
        /// The status is reset to offline first, so a failed, timed-out or cancelled test always
        /// leaves it offline. Every exception is caught and logged here and never reaches the
        /// caller.
        /// </summary>
        protected async Task TestSAPB1ConnectionAsync(bool showMessage)
        {
            try
            {
                SetConnectionStatus(false, null);

                var result = await _connectionTester.TestConnectionAsync();
                // A cancel made by the user returns quietly. A cancel caused by the timeout
                // throws, so it is reported like any other failure.
                if (result.IsCancelled)
                {
                    result.ThrowIfTimeoutExceeded();
                    return;
                }

                result.ThrowIfResultIsNull();

                // The settings are read again after the await, so the status text shows the values
                // in place when the test finished, for example "(srv1/SBODemo/manager)".
                var connectionSettings = SAPB1Settings.ToSAPB1ConnectionSettings();

                var isConnected = result.Result.Code == TestConnectionResultCode.Ok;
                SetConnectionStatus(isConnected,
                        "(" + connectionSettings.Server + "/" + connectionSettings.CompanyDB + "/" +
                        connectionSettings.UserLogin + ")");

                // A non-Ok result has already set the status to offline; the exception only
                // carries the SAP error text to the message box and the log.
                if (!isConnected)
                    throw new Exception(result.Result.BuildSAPB1ErrorMessage());
            }
            catch (Exception e)
            {
                if (showMessage)
                    MessageBox.Show(e.Message, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                Logger.Error(e);
            }
        }

        protected void CancelTestConnection()
        {
            _connectionTester.Cancel();
        }
        #endregion

        #region overrides
        public override bool DropDownButtonVisible => false;
        #endregion

        /// <summary>
        /// A null error list from Validate means the settings passed; otherwise every message is
        /// shown, one per line, and the check fails.
        /// </summary>
        public bool ValidateConnectionSettings()
        {
            var errors = SAPB1Settings.Validate();
            if (errors != null)
            {
                MessageBox.Show(string.Join(Environment.NewLine, errors), SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        public ObservableCollection<StepNameItem> StepNames { get; protected set; }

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

        private ErrorActionViewModel _errorAction;
        public ErrorActionViewModel ErrorAction
        {
            get => _errorAction;
            set => this.ChangePropertyValue(ref _errorAction, value);
        }

        /// <summary>
        /// The export overload passes extra flags that the import overload does not. Both bind the
        /// form fields against the subclass's ExternalFields and the stored SAP mapping.
        /// </summary>
        protected void SetFieldsMapping(ExportFieldMappingViewModel fieldMapping, List<FieldMetaData> formFields,
            BaseSettings settings)
        {
            fieldMapping.SetFieldsMapping(formFields, ExternalFields, settings.SAPB1Mapping, false, true);
        }

        protected void SetFieldsMapping(ImportFieldMappingViewModel fieldMapping, List<FieldMetaData> formFields,
            BaseSettings settings)
        {
            fieldMapping.SetFieldsMapping(formFields, ExternalFields, settings.SAPB1Mapping);
        }

        /// <summary>
        /// Parent may be null here; the mapping is built from the form fields of Parent's model and
        /// the subclass's ExternalFields.
        /// </summary>
        protected ExternalSourceMapping[] BuildDefaultMappingBasedOnCode()
        {
            return BaseSettings.BuildMappingForFormFields(Parent?.Model, ExternalFields);
        }

        /// <summary>
        /// Writes the values that every SAP configuration shares into the JSON object. The caller
        /// supplies the mapping, because only the subclass knows which mapping control it uses.
        /// </summary>
        protected void InitBaseSAPB1Settings(JsonBaseSettings config, ExternalSourceMapping[] mapping)
        {
            config.StepNo = SelectedStepName?.Id;
            config.ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id;
            config.ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id;
            config.SAPB1Settings = JsonSettings.CreateJsonSAPB1Settings(SAPB1Settings?.ToSAPB1ConnectionSettings());
            config.SAPB1Mapping = JsonSettings.CreateJsonSAPB1Mapping(mapping);
        }

        #region Interface properties and methods

        public Task TestConnectionAsync()
        {
            return TestSAPB1ConnectionAsync(true);
        }

        #endregion
    }
}
