/*
 * Wraps one shared duplex service client behind static methods so the UI can call the central
 * service, mostly off the UI thread, and keep working when the link drops. The static constructor
 * and Init pick the first working endpoint among three and attach a handler to the client's
 * connection-loss event. That handler sets a shared lost flag, then either shuts the application
 * down when another UI is found, tries a limited number of channel restores, or raises
 * ConnectionLost. Calls routed through CallWithCheck or CallWithCheckAsync answer SyncItems with
 * Connected = false while the flag is set; a few others return null or throw instead, and the rest
 * call the client without looking at the flag. Besides the constructor, only
 * ChangeCredentialsAsync and a successful restore set the flag back to false.
 */
using TalroRio.View;
using Logger = TalraVan.Logging.Logger;
using QBCatalogImportResult = TalraVan.Models.QBCatalogImportResult;
using QBDataSource = TalraVan.Models.QBDataSource;
using ProxySettings = TalraVan.Models.ProxySettings;
using TalraVan;
using TalraVan.Models;
using TalraVan.Models.Import;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Connector.Client;
using ADIntegrationException = TalraVan.Exceptions.ADIntegrationException;
using ADIntegrationExceptionCode = TalraVan.Exceptions.ADIntegrationExceptionCode;
using GetOrgMembersResult = TalraVan.DataContract.GetOrgMembersResult;
using GetOrgRolesResult = TalraVan.DataContract.GetOrgRolesResult;
using SyncOrgMembersParam = TalraVan.DataContract.SyncOrgMembersParam;
using SyncOrgRolesParam = TalraVan.DataContract.SyncOrgRolesParam;
using TestGPConnectionResult = TalraVan.DataContract.TestGPConnectionResult;

namespace TalroRio.Models
{
    /// <summary>
    /// Клиент-обертка для вызова операций сервиса не в UI-потоке, а также обработки ошибок.
    /// </summary>
    static class AsyncServiceClient
    {
        /// <summary>
        /// Upper bound for the restore counter: restores run while the counter is 0, 1 or 2. Once
        /// three restores have failed with no success in between, later channel failures go
        /// straight to ConnectionLost.
        /// </summary>
        private const int RestoreChannelMaxFailAttempts = 3; 
        
        /// <summary>
        /// The single client every method calls, replaced on each successful Init. Lambdas read
        /// this field when they run, not when they are created, so a call queued with Task.Run uses
        /// whichever client is current at that moment.
        /// </summary>
        private static ServiceClient _wcfClient;        
        /// <summary>
        /// True makes checked calls short-circuit and makes the loss handler drop further events
        /// until something sets it back to false.
        /// </summary>
        private static bool _connectionLost;
        /// <summary>
        /// Counts restores that failed since the last successful one. It is reset to zero only when
        /// a restore succeeds.
        /// </summary>
        private static int _restoreChannelFailAttempt = 0;

        /// <summary>
        /// Raised with a message when the connection is judged lost and not restored, either from
        /// the loss handler or from ChangeCredentialsAsync. Subscribers run synchronously on the
        /// raising thread.
        /// </summary>
        public static event Action<string> ConnectionLost;

        /// <summary>
        /// Set to true only when the third, parameterless-constructor client connected, and to
        /// false when either named endpoint connected. It is left unchanged when no attempt
        /// succeeds.
        /// </summary>
        public static bool ShowChannelRestrictedFlag { get; set; }

        
        /// <summary>
        /// The static constructor connects on first use of the class. If Init fails here, the
        /// connection is marked lost, so checked calls return Connected = false until
        /// ChangeCredentialsAsync connects.
        /// </summary>
        static AsyncServiceClient()
        {
            _connectionLost = !Init();
        }

