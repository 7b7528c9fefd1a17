/*
 * Wraps a WCF sync-service channel so that UI calls to the service go through guard helpers
 * instead of throwing. Each public method forwards its arguments to the shared channel inside a
 * lambda. The helper catches exceptions, logs them unless told not to, fires ConnectionLost
 * through RaiseConnectionLost and hands back a fallback value. Calls that return SyncItems can
 * also treat a null result or Connected == false as a lost connection. Async wrappers move the
 * channel call onto the thread pool with Task.Run, and the cancellable ones let a
 * CancellationToken abandon the wait.
 */
using System;
using System.Threading.Tasks;
using TalraVan.Resources;
using TalraVan.Models;
using System.Windows;
using TalraVan.DataContract;
using System.ServiceModel;
using System.Threading;
using TalraVan.Logging;
using TalraVan.Models.Import;
using TalraVan.Utils;
using TalraVan.Odbc;

namespace TalroRio.Models
{
    public class ServiceClient
    {
        /// <summary>
        /// Only one of the two client fields is set, depending on which constructor ran, and the
        /// other stays null. CheckInnerChannelState relies on this to choose which client to
        /// inspect.
        /// </summary>
        private WcfServiceDuplexClient _wcfServiceDuplexClient;
        private WcfServiceClient _wcfServiceClient;
        /// <summary>
        /// Every call goes through this channel. Only the constructors assign it, so a faulted
        /// channel stays in use for the life of this object.
        /// </summary>
        private ISyncService _channel;

        /// <summary>
        /// Raised with a reason and a message when a guard helper sees an exception, an empty
        /// result or a disconnected response. Exceptions thrown by subscribers are swallowed in
        /// RaiseConnectionLost.
        /// </summary>
        public event Action<ConnectionLostReason, string> ConnectionLost;

        /// <summary>
        /// Duplex mode: callbackInstance hosts the object that receives service callbacks, and the
        /// channel comes from the duplex client built for the named endpoint.
        /// </summary>
        public ServiceClient(InstanceContext callbackInstance, string endpointName)
        {
            _wcfServiceDuplexClient = new WcfServiceDuplexClient(callbackInstance, endpointName);
            _channel = _wcfServiceDuplexClient.GetChannel();
        }
        /// <summary>
        /// Request-reply mode using the client's default configuration, with no callback object.
        /// </summary>
        public ServiceClient()
        {
            _wcfServiceClient = new WcfServiceClient();
            _channel = _wcfServiceClient.GetChannel();
        }

        /// <summary>
        /// Goes through CallWithCheckConnected. Besides exceptions, a null result raises
        /// EmptyResult, and a result with Connected false raises MultipleUIFound or WrongLogin.
        /// </summary>
        public SyncItems ChangeCatalogSyncSettings(Catalog settings)
        {
            return CallWithCheckConnected(() => _channel.ChangeCatalogSyncSettings(settings));
        }

        public SyncItems ChangeCatalogAutoSyncSettings(int catalogId, bool autoSync)
        {
            return CallWithCheckConnected(() => _channel.ChangeCatalogAutoSyncSettings(catalogId, autoSync));
        }
        /// <summary>
        /// Checks the reply in this order: null raises Error; a credentials error code raises
        /// WrongLogin with a message chosen by the code; otherwise Connected false goes to the
        /// response-based overload. Exceptions reach the generic CallWithCheckAsync, so the caller
        /// then gets null rather than a disconnected SyncItems.
        /// </summary>
        public Task<SyncItems> ChangeCredentialsAsync(string login, string key)
        {
            return CallWithCheckAsync(async () =>
            {
                var response = await Task.Run(() => _channel.ChangeCredentialsAsync(login, key));

                if (response == null)
                    return RaiseConnectionLost(ConnectionLostReason.Error);

                if (response.ChangeCredentialsError.HasValue)
                {
                    // Codes not handled below keep this generic text. For example,
                    // InvalidCredentials plus the server's error text becomes a message built by
                    // ErrorHelper, still reported under WrongLogin.
                    var message = SyncText.ConnectionLost;
                    switch (response.ChangeCredentialsError.Value)
                    {
                        case ChangeCredentialsErrorCode.EmptyCredentials:
                            message = SyncText.EmptyCredentials;
                            break;
                        case ChangeCredentialsErrorCode.ServerFailure:
                            message = ErrorHelper.BuildServerFailureErrorMessage(response.ChangeCredentialsErrorText);
                            break;
                        case ChangeCredentialsErrorCode.InvalidCredentials:
                            message = ErrorHelper.BuildInvalidCredentialsErrorMessage(response.ChangeCredentialsErrorText);
                            break;
                    }
                    return RaiseConnectionLost(ConnectionLostReason.WrongLogin, message);
                }
                return !response.Connected ? RaiseConnectionLost(response) : response;
            });
        }


