/*
 * Declares the WCF service contract for the sync service. It covers catalog sync settings,
 * credentials, backups, import and export jobs, ODBC and ERP connection tests, QuickBooks results,
 * proxy settings, logs, Active Directory user and role integration, and data sources. Many
 * settings calls return SyncItems. Long work comes in pairs: a Start method returns an
 * AsyncOperation and a Check method reports on it later. The check takes a Guid for query info and
 * OneS tests, and no argument for sending logs.
 */
using Connector.Client;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Odbc;
using System;
using System.ServiceModel;
using System.Threading.Tasks;

namespace TalraVan.DataContract
{
    /// <summary>
    /// The Namespace sets the XML namespace of every message in this contract, so clients must use
    /// the same string.
    /// </summary>
    [ServiceContract(Namespace = "http://TalraVan.DataContract")]
    public interface ISyncService
    {
        [OperationContract]
        SyncItems ChangeCatalogSyncSettings(Models.Catalog catalog);

        /// <summary>
        /// Takes just the catalog id and a flag, while ChangeCatalogSyncSettings takes a whole
        /// Catalog.
        /// </summary>
        [OperationContract]
        SyncItems ChangeCatalogAutoSyncSettings(int catalogId, bool autoSync);

        /// <summary>
        /// Operations are synchronous on the wire (Mono's WCF does not unwrap Task results); the
        /// service runs the asynchronous work and waits for it, clients wrap calls in Task.Run.
        /// </summary>
        [OperationContract]
        SyncItems ChangeCredentialsAsync(string login, string key);

        [OperationContract]
        SyncItems GetItems();

        [OperationContract]
        SyncItems Logout();

        /// <summary>
        /// StartBackUp and ChangeBackUp take the same path and withFiles pair; CancelBackup takes
        /// no arguments.
        /// </summary>
        [OperationContract]
        SyncItems StartBackUp(string path, bool withFiles);

        [OperationContract]
        SyncItems ChangeBackUp(string path, bool withFiles);

        [OperationContract]
        SyncItems CancelBackup();

        /// <summary>
        /// StartImport and StartExport return void but are not one-way, so the caller still waits
        /// for the reply message.
        /// </summary>
        [OperationContract]
        void StartImport(ImportJob job);

        [OperationContract]
        void StartExport(ExportJob job);

        [OperationContract]
        void AddOrUpdateConfig(int formId, string config);

        [OperationContract]
        void RemoveConfig(int formId, string config);

        /// <summary>
        /// The sync state is chosen by a string syncId, unlike the fixed OneSHRM and AD switches
        /// that follow.
        /// </summary>
        [OperationContract]
        SyncItems SetImportExportSyncState(string syncId, bool isEnabled);

        [OperationContract]
        SyncItems SetOneSHRMSynchronizationState(bool isEnabled);

        [OperationContract]
        SyncItems SetOneSHRMEmployeeCardSynchronizationState(bool isEnabled);

        [OperationContract]
        SyncItems SetADUserSynchronizationState(bool isEnabled);

        [OperationContract]
        SyncItems SetADRoleSynchronizationState(bool isEnabled);

        /// <summary>
        /// Returns only a bool; TestConnectionDiscover also takes the platform bitness and returns
        /// a ConnectionDiscoverResult.
        /// </summary>
        [OperationContract]
        bool TestConnection(string connectionString, OdbcDriver driver);

        [OperationContract]
        ConnectionDiscoverResult TestConnectionDiscover(OdbcDriver driver, string connectionString, PlatformBitness platformBitness);
        
        /// <summary>
        /// There are three ways to get query info. This call blocks until it is done.
        /// StartQueryInfoAsync returns at once, and CheckQueryInfoStatusAsync is then called with
        /// the operation's Guid.
        /// </summary>
        [OperationContract]
        QueryInfoResult GetQueryInfoAsync(OdbcDriver driver, string connectionString, string query, PlatformBitness platformBitness, int commandTimeoutSeconds);

        [OperationContract]
        AsyncOperation<QueryInfoResult> StartQueryInfoAsync(OdbcDriver driver, string connectionString, string query, PlatformBitness platformBitness, int commandTimeoutSeconds);

        [OperationContract]
        AsyncOperation<QueryInfoResult> CheckQueryInfoStatusAsync(Guid operationId);
        
        /// <summary>
        /// Unlike the query info calls, this takes no command timeout.
        /// </summary>
        [OperationContract]
        TableInfoResult GetTableInfo(OdbcDriver driver, string connectionString, string query, PlatformBitness platformBitness);