        /// <summary>
        /// Создает канал общения с сервисом для текущего фронтенда.
        /// Сперва пробует подключиться по защищенному каналу. Если не получилось - тогда по обычному.
        /// Последняя попытка - подключиться к SyncService, запущенному под проксирующим сервисом.
        /// </summary>
        /// <returns>true, если канал успешно создан; false, если нет</returns>
        private static bool Init()
        {
            try
            {
                // Attempts run in a fixed order and the first client whose channel check passes is
                // returned. Failure messages are gathered for the log.
                var client = InitSuitableChannel(out var exceptions);

                // A null client means no attempt succeeded. The gathered messages are joined into
                // one exception, which the catch below logs as a single entry before returning
                // false.
                if (client == null)
                    throw new Exception(string.Join(Environment.NewLine, exceptions));

                // Each successful Init attaches the loss handler to the client it creates, before
                // that client replaces the field.
                client.ConnectionLost += _wcfClient_ConnectionLost;
                _wcfClient = client;

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Иннициализация подходящего канала общения с центральной службой.
        /// Сначала пытается подключиться по эндпойнту с SSL, затем - по обычному. Если не получается подключиться к SyncService, иннициализируется канал с прокси между компонентнами.
        /// </summary>
        /// <param name="exceptions">Список ошибок, которые возникли при попытках соединиться</param>
        /// <returns></returns>
        private static ServiceClient InitSuitableChannel(out List<string> exceptions)
        {
            // Filled only from thrown exceptions. An attempt whose channel check returns false
            // adds nothing, so the list can hold fewer than three messages or none.
            exceptions = new List<string>();
            // One callback object backs the instance context of both named-endpoint attempts.
            var callbackInst = new ClientCallback();

            //Пробуем подключиться к SSL
            try
            {                
                // The string is an endpoint configuration name, so the address and binding come
                // from the application's WCF configuration.
                var client = new ServiceClient(new System.ServiceModel.InstanceContext(callbackInst), "SyncServiceEndpointDuplex80");

                // Only a client whose channel check returns true is kept; otherwise control falls
                // through to the next attempt.
                if (client.CheckInnerChannelState())
                {                    
                    ShowChannelRestrictedFlag = false;
                    return client;
                }
            }
            catch(Exception ex)
            {
                // A throw here moves on to the next endpoint instead of ending the search.
                exceptions.Add(ex.Message);
            }

            //Пробуем подключиться по обычному каналу
            try
            {                
                var client = new ServiceClient(new System.ServiceModel.InstanceContext(callbackInst), "SyncServiceEndpointDuplex");

                if (client.CheckInnerChannelState())
                {                    
                    ShowChannelRestrictedFlag = false;
                    return client;
                }
            }
            catch(Exception ex)
            {
                exceptions.Add(ex.Message);
            }

            //Пробуем netNamedEndPoint
            try
            {                
                // The parameterless constructor takes its endpoint from the proxy's default
                // configuration and gets no callback context from this method.
                var client = new ServiceClient();
                if (client.CheckInnerChannelState())
                {                    
                    // The only path that sets the restricted flag to true.
                    ShowChannelRestrictedFlag = true;
                    return client;
                }
            }
            catch(Exception ex)
            {
                exceptions.Add(ex.Message);
            }
            
            //на этом месте подключиться не удалось
            return null;
        }
        /// <summary>
        /// Detaches the loss handler from the current client while s is true and reattaches it when
        /// s is false, so loss events raised in between are not handled at all. Calls must be
        /// paired: two false calls attach the handler twice, and the second run then returns at the
        /// lost-flag guard. A client must already exist, since the field is used without a null
        /// check.
        /// </summary>
        public static void UpdateStarted(bool s)
        {
            if (s)
                _wcfClient.ConnectionLost -= _wcfClient_ConnectionLost;
            else
                _wcfClient.ConnectionLost += _wcfClient_ConnectionLost;
        }
        
        /// <summary>
        /// The guard below means each loss is handled once: events arriving while a loss is already
        /// recorded are dropped.
        /// </summary>
        private static void _wcfClient_ConnectionLost(ConnectionLostReason reason, string message)
        {            
            if (_connectionLost)
                return;

            // Set before branching, so events raised while this one is being handled return at the
            // guard above.
            _connectionLost = true;
                        
            // When another UI instance is found, the message is shown and the application shut
            // down on the UI thread, with no restore and no ConnectionLost.
            if (reason == ConnectionLostReason.MultipleUIFound)
            {                
                ProcessInUIThread(() =>
                {                    
                    // Requires the application's main window to be a MainWindow; the cast throws
                    // otherwise.
                    var mainWindow = ((MainWindow)Application.Current.MainWindow);
                    mainWindow.ShowError(message, TalraVan.Resources.SyncText.CannotStartTitle);
                    Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    Application.Current.Shutdown();
                });
            }
            else if (reason == ConnectionLostReason.ChannelFailed && _restoreChannelFailAttempt < RestoreChannelMaxFailAttempts)
            {                
                // A failed channel is rebuilt in place while fewer than three restores have
                // failed. For example, a counter of 2 still allows a try; if that try fails, the
                // counter becomes 3 and this branch is skipped afterwards.
                Logger.Info("Try to restore communication channel");

                // Init runs synchronously on the thread that raised the event and builds a fresh
                // client with the handler attached.
                var res = Init();

                if (res)
                {
                    Logger.Info("Communication channel restored");
                    _restoreChannelFailAttempt = 0;
                    // Clearing the flag lets checked calls reach the new client and lets the next
                    // loss event be handled.
                    _connectionLost = false;
                }
                else
                {
                    // The flag stays true, so further events return at the guard and checked calls
                    // keep answering Connected = false until ChangeCredentialsAsync connects.
                    _restoreChannelFailAttempt++;
                    Logger.Error("Failed to restore communication channel");
                    ConnectionLost?.Invoke(message);
                }
            }
            else
            {
                // Every other reason, including a channel failure past the restore limit, is
                // logged and passed on without a restore.
                Logger.Error($"Connection lost: reason {reason}, error: {message}");
                ConnectionLost?.Invoke(message);
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the calling thread until the action finishes on the UI thread.
        /// With no current Application or a null action, nothing runs.
        /// </summary>
        private static void ProcessInUIThread(Action a)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && a != null)
                dispatcher.Invoke(a);
        }
        
        /// <summary>
        /// Runs on the caller's thread and blocks it. While the flag is set, it returns Connected =
        /// false without touching the client.
        /// </summary>
        public static SyncItems GetItemsSync()
        {
            return CallWithCheck(() => _wcfClient.GetItems());
        }

        /// <summary>
        /// Catalog changes and most setters go through CallWithCheckAsync, so they share its
        /// lost-flag answer and run on the thread pool.
        /// </summary>
        public static Task<SyncItems> ChangeCatalogSyncSettingsAsync(Catalog settings)
        {
            return CallWithCheckAsync(() => _wcfClient.ChangeCatalogSyncSettings(settings));
        }
        public static Task<SyncItems> ChangeCatalogAutoSyncSettingsAsync(int catalogId, bool autoSync)
        {
            return CallWithCheckAsync(() => _wcfClient.ChangeCatalogAutoSyncSettings(catalogId, autoSync));
        }
        public static Task<SyncItems> ChangeCredentialsAsync(string login, string key)
        {
            // A fresh connection is attempted before logging in again. The lost flag is cleared
            // only when a working channel exists; otherwise listeners are told and the caller
            // gets Connected = false.
            if (_wcfClient == null || !_wcfClient.CheckInnerChannelState())
                _connectionLost = !Init();
            else
                _connectionLost = false;
            if (_connectionLost)
            {
                ConnectionLost?.Invoke(TalraVan.Resources.SyncText.ConnectionLost);
                return Task.FromResult(new SyncItems { Connected = false });
            }
            // The proxy's own task is returned as is, without Task.Run, since the flag was just
            // evaluated above.
            return _wcfClient.ChangeCredentialsAsync(login, key);
        }
        public static Task<SyncItems> LogoutAsync()
        {
            // The flag is set after the call is started, so Logout itself is sent. Every later
            // checked call returns Connected = false until ChangeCredentialsAsync or a restore
            // clears the flag.
            var task = CallWithCheckAsync(() => _wcfClient.Logout());
            _connectionLost = true;
            return task;
        }

        public static Task<SyncItems> GetItemsAsync()
        {
            return CallWithCheckAsync(() => _wcfClient.GetItems());
        }

        /// <summary>
        /// The blocking and async backup starts issue the same StartBackUp call and differ only in
        /// which thread waits.
        /// </summary>
        public static SyncItems StartBackUpSync(string path, bool withFiles)
        {
            return CallWithCheck(() => _wcfClient.StartBackUp(path, withFiles));
        }
        public static Task<SyncItems> StartBackUpAsync(string path, bool withFiles)
        {
            return CallWithCheckAsync(() => _wcfClient.StartBackUp(path, withFiles));
        }
        public static Task<SyncItems> ChangeBackUpAsync(string path, bool withFiles)
        {
            return CallWithCheckAsync(() => _wcfClient.ChangeBackUp(path, withFiles));
        }

        /// <summary>
        /// The AD start methods come in async and blocking pairs over the same proxy calls, and
        /// both forms are gated by the lost flag.
        /// </summary>
        public static Task<SyncItems> StartADIntegrationAsync(ADIntegrationInfo info, SyncOrgMembersParam syncUsers)
        {
            return CallWithCheckAsync(() => _wcfClient.StartADIntegration(info, syncUsers));
        }
        public static Task<SyncItems> StartADRolesIntegrationAsync(ADRolesIntegrationInfo info, SyncOrgRolesParam syncRoles)
        {
            return CallWithCheckAsync(() => _wcfClient.StartADRolesIntegration(info, syncRoles));
        }
        public static SyncItems StartADIntegrationSync(ADIntegrationInfo info, SyncOrgMembersParam syncUsers)
        {
            return CallWithCheck(() => _wcfClient.StartADIntegration(info, syncUsers));
        }
        public static SyncItems StartADRolesIntegrationSync(ADRolesIntegrationInfo info, SyncOrgRolesParam syncRoles)
        {
            return CallWithCheck(() => _wcfClient.StartADRolesIntegration(info, syncRoles));
        }
        public static Task<SyncItems> CancelADIntegrationAsync()
        {
            return CallWithCheckAsync(() => _wcfClient.CancelADIntegration());
        }
        public static Task<SyncItems> CancelADRolesIntegrationAsync()
        {
            return CallWithCheckAsync(() => _wcfClient.CancelADRolesIntegration());
        }
        /// <summary>
        /// Unlike the SyncItems calls, a lost flag, a null result or any non-null ErrorMessage
        /// becomes an ADIntegrationException, so callers get no result object to inspect. A null
        /// result, for example, puts EmptyMessage into the formatted text.
        /// </summary>
        public static async Task<GetOrgMembersResult> GetOrgMembersAsync()
        {
            if (_connectionLost)
                throw new ADIntegrationException(ADIntegrationExceptionCode.FailedGetUsersFromDomain, 
                    string.Format(TalraVan.Resources.SyncText.FailedGetOrgMembers, TalraVan.Resources.SyncText.ConnectionLost));

            // The proxy's task is awaited directly, not moved to the thread pool.
            var result = await _wcfClient.GetOrgMembersAsync();

            if (result == null || result.ErrorMessage != null)
                throw new ADIntegrationException(ADIntegrationExceptionCode.FailedGetUsersFromDomain,
                    string.Format(TalraVan.Resources.SyncText.FailedGetOrgMembers, result?.ErrorMessage ?? TalraVan.Resources.SyncText.EmptyMessage));

            return result;
        }
        public static async Task<GetOrgRolesResult> GetOrgRolesAsync()
        {
            if (_connectionLost)
                throw new ADIntegrationException(ADIntegrationExceptionCode.FailedGetRolesFromLorlerex, 
                    string.Format(TalraVan.Resources.SyncText.FailedGetOrgRoles, TalraVan.Resources.SyncText.ConnectionLost));

            // Task.Run takes the proxy's async method as a Func of Task and unwraps it, so this
            // call starts on the thread pool, unlike the members call above.
            var result = await Task.Run(_wcfClient.GetOrgRolesAsync);

            if (result == null || result.ErrorMessage != null)
                throw new ADIntegrationException(ADIntegrationExceptionCode.FailedGetRolesFromLorlerex,
                    string.Format(TalraVan.Resources.SyncText.FailedGetOrgRoles, result?.ErrorMessage ?? TalraVan.Resources.SyncText.EmptyMessage));

            return result;
        }
        public static Task<SyncItems> CancelBackupAsync()
        {
            return CallWithCheckAsync(() => _wcfClient.CancelBackup());
        }
        /// <summary>
        /// The import, export and config calls skip the lost flag: they go to the client even after
        /// a loss, and any exception the client throws surfaces through the returned task.
        /// </summary>
        public static Task StartImportAsync(ImportJob job)
        {
            return Task.Run(() => _wcfClient.StartImport(job));
        }
        public static Task StartExportAsync(ExportJob job)
        {
            return Task.Run(() => _wcfClient.StartExport(job)); 
        }
        public static Task AddOrUpdateAsync(int formId, string config)
        {
            return Task.Run(() => _wcfClient.AddOrUpdateConfig(formId, config));
        }
        public static Task RemoveConfigAsync(int formId, string config)
        {
            return Task.Run(() => _wcfClient.RemoveConfig(formId, config));
        }

        /// <summary>
        /// Each setter returns the service's SyncItems, or Connected = false while the flag is set.
        /// </summary>
        public static Task<SyncItems> SetImportExportSyncStateAsync(string syncId, bool isEnabled) =>
            CallWithCheckAsync(() => _wcfClient.SetImportExportSyncState(syncId, isEnabled));

        public static Task<SyncItems> SetOneSHRMSynchronizationStateAsync(bool isEnabled) =>
            CallWithCheckAsync(() => _wcfClient.SetOneSHRMSynchronizationState(isEnabled));

        public static Task<SyncItems> SetOneSHRMEmployeeCardSynchronizationStateAsync(bool isEnabled) =>
            CallWithCheckAsync(() => _wcfClient.SetOneSHRMEmployeeCardSynchronizationState(isEnabled));

        public static Task<SyncItems> SetADUserSynchronizationStateAsync(bool isEnabled) =>
            CallWithCheckAsync(() => _wcfClient.SetADUserSynchronizationState(isEnabled));
        public static Task<SyncItems> SetADRoleSynchronizationStateAsync(bool isEnabled) =>
            CallWithCheckAsync(() => _wcfClient.SetADRoleSynchronizationState(isEnabled));

        /// <summary>
        /// The token only stops Task.Run from starting the call if it is already cancelled; a call
        /// already under way runs to completion.
        /// </summary>
        public static Task<TestGPConnectionResult> TestGPConnectionAsync(string server, string database, CancellationToken cancellationToken = default) =>
           Task.Run(() => _wcfClient.TestGPConnection(server, database), cancellationToken);

        /// <summary>
        /// Blocking and unchecked: the caller's thread waits for the service reply.
        /// </summary>
        public static bool TestConnectionSync(string connectionString, TalraVan.Odbc.OdbcDriver driver)
        {
            return _wcfClient.TestConnection(connectionString, driver);
        }

        public static TalraVan.DataContract.ConnectionDiscoverResult TestConnectionDiscover(TalraVan.Odbc.OdbcDriver driver,
            string connectionString, PlatformBitness platformBitness)
        {
            return _wcfClient.TestConnectionDiscover(driver, connectionString, platformBitness);
        }

       
        /// <summary>
        /// The token follows the same rule as TestGPConnectionAsync: it can only prevent the start.
        /// </summary>
        public static Task<TalraVan.DataContract.ConnectionDiscoverResult> TestConnectionDiscoverAsync(TalraVan.Odbc.OdbcDriver driver,
            string connectionString, PlatformBitness platformBitness, CancellationToken cancellationToken = default) =>
           Task.Run(() => _wcfClient.TestConnectionDiscover(driver, connectionString, platformBitness), cancellationToken);
           
        /// <summary>
        /// Returns the proxy's task directly, with no flag check and no thread-pool hop.
        /// </summary>
        public static Task<TalraVan.DataContract.QueryInfoResult> GetQueryInfoAsync(TalraVan.Odbc.OdbcDriver driver,
            string connectionString, string query, PlatformBitness platformBitness, int commandTimeoutSeconds)
        {
            return _wcfClient.GetQueryInfoAsync(driver, connectionString, query, platformBitness, commandTimeoutSeconds);
        }       

        /// <summary>
        /// A lost flag yields null here, not a Connected = false object, so callers must test for
        /// null. The token is handed on to the proxy call.
        /// </summary>
        public static async Task<TalraVan.DataContract.AsyncOperation<TalraVan.DataContract.QueryInfoResult>> StartQueryInfoExecutionAsync(TalraVan.Odbc.OdbcDriver driver,
            string connectionString, string query, PlatformBitness platformBitness, int commandTimeoutSeconds, CancellationToken cancellationToken)
        {
            if (_connectionLost)
            {
                return null;
            }
            return await _wcfClient.StartQueryInfoAsync(driver, connectionString, query, platformBitness, commandTimeoutSeconds, cancellationToken);
        }

        /// <summary>
        /// The status check takes the operation id as a Guid and likewise returns null while the
        /// flag is set.
        /// </summary>
        public static async Task<TalraVan.DataContract.AsyncOperation<TalraVan.DataContract.QueryInfoResult>> CheckQueryInfoStatusAsync(Guid operationId, CancellationToken cancellationToken = default)
        {
            if (_connectionLost)
            {
                return null;
            }
            return await _wcfClient.CheckQueryInfoStatusAsync(operationId, cancellationToken);
        }

        /// <summary>
        /// Runs unchecked on the thread pool and carries no token.
        /// </summary>
        public static Task<TalraVan.DataContract.TableInfoResult> GetTableInfoAsync(TalraVan.Odbc.OdbcDriver driver,
            string connectionString, string query, PlatformBitness platformBitness)
        {
            return Task.Run(() => _wcfClient.GetTableInfo(driver, connectionString, query, platformBitness));
        }

        /// <summary>
        /// Создает тестовое подключение к SAP
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static Task<TalraVan.DataContract.TestConnectionResult> TestSAPConnectionAsync(
            TalraVan.DataContract.SAPConnectionSettings settings, CancellationToken cancellationToken = default) =>
            Task.Run(() => _wcfClient.TestSAPConnection(settings), cancellationToken);

        /// <summary>
        /// Создает тестовое подключение к SAP Business One
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static Task<TalraVan.DataContract.TestConnectionResult> TestSAPB1ConnectionAsync(TalraVan.DataContract.SAPB1ConnectionSettings settings, CancellationToken cancellationToken = default) =>
            Task.Run(() => _wcfClient.TestSAPB1Connection(settings), cancellationToken);


        /// <summary>
        /// Создает тестовое подключение к DynSL
        /// </summary>
        /// <param name="settings"></param>
        public static Task<TalraVan.DataContract.TestSLConnectionResult> TestSLConnectionAsync(
            TalraVan.DataContract.DynSLConnectionSettings settings, CancellationToken cancellationToken = default) =>
            Task.Run(() => _wcfClient.TestSLConnection(settings), cancellationToken);

        /// <summary>
        /// The same token rule as the other connection tests applies: cancellation only prevents
        /// the start.
        /// </summary>
        public static Task<TalraVan.DataContract.TestConnectionResult> TestDorraRioConnectionAsync(TalraVan.DataContract.DorraRioConnectionSettings settings,
            CancellationToken cancellationToken = default) =>
            Task.Run(() => _wcfClient.TestDorraRioConnection(settings), cancellationToken);

        /// <summary>
        /// Создает тестовое подключение к InFarmatic Vision
        /// </summary>
        /// <param name="settings"></param>
        public static Task<TalraVan.DataContract.TestConnectionResult> TestInfVConnectionAsync(
            TalraVan.Models.InfVDataSource settings) =>
            Task.Run(() => _wcfClient.TestInfVConnection(settings));

        /// <summary>
        /// The QuickBooks result handoffs ignore the lost flag. Their outcome, including any
        /// exception, is seen only if the returned task is awaited.
        /// </summary>
        public static Task QuickBooksExportResultAsync(QBExportResult result)
        {
            return Task.Run(() => _wcfClient.QuickBooksExportResult(result));
        }

        public static Task QuickBooksCatalogImportResultAsync(QBCatalogImportResult result)
        {
            return Task.Run(() => _wcfClient.QuickBooksCatalogImportResult(result));
        }

        public static Task QuickBooksPOImportResultAsync(TalraVan.Models.QBPOImportResult result)
        {
            return Task.Run(() => _wcfClient.QuickBooksPOImportResult(result));
        }

        public static Task QuickBooksEstimateImportResultAsync(TalraVan.Models.QBEstimateImportResult result)
        {
            return Task.Run(() => _wcfClient.QuickBooksEstimateImportResult(result));
        }

        public static Task<ProxySettings> GetProxySettingsAsync()
        {
            return Task.Run(() => _wcfClient.GetProxySettings());
        }

        public static Task SetProxySettingsAsync(ProxySettings settings)
        {
            return Task.Run(() => _wcfClient.SetProxySettings(settings));
        }

        /// <summary>
        /// Blocking and unchecked, like GetLogFolderPath and ZipLogFolder below.
        /// </summary>
        public static WebAppLinks GetWebAppLinks()
        {
            return _wcfClient.GetWebAppLinks();
        }

        public static Task WriteEventLogAsync(string message)
        {
            return Task.Run(() => _wcfClient.WriteEventLog(message));
        }

        /// <summary>
        /// The start and status calls for sending logs both run unchecked on the thread pool.
        /// </summary>
        public static Task<TalraVan.DataContract.AsyncOperation<int>> StartSendLogs()
        {
            return Task.Run(() => _wcfClient.StartSendLogs());
        }

        public static Task<TalraVan.DataContract.AsyncOperation<int>> CheckSendLogsStatus()
        {
            return Task.Run(() => _wcfClient.CheckSendLogsStatus());
        }

        public static string GetLogFolderPath()
        {
            return _wcfClient.GetLogFolderPath();
        }

        public static Task SendADStructureInformationAsync(string fileName)
        {
            return Task.Run(() => _wcfClient.SendADStructureInformationAsync(fileName));
        }

        /// <summary>
        /// While the flag is set, this returns a completed task holding null. Otherwise the proxy's
        /// task is returned directly.
        /// </summary>
        public static Task<TalraVan.DataContract.ADSynchronizationResult> ADSynchronizationResultAsync(
            TalraVan.DataContract.ADSynchronizationResultParam param)
        {
            if (_connectionLost)
                return Task.FromResult<TalraVan.DataContract.ADSynchronizationResult>(null);
            else
                return _wcfClient.ADSynchronizationResultAsync(param);
        }

        /// <summary>
        /// Создает/обновляет настройки учетной системы QuickBooks
        /// </summary>
        /// <param name="dataSource"></param>
        public static Task<SyncItems> AddOrUpdateQBDataSourceAsync(QBDataSource dataSource)
        {
            // Data-source changes return the service's SyncItems, or Connected = false after a
            // loss.
            return CallWithCheckAsync(() => _wcfClient.AddOrUpdateQBDataSource(dataSource));
        }

        /// <summary>
        /// Удаление QuickBooks Connection Settings в Personal
        /// </summary>
        public static Task<SyncItems> RemoveQBDataSourceAsync(string id)
        {
            return CallWithCheckAsync(() => _wcfClient.RemoveQBDataSource(id));
        }

        /// <summary>
        /// Создает/обновляет настройки учетной системы inFarmatic Vision
        /// </summary>
        /// <param name="dataSource"></param>
        public static Task<SyncItems> AddOrUpdateInfVDataSourceAsync(TalraVan.Models.InfVDataSource dataSource)
        {
            return CallWithCheckAsync(() => _wcfClient.AddOrUpdateInfVDataSource(dataSource));
        }

        /// <summary>
        /// Удаление InFarmatic Vision Connection Settings в Personal
        /// </summary>
        public static Task<SyncItems> RemoveInfVDataSourceAsync(string id)
        {
            return CallWithCheckAsync(() => _wcfClient.RemoveInfVDataSource(id));
        }

        /// <summary>
        /// Создает/обновляет настройки учетной системы 1С
        /// </summary>
        /// <param name="dataSource"></param>
        public static Task<SyncItems> AddOrUpdateOneSDataSourceAsync(OneSDataSource dataSource)
        {
            return CallWithCheckAsync(() => _wcfClient.AddOrUpdateOneSDataSource(dataSource));
        }

        /// <summary>
        /// Удаление 1С:Enterprise Connection Settings в Personal
        /// </summary>
        public static Task<SyncItems> RemoveOneSDataSourceAsync(string id)
        {
            return CallWithCheckAsync(() => _wcfClient.RemoveOneSDataSource(id));
        }

        /// <summary>
        /// As with the query-info pair, a lost flag gives null and the token goes to the proxy
        /// call.
        /// </summary>
        public static async Task<TalraVan.DataContract.AsyncOperation<TestDataSourceResult>> StartOneSTestAsync(
            OneSDataSource dataSource, CancellationToken cancellationToken = default)
        {
            if (_connectionLost)
            {
                return null;
            }

            return await _wcfClient.StartOneSTestAsync(dataSource, cancellationToken);
        }

        /// <summary>
        /// Проверка статуса тестового подключения к 1С
        /// </summary>
        public static async Task<TalraVan.DataContract.AsyncOperation<TestDataSourceResult>> CheckOneSTestAsync(Guid operationId,
            CancellationToken cancellationToken = default)
        {
            if (_connectionLost)
            {
                return null;
            }
            return await _wcfClient.CheckOneSTestAsync(operationId, cancellationToken);
        }

        /// <summary>
        /// Обновление связки пользователя Lorlerex и пользователя 1С
        /// </summary>
        public static Task<SyncItems> UpdateOneSHRMDataSourceAsync(OneSDataSource dataSource)
        {
            return CallWithCheckAsync(() => _wcfClient.UpdateOneSHRMDataSource(dataSource));
        }

        /// <summary>
        /// Удаление связки пользователя Lorlerex и пользователя 1С в Personal
        /// </summary>
        public static Task<SyncItems> DeleteOneSHRMDataSource(OneSDataSource dataSource)
        {
            return CallWithCheckAsync(() => _wcfClient.DeleteOneSHRMDataSource(dataSource));
        }

        public static Task<SyncItems> UpdateOneSHRMEmployeeCardMappingAsync(OneSHRMEmployeeCardMapping employeeCardMapping)
        {
            return CallWithCheckAsync(() => _wcfClient.UpdateOneSHRMEmployeeCardMapping(employeeCardMapping));
        }

        public static bool ZipLogFolder(string zipFileFullName)
        {
            return _wcfClient.ZipLogFolder(zipFileFullName);
        }

        /// <summary>
        /// Reads the flag once, when called. If a loss happens after Task.Run is queued, the lambda
        /// still calls the client and any exception ends up in the returned task. LogoutAsync
        /// relies on this read happening before it sets the flag.
        /// </summary>
        private static Task<SyncItems> CallWithCheckAsync(Func<SyncItems> action)
        {
            if (_connectionLost)
                return Task.FromResult(new SyncItems { Connected = false });
            else
                return Task.Run(() => action());
        }

        /// <summary>
        /// Blocking twin of CallWithCheckAsync: exceptions from the client propagate straight to
        /// the caller.
        /// </summary>
        private static SyncItems CallWithCheck(Func<SyncItems> action)
        {
            if (_connectionLost)
                return new SyncItems { Connected = false };
            else
                return action();
        }       
    }
}