        /// <summary>
        /// Checks the channel first, so a faulted channel raises ChannelFailed without attempting
        /// the call. After the call, null raises EmptyResult and a disconnected result goes to the
        /// response-based overload.
        /// </summary>
        public SyncItems GetItems()
        {
            return CallWithCheck(() =>
            {
                if (!CheckInnerChannelState())
                    return RaiseConnectionLost(ConnectionLostReason.ChannelFailed);

                var items = _channel.GetItems();

                if (items == null)
                    return RaiseConnectionLost(ConnectionLostReason.EmptyResult);

                return !items.Connected ? RaiseConnectionLost(items) : items;
            });
        }

        /// <summary>
        /// Only a null reply counts as lost here. A reply with Connected false is returned
        /// unchanged and raises no event.
        /// </summary>
        public SyncItems Logout()
        {
            return CallWithCheck(() => _channel.Logout() ?? RaiseConnectionLost(ConnectionLostReason.EmptyResult));
        }

        /// <summary>
        /// This and the other SyncItems one-liners bind to the non-generic CallWithCheck, because
        /// C# prefers it over the generic overload with T = SyncItems. An exception therefore
        /// yields a SyncItems with Connected false, not null.
        /// </summary>
        public SyncItems ChangeBackUp(string path, bool withFiles)
        {
            return CallWithCheck(() => _channel.ChangeBackUp(path, withFiles));
        }

        public SyncItems StartADIntegration(ADIntegrationInfo info, SyncOrgMembersParam syncUsers)
        {
            return CallWithCheck(() => _channel.StartADIntegration(info, syncUsers));
        }

        public SyncItems CancelADIntegration()
        {
            return CallWithCheck(() => _channel.CancelADIntegration());
        }

        public SyncItems StartADRolesIntegration(ADRolesIntegrationInfo info, SyncOrgRolesParam syncRoles)
        {
            return CallWithCheck(() => _channel.StartADRolesIntegration(info, syncRoles));
        }

        public SyncItems CancelADRolesIntegration()
        {
            return CallWithCheck(() => _channel.CancelADRolesIntegration());
        }

        /// <summary>
        /// Failures are logged. The returned task then completes with null rather than faulting.
        /// </summary>
        public Task<GetOrgMembersResult> GetOrgMembersAsync()
        {
            return CallWithCheckAsync(() => Task.Run(() => _channel.GetOrgMembersAsync()), skipLog: false);
        }

        public Task<GetOrgRolesResult> GetOrgRolesAsync()
        {
            return CallWithCheckAsync(() => Task.Run(() => _channel.GetOrgRolesAsync()), skipLog: false);
        }

        public SyncItems StartBackUp(string path, bool withFiles)
        {
            return CallWithCheck(() => _channel.StartBackUp(path, withFiles));
        }

        public SyncItems CancelBackup()
        {
            return CallWithCheck(() => _channel.CancelBackup());
        }

        /// <summary>
        /// RunWithCheck has no result, so a failure shows only as a log entry and a ConnectionLost
        /// event.
        /// </summary>
        public void StartImport(ImportJob job)
        {
            RunWithCheck(() => _channel.StartImport(job));
        }

        public void StartExport(ExportJob job)
        {
            RunWithCheck(() => _channel.StartExport(job));
        }

        public void AddOrUpdateConfig(int formId, string config)
        {
            RunWithCheck(() => _channel.AddOrUpdateConfig(formId, config));
        }

        public void RemoveConfig(int formId, string config)
        {
            RunWithCheck(() => _channel.RemoveConfig(formId, config));
        }

