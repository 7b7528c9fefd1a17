/*
 * Serves a local UI over WCF as a single service instance that takes calls concurrently, so all
 * fields below are shared across threads. CreateAsync or ChangeCredentialsAsync runs InitAsync,
 * which rebuilds _containerManager and restarts the SynchronizationWorker; Logout stops the worker
 * and clears that state again. Most UI calls change the shared container, start a save (to the
 * local file only, or to the server and the file) and return a fresh GetItems snapshot. Connection
 * and query tests go through two wrappers that turn a result, a timeout or an exception into one
 * result type; slow tests are registered by id and polled. Log upload runs in a background task
 * whose state is polled through CheckSendLogsStatus.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Connector.Client;
using Connector.Data;
using Connector.Interfaces;
using Connector.Server;
using Newtonsoft.Json;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Odbc;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.AppSettings;
using ZenleMex.ImportExport;
using ZenleMex.ImportExport.GP;
using ZenleMex.Sync;

namespace ZenleMex
{
    /// <summary>
    /// One service instance handles every client call concurrently. All mutable state in this class
    /// is therefore shared across threads.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SyncWcfService : ISyncServiceDuplex
    {
        #region ISyncService on the wire: synchronous signatures (Mono's WCF does not unwrap Task results)

        /// <summary>
        /// Each explicit member blocks on the async method with GetAwaiter().GetResult(), so the
        /// WCF thread waits for the whole call and an exception reaches WCF as itself rather than
        /// wrapped in an AggregateException.
        /// </summary>
        SyncItems ISyncService.ChangeCredentialsAsync(string login, string key) => ChangeCredentialsAsync(login, key).GetAwaiter().GetResult();
        QueryInfoResult ISyncService.GetQueryInfoAsync(OdbcDriver driver, string connectionString, string query, PlatformBitness platformBitness, int commandTimeoutSeconds) => GetQueryInfoAsync(driver, connectionString, query, platformBitness, commandTimeoutSeconds).GetAwaiter().GetResult();
        /// <summary>
        /// StartQueryInfoAsync can wait up to NormalTestConnectionTimeout (55 s) before returning,
        /// so this blocking call can hold a WCF thread for that long.
        /// </summary>
        AsyncOperation<QueryInfoResult> ISyncService.StartQueryInfoAsync(OdbcDriver driver, string connectionString, string query, PlatformBitness platformBitness, int commandTimeoutSeconds) => StartQueryInfoAsync(driver, connectionString, query, platformBitness, commandTimeoutSeconds).GetAwaiter().GetResult();
        AsyncOperation<QueryInfoResult> ISyncService.CheckQueryInfoStatusAsync(Guid operationId) => CheckQueryInfoStatusAsync(operationId).GetAwaiter().GetResult();
        AsyncOperation<int> ISyncService.StartSendLogs() => StartSendLogs().GetAwaiter().GetResult();
        AsyncOperation<int> ISyncService.CheckSendLogsStatus() => CheckSendLogsStatus().GetAwaiter().GetResult();
        ADSynchronizationResult ISyncService.ADSynchronizationResultAsync(ADSynchronizationResultParam param) => ADSynchronizationResultAsync(param).GetAwaiter().GetResult();
        GetOrgMembersResult ISyncService.GetOrgMembersAsync() => GetOrgMembersAsync().GetAwaiter().GetResult();
        /// <summary>
        /// SendADStructureInformationAsync catches its own errors, so this void member returns
        /// normally once the upload has finished or failed.
        /// </summary>
        void ISyncService.SendADStructureInformationAsync(string fileName) => SendADStructureInformationAsync(fileName).GetAwaiter().GetResult();
        GetOrgRolesResult ISyncService.GetOrgRolesAsync() => GetOrgRolesAsync().GetAwaiter().GetResult();
        AsyncOperation<TestDataSourceResult> ISyncService.StartOneSTestAsync(OneSDataSource dataSource) => StartOneSTestAsync(dataSource).GetAwaiter().GetResult();
        AsyncOperation<TestDataSourceResult> ISyncService.CheckOneSTestStatusAsync(Guid operationId) => CheckOneSTestStatusAsync(operationId).GetAwaiter().GetResult();

        #endregion

        /// <summary>
        /// Bounds the access token request in ChangeCredentialsAsync. The value is a TimeSpan of 40
        /// seconds.
        /// </summary>
        private static readonly TimeSpan CheckTokenTimeoutInSeconds = TimeSpan.FromSeconds(40);
        /// <summary>
        /// How long a Start or Get call waits for an immediate answer. After this the caller gets a
        /// pending operation to poll, or a timeout result from GetQueryInfoAsync.
        /// </summary>
        private static readonly TimeSpan NormalTestConnectionTimeout = TimeSpan.FromSeconds(55);
        /// <summary>
        /// Hard limit on a test. TestConnectionWrapper blocks up to this long, and
        /// TestConnectionWrapperAsync cancels its token after it.
        /// </summary>
        private static readonly TimeSpan ExtendedTestConnectionTimeout = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan ModuleSearchTimeoutInSeconds = TimeSpan.FromSeconds(50);
        /// <summary>
        /// 300 × 1024 × 1024 = 314,572,800 bytes, the uncompressed total that ZipLogFolder aims to
        /// stay under. The L suffix keeps the product in long arithmetic.
        /// </summary>
        private const long ZipSizeLimitBytes = 300L * 1024 * 1024;
        /// <summary>
        /// Built once in the constructor. It is handed to the container manager, the worker, the
        /// notifier and the result handlers, so they all share this communicator.
        /// </summary>
        private readonly ApiCommunicator _api;
        /// <summary>
        /// One settings object, shared with _api. ChangeCredentialsAsync, SetProxySettings,
        /// SetServerSettings and Logout write to it from request threads.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// Null until the first InitAsync gets past SyncItemsContainerManager.CreateAsync, and
        /// replaced on each later successful init. Calls that read it before then throw; those
        /// wrapped in try only log the error.
        /// </summary>
        private SyncItemsContainerManager _containerManager;
        /// <summary>
        /// Created and started by InitAsync. StopSyncWorker disposes it but does not clear the
        /// field, so the disposed instance stays referenced until the next init replaces it.
        /// </summary>
        private SynchronizationWorker _syncWorker;
        /// <summary>
        /// Created on first use by StartSendLogs or SendADStructureInformationAsync, with the
        /// SupportFormId current at that moment. The same instance is reused afterwards.
        /// </summary>
        private TaskNotificationProcessor _notifyer;
        /// <summary>
        /// Null until the first StartSendLogs. Each new upload replaces it, so CheckSendLogsStatus
        /// reports only the latest upload.
        /// </summary>
        private AsyncOperation<int> _sendLogsOperation;
        /// <summary>
        /// Format for BackupInfo.StartingDate. Hyphens stand in for colons in the time part.
        /// </summary>
        private const string BackupDateFormat = "yyyy-MM-dd HH-mm-ss";
        /// <summary>
        /// Static, so it is shared across threads and across every instance. GetItems overwrites it
        /// on each successful snapshot.
        /// </summary>
        public static ICallbackContract RequestCallback;

        /// <summary>
        /// Pending OneS test operations keyed by id. StartOneSTestAsync adds an entry,
        /// ContinueDataSourceTesting replaces it with the finished one, and
        /// CheckOneSTestStatusAsync removes it once it is seen completed.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, AsyncOperation<TestDataSourceResult>> _testDataSourceAsyncOperations = new ConcurrentDictionary<Guid, AsyncOperation<TestDataSourceResult>>();
        /// <summary>
        /// Same life cycle as _testDataSourceAsyncOperations, for query metadata requests started
        /// by StartQueryInfoAsync.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, AsyncOperation<QueryInfoResult>> _queryInfoAsyncOperations = new ConcurrentDictionary<Guid, AsyncOperation<QueryInfoResult>>();
        /// <summary>
        /// Makes the check-and-set of _sendLogsOperation in StartSendLogs atomic, so two concurrent
        /// requests cannot both see no upload running and start one each.
        /// </summary>
        private readonly object _sendingLogsLock = new object();

        /// <summary>
        /// Private, so instances come only from CreateAsync, which decides whether to connect.
        /// </summary>
        private SyncWcfService(Settings settings)
        {
            Logger.Info("Executing SyncWcfService constructor.");
            // Checked before the communicator is built, so ApiCommunicator never receives a null
            // settings object.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // The communicator gets this service and the same settings object, so credentials
            // written to _settings later are the ones it uses.
            _api = new ApiCommunicator(this, _settings);
        }

        /// <summary>
        /// Connects and starts the worker only when a login is already stored. Without one, the
        /// service starts disconnected until ChangeCredentialsAsync succeeds.
        /// </summary>
        public static async Task<SyncWcfService> CreateAsync(Settings settings)
        {
            Logger.Info("Executing SyncWcfService.CreateAsync().");
            var service = new SyncWcfService(settings);
            // Only Login is checked, and only for presence. A stored but invalid login still runs
            // InitAsync, which then logs its failure.
            if (!string.IsNullOrEmpty(settings.Login))
                await service.InitAsync();
            return service;
        }

        /// <summary>
        /// Swallows all errors, so a failed init leaves the service running but disconnected.
        /// _containerManager may then be null or a previous instance.
        /// </summary>
        private async Task InitAsync()
        {
            try
            {
                // The old worker is disposed before a new one is built, so a re-init never runs
                // two workers.
                StopSyncWorker();
                // Endpoints are fetched first. If this throws, the worker has already been stopped
                // and _containerManager keeps its previous value.
                var ep = await _api.GetEndpoints();
                // Derives the support form setting from the web app URL before any sync state is
                // built.
                _settings.SetSupportForm(ep.Base.WebAppUrl);
                // A new manager replaces the old reference. The old container is not cleared here.
                _containerManager = await SyncItemsContainerManager.CreateAsync(_api);
                _syncWorker = new SynchronizationWorker(this, _api, _containerManager, _settings);
                // Started only after _containerManager and _syncWorker are both assigned, so the
                // worker is built on the new manager.
                _syncWorker.Start();
                Logger.Info("New connection established");
                Logger.Info("Log folder: " + Util.LogFolder);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void StopSyncWorker()
        {
            _syncWorker?.Dispose();
        }

        #region ImportExport Service contract
        public void StartImport(ImportJob job)
        {
            // Hands the job to the current container without saving settings. There is no try
            // block, so an exception goes back to the WCF caller.
            _containerManager.Container.StartImport(job);
        }

        public void StartExport(ExportJob job)
        {
            _containerManager.Container.StartExport(job);
        }

        /// <summary>
        /// If the config carries a JSON settings id, that form sync is also marked as running.
        /// Saving is fire-and-forget, and its errors do not reach the caller.
        /// </summary>
        public void AddOrUpdateConfig(int formId, string config)
        {
            // The config is stored under formId before its JSON settings id is read, so a running
            // form sync is marked only for a config that has been stored.
            _containerManager.Container.AddOrUpdate(formId, config);

            // A nullable id. Null means the config carries no JSON settings id, and only the
            // config itself is stored.
            var jsonSetting = JsonSettings.GetJsonSettingsId(config);
            if (jsonSetting.HasValue)
                _containerManager.Container.AddRunningFormSync(jsonSetting.Value);

            _containerManager.SaveSettingsToServerAndFileAsync();
        }

        /// <summary>
        /// Settings are saved only when something was actually removed.
        /// </summary>
        public void RemoveConfig(int formId, string config)
        {
            // Remove reports whether anything matched. False means no save and no change to the
            // running form syncs.
            if (_containerManager.Container.Remove(formId, config))
            {
                var jsonSetting = JsonSettings.GetJsonSettingsId(config);
                if (jsonSetting.HasValue)
                    _containerManager.Container.RemoveRunningFormSync(jsonSetting.Value);

                _containerManager.SaveSettingsToServerAndFileAsync();
            }
        }

        /// <summary>
        /// Saves only to the local file, not to the server, unlike config and data source changes.
        /// </summary>
        public SyncItems SetImportExportSyncState(string syncId, bool isEnabled)
        {
            // The string id is wrapped in SyncId before the container looks it up. The state
            // change is saved to the file before the snapshot is built.
            _containerManager.Container.SetImportExportSyncState(new SyncId(syncId), isEnabled);
            _containerManager.SaveLocalSettingsToFile();
            return GetItems();
        }

        public SyncItems SetOneSHRMSynchronizationState(bool isEnabled)
        {
            // Comparing first skips the file write and the log line when the state is unchanged.
            // GetItems is still returned.
            if (_containerManager.Container.OneSHRMSyncEnabled != isEnabled)
            {
                _containerManager.Container.OneSHRMSyncEnabled = isEnabled;
                _containerManager.SaveLocalSettingsToFile();
                Logger.Info($"1C HRM vacation days synchronization is {(isEnabled ? "On" : "Off")} now.");
            }
            return GetItems();
        }

        public SyncItems SetOneSHRMEmployeeCardSynchronizationState(bool isEnabled)
        {
            // Same compare-then-save step as the OneS HRM vacation flag, for the employee card
            // flag. Only the local file is written.
            if (_containerManager.Container.OneSHRMEmployeeCardSyncEnabled != isEnabled)
            {
                _containerManager.Container.OneSHRMEmployeeCardSyncEnabled = isEnabled;
                _containerManager.SaveLocalSettingsToFile();
                Logger.Info($"1C HRM employee card synchronization is {(isEnabled ? "On" : "Off")} now.");
            }
            return GetItems();
        }

        public SyncItems SetADUserSynchronizationState(bool isEnabled)
        {
            // Same compare-then-save step for the AD user sync flag.
            if (_containerManager.Container.ADUserSyncEnabled != isEnabled)
            {
                _containerManager.Container.ADUserSyncEnabled = isEnabled;
                _containerManager.SaveLocalSettingsToFile();
                Logger.Info($"Active Directory User synchronization is {(isEnabled ? "On" : "Off")} now.");
            }
            return GetItems();
        }

        public SyncItems SetADRoleSynchronizationState(bool isEnabled)
        {
            // Same compare-then-save step for the AD role sync flag.
            if (_containerManager.Container.ADRoleSyncEnabled != isEnabled)
            {
                _containerManager.Container.ADRoleSyncEnabled = isEnabled;
                _containerManager.SaveLocalSettingsToFile();
                Logger.Info($"Active Directory Role synchronization is {(isEnabled ? "On" : "Off")} now.");
            }
            return GetItems();
        }

        public SyncItems ChangeCatalogSyncSettings(Catalog catalog)
        {
            try
            {
                // A null catalog throws here, before anything changes. The exception is logged and
                // the current items are still returned.
                Logger.Info($"Catalog {catalog.Id}: settings changed (sync {(catalog.AutoSync ? "On" : "Off")})");
                // The catalog is stored before the throttle lookup, so GetCatalogThrottle is
                // called with the catalog as just changed.
                _containerManager.Container.AddCatalog(catalog);
                _containerManager.Container.GetCatalogThrottle(catalog).Reset();
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        public SyncItems ChangeCatalogAutoSyncSettings(int catalogId, bool autoSync)
        {
            try
            {
                Logger.Info($"Catalog {catalogId}: sync settings changed (sync {(autoSync ? "On" : "Off")})");
                var container = _containerManager.Container;
                // The flag is set by id first. The catalog object is then looked up separately,
                // only to reach its throttle.
                container.SetCatalogAutoSync(catalogId, autoSync);
                var catalog = container.Catalogs.FirstOrDefault(m => m.Id == catalogId);
                // GetCatalogThrottle receives null when no catalog has this id. Any resulting
                // exception is only logged, and the current items are still returned.
                container.GetCatalogThrottle(catalog).Reset();
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return GetItems();
        }
        #endregion

        #region Import data source methods
        /// <summary>
        /// The data source methods share one pattern: change the container, start a save to the
        /// server and the file, log any error, and return GetItems even on failure. A null data
        /// source still logs an empty name and id, because of the ?. operators.
        /// </summary>
        public SyncItems AddOrUpdateQBDataSource(QBDataSource dataSource)
        {
            try
            {
                Logger.Info("Add or update QuickBooks data source '" + dataSource?.Name + "' (" + dataSource?.Id + ")");
                // The data source is passed on as given, including null.
                _containerManager.Container.AddOrUpdateQBDataSource(dataSource);
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        /// <summary>
        /// Removal by id. What happens to an unknown id is up to the container.
        /// </summary>
        public SyncItems RemoveQBDataSource(string id)
        {
            try
            {
                Logger.Info("Remove QuickBooks data source '" + id + "'");
                _containerManager.Container.RemoveQBDataSource(id);
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        /// <summary>
        /// Same add-or-update pattern as the QB data sources, for InfV data sources.
        /// </summary>
        public SyncItems AddOrUpdateInfVDataSource(InfVDataSource dataSource)
        {
            try
            {
                Logger.Info("Add or update Dorveren VISUAL data source '" + dataSource?.Name + "' (" + dataSource?.Id + ")");
                _containerManager.Container.AddOrUpdateInfVDataSource(dataSource);
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        /// <summary>
        /// Same removal pattern, by id, for InfV data sources.
        /// </summary>
        public SyncItems RemoveInfVDataSource(string id)
        {
            try
            {
                Logger.Info("Remove Dorveren VISUAL data source '" + id + "'");
                _containerManager.Container.RemoveInfVDataSource(id);
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        /// <summary>
        /// Same add-or-update pattern, for OneS data sources.
        /// </summary>
        public SyncItems AddOrUpdateOneSDataSource(OneSDataSource dataSource)
        {
            try
            {
                Logger.Info("Add or update 1C data source '" + dataSource?.Name + "' (" + dataSource?.Id + ")");
                _containerManager.Container.AddOrUpdateOneSDataSource(dataSource);
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        /// <summary>
        /// Same removal pattern, by id, for OneS data sources.
        /// </summary>
        public SyncItems RemoveOneSDataSource(string id)
        {
            try
            {
                Logger.Info("Remove 1C data source '" + id + "'");
                _containerManager.Container.RemoveOneSDataSource(id);
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        /// <summary>
        /// Waits up to NormalTestConnectionTimeout (55 s) for the test. A result that arrives in
        /// time is returned at once under a fresh id that is never registered. Otherwise a pending
        /// operation is registered and the client polls CheckOneSTestStatusAsync with its id. The
        /// test itself is still bounded by ExtendedTestConnectionTimeout (5 min) inside
        /// TestConnectionWrapperAsync.
        /// </summary>
        public async Task<AsyncOperation<TestDataSourceResult>> StartOneSTestAsync(OneSDataSource dataSource)
        {
            // The test is started before the delay timer, so both race from about the same moment.
            var testConnectionTask = TestOneSDataSource(dataSource);
            var delayTask = Task.Delay(NormalTestConnectionTimeout);
            // TestOneSDataSource maps errors and timeouts to a result, so the winning test task
            // normally yields a result rather than throwing when awaited.
            var completedTask = await Task.WhenAny(testConnectionTask, delayTask);
            if (completedTask == testConnectionTask) // The test connection task finished before timeout, so return the result immediately 
                return new AsyncOperation<TestDataSourceResult>(Guid.NewGuid(), await testConnectionTask);

            // The test connection task takes more than NormalTestConnectionTimeout seconds, so register it for future testing
            var operationId = Guid.NewGuid();
            var operation = new AsyncOperation<TestDataSourceResult>(operationId);
            // TryAdd with a freshly generated Guid, so the key is not expected to exist yet.
            _testDataSourceAsyncOperations.TryAdd(operationId, operation);
            // Not awaited on purpose: the continuation swaps in the finished operation later, and
            // this method returns the pending one now.
            ContinueDataSourceTesting(testConnectionTask, operationId, operation);
            return operation;
        }

        private async Task ContinueDataSourceTesting(Task<TestDataSourceResult> task, Guid operationId, AsyncOperation<TestDataSourceResult> operation)
        {
            try
            {
                // Awaited only after the 55 s wait has already passed. On success the pending
                // entry is swapped for a completed one that carries the result.
                var result = await task;
                // TryUpdate only replaces the exact pending instance registered above. If the
                // entry is gone, the result is dropped.
                _testDataSourceAsyncOperations.TryUpdate(operationId, new AsyncOperation<TestDataSourceResult>(operationId, result), operation);
            }
            catch (Exception e)
            {
                // A failure is stored through the message constructor. It replaces the pending
                // entry under the same compare rule as a success.
                _testDataSourceAsyncOperations.TryUpdate(operationId, new AsyncOperation<TestDataSourceResult>(operationId, e.Message), operation);
            }
        }

        /// <summary>
        /// Returns null for an unknown id or for one already collected. A completed operation is
        /// removed on the first poll that sees it, so each result is delivered only once. A pending
        /// operation stays registered until it completes.
        /// </summary>
        public Task<AsyncOperation<TestDataSourceResult>> CheckOneSTestStatusAsync(Guid operationId)
        {
            // An unknown id, and an id whose completed result was already collected, both fall
            // through to null.
            if (_testDataSourceAsyncOperations.TryGetValue(operationId, out var operation))
            {
                if (operation.Status == AsyncOperationStatus.Completed) // Test operation finished and does not need to be registered any more
                {
                    // Remove the completed operation from the registered operations and send it as the result
                    _testDataSourceAsyncOperations.TryRemove(operationId, out var removedOperation);
                }
                // The operation read above is returned even when it was just removed, so the
                // caller still receives the completed result.
                return Task.FromResult(operation);
            }
            return Task.FromResult((AsyncOperation<TestDataSourceResult>)null);
        }

        /// <summary>
        /// Same update pattern as the other data source methods, for the single OneS HRM data
        /// source.
        /// </summary>
        public SyncItems UpdateOneSHRMDataSource(OneSDataSource dataSource)
        {
            try
            {
                Logger.Info("Update 1C HRM data source '" + dataSource?.Name + "' (" + dataSource?.Id + ")");
                _containerManager.Container.UpdateOneSHRMDataSource(dataSource);
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        public SyncItems DeleteOneSHRMDataSource(OneSDataSource dataSource)
        {
            try
            {
                Logger.Info("Delete 1C HRM data source '" + dataSource?.Name + "' (" + dataSource?.Id + ")");
                // Deletion is by id only. A null data source passes a null id.
                _containerManager.Container.DeleteOneSHRMDataSource(dataSource?.Id);
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        /// <summary>
        /// Same update-and-save pattern, for the OneS HRM employee card mapping.
        /// </summary>
        public SyncItems UpdateOneSHRMEmployeeCardMapping(OneSHRMEmployeeCardMapping employeeCardMapping)
        {
            try
            {
                Logger.Info($"Update 1C HRM employee card mapping: form id {employeeCardMapping?.FormId}");
                _containerManager.Container.UpdateOneSHRMEmployeeCardMapping(employeeCardMapping);
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }
        #endregion

        /// <summary>
        /// The new credentials are written to settings before the token check because
        /// ApiCommunicator reads them from _settings. On failure both values are restored, and they
        /// are saved only on success. The worker is stopped first and stays stopped if the check
        /// fails.
        /// </summary>
        public async Task<SyncItems> ChangeCredentialsAsync(string login, string secretKey)
        {
            // Rollback values and a flag that says whether _settings currently holds new, unsaved
            // credentials. The catch block uses both.
            string oldLogin = null, oldSecret = null;
            var credentialsPending = false;
            try
            {
                Logger.Info("Login " + login + " Credentials changed");
                StopSyncWorker();
                // Empty credentials return without touching settings, but the sync worker has
                // already been stopped.
                if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(secretKey))
                {
                    return new SyncItems { Connected = false, ChangeCredentialsError = ChangeCredentialsErrorCode.EmptyCredentials };
                }
                _settings.Read();
                // Bounds the token request to 40 s. Cancellation surfaces as TaskCanceledException
                // and is reported as NoAnswerFromServer.
                var cts = new CancellationTokenSource(CheckTokenTimeoutInSeconds);
                oldLogin = _settings.Login;
                oldSecret = _settings.SecretKey;
                // Set before the new values are written, so an exception after this point restores
                // the old pair.
                credentialsPending = true;
                _settings.Login = login;
                _settings.SecretKey = secretKey;
                // Runs with the new credentials now held in _settings.
                Api.Requests.GetAccessTokenResult getTokenResult = await _api.GetAccessTokenAsync(cts.Token);
                // A null result fails this comparison and takes the rollback path below.
                if (getTokenResult?.Code == Api.Requests.GetAccessTokenResultCode.Success)
                {
                    _settings.SetSupportForm(_api.Endpoints.Base.WebAppUrl);
                    // Saved before credentialsPending is cleared. An exception after this point
                    // leaves the new credentials saved.
                    _settings.Save();
                    credentialsPending = false;
                    // InitAsync swallows its errors. On a first sign-in where it failed,
                    // _containerManager is still null, the next line throws, and the catch reports
                    // ServerNotFound while the new credentials stay saved.
                    await InitAsync();
                    await _containerManager.GetActualItemsAsync(false);
                    return GetItems();
                }
                // On any non-success code the old pair is restored in memory only. Nothing is
                // saved.
                _settings.Login = oldLogin;
                _settings.SecretKey = oldSecret;
                var result = new SyncItems { Connected = false };
                return FillChangeCredentialsError(result, getTokenResult);
            }
            catch (Exception e)
            {
                Logger.Error(e, SyncText.LoginExceptionFormat);
                // Only restores when the new values were written but not yet saved.
                if (credentialsPending)
                {
                    _settings.Login = oldLogin;
                    _settings.SecretKey = oldSecret;
                }
                // Example: a token request still running after 40 s is cancelled, raises
                // TaskCanceledException, and gives NoAnswerFromServer. Any other failure, such as
                // a connection error, gives ServerNotFound.
                var result = new SyncItems
                {
                    Connected = false,
                    ChangeCredentialsError = IsTaskCancelledException(e)
                        ? ChangeCredentialsErrorCode.NoAnswerFromServer
                        : ChangeCredentialsErrorCode.ServerNotFound
                };
                return result;
            }
        }

        /// <summary>
        /// Checks the 1C data file through the 1C connector; its error is returned as the message.
        /// </summary>
        private static Task<TestDataSourceResult> TestOneSDataSource(OneSDataSource dataSource)
        {
            // The 5-minute token from the wrapper is passed to CheckDataFileAsync, so the check
            // itself can observe cancellation.
            return TestConnectionWrapperAsync(
                async ct => {
                    // The data source is checked through the 1C connector of the installed platform.
                    CheckDataFileResult checkDataFileCatalogsResult;
                    // The proxy is disposed as soon as the check completes, before its result is
                    // inspected.
                    using (var oneSProxy = ConnectorFactory.CreateProxy<IOneSProviderAsync>(OneSHelper.GetOneSPlatform()))
                        checkDataFileCatalogsResult = await oneSProxy.Connector.CheckDataFileAsync(dataSource.CreateOneSDataFile(), ct);

                    // A null result counts as success, since only a non-None error produces
                    // Failed.
                    if (checkDataFileCatalogsResult != null && checkDataFileCatalogsResult.Error != OneSError.None)
                    {
                        var result = new TestDataSourceResult
                        {
                            Status = TestDataSourceStatus.Failed,
                            ErrorMessage = OneSHelper.BuildOneSExportErrorMessage(checkDataFileCatalogsResult)
                        };
                        return result;
                    }

                    return new TestDataSourceResult { Status = TestDataSourceStatus.Successful };
                },
                () => new TestDataSourceResult { Status = TestDataSourceStatus.TimedOut },
                ex => new TestDataSourceResult { Status = TestDataSourceStatus.Failed, ErrorMessage = ex.Message },
                ExtendedTestConnectionTimeout);
        }

        /// <summary>
        /// Walks the whole InnerException chain, so a cancellation wrapped in AggregateException or
        /// another exception still counts.
        /// </summary>
        private bool IsTaskCancelledException(Exception e)
        {
            // Matches TaskCanceledException only. A plain OperationCanceledException, its base
            // type, does not count.
            if (e is TaskCanceledException)
                return true;
            return e.InnerException != null && IsTaskCancelledException(e.InnerException);
        }

        public UserInfo GetUserInfo()
        {
            // Reads the container directly, so it throws when no container exists.
            return _containerManager.Container.User;
        }

        /// <summary>
        /// Builds the snapshot the UI shows. It reports Connected = false while no container exists
        /// (before sign-in or after a failed InitAsync) and for a superseded UI session.
        /// Collections are copied with ToList, while data sources are passed by reference.
        /// </summary>
        public SyncItems GetItems()
        {
            // check processing time
            var sw = Stopwatch.StartNew();
            try
            {
                // The ?. covers both a missing manager and a manager without a container.
                if (_containerManager?.Container == null)
                    return new SyncItems { Connected = false };

                // Checked before the callback is captured, so a disabled session never takes over
                // RequestCallback.
                if (CheckForMultipleUIConnection())
                    return new SyncItems { Connected = false, MultipleUIFound = true };
                try
                {
                    // Captures the callback channel of the most recent GetItems caller. It is
                    // stored in a static field, so the last UI to poll receives callbacks. Outside
                    // a duplex context this yields null.
                    RequestCallback = OperationContext.Current?.GetCallbackChannel<ICallbackContract>();
                }
                catch
                {
                    RequestCallback = null;
                }
                // BackupInfo is copied field by field into a new object, so the snapshot does not
                // hand out the container's own instance. ImportExportInfo is copied through its
                // constructor.
                var result = new SyncItems()
                {
                    Catalogs = _containerManager.Container.Catalogs.ToList(),
                    Forms = _containerManager.Container.Forms.ToList(),
                    Persons = _containerManager.Container.Persons.ToList(),
                    User = _containerManager.Container.User,
                    BackupInfo = _containerManager.Container.BackupInfo == null
                        ? null
                        : new BackupInfo
                        {
                            Completed = _containerManager.Container.BackupInfo.Completed,
                            InProgress = _containerManager.Container.BackupInfo.InProgress,
                            MachineId = _containerManager.Container.BackupInfo.MachineId,
                            Message = _containerManager.Container.BackupInfo.Message,
                            Path = _containerManager.Container.BackupInfo.Path,
                            Total = _containerManager.Container.BackupInfo.Total,
                            SecondsElapsed = _containerManager.Container.BackupInfo.SecondsElapsed,
                            WithFiles = _containerManager.Container.BackupInfo.WithFiles,
                            StartingDate = _containerManager.Container.BackupInfo.StartingDate
                        },
                    ImportExportInfo =
                        new ImportExportInfo(_containerManager.Container.ImportExportInfo),
                    DataSyncConfig = _containerManager.Container.DataSyncConfigs.ToList(),
                    Connected = _containerManager.Container.IsConnected,
                    SchemeVersions = _containerManager.Container.GetSchemeVersions(),
                    LastVersion = _containerManager.Container.LastVersion,
                    ADIntegrationInfo = _containerManager.Container.ADIntegrationInfo,
                    ADUserSyncEnabled = _containerManager.Container.ADUserSyncEnabled,
                    ADRolesIntegrationInfo = _containerManager.Container.ADRolesIntegrationInfo,
                    ADRoleSyncEnabled = _containerManager.Container.ADRoleSyncEnabled,
                    QBDataSources = _containerManager.Container.QBDataSources,
                    InfVDataSources = _containerManager.Container.InfVDataSources, 
                    OneSDataSources = _containerManager.Container.OneSDataSources,
                    OneSHRMDataSources = _containerManager.Container.OneSHRMDataSources,
                    OneSHRMSyncEnabled = _containerManager.Container.OneSHRMSyncEnabled,
                    OneSHRMEmployeeCardSyncEnabled = _containerManager.Container.OneSHRMEmployeeCardSyncEnabled
                };
                return result;
            }
            finally
            {
                // Logs calls slower than 15 s. The return value is unaffected.
                if (sw.Elapsed > TimeSpan.FromSeconds(15))
                    Logger.Info($"Processing time in method GetItems() is too long: {sw.Elapsed}");
            }
        }

        /// <summary>
        /// Tracks WCF sessions that poll GetItems. It returns true when this session has been
        /// disabled because a newer session appeared. A session without an id is never blocked. The
        /// first call from a session registers it.
        /// </summary>
        private bool CheckForMultipleUIConnection()
        {
            // SessionId is present only on bindings that keep sessions. Calls without one are
            // never tracked or blocked.
            var sessionId = OperationContext.Current?.SessionId;
            if (string.IsNullOrEmpty(sessionId))
                return false;
            // One timestamp serves both the registration and the 3-second age test below.
            var dt = DateTime.UtcNow;
            // The session list is shared across concurrent calls, since the service is a single
            // instance with ConcurrencyMode.Multiple.
            lock (UISessionsSync)
            {
                // Linear search. This class only ever adds entries, so the list grows with each
                // new session id.
                var sessionInfo = UISessions.FirstOrDefault(m => m.Id == sessionId);
                if (sessionInfo == null)
                {
                    // The first poll from a session only registers it and is never blocked.
                    UISessions.Add(new UISessionInfo { Id = sessionId, Created = dt });
                    return false;
                }

                // Once set, IsDisabled is never cleared in this class, so this session reports
                // MultipleUIFound on every later poll.
                if (sessionInfo.IsDisabled)
                    return true; // old session

                // A newer session disables this one only if that session was created at least 3
                // seconds ago. A UI reconnecting briefly does not lock out the current one, and
                // the caller itself is never disabled by this call.
                UISessions.Where(m => m.Id != sessionInfo.Id && m.Created > sessionInfo.Created && m.Created.AddSeconds(3) <= dt).ToList().ForEach(m => m.IsDisabled = true);
                // Example: session A registers at 10:00:00 and B at 10:00:01. When A polls at
                // 10:00:04 or later, B is newer and at least 3 s old, so B is marked disabled and
                // B's next poll returns true. If A polls at 10:00:03, B is left alone for now.
                return false;
            }
        }

        /// <summary>
        /// Данные для отслеживания нескольких подключений UI
        /// </summary>
        private readonly List<UISessionInfo> UISessions = new List<UISessionInfo>();
        /// <summary>
        /// Lock object for UISessions. Kept separate from the list itself.
        /// </summary>
        private readonly object UISessionsSync = new object();

        /// <summary>
        /// Per-session record. Sessions are matched by Id, ordered by Created, and blocked by
        /// IsDisabled.
        /// </summary>
        private class UISessionInfo
        {
            public string Id { get; set; }
            /// <summary>
            /// UTC time of the session's first GetItems poll.
            /// </summary>
            public DateTime Created { get; set; }

            public bool IsDisabled { get; set; }
        }

        #region Logout and backup methods

        /// <summary>
        /// Clears settings and deletes the local container state. Errors are only logged, and the
        /// call always reports a disconnected state.
        /// </summary>
        public SyncItems Logout()
        {
            try
            {
                Logger.Info("Logging out");
                // The worker is stopped before settings and container state are cleared, so it
                // does not keep running against them.
                StopSyncWorker();
                _settings.Clear();
                // If no manager exists this throws after settings were already cleared. The error
                // is logged and a disconnected state is still returned.
                _containerManager.Clear();
                _containerManager.DeleteCompletely();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return new SyncItems { Connected = false };
        }

        public SyncItems StartBackUp(string path, bool withFiles)
        {
            try
            {
                Logger.Info("Starting backup");

                // A new id for this backup run. The same value is stored in BackupInfo.MachineId
                // and passed as a separate argument.
                var machineId = Guid.NewGuid().ToString();
                _containerManager.Container.SetBackupInfo(
                    new BackupInfo
                    {
                        Path = path,
                        InProgress = true,
                        WithFiles = withFiles,
                        StartingDate = Extensions.GetDateTimeString(DateTime.Now, BackupDateFormat),
                        MachineId = machineId,
                    }, machineId, path);
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        public SyncItems ChangeBackUp(string path, bool withFiles)
        {
            try
            {
                Logger.Info("changing backup settings");

                // Backup settings cannot change while a backup runs. The existing MachineId is
                // kept so this change does not start a new machine's backup.
                if (_containerManager.Container.BackupInfo?.InProgress != true)
                {
                    // InProgress is false here, so changing settings never marks a backup as
                    // running. StartingDate is refreshed to the current local time.
                    _containerManager.Container.SetBackupInfo(
                    new BackupInfo
                    {
                        Path = path,
                        InProgress = false,
                        WithFiles = withFiles,
                        StartingDate = Extensions.GetDateTimeString(DateTime.Now, BackupDateFormat),
                        MachineId = _containerManager.Container?.BackupInfo?.MachineId,
                    }, _containerManager.Container?.BackupInfo?.MachineId, path);
                    _containerManager.SaveSettingsToServerAndFileAsync();
                }
                else
                {
                    Logger.Info("unable to change backup settings while backup is running");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        public SyncItems CancelBackup()
        {
            try
            {
                Logger.Info("Canceling backup");
                // Clearing happens regardless of whether a backup is running. The change is then
                // saved to the server and the file.
                _containerManager.Container.ClearBackupInfo();
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }
        #endregion

        #region Active Directory Integration methods
        public SyncItems StartADIntegration(ADIntegrationInfo info, SyncOrgMembersParam syncUsers)
        {
            try
            {
                // A null parameter means only the integration settings are stored, with no member
                // list. The log line tells the two cases apart.
                if (syncUsers != null)
                    Logger.Info($"Starting Active Directory users import: {syncUsers.SyncMembers?.Length} users to sync");
                else
                    Logger.Info($"Store Active Directory import settings");

                // The ?. operators pass null member and role arrays when there is nothing to sync.
                _containerManager.Container.StartADIntegration(info, syncUsers?.SyncMembers, syncUsers?.SyncRoles);
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        public SyncItems CancelADIntegration()
        {
            try
            {
                Logger.Info("Cancel Active Directory import users process");
                _containerManager.Container.CancelADIntegrationProcess();
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        public SyncItems StartADRolesIntegration(ADRolesIntegrationInfo info, SyncOrgRolesParam syncRoles)
        {
            try
            {
                // Same split as the user integration: null means settings only.
                if (syncRoles != null)
                    Logger.Info($"Starting Active Directory roles import: {syncRoles.SyncRoles?.Length} roles to sync");
                else
                    Logger.Info($"Store Active Directory roles import settings");

                _containerManager.Container.StartADRolesIntegration(info, syncRoles?.SyncRoles);
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        public SyncItems CancelADRolesIntegration()
        {
            try
            {
                Logger.Info("Cancel Active Directory roles import process");
                _containerManager.Container.CancelADRolesIntegrationProcess();
                _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return GetItems();
        }

        public async Task<GetOrgMembersResult> GetOrgMembersAsync()
        {
            // Returned in every case. Members keeps its default when the response or its member
            // list is null, and ErrorMessage is set only on an exception.
            var result = new GetOrgMembersResult();
            try
            {
                var getMembersResponse = await _api.GetOrgMembersAsync();
                if (getMembersResponse?.Members != null)
                    result.Members = getMembersResponse.Members.Select(m => ConvertToDataContact(m)).ToArray();
            }
            catch (Exception e)
            {
                Logger.Error(e);
                result.ErrorMessage = e.Message;
            }
      
            return result;
        }

        public async Task<GetOrgRolesResult> GetOrgRolesAsync()
        {
            var result = new GetOrgRolesResult();
            try
            {
                var rolesResult = await _api.GetOrgRolesAsync();
                if (rolesResult?.Roles != null)
                    result.Roles = rolesResult.Roles.Select(m => ConvertToDataContact(m)).ToArray();
            }
            catch (Exception e)
            {
                Logger.Error(e);
                result.ErrorMessage = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Field-by-field copy from the API type into the data contract type. Reference-type fields
        /// such as Departments are shared with the source object, not cloned.
        /// </summary>
        private OrgMember ConvertToDataContact(ZenleMex.Api.Requests.OrgMember source)
        {
            return new OrgMember
            {
                Id = source.Id,
                FirstName = source.FirstName,
                LastName = source.LastName,
                NativeFirstName = source.NativeFirstName,
                NativeLastName = source.NativeLastName,
                Email = source.Email,
                IsActive = source.IsActive,
                Position = source.Position,
                Departments = source.Departments,
                ExternalId = source.ExternalId,
                IsVIP = source.IsVIP,
                IsFired = source.IsFired
            };
        }

        /// <summary>
        /// Same copy for roles. Members is shared with the source object.
        /// </summary>
        private OrgRole ConvertToDataContact(ZenleMex.Api.Requests.OrgRole source)
        {
            return new OrgRole
            {
                Id = source.Id,
                Name = source.Name,
                ExternalId = source.ExternalId,
                IsBanned = source.IsBanned,
                Members = source.Members
            };
        }
        #endregion

        #region Test Connection Methods
        public TestGPConnectionResult TestGPConnection(string server, string database)
        {
            // A timeout gives ConnectionError without a message. An exception gives
            // ConnectionError with the exception's message.
            return TestConnectionWrapper(
                () =>
                {
                    Logger.Info("Test GP connection");
                    return GPHelper.TestConnection(server, database);
                },
                () => new TestGPConnectionResult { Code = TestGPConnectionResultCode.ConnectionError },
                ex => new TestGPConnectionResult { Code = TestGPConnectionResultCode.ConnectionError, Message = ex.Message });
        }

        public bool TestConnection(string connectionString, OdbcDriver driver)
        {
            // Success, timeout and exception all collapse into a bool, so the caller gets no
            // reason for a failure.
            return TestConnectionWrapper(
                () =>
                {
                    Logger.Info("Test connection");
                    return Util.TestConnection(connectionString, driver);
                },
                () => false,
                ex => false);
        }

        /// <summary>
        /// Validation stops at the first problem found: an empty string, then a missing OleDb
        /// provider, then a missing ODBC driver. CSV sources only validate the file. Other drivers
        /// try each platform in order until one connects.
        /// </summary>
        public ConnectionDiscoverResult TestConnectionDiscover(OdbcDriver driver, string connectionString, PlatformBitness platformBitness)
        {
            return TestConnectionWrapper(
                () =>
                {
                    var result = new ConnectionDiscoverResult { ConnectionString = connectionString };

                    // The inner try turns most failures into ErrorMessage on the same result. The
                    // wrapper's exception path is left for failures outside this block.
                    try
                    {
                        var messages = new List<string>();
                        // Example: an OleDb string with no Provider key stops at TCD_ProviderEmpty
                        // and tries no connection. An unparsable string also yields a null name
                        // and stops at the same step.
                        if (string.IsNullOrWhiteSpace(connectionString))
                            messages.Add(SyncText.TCD_CSEmpty);
                        else if (driver == OdbcDriver.OleDb && string.IsNullOrWhiteSpace(ParseOleDbConnectonStringProviderName(connectionString)))
                            messages.Add(SyncText.TCD_ProviderEmpty);
                        else if (driver != OdbcDriver.OleDb && string.IsNullOrWhiteSpace(ParseOdbcConnectonStringDriverName(connectionString)))
                            messages.Add(SyncText.TCD_DriverEmpty);
                        else if (driver == OdbcDriver.Csv)
                        {
                            // CSV sources never open a connection. Validating the parsed file is
                            // the whole test, and an invalid file throws into the catch below.
                            var fileName = CsvDataSourceHelper.ParseFileName(connectionString);
                            CsvDataSourceHelper.ValidateFileForImport(fileName);
                            result.IsSuccess = true;
                        }
                        else
                        {
                            // With no explicit bitness, 64-bit is tried first on a 64-bit OS, then
                            // 32-bit. On a 32-bit OS only X86 is tried.
                            var platforms = new List<PlatformBitness>();
                            // Example: an X86 request on a 64-bit OS tries only X86. A request for
                            // any bitness tries X64 first, then X86.
                            if (platformBitness == PlatformBitness.X86 || platformBitness == PlatformBitness.X64)
                                platforms.Add(platformBitness); // For direct platform check -- only use it
                            else
                            {
                                // Both bitness should be checked
                                if (Environment.Is64BitOperatingSystem)
                                    platforms.Add(PlatformBitness.X64); // Check 64-bit version first
                                platforms.Add(PlatformBitness.X86);
                            }
                            foreach (var platform in platforms)
                            {
                                // Reached only when X64 was requested explicitly on a 32-bit OS.
                                // Only a message is added, and no connection is tried.
                                if (platform == PlatformBitness.X64 && !Environment.Is64BitOperatingSystem)
                                {
                                    // 64-bit version can't be checked on 32-bit system
                                    if (driver == OdbcDriver.Oracle)
                                        messages.Add(SyncText.TCD_OracleDriverVersionNotSupported);
                                    else if (driver == OdbcDriver.OleDb)
                                        messages.Add(string.Format(SyncText.TCD_ProviderVersionNotSupported, ParseOdbcConnectonStringDriverName(connectionString)));
                                    else
                                        messages.Add(string.Format(SyncText.TCD_DriverVersionNotSupported, ParseOdbcConnectonStringDriverName(connectionString)));
                                }
                                else if (platform == PlatformBitness.X86 || platform == PlatformBitness.X64)
                                {
                                    // On failure the check appends its reasons to messages, and
                                    // the loop moves on to the next platform.
                                    if (CheckConnectionForPlatform(messages, driver, connectionString, platform))
                                    {
                                        result.IsSuccess = true;
                                        // Null means the requested bitness worked. Otherwise it is
                                        // the bitness the client should switch to, for example X64
                                        // when Any was requested.
                                        result.UsePlatformBitness = platformBitness == platform ? (PlatformBitness?)null : platform;
                                        break;
                                    }
                                }
                            }
                        }

                        // The loop may add null first lines, so nulls are dropped and repeated
                        // messages are merged into one.
                        result.Message = messages.Any(m => m != null) ? string.Join(Environment.NewLine, messages.Where(m => m != null).Distinct()) : null;
                    }
                    catch (Exception ex)
                    {
                        // Messages gathered before the exception are not copied into
                        // result.Message, because that assignment comes after the point where the
                        // exception was thrown.
                        result.IsSuccess = false;
                        result.ErrorMessage = ex.Message;
                    }

                    return result;
                },
                () => new ConnectionDiscoverResult { ConnectionString = connectionString, IsSuccess = false },
                ex => new ConnectionDiscoverResult { ConnectionString = connectionString, IsSuccess = false, ErrorMessage = ex.Message });
        }

        /// <summary>
        /// Unlike StartQueryInfoAsync, nothing is registered here. After 55 s the client gets
        /// DbQueryTimeout while the worker task keeps running, and its result is discarded.
        /// </summary>
        public async Task<QueryInfoResult> GetQueryInfoAsync(OdbcDriver driver, string connectionString, string query, PlatformBitness platformBitness, int commandTimeoutSeconds)
        {
            // GetQueryInfoInternal is synchronous, so it runs on the thread pool to let the 55 s
            // race below work.
            var getQueryInfoTask = Task.Run(() => GetQueryInfoInternal(driver, connectionString, query, platformBitness, commandTimeoutSeconds));
            var delayTask = Task.Delay(NormalTestConnectionTimeout);
            var completedTask = await Task.WhenAny(getQueryInfoTask, delayTask);
            if (completedTask == getQueryInfoTask)
                return await getQueryInfoTask;
                
            // Same timeout text that GetQueryInfoResult uses, so both paths report a timeout
            // alike.
            return new QueryInfoResult { ErrorMessage = SyncText.DbQueryTimeout };
        }

        /// <summary>
        /// Runs synchronously and never throws: every error, including an unspecified platform or
        /// an unsupported driver, becomes ErrorMessage.
        /// </summary>
        public QueryInfoResult GetQueryInfoInternal(OdbcDriver driver, string connectionString, string query, PlatformBitness platformBitness, int commandTimeoutSeconds)
        {
            var result = new QueryInfoResult();
            try
            {
                // Any is rejected here, so the caller must first settle on a bitness, for example
                // through TestConnectionDiscover.
                if (platformBitness != PlatformBitness.X86 && platformBitness != PlatformBitness.X64)
                    throw new Exception("Platform should be specified");

                switch (driver)
                {
                    // OraDb settings are built from the parsed connection description.
                    // commandTimeoutSeconds is not passed to ProcessQuery.
                    case OdbcDriver.Oracle:
                        var settings = OraDbHelper.BuildSettings(Util.ParseConnectionDescription(connectionString));
                        using (var proxy = ConnectorFactory.CreateProxy<IOraDbProviderAsync>(platformBitness))
                        {
                            var qResult = proxy.Connector.ProcessQuery(settings, query);
                            // Only column names are returned. A table without a column list gives
                            // an empty array, and a result with neither a table nor an error
                            // leaves both fields unset.
                            if (qResult?.Table != null)
                                result.Columns = qResult.Table.Columns?.Select(c => c.Name)?.ToArray() ?? new string[0];
                            else if (qResult?.ErrorMessage != null)
                                result.ErrorMessage = qResult.ErrorMessage;
                        }
                        break;
                    // Odbc and OleDb share one provider call. The provider handles the string for
                    // either kind.
                    case OdbcDriver.Odbc:
                    case OdbcDriver.OleDb:
                        using (var proxy = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(platformBitness))
                        {
                            var qResult = proxy.Connector.ReadOdbcData(connectionString, query, commandTimeoutSeconds);
                            if (qResult?.Table != null)
                                result.Columns = qResult.Table.Columns?.Select(c => c.Name)?.ToArray() ?? new string[0];
                            else if (qResult?.ErrorMessage != null)
                                result.ErrorMessage = qResult.ErrorMessage;
                        }
                        break;

                    default:
                        // Every other driver, CSV included, ends here and is reported through
                        // ErrorMessage.
                        throw new NotSupportedException($"Driver {driver} is not supported for this request.");
                }
            }
            catch (Exception e)
            {
                result.ErrorMessage = e.Message;
            }
            return result;
        }

        public TableInfoResult GetTableInfo(OdbcDriver driver, string connectionString, string query, PlatformBitness platformBitness)
        {
            var result = new TableInfoResult();
            try
            {
                // Same bitness rule as GetQueryInfoInternal, written with the In helper.
                if (!platformBitness.In(PlatformBitness.X86, PlatformBitness.X64))
                    throw new Exception("Platform should be specified");
    
                switch (driver)
                {
                    case OdbcDriver.Odbc:
                    case OdbcDriver.OleDb:
        
                        using (var proxy = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(platformBitness))
                        {
                            // Uses a fixed 30 s command timeout, since no timeout parameter is
                            // taken.
                            var qResult = proxy.Connector.ReadOdbcData(connectionString, query, 30 /*default command timeout*/);
                            // Expects at least two columns per row: the display name, then the SQL
                            // name. The ?? fallback never applies because ToArray does not return
                            // null.
                            if (qResult?.Table?.Rows != null)
                                result.Tables = qResult.Table.Rows.Select(r => new TableInfo { Name = r[0].ToString(), SqlName = r[1].ToString() }).ToArray() ?? Array.Empty<TableInfo>();
                            else if (qResult?.ErrorMessage != null)
                                result.ErrorMessage = qResult.ErrorMessage;
                            else
                                result.ErrorMessage = SyncText.CannotGetData;
                        }
                        break;

                    default:
                        throw new NotSupportedException($"Driver {driver} is not supported for this request.");
                }
            }
            catch (Exception e)
            {
                result.ErrorMessage = e.Message;
            }
            return result;
        }

        /// <summary>
        /// Same two-stage pattern as StartOneSTestAsync, applied to query metadata. Results are
        /// kept in _queryInfoAsyncOperations and polled through CheckQueryInfoStatusAsync.
        /// </summary>
        public async Task<AsyncOperation<QueryInfoResult>> StartQueryInfoAsync(OdbcDriver driver, string connectionString, string query, PlatformBitness platformBitness, int commandTimeoutSeconds)
        {
            // Runs under TestConnectionWrapperAsync with the 5-minute bound, then races a 55 s
            // delay exactly as StartOneSTestAsync does.
            var testConnectionTask = GetQueryInfoResult(driver, connectionString, query, platformBitness, commandTimeoutSeconds);
            var delayTask = Task.Delay(NormalTestConnectionTimeout);
            var completedTask = await Task.WhenAny(testConnectionTask, delayTask);
            if (completedTask == testConnectionTask) // The test connection task finished before timeout, so return the result immediately 
                return new AsyncOperation<QueryInfoResult>(Guid.NewGuid(), await testConnectionTask);

            // The test connection task takes more than NormalTestConnectionTimeout seconds, so register it for future testing
            var operationId = Guid.NewGuid();
            var operation = new AsyncOperation<QueryInfoResult>(operationId);
            _queryInfoAsyncOperations.TryAdd(operationId, operation);
            // Not awaited. The continuation fills the registered entry later, while this method
            // returns the pending operation now.
            ContinueQueryInfo(testConnectionTask, operationId, operation);
            return operation;
        }
        /// <summary>
        /// Swaps the pending entry for a completed one only while that same pending instance is
        /// still registered, like ContinueDataSourceTesting.
        /// </summary>
        private async Task ContinueQueryInfo(Task<QueryInfoResult> task, Guid operationId, AsyncOperation<QueryInfoResult> operation)
        {
            try
            {
                var result = await task;
                _queryInfoAsyncOperations.TryUpdate(operationId, new AsyncOperation<QueryInfoResult>(operationId, result), operation);
            }
            catch (Exception e)
            {
                _queryInfoAsyncOperations.TryUpdate(operationId, new AsyncOperation<QueryInfoResult>(operationId, e.Message), operation);
            }
        }

        /// <summary>
        /// Removes a completed entry on the first poll that sees it. Later polls for the same id
        /// return null.
        /// </summary>
        public Task<AsyncOperation<QueryInfoResult>> CheckQueryInfoStatusAsync(Guid operationId)
        {
            // An unknown id, and one already collected, return null.
            if (_queryInfoAsyncOperations.TryGetValue(operationId, out var operation))
            {
                if (operation.Status == AsyncOperationStatus.Completed) // Test operation finished and does not need to be registered any more
                {
                    // Remove the completed operation from the registered operations and send it as the result
                    _queryInfoAsyncOperations.TryRemove(operationId, out var removedOperation);
                }
                return Task.FromResult(operation);
            }
            return Task.FromResult((AsyncOperation<QueryInfoResult>)null);
        }

        private Task<QueryInfoResult> GetQueryInfoResult(OdbcDriver driver, string connectionString, string query, PlatformBitness platformBitness, int commandTimeoutSeconds)
        {
            // The token ct is not passed on, so GetQueryInfoInternal runs to its own end. It
            // already turns its errors into ErrorMessage.
            return TestConnectionWrapperAsync(
                 async ct => await Task.Run(() => GetQueryInfoInternal(driver, connectionString, query, platformBitness, commandTimeoutSeconds)),
                 () => new QueryInfoResult { ErrorMessage = SyncText.DbQueryTimeout },
                 ex => new QueryInfoResult { ErrorMessage = ex.Message },
                 ExtendedTestConnectionTimeout);
        }

        /// <summary>
        /// OraDb sources go through their own connector. Every other driver uses the shared data
        /// source provider.
        /// </summary>
        private bool CheckConnectionForPlatform(List<string> messages, OdbcDriver driver, string connectionString, PlatformBitness platform)
        {
            if (driver == OdbcDriver.Oracle)
                return CheckOraDbConnectionForPlatform(messages, connectionString, platform);

            return CheckDataSourceConnectionForPlatform(messages, driver, connectionString, platform);
        }

        /// <summary>
        /// Any exception creating or using the connector is swallowed without a message. It counts
        /// only as a failure for this platform, so the next bitness is still tried.
        /// </summary>
        private bool CheckOraDbConnectionForPlatform(List<string> messages, string connectionString, PlatformBitness platform)
        {
            // The settings are built outside the try, so a connection string that cannot be parsed
            // throws to TestConnectionDiscover's catch and ends the platform loop.
            var settings = OraDbHelper.BuildSettings(Util.ParseConnectionDescription(connectionString));
            try
            {
                using (var proxy = ConnectorFactory.CreateProxy<IOraDbProviderAsync>(platform))
                {
                    var result = proxy.Connector.TestConnection(settings);
                    // Any result without an ErrorMessage counts as success.
                    if (result != null && result.ErrorMessage == null)
                    {
                        // Successful connection, ignore unloading error if it's present
                        return true;
                    }

                    // A null result adds nothing and simply fails this platform.
                    if (result?.ErrorMessage != null)
                        messages.Add(result.ErrorMessage);
                }
            }
            catch
            {
                // Don't add any messages -- Connector may not be registered on the current machine                
            }

            return false;
        }

        private bool CheckDataSourceConnectionForPlatform(List<string> messages, OdbcDriver driver, string connectionString, PlatformBitness platform)
        {
            // Unlike the OraDb check there is no try here. A failure to create the proxy ends
            // TestConnectionDiscover's loop through its catch instead of moving on to the next
            // bitness.
            using (var proxy = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(platform))
            {
                // OleDb and ODBC use different checks on the same connector.
                var result = driver == OdbcDriver.OleDb
                    ? proxy.Connector.CheckOleDBConnection(connectionString)
                    : proxy.Connector.CheckOdbcConnection(connectionString);

                // A null result counts as failure.
                if (result?.IsSuccess == true)
                    return true; // Connection succeeded, returning

                if (driver == OdbcDriver.OleDb)
                {
                    // Adding OleDB provider suggestions
                    var providerName = ParseOleDbConnectonStringProviderName(connectionString) ?? "(unknown)";
                    var availableProviderNames = proxy.Connector.GetOleDbProviderNames();
                    // != true also covers a null provider list, which is treated the same as a
                    // provider missing from the list.
                    if (availableProviderNames?.Any(m => string.Equals(m, providerName, StringComparison.InvariantCultureIgnoreCase)) != true)
                        messages.Add(string.Format(SyncText.TCD_ProviderNotFoundInList, providerName, DataConnectionHelper.GetBitnessLabel(platform)));

                    // Only the first line of the error is kept. A null error adds a null entry,
                    // which TestConnectionDiscover filters out later.
                    messages.Add(GetFirstLine(result?.ErrorMessage));
                }
                else
                {
                    // Add generic failure reason
                    var driverName = ParseOdbcConnectonStringDriverName(connectionString) ?? "(unknown)";
                    // An error text containing [IM002] is treated as a missing driver, so the
                    // installed-driver list is not queried.
                    if (result?.ErrorMessage?.Contains("[IM002]") == true)
                    {
                        messages.Add(string.Format(SyncText.TCD_DriverNotFoundInSystem, driverName, DataConnectionHelper.GetBitnessLabel(platform)));
                    }
                    else
                    {
                        // Queried only when the error is not the missing-driver case. The
                        // comparison ignores case.
                        var availableDriverNames = proxy.Connector.GetOdbcDriverNames();
                        if (availableDriverNames?.Any(m => string.Equals(m, driverName, StringComparison.InvariantCultureIgnoreCase)) != true)
                            messages.Add(string.Format(SyncText.TCD_DriverNotFoundInList, driverName, DataConnectionHelper.GetBitnessLabel(platform)));

                        messages.Add(GetFirstLine(result?.ErrorMessage));
                    }
                }
            }

            return false;
        }

        private string ParseOleDbConnectonStringProviderName(string connectionString)
        {
            try
            {
                // The builder throws on a malformed string, and that becomes null, which callers
                // treat as a missing provider.
                return new OleDbConnectionStringBuilder(connectionString).Provider;
            }
            catch
            {
                return null;
            }
        }

        private string ParseOdbcConnectonStringDriverName(string connectionString)
        {
            try
            {
                // GetDriverName is an extension on the builder. A parse failure becomes null in
                // the same way.
                return new OdbcConnectionStringBuilder(connectionString).GetDriverName();
            }
            catch
            {
                return null;
            }
        }

        private string GetFirstLine(string errorMessage)
        {
            if (errorMessage == null)
                return null;

            // Example: "Login failed\r\nDetails" gives "Login failed". A message that starts with
            // a line break gives an empty string, not null.
            return errorMessage.Split('\r', '\n').FirstOrDefault();
        }

        public TestConnectionResult TestSAPConnection(TalraVan.DataContract.SAPConnectionSettings settings)
        {
            return TestConnectionWrapper(
                () =>
                {
                    // Logs server, system, client and login, but not the password.
                    Logger.Info("Test SAP connection " + settings?.Server + " " + settings?.SystemId + " " + settings?.ClientId + ", " + settings?.UserLogin);

                    // Requested with Any bitness, so the factory chooses the connector.
                    using (var proxy = ConnectorFactory.CreateProxy<ISAPProviderAsync>(PlatformBitness.Any))
                    {
                        var connectionSettings = new Connector.Interfaces.SAPConnectionSettings
                        {
                            UserLogin = settings.UserLogin,
                            UserPassword = settings.UserPassword,
                            ClientId = settings.ClientId,
                            SystemId = settings.SystemId,
                            Server = settings.Server,
                            InstanceNo = settings.InstanceNo,
                            CompanyCode = settings.CompanyCode
                        };

                        var result = proxy.Connector.TestConnection(connectionSettings);

                        // A null result throws here and comes back through the wrapper's exception
                        // path as ConnectionError.
                        if (result.ErrorMessage == null)
                            return new TestConnectionResult() { Code = TestConnectionResultCode.Ok };

                        return new TestConnectionResult() { Code = TestConnectionResultCode.ConnectionError, Message = result.ErrorMessage };
                    }
                },
                () => new TestConnectionResult { Code = TestConnectionResultCode.ConnectionError },
                ex => new TestConnectionResult { Code = TestConnectionResultCode.ConnectionError, Message = ex.Message });
        }

        public TestConnectionResult TestSAPB1Connection(TalraVan.DataContract.SAPB1ConnectionSettings settings)
        {
            return TestConnectionWrapper(
                () =>
                {
                    if (settings == null)
                        throw new ArgumentNullException(nameof(settings));

                    Logger.Info("Test SAP Business One connection " + settings.Server + " " + settings.CompanyDB + ", " + settings.UserLogin);
                    // This provider comes from a factory in this process, not from a connector
                    // proxy. It is disposed when the test ends.
                    using (var provider = new DefaultSAPB1ExporterFactory().CreateSAPB1Provider(settings))
                    {
                        var result = provider.TestConnection();
                        if (result.ErrorMessage == null)
                            return new TestConnectionResult { Code = TestConnectionResultCode.Ok };

                        return new TestConnectionResult { Code = TestConnectionResultCode.ConnectionError, Message = result.ErrorMessage };
                    }
                },
                () => new TestConnectionResult { Code = TestConnectionResultCode.ConnectionError },
                ex => new TestConnectionResult { Code = TestConnectionResultCode.ConnectionError, Message = ex.Message });
        }

        public TestSLConnectionResult TestSLConnection(DynSLConnectionSettings settings)
        {
            return TestConnectionWrapper(
                () =>
                {
                    if (settings == null)
                        throw new ArgumentNullException(nameof(settings));

                    Logger.Info("Test Dynamics SL connection " + settings.Server + ", " + settings.SystemDatabase + ", " + settings.UserLogin);

                    // The system database is checked first, and companies are read only when that
                    // check passes.
                    bool dbChecked = DynSLHelper.CheckSystemDatabase(settings);
                    if (!dbChecked)
                        return new TestSLConnectionResult { Code = TestConnectionResultCode.ConnectionError, Message = string.Format(SyncText.SL_InvalidDatabase, settings.SystemDatabase)};

                    var companies = DynSLHelper.GetCompanies(settings);
                    return new TestSLConnectionResult { Code = TestConnectionResultCode.Ok, Companies = companies };
                },
                () => new TestSLConnectionResult { Code = TestConnectionResultCode.ConnectionError },
                ex => new TestSLConnectionResult { Code = TestConnectionResultCode.ConnectionError, Message = ex.Message });
        }

        public TestConnectionResult TestDorraRioConnection(DorraRioConnectionSettings settings)
        {
            return TestConnectionWrapper(
                () =>
                {
                    if (settings == null)
                        throw new ArgumentNullException(nameof(settings));

                    Logger.Info("Test DorraRio connection (" + settings.ClientID + ")");

                    var client = new DorraRioApiClient(settings.ServerUrl, settings.APIKey, settings.ClientID);
                    // The returned companies are not used: success means only that the call
                    // finished without throwing. A failure inside .Result is an AggregateException
                    // nested in the one from Wait, so the exception mapper's InnerException ?? ex
                    // picks out the real error.
                    var result = Task.Run(async () => await client.GetAuthorizedCompaniesAsync()).Result;

                    return new TestConnectionResult { Code = TestConnectionResultCode.Ok };
                },
                () => new TestConnectionResult { Code = TestConnectionResultCode.ConnectionError },
                ex => new TestConnectionResult { Code = TestConnectionResultCode.ConnectionError, Message = (ex.InnerException ?? ex).Message });
        }

        public TestConnectionResult TestInfVConnection(InfVDataSource settings)
        {
            return TestConnectionWrapper(
                () =>
                {
                    if (settings == null)
                        throw new ArgumentNullException(nameof(settings));

                    Logger.Info($"Test Dorveren VISUAL connection {settings.DatabaseName} {settings.Provider}, {settings.LoginUser}");
                    // Same pattern as the SAP test: an Any-bitness proxy, and a null ErrorMessage
                    // means Ok.
                    using (var proxy = ConnectorFactory.CreateProxy<IInfVProviderAsync>(PlatformBitness.Any))
                    {
                        var result = proxy.Connector.TestConnection(InfVHelper.BuildConnectionSettings(settings));

                        if (result.ErrorMessage == null)
                            return new TestConnectionResult { Code = TestConnectionResultCode.Ok };

                        return new TestConnectionResult { Code = TestConnectionResultCode.ConnectionError, Message = result.ErrorMessage };
                    }
                },
                () => new TestConnectionResult { Code = TestConnectionResultCode.ConnectionError },
                ex => new TestConnectionResult { Code = TestConnectionResultCode.ConnectionError, Message = ex.Message });
        }
        #endregion

        public async Task<ADSynchronizationResult> ADSynchronizationResultAsync(ADSynchronizationResultParam param)
        {
            var result = new ADSynchronizationResult();
            try
            {
                // The AD error code is sent as an int, alongside the message, in one request
                // object.
                var syncResult = await _api.WriteSyncProcessResultOrThrowAsync(
                      new Api.Requests.SyncProcessResultParams { ADUsersImport = new Api.Requests.SyncADResult { ErrorCode = (int)param.ErrorCode, ErrorMessage = param.ErrorMessage } });

                // Errors returned by the server are joined into ErrorMessage. On success
                // ErrorMessage stays null.
                if (syncResult?.Errors?.Any() == true)
                {
                    result.ErrorMessage = string.Join(", ", syncResult.Errors);
                    Logger.Error(string.Format(SyncText.CannotSaveADSynchronizationResult, string.Join(", ", syncResult.Errors)));
                }
            }
            catch (Exception e)
            {
                result.ErrorMessage = e.Message;
                Logger.Error(e, string.Format(SyncText.CannotSaveADSynchronizationResult, e.Message));
            }

            return result;
        }

        /// <summary>
        /// async void: the caller returns at once and never sees failures. The catch inside the
        /// lambda is the only thing stopping an exception from reaching the thread pool.
        /// </summary>
        public async void QuickBooksExportResult(QBExportResult exportResult)
        {
            // The handler runs on the thread pool. Awaiting inside async void only moves the
            // logging of errors onto that task.
            await Task.Run(async () =>
            {
                try
                {
                    // Key used to group worker log entries per form. It is 0 when there is no
                    // request, and a null FormName throws into the catch.
                    var workerLogKey = exportResult?.Request != null ? exportResult.Request.FormId ^ exportResult.Request.FormName.GetHashCode() : 0;

                    // A null TaskId compares as false, so a missing request logs the message
                    // without a task number.
                    if (exportResult?.Request?.TaskId > 0)
                        Logger.Info(string.Format(SyncText.QBExportResultProcessingTask, exportResult?.Request?.TaskId), workerLogKey);
                    else
                        Logger.Info(SyncText.QBExportResultProcessing, workerLogKey);
                    WorkerLogger workerLog = new WorkerLogger();

                    // A missing request gives FormId 0 and a null form name.
                    workerLog.SetFormInfo(exportResult?.Request?.FormId ?? default, exportResult?.Request?.FormName);
                    // Uses exportResult.Request without a null check, so a missing request ends up
                    // in the catch and is only logged.
                    await QBExportProvider.ProcessExportResult(exportResult, _api, _containerManager, workerLog, new SyncId(exportResult.Request.SyncId));
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            });
        }

        public async void QuickBooksCatalogImportResult(QBCatalogImportResult importResult)
        {
            await Task.Run(async () =>
            {
                try
                {
                    // Null-safe logging. A null importResult then throws on the next line into the
                    // catch.
                    Logger.Info("Process QuickBooks catalog '" + importResult?.Request?.CatalogName + "' import result from file '" + Path.GetFileName(importResult?.Request?.FileName) + "'");

                    // Errors are logged but processing still continues, so CatalogManager also
                    // sees failed results.
                    if (importResult.ErrorCode != null || !string.IsNullOrWhiteSpace(importResult.ErrorMessage))
                        Logger.Error("QB Error: " + importResult.ErrorCode + " " + importResult.Request?.FileName + "\n" + importResult.ErrorMessage);

                    // A new CatalogManager is built per result, from the current
                    // _containerManager.
                    var catalogManager = new CatalogManager(this, _api, _containerManager);
                    await catalogManager.ProcessQBCatalogImportResultAsync(importResult);
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            });
        }

        public async void QuickBooksPOImportResult(QBPOImportResult importResult)
        {
            await Task.Run(() =>
            {
                try
                {
                    // Same per-form log key as the export handler. A request with a null FormName
                    // throws into the catch.
                    var workerLogKey = importResult?.Request != null ? importResult.Request.FormId ^ importResult.Request.FormName.GetHashCode() : 0;
                    Logger.Info(string.Format("Processing QuickBooks PO import result for #{0}...", importResult?.Request?.TaskId ?? 0), workerLogKey);
                    // Synchronous processing on the pool thread, against the current container.
                    ImportWorker.ProcessQBImportResult(IntegrationType.QuickBooksPOImport, _api, _containerManager.Container, importResult, workerLogKey);
                }
                catch (Exception e)
                {
                    // An AggregateException is unwrapped before logging, so the log shows the
                    // underlying error.
                    Logger.Error(e.UnwrapIfAggregate());
                }
            });
        }

        public async void QuickBooksEstimateImportResult(QBEstimateImportResult importResult)
        {
            await Task.Run(() =>
            {
                try
                {
                    var workerLogKey = importResult?.Request != null ? importResult.Request.FormId ^ importResult.Request.FormName.GetHashCode() : 0;

                    Logger.Info(string.Format("Processing QuickBooks Estimate import result for task #{0}...", importResult?.Request?.TaskId ?? 0), workerLogKey);
                    ImportWorker.ProcessQBImportResult(IntegrationType.QuickBooksEstimateImport, _api, _containerManager.Container, importResult, workerLogKey);
                }
                catch (Exception e)
                {
                    Logger.Error(e.UnwrapIfAggregate());
                }
            });
        }

        public ProxySettings GetProxySettings()
        {
            // The proxy password is never returned to the caller.
            var result = new ProxySettings
            {
                Server = _settings.ProxyIp,
                Port = _settings.ProxyPort,
                UserLogin = _settings.ProxyUserName,
            };

            // Server must be an absolute URI here. Otherwise the Uri constructor throws to the WCF
            // caller.
            if (!string.IsNullOrEmpty(_settings.Server))
            {
                result.DatacenterAddress = new Uri(_settings.Server).Host;
                result.Scheme = new Uri(_settings.Server).Scheme;
            }

            return result;
        }

        public void SetProxySettings(ProxySettings settings)
        {
            // A null argument clears all proxy fields and, through SetServerSettings, the server.
            _settings.ProxyIp = settings?.Server;
            _settings.ProxyPort = settings?.Port;
            _settings.ProxyUserName = settings?.UserLogin;
            _settings.ProxyPassword = settings?.UserPassword;

            // SetServerSettings saves on its own. The outer Save still persists the proxy values
            // when SetServerSettings returns early for an address it does not accept.
            SetServerSettings(settings?.Scheme, settings?.DatacenterAddress);
            _settings.Save();
        }

        private void SetServerSettings(string scheme, string serverAddress)
        {
            // A blank address clears the server setting, and the save below still runs.
            if (string.IsNullOrWhiteSpace(serverAddress))
            {
                _settings.Server = null;
            }
            else
            {
                // Only a string that parses as a relative URI is accepted. Anything else returns
                // without changing the server setting.
                if (!Uri.TryCreate(serverAddress, UriKind.Relative, out Uri uri)) // Normalizing relative path. Prevents 'http://host/path\object'
                    return;

                // UriBuilder treats the address as the host part, combined with the given scheme.
                var url = new UriBuilder(scheme, uri.ToString()).Uri;
                // Rebuilding the URL from selected components drops the port component.
                _settings.Server = url.GetComponents(
                    UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.UriEscaped);
            }

            // Reached for both a cleared and a rebuilt server.
            _settings.Save();
        }

        public WebAppLinks GetWebAppLinks()
        {
            // Prefers the web app URL from the fetched endpoints, then the stored server, then a
            // fixed default.
            var result = new WebAppLinks()
            {
                BaseUrl = _api.Endpoints?.Base.WebAppUrl ?? _settings.Server ?? "https://pyrus.com/",
                PersonProfileUrlTemplate = _api.Endpoints?.Base.PersonProfileUrlTemplate
            };

            return result;
        }

        public void WriteEventLog(string message)
        {
            // Empty or null messages are dropped, not logged.
            if (!string.IsNullOrEmpty(message))
                Logger.Info(message);
        }

        /// <summary>
        /// Only one log upload runs at a time. A second request while one is Started gets an
        /// operation with Guid.Empty and a message. The new operation is created inside the lock,
        /// but the background task replaces it without the lock.
        /// </summary>
        public Task<AsyncOperation<int>> StartSendLogs()
        {
            lock (_sendingLogsLock)
            {
                // Only a Started operation blocks. A completed or failed earlier upload lets a new
                // one begin.
                if (_sendLogsOperation?.Status == AsyncOperationStatus.Started)
                    return Task.FromResult(new AsyncOperation<int>(Guid.Empty, "Sending already in progress"));
                // Created inside the lock, so the Started check and the replacement happen
                // together.
                _sendLogsOperation = new AsyncOperation<int>(Guid.NewGuid());
            }
            // Created outside the lock, with the support form id current at this moment.
            if (_notifyer == null)
                _notifyer = new TaskNotificationProcessor(_api, _settings.SupportFormId);
            // Read on the request thread before the background task starts, and captured for it.
            var userInfo = GetUserInfo();
            // Not awaited. The request returns at once while the upload runs on the thread pool.
            Task.Run(async () =>
            {
                try
                {
                    Logger.Info("Sending logs to Lorlerex...");

                    var exportedFileNames = new List<string>();
                    // The OS event logs (EventLogSession) exist on Windows only; under Mono the
                    // method that reads them cannot be loaded, and the text logs are sent alone.
                    try { ExportOsEventLogs(userInfo, exportedFileNames); }
                    catch (Exception ex) when (ex is TypeLoadException || ex is MissingMethodException || ex is PlatformNotSupportedException) { Logger.Error(ex); }
                    // The UTC timestamp keeps names apart from one second to the next.
                    // ZipLogFolder refuses a path that already exists.
                    var textLogsZip = Path.Combine(Path.GetTempPath(), $"TalroRioLogs-{DateTime.UtcNow:yyyyMMddHHmmss}.zip");
                    bool hasTextLogs = ZipLogFolder(textLogsZip);
                    // Passes null as the archive when no text log zip was created, so only the
                    // exported OS logs are sent.
                    await _notifyer.SendFilesToSupportAsync(userInfo?.Id, userInfo?.OrganizationId, hasTextLogs ? textLogsZip : null, exportedFileNames.ToArray());
                    if (hasTextLogs)
                        File.Delete(textLogsZip);

                    // The result value is 0. The id of the operation current at this point is
                    // kept, so polls keep working.
                    _sendLogsOperation = new AsyncOperation<int>(_sendLogsOperation.Id, 0);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    // A failure keeps the id and stores the exception message.
                    _sendLogsOperation = new AsyncOperation<int>(_sendLogsOperation.Id, ex.Message);
                }
            });
            // Returns the pending operation. Its final state is read later through
            // CheckSendLogsStatus using the same id.
            return Task.FromResult(_sendLogsOperation);
        }

        /// <summary>
        /// NoInlining keeps the EventLogSession references inside this method, so a runtime without
        /// that type fails when this method is called, inside the filtered catch in StartSendLogs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ExportOsEventLogs(UserInfo userInfo, List<string> exportedFileNames)
        {
            using (var logSession = new EventLogSession())
            {
                // Exports only OS events from the last 24 hours. A log that cannot be
                // exported is logged and skipped, and the remaining logs are still sent.
                var exportSince = DateTime.UtcNow.AddDays(-1);
                // An XPath event filter. The O format writes the UTC time in round-trip ISO 8601
                // form with a trailing Z.
                string logQuery = $"*[System[TimeCreated[@SystemTime > '{exportSince:O}']]]";
                // Three log names are queried, each exported to its own file.
                string[] logNames = { "Application", "System", "TalroRio" };
                foreach (var logName in logNames)
                {
                    Logger.Info($"Querying '{logName}' OS event log...");
                    try
                    {
                        // The sortable s date contains colons. The name goes through
                        // Util.EscapeFileName before .evtx is added, in the temp folder.
                        var fileName = Path.Combine(Path.GetTempPath(), Util.EscapeFileName($"{logName}-{userInfo?.Id}-{exportSince:s}") + ".evtx");
                        // The false argument is tolerateQueryErrors, so a query error fails this
                        // log. Messages are rendered in the current culture.
                        logSession.ExportLogAndMessages(logName, PathType.LogName, logQuery, fileName, false, CultureInfo.CurrentCulture);
                        exportedFileNames.Add(fileName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
            }
        }

        public Task<AsyncOperation<int>> CheckSendLogsStatus()
        {
            // Null before any upload has been started.
            return Task.FromResult(_sendLogsOperation);
        }

        /// <summary>
        /// Same folder ZipLogFolder reads from.
        /// </summary>
        public string GetLogFolderPath() => Util.LogFolder;

        public async Task SendADStructureInformationAsync(string fileName)
        {
            try
            {
                if (_notifyer == null)
                    _notifyer = new TaskNotificationProcessor(_api, _settings.SupportFormId);
                var userInfo = GetUserInfo();
                // The file is deleted only after a successful send. If sending throws, the delete
                // is skipped and the error is logged.
                await _notifyer.SendFilesToSupportAsync(userInfo?.Id, userInfo?.OrganizationId, fileName);
                try
                {
                    // remove the temporary feedback file
                    File.Delete(fileName);
                }
                catch
                {
                    // ignored
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// A null token result leaves no error code, only Connected = false. An unknown result code
        /// throws, and the caller's catch turns that into ServerNotFound.
        /// </summary>
        private SyncItems FillChangeCredentialsError(SyncItems syncItems, Api.Requests.GetAccessTokenResult getTokenResult)
        {
            // Called only after a non-Success code or a null result.
            if (getTokenResult == null)
                return syncItems;
            switch (getTokenResult.Code)
            {
                // Success is handled by the caller before this method is reached, so this case
                // only completes the switch.
                case Api.Requests.GetAccessTokenResultCode.Success:
                    break;
                // Both error cases pass the server's error text on to the UI.
                case Api.Requests.GetAccessTokenResultCode.ServerFailure:
                    syncItems.ChangeCredentialsError = ChangeCredentialsErrorCode.NoAnswerFromServer;
                    syncItems.ChangeCredentialsErrorText = getTokenResult.ErrorText;
                    break;
                case Api.Requests.GetAccessTokenResultCode.InvalidCredentials:
                    syncItems.ChangeCredentialsError = ChangeCredentialsErrorCode.InvalidCredentials;
                    syncItems.ChangeCredentialsErrorText = getTokenResult.ErrorText;
                    break;
                default:
                    // Thrown inside ChangeCredentialsAsync's try, so the caller reports
                    // ServerNotFound.
                    throw new Exception($"invalid GetAccessTokenResultCode.Code value: '{getTokenResult.Code}'");
            }
            return syncItems;
        }

        /// <summary>
        /// Runs a synchronous connection test on the thread pool and maps the outcome to one result
        /// type: the action's value, timeoutAction's value after 5 minutes, or exceptionAction's
        /// value if the action throws.
        /// </summary>
        private static T TestConnectionWrapper<T>(Func<T> testAction, Func<T> timeoutAction, Func<Exception, T> exceptionAction)
        {
            try
            {
                // Runs on the thread pool so the wait below can time out.
                var task = Task.Run(testAction);
                // Blocks the calling WCF thread for up to ExtendedTestConnectionTimeout (5
                // minutes). Faults from the action come out of Wait as an AggregateException and
                // are handled by the catch below with its first inner exception.
                if (task.Wait(ExtendedTestConnectionTimeout))
                    return task.Result;

                // The task is left running. This continuation only observes its eventual outcome.
                task.ContinueWith(m =>
                {
                    try
                    {
                        // it's required to get Result because it was cancelled (if we don't it will throw exception from TaskScheduler - UnobservedTaskException)
                        var _ = m.Result;
                    }
                    catch
                    {
                        // ignored
                    }
                });
                // The test may still finish later, but its result is dropped.
                return timeoutAction.Invoke();
            }
            catch (AggregateException e)
            {
                // Only the first inner exception is logged and mapped. Other inner exceptions are
                // not reported.
                Logger.Error(e.InnerException);
                return exceptionAction.Invoke(e.InnerException);
            }
        }

        /// <summary>
        /// Async counterpart: the action gets a token that is cancelled after
        /// testConnectionTimeout. Any OperationCanceledException, including one the action raises
        /// for another reason, is reported as a timeout. All other exceptions are logged and mapped
        /// through exceptionAction.
        /// </summary>
        private static async Task<T> TestConnectionWrapperAsync<T>(Func<CancellationToken, Task<T>> testAction, Func<T> timeoutAction, Func<Exception, T> exceptionAction, TimeSpan testConnectionTimeout)
        {
            // Argument checks run before any test starts. They throw to the caller instead of
            // being mapped to a result.
            if (testAction == null)
                throw new ArgumentNullException(nameof(testAction));
            if (timeoutAction == null)
                throw new ArgumentNullException(nameof(timeoutAction));
            if (exceptionAction == null)
                throw new ArgumentNullException(nameof(exceptionAction));

            // The source is disposed only after the awaited action ends, so the token stays valid
            // for the whole test.
            using (var testConnectionCts = new CancellationTokenSource(testConnectionTimeout))
            {
                try
                {
                    // Awaited inside the using block, so disposal waits for the action to finish.
                    return await testAction.Invoke(testConnectionCts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Example: a test still running at 5 minutes that honours the token gives
                    // timeoutAction's result, TimedOut for OneS.
                    return timeoutAction.Invoke();
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    return exceptionAction.Invoke(e);
                }
            }
        }

        /// <summary>
        /// Adds the newest *.log files until the next file would push the total past 300 MB. Every
        /// file after the first one that does not fit is excluded, even smaller ones. The newest
        /// file is always included, whatever its size. Example: sizes 200, 150 and 50 MB give 200
        /// MB included and 2 excluded. Returns false if the target exists or on any error.
        /// </summary>
        public bool ZipLogFolder(string zipFileFullName)
        {
            Logger.Info("Creating ZIP archive...");
            try
            {
                // A directory with the same name also counts as existing and blocks the archive.
                if (File.Exists(zipFileFullName) || Directory.Exists(zipFileFullName))
                {
                    Logger.Error($"Cannot create ZIP archive: '{zipFileFullName}' already exists.");
                    return false;
                }
                var logsFolder = Util.LogFolder;
                // Only *.log files directly in the log folder, newest first. Each FileInfo
                // captures its size and write time when enumerated.
                var sortedFiles = Directory.EnumerateFiles(logsFolder, "*.log").Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTime);

                var toAdd = new List<FileInfo>();
                var excluded = new List<FileInfo>();
                // Sum of the uncompressed sizes of the files chosen so far.
                long totalSize = 0;
                bool exceeded = false;

                foreach (var file in sortedFiles)
                {
                    if (exceeded)
                        excluded.Add(file);
                    else if (totalSize + file.Length > ZipSizeLimitBytes)
                    {
                        // Example: a single 400 MB newest file is added anyway, every older file
                        // is excluded, and the README reports 400.0 MB.
                        if (toAdd.Count == 0)
                        {
                            // Include the first (most recent) file even if it exceeds the limit
                            toAdd.Add(file);
                            totalSize += file.Length;
                        }
                        else
                            excluded.Add(file);
                        // From here on every remaining file is excluded, whatever its size.
                        exceeded = true;
                    }
                    else
                    {
                        toAdd.Add(file);
                        totalSize += file.Length;
                    }
                }

                // CreateNew fails rather than overwrite, in case the path appears after the
                // existence check.
                using (var file = new FileStream(zipFileFullName, FileMode.CreateNew))
                using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
                {
                    foreach (var fileToAdd in toAdd)
                        AddFileToArchive(zip, fileToAdd.FullName);

                    // The README is added only when something was excluded.
                    if (excluded.Count > 0)
                    {
                        var readme = BuildReadme(toAdd, excluded, totalSize);
                        var readmeEntry = zip.CreateEntry("README.txt");
                        // Disposing the writer closes the entry stream. An archive in create mode
                        // allows only one open entry at a time.
                        using (var writer = new StreamWriter(readmeEntry.Open()))
                            writer.Write(readme);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e.UnwrapIfAggregate());
            }
            return false;
        }

        private static void AddFileToArchive(ZipArchive archive, string filePath)
        {
            // Entries use bare file names. All files come from one folder, so the names do not
            // collide.
            string archivedFileName = Path.GetFileName(filePath);
            var entry = archive.CreateEntry(archivedFileName);
            // FileShare.ReadWrite lets the logger keep writing to the file while it is copied.
            using (var entryStream = entry.Open())
            using (var logFileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                logFileStream.CopyTo(entryStream);
            }
        }

        /// <summary>
        /// Lists what was included and excluded, with sizes and last write times.
        /// </summary>
        private static string BuildReadme(List<FileInfo> included, List<FileInfo> excluded, long totalSize)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== TalroRio Log Archive README ===");
            sb.AppendLine();
            sb.AppendLine($"Archive created: {DateTime.Now:O}");
            sb.AppendLine($"TalroRio version: {Versions.CurrentVersion}");
            sb.AppendLine($"OS: {Environment.OSVersion}");
            sb.AppendLine();
            sb.AppendLine("WARNING: Some log files were excluded because the total uncompressed size exceeded the 300 MB limit.");
            // totalSize covers the included files only.
            sb.AppendLine($"Included: {included.Count} file(s), total uncompressed size: {FormatSize(totalSize)}.");
            sb.AppendLine($"Excluded: {excluded.Count} file(s).");
            sb.AppendLine();
            sb.AppendLine("--- Included files ---");
            foreach (var f in included)
                sb.AppendLine($"  {f.Name,-50} {FormatSize(f.Length),10}  {f.LastWriteTime:s}");
            sb.AppendLine();
            sb.AppendLine("--- Excluded files ---");
            foreach (var f in excluded)
                sb.AppendLine($"  {f.Name,-50} {FormatSize(f.Length),10}  {f.LastWriteTime:s}");
            return sb.ToString();
        }

        /// <summary>
        /// Example: 1536 gives "1.5 KB" and 3,145,728 gives "3.0 MB". Anything of 1 GB or more is
        /// still shown in MB.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            // Example: 500 gives "500 B", and 1024 gives "1.0 KB".
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024):F1} MB";
        }
    }
}