        [OperationContract]
        TestGPConnectionResult TestGPConnection(string server, string database);

        [OperationContract]
        TestConnectionResult TestSAPConnection(SAPConnectionSettings settings);

        [OperationContract]
        TestConnectionResult TestSAPB1Connection(SAPB1ConnectionSettings settings);

        [OperationContract]
        TestSLConnectionResult TestSLConnection(DynSLConnectionSettings settings);

        [OperationContract]
        TestConnectionResult TestDorraRioConnection(DorraRioConnectionSettings settings);

        [OperationContract]
        TestConnectionResult TestInfVConnection(InfVDataSource settings);

        /// <summary>
        /// Each of these four takes the result type that matches a request type sent through
        /// ICallbackContract, such as QBExportResult for QBExportRequest.
        /// </summary>
        [OperationContract]
        void QuickBooksExportResult(QBExportResult exportResult);

        [OperationContract]
        void QuickBooksCatalogImportResult(QBCatalogImportResult exportResult);

        [OperationContract]
        void QuickBooksPOImportResult(QBPOImportResult exportResult);

        [OperationContract]
        void QuickBooksEstimateImportResult(QBEstimateImportResult exportResult);

        [OperationContract]
        ProxySettings GetProxySettings();

        [OperationContract]
        void SetProxySettings(ProxySettings settings);

        [OperationContract]
        WebAppLinks GetWebAppLinks();

        [OperationContract]
        void WriteEventLog(string message);

        /// <summary>
        /// StartSendLogs and CheckSendLogsStatus take no id, so the caller cannot choose which
        /// send-logs operation the check reports on.
        /// </summary>
        [OperationContract]
        AsyncOperation<int> StartSendLogs();

        [OperationContract]
        AsyncOperation<int> CheckSendLogsStatus();

        [OperationContract]
        string GetLogFolderPath();

        [OperationContract]
        ADSynchronizationResult ADSynchronizationResultAsync(ADSynchronizationResultParam param);

        /// <summary>
        /// AD user integration here and AD role integration below each have a Start and Cancel pair
        /// returning SyncItems.
        /// </summary>
        [OperationContract]
        SyncItems StartADIntegration(ADIntegrationInfo info, SyncOrgMembersParam syncUsers);

        [OperationContract]
        SyncItems CancelADIntegration();

        [OperationContract]
        GetOrgMembersResult GetOrgMembersAsync();

        [OperationContract]
        void SendADStructureInformationAsync(string fileName);

        /// <summary>
        /// QuickBooks, InfV and OneS data sources are added or updated with the full object and
        /// removed by string id.
        /// </summary>
        [OperationContract]
        SyncItems AddOrUpdateQBDataSource(QBDataSource dataSource);

        [OperationContract]
        SyncItems RemoveQBDataSource(string id);

        [OperationContract]
        SyncItems AddOrUpdateInfVDataSource(InfVDataSource dataSource);

        [OperationContract]
        SyncItems RemoveInfVDataSource(string id);

        [OperationContract]
        SyncItems StartADRolesIntegration(ADRolesIntegrationInfo info, SyncOrgRolesParam syncRoles);

        [OperationContract]
        SyncItems CancelADRolesIntegration();

        [OperationContract]
        GetOrgRolesResult GetOrgRolesAsync();

        [OperationContract]
        SyncItems AddOrUpdateOneSDataSource(OneSDataSource dataSource);

        [OperationContract]
        SyncItems RemoveOneSDataSource(string id);

        /// <summary>
        /// Follows the same Start and Check pattern as query info, keyed by Guid.
        /// </summary>
        [OperationContract]
        AsyncOperation<TestDataSourceResult> StartOneSTestAsync(OneSDataSource dataSource);

        [OperationContract]
        AsyncOperation<TestDataSourceResult> CheckOneSTestStatusAsync(Guid operationId);

        /// <summary>
        /// Update and delete of the OneSHRM data source both take the full OneSDataSource, not an
        /// id.
        /// </summary>
        [OperationContract]
        SyncItems UpdateOneSHRMDataSource(OneSDataSource dataSource);

        [OperationContract]
        SyncItems DeleteOneSHRMDataSource(OneSDataSource dataSource);

        [OperationContract]
        SyncItems UpdateOneSHRMEmployeeCardMapping(OneSHRMEmployeeCardMapping employeeCardMapping);

        [OperationContract]
        bool ZipLogFolder(string zipFileFullName);
    }
}