        public SyncItems SetImportExportSyncState(string syncId, bool isEnabled)
        {
            return CallWithCheck(() => _channel.SetImportExportSyncState(syncId, isEnabled));
        }

        public SyncItems SetOneSHRMSynchronizationState(bool isEnabled)
        {
            return CallWithCheck(() => _channel.SetOneSHRMSynchronizationState(isEnabled));
        }

        public SyncItems SetOneSHRMEmployeeCardSynchronizationState(bool isEnabled)
        {
            return CallWithCheck(() => _channel.SetOneSHRMEmployeeCardSynchronizationState(isEnabled));
        }

        public SyncItems SetADUserSynchronizationState(bool isEnabled)
        {
            return CallWithCheck(() => _channel.SetADUserSynchronizationState(isEnabled));
        }

        public SyncItems SetADRoleSynchronizationState(bool isEnabled)
        {
            return CallWithCheck(() => _channel.SetADRoleSynchronizationState(isEnabled));
        }

        /// <summary>
        /// Passes its own error action because the GP result uses a separate code enum. On
        /// exception the caller gets a fresh result whose Code is WrongSetting.
        /// </summary>
        public TestGPConnectionResult TestGPConnection(string server, string database)
        {
            return CallTestConnectionWithCheck(() => _channel.TestGPConnection(server, database),
                (m) => { m.Code = TestGPConnectionResultCode.WrongSetting; });
        }

        /// <summary>
        /// skipLog is true, so a failing test is not logged. ConnectionLost is still raised, and
        /// the method returns false, the default for bool.
        /// </summary>
        public bool TestConnection(string server, OdbcDriver driver)
        {
            return CallWithCheck(() => _channel.TestConnection(server, driver), true);
        }

        /// <summary>
        /// An exception yields null without a log entry.
        /// </summary>
        public ConnectionDiscoverResult TestConnectionDiscover(OdbcDriver driver, string connectionString, Connector.Client.PlatformBitness platformBitness)
        {
            return CallWithCheck(() => _channel.TestConnectionDiscover(driver, connectionString, platformBitness), true);
        }

        public Task<QueryInfoResult> GetQueryInfoAsync(OdbcDriver driver, string connectionString, string query,
            Connector.Client.PlatformBitness platformBitness, int commandTimeoutSeconds)
        {
            // Unlogged failures resolve to a null result.
            return CallWithCheckAsync(() => Task.Run(() => _channel.GetQueryInfoAsync(driver, connectionString, query, platformBitness, commandTimeoutSeconds)), true);
        }
        /// <summary>
        /// The token only stops the wait. If it is canceled first, the returned task is canceled
        /// while the Task.Run work keeps running, because this lambda does not use ct.
        /// </summary>
        public Task<AsyncOperation<QueryInfoResult>> StartQueryInfoAsync(OdbcDriver driver, string connectionString, string query,
            Connector.Client.PlatformBitness platformBitness, int commandTimeoutSeconds, CancellationToken cancellationToken)
        {
            return CallWithCancellationAsync(ct => Task.Run(() => _channel.StartQueryInfoAsync(driver, connectionString, query, platformBitness, commandTimeoutSeconds)),
                cancellationToken);
        }
        /// <summary>
        /// With the default token the race never cancels, so this behaves like the other guarded
        /// async calls.
        /// </summary>
        public Task<AsyncOperation<QueryInfoResult>> CheckQueryInfoStatusAsync(Guid operationId, CancellationToken cancellationToken = default)
        {
            return CallWithCancellationAsync(ct => Task.Run(() => _channel.CheckQueryInfoStatusAsync(operationId)),
                cancellationToken);
        }
        public TableInfoResult GetTableInfo(OdbcDriver driver, string connectionString, string query, Connector.Client.PlatformBitness platformBitness)
        {
            return CallWithCheck(() => _channel.GetTableInfo(driver, connectionString, query, platformBitness), true);
        }

        /// <summary>
        /// The one-argument overload supplies the TestConnectionResultCode.WrongSetting fallback.
        /// </summary>
        public TestConnectionResult TestSAPConnection(SAPConnectionSettings config)
        {
            return CallTestConnectionWithCheck(() => _channel.TestSAPConnection(config));
        }

        public TestConnectionResult TestSAPB1Connection(SAPB1ConnectionSettings config)
        {
            return CallTestConnectionWithCheck(() => _channel.TestSAPB1Connection(config));
        }

        public TestSLConnectionResult TestSLConnection(DynSLConnectionSettings config)
        {
            return CallTestConnectionWithCheck(() => _channel.TestSLConnection(config));
        }

        public TestConnectionResult TestInfVConnection(InfVDataSource settings)
        {
            return CallTestConnectionWithCheck(() => _channel.TestInfVConnection(settings));
        }

        public TestConnectionResult TestDorraRioConnection(DorraRioConnectionSettings config)
        {
            return CallTestConnectionWithCheck(() => _channel.TestDorraRioConnection(config));
        }

        public void QuickBooksExportResult(QBExportResult exportResult)
        {
            RunWithCheck(() => _channel.QuickBooksExportResult(exportResult));
        }

        public void QuickBooksCatalogImportResult(QBCatalogImportResult importResult)
        {
            RunWithCheck(() => _channel.QuickBooksCatalogImportResult(importResult));
        }

        public void QuickBooksPOImportResult(QBPOImportResult importResult)
        {
            RunWithCheck(() => _channel.QuickBooksPOImportResult(importResult));
        }

        public void QuickBooksEstimateImportResult(QBEstimateImportResult importResult)
        {
            RunWithCheck(() => _channel.QuickBooksEstimateImportResult(importResult));
        }

        /// <summary>
        /// Returns null when the call throws, so callers must handle missing settings.
        /// </summary>
        public ProxySettings GetProxySettings()
        {
            return CallWithCheck(() => _channel.GetProxySettings(), skipLog: false);
        }
        public void SetProxySettings(ProxySettings settings)
        {
            RunWithCheck(() => _channel.SetProxySettings(settings));
        }
        public WebAppLinks GetWebAppLinks()
        {
            return CallWithCheck(() => _channel.GetWebAppLinks(), skipLog: false);
        }

        public void WriteEventLog(string message)
        {
            RunWithCheck(() => _channel.WriteEventLog(message));
        }
        public Task<AsyncOperation<int>> StartSendLogs()
        {
            return CallWithCheckAsync(() => Task.Run(() => _channel.StartSendLogs()), skipLog: false);
        }
        public Task<AsyncOperation<int>> CheckSendLogsStatus()
        {
            return CallWithCheckAsync(() => Task.Run(() => _channel.CheckSendLogsStatus()), skipLog: false);
        }
        /// <summary>
        /// Returns null on failure after logging and raising ConnectionLost.
        /// </summary>
        public string GetLogFolderPath()
        {
            return CallWithCheck(() => _channel.GetLogFolderPath(), skipLog: false);
        }
        /// <summary>
        /// Exceptions are logged and reported through ConnectionLost, and the returned task still
        /// completes normally.
        /// </summary>
        public Task SendADStructureInformationAsync(string fileName)
        {
            return RunWithCheckAsync(() => Task.Run(() => _channel.SendADStructureInformationAsync(fileName)));
        }

        public Task<ADSynchronizationResult> ADSynchronizationResultAsync(ADSynchronizationResultParam param)
        {
            return CallWithCheckAsync(() => Task.Run(() => _channel.ADSynchronizationResultAsync(param)), skipLog: false);
        }

        public SyncItems AddOrUpdateQBDataSource(QBDataSource dataSource)
        {
            return CallWithCheck(() => _channel.AddOrUpdateQBDataSource(dataSource));
        }

        public SyncItems RemoveQBDataSource(string id)
        {
            return CallWithCheck(() => _channel.RemoveQBDataSource(id));
        }

        public SyncItems AddOrUpdateInfVDataSource(InfVDataSource dataSource)
        {
            return CallWithCheck(() => _channel.AddOrUpdateInfVDataSource(dataSource));
        }

        public SyncItems RemoveInfVDataSource(string id)
        {
            return CallWithCheck(() => _channel.RemoveInfVDataSource(id));
        }

        public SyncItems AddOrUpdateOneSDataSource(OneSDataSource dataSource)
        {
            return CallWithCheck(() => _channel.AddOrUpdateOneSDataSource(dataSource));
        }

        public SyncItems RemoveOneSDataSource(string id)
        {
            return CallWithCheck(() => _channel.RemoveOneSDataSource(id));
        }

        /// <summary>
        /// As with StartQueryInfoAsync, cancellation abandons only the wait, not the thread-pool
        /// call.
        /// </summary>
        public Task<AsyncOperation<TestDataSourceResult>> StartOneSTestAsync(OneSDataSource dataSource, CancellationToken cancellationToken = default)
        {
            return CallWithCancellationAsync(ct => Task.Run(() => _channel.StartOneSTestAsync(dataSource)),
                cancellationToken);
        }

        public Task<AsyncOperation<TestDataSourceResult>> CheckOneSTestAsync(Guid operationId, CancellationToken cancellationToken = default)
        {
            return CallWithCancellationAsync(ct => Task.Run(() => _channel.CheckOneSTestStatusAsync(operationId)),
                cancellationToken);
        }

        public SyncItems UpdateOneSHRMDataSource(OneSDataSource dataSource)
        {
            return CallWithCheck(() => _channel.UpdateOneSHRMDataSource(dataSource));
        }

        public SyncItems DeleteOneSHRMDataSource(OneSDataSource dataSource)
        {
            return CallWithCheck(() => _channel.DeleteOneSHRMDataSource(dataSource));
        }

        public SyncItems UpdateOneSHRMEmployeeCardMapping(OneSHRMEmployeeCardMapping employeeCardMapping)
        {
            return CallWithCheck(() => _channel.UpdateOneSHRMEmployeeCardMapping(employeeCardMapping));
        }

        /// <summary>
        /// The duplex client is checked before the plain one, and with neither set the answer is
        /// false. Only Faulted counts as broken, so Created, Opening, Opened, Closing and Closed
        /// all return true. An exception while reading the state is logged and treated as broken,
        /// and a failure in the logger itself is swallowed.
        /// </summary>
        public bool CheckInnerChannelState()
        {
            try
            {
                if (_wcfServiceDuplexClient != null)
                {
                    var state = _wcfServiceDuplexClient.InnerChannel.State;
                    return state != CommunicationState.Faulted;
                }
                else if (_wcfServiceClient != null)
                {
                    var state = _wcfServiceClient.InnerChannel.State;
                    return state != CommunicationState.Faulted;
                }
                return false;
            }
            catch (Exception ex)
            {
                try
                {
                    TalraVan.Logging.Logger.Error(ex, "Checking channel state exception: " + ex.Message);
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Returns false on failure after logging and raising ConnectionLost.
        /// </summary>
        public bool ZipLogFolder(string zipFileFullName)
        {
            return CallWithCheck(() =>
            {
                return _channel.ZipLogFolder(zipFileFullName);
            }, skipLog: false);
        }

        /// <summary>
        /// Fallback for SyncItems calls: an exception is logged and replaced by the disconnected
        /// SyncItems that RaiseConnectionLost returns. An exception therefore never produces null
        /// here.
        /// </summary>
        private SyncItems CallWithCheck(Func<SyncItems> function)
        {
            try
            {
                return function();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return RaiseConnectionLost(ConnectionLostReason.Error);
            }
        }

        /// <summary>
        /// Adds result checks on top of CallWithCheck. Null becomes EmptyResult, Connected false
        /// goes to the response-based overload, and exceptions still reach CallWithCheck's handler.
        /// </summary>
        private SyncItems CallWithCheckConnected(Func<SyncItems> function)
        {
            return CallWithCheck(() =>
            {
                var items = function();

                if (items == null)
                    return RaiseConnectionLost(ConnectionLostReason.EmptyResult);

                return !items.Connected ? RaiseConnectionLost(items) : items;

            });
        }

        /// <summary>
        /// Generic fallback returning default(T): null for reference types, false for bool. skipLog
        /// suppresses only the log entry, never the event.
        /// </summary>
        private T CallWithCheck<T>(Func<T> function, bool skipLog = false)
        {
            try
            {
                return function();
            }
            catch (Exception ex)
            {
                if (!skipLog)
                    Logger.Error(ex);

                RaiseConnectionLost(ConnectionLostReason.Error);

                return default(T);
            }
        }

        /// <summary>
        /// Awaiting inside the try catches both a synchronous throw from function and a fault of
        /// its task. The returned task therefore completes with default(T) instead of faulting.
        /// </summary>
        private async Task<T> CallWithCheckAsync<T>(Func<Task<T>> function, bool skipLog = false)
        {
            try
            {
                return await function();
            }
            catch (Exception ex)
            {
                if (!skipLog)
                    Logger.Error(ex);
                RaiseConnectionLost(ConnectionLostReason.Error);
                return default(T);
            }
        }
        /// <summary>
        /// Races the call against a task that the token cancels. The registration is disposed when
        /// the using block ends, so a later cancellation does nothing.
        /// </summary>
        private async Task<T> CallWithCancellationAsync<T>(Func<CancellationToken, Task<T>> function, CancellationToken cancellationToken, Action cancellationAction = null, bool skipLog = false)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function));

            try
            {
                var tcs = new TaskCompletionSource<bool>();
                using (var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken)))
                {
                    var functionTask = function(cancellationToken);
                    var completedTask = await Task.WhenAny(functionTask, tcs.Task);

                    // Cancellation won: the optional cancellationAction runs, then
                    // ThrowIfCancellationRequested throws. The filtered catch rethrows that, so
                    // callers see a canceled task rather than default(T).
                    if (completedTask == tcs.Task)
                    {
                        cancellationAction?.Invoke();
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    // Reached when the call finished first. Awaiting it again unwraps its result
                    // or rethrows its exception into the handlers below.
                    return await functionTask;
                }
            }
            catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (!skipLog)
                    Logger.Error(ex);

                RaiseConnectionLost(ConnectionLostReason.Error);

                return default(T);
            }
        }

        /// <summary>
        /// Void counterparts that only log and raise the event, so the caller cannot tell success
        /// from failure.
        /// </summary>
        private async Task RunWithCheckAsync(Func<Task> function)
        {
            try
            {
                await function();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                RaiseConnectionLost(ConnectionLostReason.Error);
            }
        }

        private void RunWithCheck(Action function)
        {
            try
            {
                function();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                RaiseConnectionLost(ConnectionLostReason.Error);
            }
        }

        /// <summary>
        /// Default fallback for test calls whose result uses TestConnectionResultCode.
        /// </summary>
        private T CallTestConnectionWithCheck<T>(Func<T> action) where T : TestConnectionResult, new()
        {
            return CallTestConnectionWithCheck(action,
                (m) => { m.Code = TestConnectionResultCode.WrongSetting; });
        }

        /// <summary>
        /// On exception it logs, raises ConnectionLost, builds a new T (hence the new() constraint)
        /// and lets errorAction mark it. A failure therefore returns a result object, not null.
        /// </summary>
        private T CallTestConnectionWithCheck<T>(Func<T> action, Action<T> errorAction) where T : new()
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                RaiseConnectionLost(ConnectionLostReason.Error);
                var client = new T();
                errorAction?.Invoke(client);
                return client;
            }
        }

        /// <summary>
        /// Maps a disconnected response to a reason. MultipleUIFound takes precedence, and anything
        /// else is reported as WrongLogin with the standard text.
        /// </summary>
        private SyncItems RaiseConnectionLost(ServiceResponse response)
        {
            if (response.MultipleUIFound)
                return RaiseConnectionLost(ConnectionLostReason.MultipleUIFound,
                    SyncText.MultipleUIFound);
            else
                return RaiseConnectionLost(ConnectionLostReason.WrongLogin, SyncText.WrongLogin);
        }

        /// <summary>
        /// A null message becomes the generic connection-lost text. Handler exceptions are
        /// swallowed so the caller still gets its fallback, though a throwing subscriber stops the
        /// multicast, so later subscribers are skipped. Returns a new SyncItems with Connected
        /// false.
        /// </summary>
        private SyncItems RaiseConnectionLost(ConnectionLostReason reason, string message = null)
        {
            if (message == null)
                message = SyncText.ConnectionLost;

            try
            {
                ConnectionLost?.Invoke(reason, message);
            }
            catch
            {
            }
            return new SyncItems { Connected = false };
        }
    }
}
