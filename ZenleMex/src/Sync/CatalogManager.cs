using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Connector;
using Connector.Client;
using Connector.Data;
using Connector.Interfaces;
using Connector.Tools;
using TalraVan;
using TalraVan.Exceptions;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Settings;
using TalraVan.Odbc;
using TalraVan.QBExport;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using Serilog.Context;

namespace ZenleMex.Sync
{
    /// <summary>
    /// The base constructor gets the catalog sync period in milliseconds, and DoWorkAsync is
    /// overridden as the work done on each run of the base class.
    /// </summary>
    public class CatalogManager : TimeManager
    {
        /// <summary>
        /// Pairs a column name with a company value. It limits one sync to the server rows of a
        /// single QuickBooks company file, and its Value builds the key suffix that those rows are
        /// filtered by.
        /// </summary>
        private class CatalogPartition
        {
            public CatalogPartition(string column, string value)
            {
                Column = column;
                Value = value;
            }

            public string Column { get; private set; }
            public string Value { get; private set; }
        }

        /// <summary>
        /// Wraps a source table together with an optional partition. A null Partition means the
        /// diff uses every server row. A set Partition means the diff uses only the rows of that
        /// company.
        /// </summary>
        private class CatalogTableSource
        {
            public CatalogTableSource(DataTable source)
            {
                Source = source;
            }

            public DataTable Source { get; private set; }
            /// <summary>
            /// Set after construction, and only for QuickBooks results whose request named a
            /// company.
            /// </summary>
            public CatalogPartition Partition { get; set; }
        }

        /// <summary>
        /// A limit on the weighted row length computed in ProcessCurrentTable, where each value
        /// counts its length plus 3 and the row adds 1. It is not a limit on the raw character
        /// count.
        /// </summary>
        private const int MaxCatalogItemLength = 500;
        /// <summary>
        /// The server catalog must have a column with this name, matched case-insensitively by
        /// FindColumnIndex, before ClearUnusedCompanyPartitionsAsync prunes any rows. It is also
        /// the Column given to partitions built for company imports.
        /// </summary>
        private const string CompanyNameColumnName = "CompanyName";

        /// <summary>
        /// Parsed form of the catalog's SkipFilterExpression. ProcessCurrentTable drops a row when
        /// the chosen value matches the regex, and it does this before the key checks.
        /// </summary>
        private class SkipCondition
        {
            public Regex Filter { get; private set; }
            public int CatalogColumn { get; private set; }

            /// <summary>
            /// Returns null for a blank expression, and ProcessCurrentTable treats null as no
            /// filter. The column prefix takes only one digit, so "12:x" is not a prefix form and
            /// the whole text becomes a regex on column 0. A two-character text such as "1:" is
            /// also used whole as a regex. Example: "3:abc" gives CatalogColumn 2 and the pattern
            /// "abc". An invalid pattern throws from the Regex constructor. The regex uses no
            /// options, so it is case-sensitive.
            /// </summary>
            public static SkipCondition CreateSkipCondition(string skipFilterExpression)
            {
                if (string.IsNullOrWhiteSpace(skipFilterExpression))
                    return null;
                // The form "N:regex" filters on column N (1-based), e.g. "2:^X" tests the second
                // value. A leading 0 is clamped to column 0. Any other text is a regex on the
                // first column.
                if (skipFilterExpression.Length > 2 && skipFilterExpression[1] == ':' &&
                    char.IsDigit(skipFilterExpression[0]))
                {
                    var catalogColumn = int.Parse(skipFilterExpression[0].ToString()) - 1;
                    return new SkipCondition
                    {
                        Filter = new Regex(skipFilterExpression.Substring(2), RegexOptions.None),
                        CatalogColumn = catalogColumn > 0 ? catalogColumn : 0
                    };
                }

                return new SkipCondition { Filter = new Regex(skipFilterExpression, RegexOptions.None), CatalogColumn = 0 };
            }

            /// <summary>
            /// Tests the value at CatalogColumn. By this point ProcessCurrentTable has already
            /// trimmed it, blanked it if it is a workflow column and padded the row. The regex can
            /// match anywhere in the value unless the pattern is anchored. A null list counts as
            /// empty.
            /// </summary>
            public bool IsMatch(List<string> values)
            {
                // A row that has too few values never matches, so it is kept.
                return CatalogColumn < (values?.Count ?? 0) ?
                    Filter.IsMatch(values[CatalogColumn]) :
                    false;
            }
        }


        /// <summary>
        /// Used to push catalog settings after a catalog is created on the server. It is the only
        /// dependency that the constructor checks for null.
        /// </summary>
        private readonly SyncWcfService _syncService;
        /// <summary>
        /// Server API client used to create catalogs, read the current rows, send sync batches and
        /// update sync statuses.
        /// </summary>
        private readonly ApiCommunicator _api;
        /// <summary>
        /// Shared store of catalogs, throttles, pending QuickBooks requests, data sources and the
        /// current user. It is taken from the container manager once, in the constructor.
        /// </summary>
        private readonly SyncItemsContainerV2 _container;
        /// <summary>
        /// Upper bound for one catalog import, covering the source read and the server calls. The
        /// timeout delegate in RunCatalogImportAsync handles a run that goes past it.
        /// </summary>
        private readonly TimeSpan _catalogSyncTimeout = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Used only to save settings after the status of a 1C data source changes.
        /// </summary>
        private readonly SyncItemsContainerManager _containerManager;

        /// <summary>
        /// containerManager must not be null, because its Container is read at once. The sync
        /// period passed to the base class is the CatalogSyncPeriod converted to whole
        /// milliseconds.
        /// </summary>
        public CatalogManager(
            SyncWcfService syncService,
            ApiCommunicator api,
            SyncItemsContainerManager containerManager)
            : base(Convert.ToInt32(SyncTimeouts.CatalogSyncPeriod.TotalMilliseconds))
        {
            _syncService = syncService ?? throw new ArgumentNullException(nameof(syncService));
            _api = api;
            _containerManager = containerManager;
            _container = containerManager.Container;
        }

        /// <summary>
        /// The table's column names, in order, become the columns of the new server catalog. The
        /// Catalog returned by the API supplies the Id, Entries and Columns that
        /// RunCatalogImportAsync copies onto the local catalog.
        /// </summary>
        private async Task<Catalog> CreateCatalogAsync(DataTable table, Catalog catalog, CatalogTypeEnum catalogType, CatalogVendorEnum catalogVendor)
        {
            var columns = table.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToArray();
            Api.Requests.CreateCatalogResponse response = null;
            try
            {
                response = await _api.CreateCatalogAsync(catalog.Name, columns, catalogType, catalogVendor);
            }
            catch (Exception)
            {
            }

            return response?.Catalog;
        }

        /// <summary>
        /// DoWorkAsync starts each catalog here. LastSyncRunTime is stamped before the import
        /// starts, and ShouldSyncNow uses it to space out QuickBooks and 1C runs. A failed or
        /// skipped QuickBooks request clears it again so the catalog is retried.
        /// </summary>
        private Task<int?> RunAsync(Catalog catalog)
        {
            // The log context is disposed when the task is returned, not when it completes, so the
            // property covers only the synchronous start of the import.
            using (LogContext.PushProperty("CorrelationId", catalog.SyncDescriptor))
            {
                catalog.LastSyncRunTime = DateTime.UtcNow;
                return RunCatalogImportAsync(catalog);
            }
        }

        /// <summary>
        /// Runs one import under the catalog's throttle and the 30-minute timeout. It is entered
        /// from RunAsync with no source, or from ProcessQBCatalogImportResultAsync with a
        /// partitioned source. It returns the catalog Id when the run ends normally or is skipped.
        /// It returns null when there is no catalog, when creation fails, when a
        /// SyncCatalogException is caught or when the timeout is hit. The action log collects timed
        /// steps that are printed only on failure or timeout.
        /// </summary>
        private async Task<int?> RunCatalogImportAsync(Catalog catalog, CatalogTableSource source = null)
        {
            if (catalog == null) return null;

            // Fetched before the timed delegates, so the main body and the timeout handler report
            // to the same throttle object.
            var throttle = _container.GetCatalogThrottle(catalog);

            StringBuilder actionLog = new StringBuilder();

            void WriteActionLog(string message)
            {
                // The step stamps use local time, not UTC, and carry no date part.
                actionLog.AppendLine($"{DateTime.Now:HH:mm:ss.fff}. {message}.");
            }

            return await RunHelper.RunWithTimeoutAsync(async () =>
            {
                WriteActionLog("Starting RunCatalogImportAsync");
                // Clears the status of the previous run, so a source reader or a later step can
                // set a fresh message during this run.
                catalog.Info = string.Empty;
                catalog.MessageType = MessageType.Info;
                // A catalog that already exists and has auto sync off is left alone. A catalog
                // without an Id is still run so it can be created.
                if (!catalog.AutoSync && catalog.Id != null)
                    return catalog.Id;
                // The throttle is skipped when a source is passed in, because that data came back
                // from a QuickBooks import that was already requested.
                if (!throttle.CheckStartSync() && source == null)
                    return catalog.Id;

                LogInfo(catalog, "Starting synchronization...");
                // LastSync marks the attempt. LastSuccessConnectionTime below is set only after a
                // table has actually been read.
                catalog.LastSync = DateTime.UtcNow;

                try
                {
                    WriteActionLog("Starting to get data");
                    // For QuickBooks this returns null after sending import requests. The data
                    // arrives later through ProcessQBCatalogImportResultAsync, which calls back in
                    // with a source.
                    var catalogTableSource = source ?? await GetDataTableAsync(catalog);
                    WriteActionLog("Finish getting data");
                    // A null table means there is nothing to sync. Causes include an unsupported
                    // catalog type or query, a pending QuickBooks request, a table over the row
                    // limit and an Oracle error. The run ends with the Id, and no success or
                    // failure is recorded on the throttle.
                    if (catalogTableSource?.Source == null)
                        return catalog.Id;

                    // Set only when the source returned a table. CalculateCatalogStatus uses it to
                    // decide ConnectionStatus.
                    catalog.LastSuccessConnectionTime = DateTime.UtcNow;

                    // The catalog is created on the server on its first run. It is then stored
                    // locally and the settings are pushed before the delay, which gives the new
                    // catalog time to be readable.
                    if(catalog.Id == null)
                    {
                        var newCatalog = await CreateCatalogAsync(catalogTableSource.Source, catalog, catalog.CatalogType, BuildCatalogVendor(catalog));
                        // Returning null means creation failed, because CreateCatalogAsync
                        // swallows the API error and returns null.
                        if (newCatalog == null)
                            return null;
                        
                        // Auto sync is turned on for the new catalog, so ShouldSyncNow picks it up
                        // on later cycles.
                        catalog.AutoSync = true;
                        catalog.Entries = newCatalog.Entries;
                        catalog.Id = newCatalog.Id;
                        catalog.Columns = newCatalog.Columns;
                        _container.AddNew(catalog);
                        _syncService.ChangeCatalogSyncSettings(catalog);
                        await Task.Delay(5000);
                    }
                    
                    WriteActionLog("Starting to get catalog items from Lorlerex");
                    CatalogDataResponse currentData = null;
                    try
                    {
                        // With a partition the data is requested with an extra argument of 3.
                        // ClearUnusedCompanyPartitionsAsync uses the same argument when it reads
                        // all rows.
                        currentData = await _api.GetCatalogDataAsync(catalog.Id.Value, true, catalogTableSource.Partition != null ? (int?)3 : null);
                    }
                    catch (Exception)
                    {
                        /* No sense to rethrow exception here for this point */
                    }
                    WriteActionLog("Finish getting catalog items from Lorlerex");

                    // Without the server rows there is nothing to diff against. The run ends here
                    // with an error log and returns the Id, and the throttle is not told of
                    // success or failure.
                    if (currentData?.CatalogData == null)
                    {
                        LogError(catalog, SyncText.CannotGetDataFromSource);
                        return catalog.Id.Value;
                    }

                    // Workflow columns are blanked in the rows and their ids sent with the sync,
                    // so values edited on the server side are not overwritten.
                    var skipWorkflowColumns = catalog.SkipWorkflowColumns && (catalog.WorkflowColumnIds?.Any() ?? false);

                    // Null when workflow columns are not skipped, and then ProcessCurrentTable
                    // blanks nothing.
                    int[] currentWorkflowColumns =
                        skipWorkflowColumns
                            ? catalog.WorkflowColumnIds ?? Array.Empty<int>()
                            : null;

                    // Incoming rows are padded up to one past the highest workflow column, capped
                    // at the server column count, e.g. ids {2,5} with 8 columns give 6 values per
                    // row.
                    int? extendColumnsCount = skipWorkflowColumns
                        ? (int?)Math.Min(catalog.WorkflowColumnIds.Max() + 1, catalog.Columns.Length)
                        : null;

                    WriteActionLog("Starting to process catalog");
                    // Returns null when a key appears twice. That skips the sync below, but the
                    // key-column check still runs first.
                    var dataSource = ProcessCurrentTable(catalogTableSource.Source, catalog, currentWorkflowColumns, extendColumnsCount);
                    WriteActionLog("Finish processing catalog");

                    // The headers sent with the sync come from the source table's own column
                    // names, not from the server catalog.
                    var columnNames =
                        catalogTableSource.Source
                            .Columns.OfType<DataColumn>()
                            .Select(m => m.ColumnName)
                            .ToArray();

                    // When rows are padded, the header names for the added positions come from the
                    // server catalog's columns, so the header count matches the padded row length.
                    var headers =
                        extendColumnsCount.HasValue
                            ? ExtendColumnNames(columnNames, catalog.Columns, extendColumnsCount.Value)
                            : columnNames;

                    // If the first (key) column would be renamed on a catalog that already holds
                    // data, the sync stops. Changing the key would remove and re-add every row.
                    // Only an empty QuickBooks catalog is allowed to change it.
                    if (catalog.Columns?.Length > 0
                        && catalog.Columns[0] != headers[0]
                        && IsNonEmptyQuickBooksOrOtherCatalog(catalog, currentData))
                    {
                        LogError(catalog, string.Format(SyncText.CannotDeleteCatalogKey, catalog.Columns[0]));
                        return catalog.Id.Value;
                    }

                    // dataSource is null only after a duplicate key. In that case no sync is
                    // attempted, the throttle is left unchanged and the Id is returned.
                    if (dataSource != null)
                    {
                        WriteActionLog("Starting to sync catalog with Lorlerex");
                        // A QuickBooks import for one company file compares only against server
                        // rows whose key ends with that company's partition suffix, so rows of
                        // other company files are left untouched.
                        var oldCatalogItems =
                            catalogTableSource.Partition != null ?
                                currentData.CatalogData.Data?.Where(m =>
                                    m.Values?.Length > 0 &&
                                    m.Values[0].EndsWith(
                                        QBPartitionManager.BuildCatalogKeyPartitionSuffix(
                                            catalogTableSource.Partition.Value),
                                        StringComparison.InvariantCultureIgnoreCase))?.ToArray() ?? new CatalogItem[0] :
                                currentData.CatalogData.Data ?? new CatalogItem[0];

                        // Workflow column ids are sent only when they were also blanked in the
                        // rows, which keeps the request consistent with currentWorkflowColumns.
                        var id = await SyncProcessAsync(dataSource, oldCatalogItems, headers, catalog, skipWorkflowColumns ? catalog.WorkflowColumnIds : null, throttle);
                        WriteActionLog("Finish syncing catalog with Lorlerex");
                        return id;
                    }

                    return catalog.Id.Value;
                }
                catch (SyncCatalogException ex)
                {
                    // The details of the inner exception go only to the log, and the catalog
                    // status points there.
                    catalog.Info = ex.InnerException != null ? $"{ex.Message} {SyncText.SeeLogForDetails}" : ex.Message;
                    catalog.MessageType = MessageType.Warn;
                    // The step log comes first and the full exception text follows it, with
                    // trailing blank lines trimmed.
                    var message = $"{actionLog}{ex.GetFullMessage()}".TrimEnd();
                    // Every line is indented by three spaces, so the details nest under the
                    // "Failed with error" line in the log.
                    var messageWithIndents = string.Join("\r\n", message.Split(new[] { "\r\n" }, StringSplitOptions.None).Select(line => $"   {line}"));
                    LogError(catalog, $"Failed with error:\r\n{messageWithIndents}");

                    // A failure status is sent only on the first failure in a row, so repeated
                    // failures do not resend it.
                    if (CheckToSendFailureStatus(throttle))
                        await SendSyncStatusAsync(catalog, false, ex.Message);

                    // Recorded after CheckToSendFailureStatus has read the throttle, so that check
                    // sees the state from before this failure.
                    throttle.SyncFinishedWithFailure();
                }

                // When the timeout is hit, this second delegate runs. It always sends a failure
                // status, without the first-failure check.
                return null;
            }, _catalogSyncTimeout, async () =>
            {
                // The step log shows how far the run got before the timeout.
                LogError(catalog, $"Failed with timeout:\r\n{actionLog}");
                var errorMessage = $"Timeout running import for catalog {catalog.Id}.";
                catalog.Info = errorMessage;

                catalog.MessageType = MessageType.Warn;
                await SendSyncStatusAsync(catalog, false, errorMessage);
                throttle.SyncFinishedWithFailure();
                LogError(catalog, errorMessage);

                return null;
            });
        }

        /// <summary>
        /// Pads the header list up to extendColumnsCount, using the server column name at the same
        /// position or an empty name where the server has none. Example: headers [A,B], server
        /// columns [A,B,C,D] and a count of 4 give [A,B,C,D]. It never shortens the list: headers
        /// longer than the count come back as a copy with every entry. Headers of exactly the count
        /// are returned as the same instance.
        /// </summary>
        private IReadOnlyList<string> ExtendColumnNames(IReadOnlyList<string> headers, string[] columns, int extendColumnsCount)
        {
            if (headers.Count == extendColumnsCount)
                return headers;
            var extendedHeaders = new List<string>(headers);
            for (int j = extendedHeaders.Count; j < extendColumnsCount; j++)
            {
                string name = (columns != null && columns.Length > j) ? columns[j] : string.Empty;
                extendedHeaders.Add(name);
            }
            return extendedHeaders;
        }

        /// <summary>
        /// Returns true for every catalog whose driver is not QuickBooks, including a null catalog,
        /// and for a QuickBooks catalog whose server data has at least one row. It returns false
        /// only for an empty QuickBooks catalog.
        /// </summary>
        private bool IsNonEmptyQuickBooksOrOtherCatalog(Catalog catalog, CatalogDataResponse data)
        {
            if (catalog?.Driver != OdbcDriver.QuickBooks)
                return true;

            if (data?.CatalogData?.Data?.Length > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Maps five drivers to the vendor tag passed when a catalog is created. Every other
        /// driver, including Oracle, CSV and the default query path, gets None.
        /// </summary>
        private CatalogVendorEnum BuildCatalogVendor(Catalog catalog)
        {
            switch (catalog.Driver)
            {
                case OdbcDriver.GP:
                    return CatalogVendorEnum.GPCatalog;
                case OdbcDriver.QuickBooks:
                    return CatalogVendorEnum.QuickBooksCatalog;
                case OdbcDriver.SAP:
                    return CatalogVendorEnum.SAPCatalog;
                case OdbcDriver.SAPB1:
                    return CatalogVendorEnum.SAPB1Catalog;
                case OdbcDriver.OneS:
                    return CatalogVendorEnum.OneSCatalog;
            }
            return CatalogVendorEnum.None;
        }

        /// <summary>
        /// Dispatches on the driver. The GP, SAP, SAPB1, DynSL, DorverenV, CSV, DorraRio and
        /// default readers return a bare table, which is wrapped here even when it is null. The
        /// QuickBooks, 1C and Oracle readers build their own source or return null. Most readers
        /// turn their failures into SyncCatalogException, which RunCatalogImportAsync catches and
        /// reports on the catalog.
        /// </summary>
        private async Task<CatalogTableSource> GetDataTableAsync(Catalog catalog)
        {
            switch (catalog.Driver)
            {
                case OdbcDriver.GP:
                    return new CatalogTableSource(GetGPDataTable(catalog));
                case OdbcDriver.QuickBooks:
                    return await GetQBDataTableAsync(catalog);
                case OdbcDriver.SAP:
                    return new CatalogTableSource(GetSAPDataTable(catalog));
                case OdbcDriver.SAPB1:
                    return new CatalogTableSource(GetSAPB1DataTable(catalog));
                case OdbcDriver.OneS:
                    return GetOneSDataTable(catalog);
                case OdbcDriver.Oracle:
                    return GetOracleDataTable(catalog);
                case OdbcDriver.DorraRio:
                    return new CatalogTableSource(await GetDorraRioDataTableAsync(catalog));
                case OdbcDriver.DynSL:
                    return new CatalogTableSource(GetDynSLDataTable(catalog));
                case OdbcDriver.DorverenV:
                    return new CatalogTableSource(GetInfVDataTable(catalog));
                case OdbcDriver.CsvFile:
                    return new CatalogTableSource(GetCsvDataTable(catalog));
                default:
                    return new CatalogTableSource(await GetDefaultDataTableAsync(catalog));
            }
        }

        /// <summary>
        /// Connects using the catalog's GP server, which defaults to localhost, and its database,
        /// which defaults to an empty name. Supported are GL codes, vendors and two fixed Default
        /// queries, and any other type or query returns null. The provider is disposed on every
        /// path. A failure is logged and rethrown with the generic source error.
        /// </summary>
        private DataTable GetGPDataTable(Catalog catalog)
        {
            try
            {
                var connectionString = ImportExport.GP.GPHelper.BuildConnectionString(catalog.GPConfig?.Server ?? "localhost", catalog.GPConfig?.Database ?? "");
                using (var provider = new ImportExport.EConnectDataProvider(connectionString))
                {
                    switch (catalog.CatalogType)
                    {
                        case CatalogTypeEnum.GLCodes:
                            return provider.GetGLCodeTable();
                        case CatalogTypeEnum.Vendors:
                            return provider.GetVendorTable();
                        case CatalogTypeEnum.Default:
                            if (catalog.Query == "GPTAXSCHEDULE")
                                return provider.GetTaxScheduleTable();
                            if (catalog.Query == "GPTAXDETAIL")
                                return provider.GetTaxDetailsTable();
                            break;
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                LogError(catalog, ex.Message);
                throw new SyncCatalogException(SyncText.CannotGetDataFromSource, ex);
            }
        }

        /// <summary>
        /// Maps the catalog type, or for the Default type the query text, to a QuickBooks list
        /// type. It then sends one import request per company file and returns null. The only
        /// exception is the FILECATALOG query, whose table is built locally. Unknown types and
        /// queries return null before anything is sent. Without a data source id, the single
        /// configured company file is requested with no company name, so its result carries no
        /// partition.
        /// </summary>
        private async Task<CatalogTableSource> GetQBDataTableAsync(Catalog catalog)
        {
            QBCatalogType? catalogType;
            switch (catalog.CatalogType)
            {
                case CatalogTypeEnum.GLCodes:
                    catalogType = QBCatalogType.Account;
                    break;
                case CatalogTypeEnum.Customers:
                    catalogType = QBCatalogType.Customer;
                    break;
                case CatalogTypeEnum.Vendors:
                    catalogType = QBCatalogType.Vendor;
                    break;
                case CatalogTypeEnum.Default:
                    switch (catalog.Query)
                    {
                        case "CLASS":
                            catalogType = QBCatalogType.Class;
                            break;
                        case "SALESTAXCODE":
                            catalogType = QBCatalogType.SalesTaxCode;
                            break;
                        case "SALESREP":
                            catalogType = QBCatalogType.SalesRep;
                            break;
                        case "ITEMS":
                            catalogType = QBCatalogType.Item;
                            break;
                        case "PROJECTS":
                            catalogType = QBCatalogType.Project;
                            break;
                        case "EMPLOYEE":
                            catalogType = QBCatalogType.Employee;
                            break;
                        case "PAYROLLITEMWAGE":
                            catalogType = QBCatalogType.PayrollItemWage;
                            break;
                        case "ITEMSERVICE":
                            catalogType = QBCatalogType.ItemService;
                            break;
                        case "FILECATALOG":
                            return new CatalogTableSource(BuildCompanyFilesCatalog(catalog));
                        case "ITEMSALESTAX":
                            catalogType = QBCatalogType.ItemSalesTax;
                            break;
                        default:
                            return null;
                    };
                    break;
                case CatalogTypeEnum.Projects:
                    catalogType = QBCatalogType.Project;
                    break;
                case CatalogTypeEnum.Terms:
                    catalogType = QBCatalogType.Term;
                    break;
                case CatalogTypeEnum.Currencies:
                    catalogType = QBCatalogType.Currency;
                    break;
                case CatalogTypeEnum.InventoryItems:
                    catalogType = QBCatalogType.Item;
                    break;
                case CatalogTypeEnum.Classes:
                    catalogType = QBCatalogType.Class;
                    break;
                case CatalogTypeEnum.TaxCodes:
                    catalogType = QBCatalogType.SalesTaxCode;
                    break;
                case CatalogTypeEnum.SalesReps:
                    catalogType = QBCatalogType.SalesRep;
                    break;
                case CatalogTypeEnum.PayrollItemWages:
                    catalogType = QBCatalogType.PayrollItemWage;
                    break;
                case CatalogTypeEnum.Employees:
                    catalogType = QBCatalogType.Employee;
                    break;
                case CatalogTypeEnum.ItemServices:
                    catalogType = QBCatalogType.ItemService;
                    break;
                case CatalogTypeEnum.OtherNames:
                    catalogType = QBCatalogType.OtherName;
                    break;
                default:
                    return null;
            }

            var companyFiles = new List<QBCompanyFile>();

            if (!string.IsNullOrEmpty(catalog.QBConfig?.DataSourceId))
            {
                var dataSource = _container.FindQBDataSource(catalog.QBConfig?.DataSourceId);

                if (dataSource == null)
                    throw new SyncCatalogException(SyncText.QB_DataSourceNotFound);

                if (!(dataSource.Files?.Length > 0))
                    throw new SyncCatalogException(string.Format(SyncText.QB_DataSourceIsEmpty, dataSource.Name));

                companyFiles.AddRange(dataSource.Files);

                // Company names whose partition suffixes collide would mix rows across files, so a
                // collision throws before any request is sent.
                CheckForDuplicateCompanyNames(dataSource.Name, companyFiles);
                // Server rows whose key has no suffix of a current company, or that have no values
                // at all, are deleted. This only happens when the catalog has a CompanyName
                // column.
                await ClearUnusedCompanyPartitionsAsync(catalog, companyFiles.Select(m => m.Name).ToArray());
            }
            else
                companyFiles.Add(new QBCompanyFile()
                {
                    FileName = catalog.QBConfig?.CompanyFileName,
                    Name = null
                });


            foreach (var companyFile in companyFiles)
            {
                // The pending id is made from the catalog Id, or a negative name hash before
                // creation, plus the company file name. It blocks a second import request for the
                // same file while one is running.
                var catalogPendingId = BuildPendingId(catalog, companyFile.FileName);

                // A file that is already waiting for a result is skipped. Its mark is removed by
                // ProcessQBCatalogImportResultAsync, or by the catch below if sending fails.
                if (_container.PendingCatalogs.IsPending(catalogPendingId))
                    continue;

                var request = new QBCatalogImportRequest()
                {
                    CatalogId = catalog.Id,
                    CatalogName = catalog.Name,
                    CatalogType = catalogType.Value,
                    FileName = companyFile.FileName,
                    CompanyName = companyFile.Name
                };

                // RequestCallback is a static member shared by all catalogs. It is read again for
                // each file, so a reset made after an earlier failure is seen at once.
                var callback = SyncWcfService.RequestCallback;
                try
                {
                    // Without a connected callback nothing is requested. Clearing LastSyncRunTime
                    // lets ShouldSyncNow retry on the next cycle.
                    if (callback != null)
                    {
                        // The mark is set before the request is sent, and the catch removes it
                        // again if sending throws.
                        _container.PendingCatalogs.Add(catalogPendingId);
                        callback.DoQuickBooksCatalogImport(request);
                    }
                    else
                        catalog.LastSyncRunTime = null;
                }
                catch (Exception ex)
                {
                    catalog.LastSyncRunTime = null;
                    // A failed callback is dropped, so later catalogs do not send requests to a
                    // dead client until a new one registers.
                    SyncWcfService.RequestCallback = null;
                    _container.PendingCatalogs.Remove(catalogPendingId);
                    LogError(catalog, ex.Message);
                    throw new SyncCatalogException(SyncText.CannotGetDataFromSource, ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Deletes server rows that belong to none of the listed companies. A row is kept only when
        /// its first value ends, case-insensitively, with one company's partition suffix. The
        /// cleanup runs only for a catalog that already has an Id. A failed read is swallowed and
        /// skips the cleanup. The delete goes through TrySyncCatalogAsync, so a failure here is
        /// logged but does not stop the import. Example: with companies A and B, rows keyed with
        /// A's or B's suffix stay and all other rows go.
        /// </summary>
        private async Task ClearUnusedCompanyPartitionsAsync(Catalog catalog, string[] companies)
        {
            if (catalog == null)
                throw new ArgumentNullException(nameof(catalog));

            if (companies == null)
                throw new ArgumentNullException(nameof(companies));

            if (catalog.Id.HasValue && FindColumnIndex(catalog.Columns, CompanyNameColumnName).HasValue)
            {
                CatalogDataResponse data = null;
                try
                {
                    data = await _api.GetCatalogDataAsync(catalog.Id.Value, null, 3);
                }
                catch (Exception)
                {
                }

                var dataSource = data?.CatalogData?.Data;
                if (dataSource != null)
                {
                    var partitionSuffixes = companies.Select(m => QBPartitionManager.BuildCatalogKeyPartitionSuffix(m)).ToArray();
                    var removed = new List<SyncCatalogItemAction>();
                    foreach (var item in dataSource)
                    {
                        // A null item is neither kept nor removed. A row whose first value is null
                        // matches no suffix, so it is removed.
                        if (item != null && (!(item.Values?.Length > 0) || !partitionSuffixes.Any(m =>
                            item.Values[0]?.EndsWith(m, StringComparison.InvariantCultureIgnoreCase) ?? false)))
                            removed.Add(new SyncCatalogItemAction { Id = item.Id });
                    }

                    if(removed.Any())
                    {
                        // The delete is sent with empty add and change lists, the server catalog's
                        // own columns as headers and no workflow columns.
                        await TrySyncCatalogAsync(catalog,
                            "Cannot clear catalog",
                            () => _api.SyncDataAsync(catalog.Id.Value, new List<SyncCatalogItemAction>(), new List<SyncCatalogItemAction>(), removed, catalog.Columns, null));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the FILECATALOG table locally from the configured data source: one row per
        /// company file, with the display name as the key and the file name as the second value. A
        /// missing data source or file list gives an empty two-column table rather than null, so
        /// the run goes on to the diff step with no new rows.
        /// </summary>
        private DataTable BuildCompanyFilesCatalog(Catalog catalog)
        {
            DataTable ret = new DataTable();
            ret.Columns.Add(new DataColumn("Name", typeof(string)));
            ret.Columns.Add(new DataColumn("CompanyFile", typeof(string)));

            var dataSource = _container.GetAllQBDataSources().FirstOrDefault(m => m.Id == catalog.QBConfig?.DataSourceId);
            if (dataSource?.Files != null)
            {
                foreach (var file in dataSource.Files)
                {
                    ret.Rows.Add(new object[] { file.Name, file.FileName });
                }
            }
            return ret;
        }

        /// <summary>
        /// A linear, case-insensitive search that returns the first matching position. A null array
        /// gives null, because the loop condition compares against a null length and is false.
        /// </summary>
        private static int? FindColumnIndex(string[] columns, string columnName)
        {
            for (var i = 0; i < columns?.Length; i++)
            {
                if (string.Equals(columns[i], columnName, StringComparison.InvariantCultureIgnoreCase))
                    return i;
            }
            return null;
        }

        /// <summary>
        /// The catalog's 1C data source must be found in the container, otherwise this throws. Only
        /// the Contractors type is read, and other types return null. Errors reported by the
        /// connector become a SyncCatalogException with a specific message, and one of them also
        /// carries a help link. Any other exception is logged and wrapped. A SyncCatalogException
        /// passes through the filter unchanged.
        /// </summary>
        private CatalogTableSource GetOneSDataTable(Catalog catalog)
        {
            var dataSource = _container?.OneSDataSources?.DataSources?.FirstOrDefault(m => m.Id == catalog.OneSConfig?.DataSourceId);
            if (dataSource == null)
                throw new SyncCatalogException(SyncText.OneSDataSourceNotSpecified);

            if (catalog.CatalogType == CatalogTypeEnum.Contractors)
            {
                try
                {
                    // The proxy platform comes from OneSHelper, and the proxy is disposed after
                    // the single call.
                    using (var proxy = ConnectorFactory.CreateProxy<IOneSProviderAsync>(OneSHelper.GetOneSPlatform()))
                    {
                        var connection = dataSource.CreateOneSDataFile();
                        var result = proxy.Connector.GetContractors(connection);

                        switch (result.Error)
                        {
                            case OneSError.None:
                                return new CatalogTableSource(BuildContractorsCatalog(result.Contractors));
                            case OneSError.ConnectorNotInstalledForLink:
                                var exception = new SyncCatalogException(SyncText.OneS_TestConnectionNotInstalledForLink);
                                exception.HelpUrl = SyncText.OneS_HelpPage_NotInstalled;
                                throw exception;
                            case OneSError.ConnectionFailed:
                                throw new SyncCatalogException(SyncText.OneS_TestConnectionFailed);
                            default:
                                throw new SyncCatalogException("1C: " + result.ErrorMessage);
                        }
                    }
                }
                catch (Exception ex)
                    when (!(ex is SyncCatalogException))
                {
                    LogError(catalog, ex.Message);
                    throw new SyncCatalogException("1C error: " + ex.Message, ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Builds Id, Name and INN columns. It keeps the first contractor for each Id, compared
        /// case-insensitively, and skips entries without an Id or a Name. The skipped duplicates
        /// are logged once as a list, and a null array gives an empty table. Example: ids a, A and
        /// b keep a and b and log A. A missing INN is stored as an empty string.
        /// </summary>
        private DataTable BuildContractorsCatalog(Contractor[] contractors)
        {
            DataTable ret = new DataTable();
            ret.Columns.Add(new DataColumn("Id", typeof(string)));
            ret.Columns.Add(new DataColumn("Name", typeof(string)));
            ret.Columns.Add(new DataColumn("INN", typeof(string)));

            if (contractors != null)
            {
                var ids = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                var incorrectIds = new HashSet<string>();

                foreach (var contr in contractors)
                {
                    if (!string.IsNullOrEmpty(contr?.Id) && !string.IsNullOrEmpty(contr?.Name))
                    {
                        if (!ids.Contains(contr.Id))
                        {
                            ret.Rows.Add(new object[] { contr.Id, contr.Name, contr.INN ?? string.Empty });
                            ids.Add(contr.Id);
                        }
                        else
                            incorrectIds.Add(contr.Id);
                    }
                }

                if (incorrectIds.Any())
                {
                    var message = "1C contractors catalog - duplicate Id found and skipped: " + string.Join(",", incorrectIds);
                    Logger.Info(message);
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns null when there are no SAP settings. The connector runs through a 64-bit proxy.
        /// Supported are GL codes, vendors and four fixed Default queries, and anything else leaves
        /// the result null and so returns a null table. The company code defaults to an empty
        /// string.
        /// </summary>
        private DataTable GetSAPDataTable(Catalog catalog)
        {
            if (catalog.SAPConfig == null)
                return null;

            try
            {
                SAP_CatalogResult result;
                using (var proxy = ConnectorFactory.CreateProxy<ISAPProviderAsync>(PlatformBitness.x64))
                {
                    var connection = new SAPConnectionSettings
                    {
                        Server = catalog.SAPConfig.Server,
                        ClientId = catalog.SAPConfig.ClientId,
                        SystemId = catalog.SAPConfig.SystemId,
                        InstanceNo = catalog.SAPConfig.InstanceNo,
                        UserLogin = catalog.SAPConfig.UserLogin,
                        UserPassword = catalog.SAPConfig.UserPassword,
                        CompanyCode = catalog.SAPConfig.CompanyCode ?? ""
                    };
                    switch (catalog.CatalogType)
                    {
                        case CatalogTypeEnum.GLCodes:
                            result = proxy.Connector.GetGLCodeCatalog(connection);
                            break;
                        case CatalogTypeEnum.Vendors:
                            result = proxy.Connector.GetVendorCatalog(connection);
                            break;
                        case CatalogTypeEnum.Default:
                            if (catalog.Query == "COWBS")
                                result = proxy.Connector.GetWBSCatalog(connection);
                            else if (catalog.Query == "COCC")
                                result = proxy.Connector.GetCostCenterCatalog(connection);
                            else if (catalog.Query == "LFBK")
                                result = proxy.Connector.GetVendorPaymentTypeCatalog(connection);
                            else if (catalog.Query == "A053")
                                result = proxy.Connector.GetTaxJurisdictionCatalog(connection);
                            else result = null;
                            break;
                        default:
                            result = null;
                            break;
                    }
                }
                // An error message in the result is raised inside the try, so it is logged and
                // wrapped like any other failure.
                if (result?.ErrorMessage != null)
                    throw new Exception(result.ErrorMessage);
                return result?.Table?.ToDataTable();
            }
            catch (Exception ex)
            {
                LogError(catalog, ex.Message + (ex.InnerException != null ? ": " + ex.InnerException.Message : ""));
                throw new SyncCatalogException(SyncText.CannotGetDataFromSource, ex);
            }
        }

        /// <summary>
        /// Returns null when there are no SAPB1 settings. GL codes, vendors, inventory items,
        /// customers and two Default queries are read from the provider. An unsupported type
        /// returns null from inside the using block, which still disposes the provider. An error
        /// message in the result is thrown and then wrapped by the catch.
        /// </summary>
        private DataTable GetSAPB1DataTable(Catalog catalog)
        {
            if (catalog.SAPB1Config == null)
                return null;
            try
            {
                SAPB1_CatalogResult result;
                using (var provider = new ImportExport.DefaultSAPB1ExporterFactory().CreateSAPB1Provider(catalog.SAPB1Config))
                {
                    switch (catalog.CatalogType)
                    {
                        case CatalogTypeEnum.GLCodes:
                            result = provider.GetAccountsCatalog();
                            break;
                        case CatalogTypeEnum.Vendors:
                            result = provider.GetVendorsCatalog();
                            break;
                        case CatalogTypeEnum.InventoryItems:
                            result = provider.GetInventoryItemsCatalog();
                            break;
                        case CatalogTypeEnum.Customers:
                            result = provider.GetCustomersCatalog();
                            break;
                        case CatalogTypeEnum.Default:
                            if (catalog.Query == "TAX")
                                result = provider.GetTaxCodeCatalog();
                            else if (catalog.Query == "BRANCH")
                                result = provider.GetBranchesCatalog();
                            else
                                result = null;
                            break;
                        default:
                            return null;
                    }
                }

                if (result?.ErrorMessage != null)
                    throw new Exception(result.ErrorMessage);
                return result?.Table?.ToDataTable();
            }
            catch (Exception ex)
            {
                LogError(catalog, ex.Message + (ex.InnerException != null ? ": " + ex.InnerException.Message : ""));
                throw new SyncCatalogException(SyncText.CannotGetDataFromSource, ex);
            }
        }

        /// <summary>
        /// Unlike the other readers, this one does not wrap exceptions, so exceptions from the
        /// proxy or from connection parsing are not caught here. An error message in the result is
        /// stored as the catalog status with level Error and returns null. A good result still
        /// passes through the row limit.
        /// </summary>
        private CatalogTableSource GetOracleDataTable(Catalog catalog)
        {
            var platform = DataConnectionHelper.ParsePlatform(catalog.Platform);
            using (var proxy = ConnectorFactory.CreateProxy<IOraDbProviderAsync>(platform))
            {
                var description = Util.ParseConnectionDescription(catalog.ConnectionString);
                var connection = OraDbHelper.BuildSettings(description);
                var result = proxy.Connector.ProcessQuery(connection, catalog.Query);

                if (result != null && result.ErrorMessage == null)
                {
                    var table = ProcessTableWithRowLimit(result.Table?.ToDataTable(), catalog);
                    return table != null ? new CatalogTableSource(table) : null;
                }
                else
                {
                    catalog.Info = result?.ErrorMessage ?? string.Format(SyncText.CannotReadOracleDataSource, connection.DataSource);
                    catalog.MessageType = MessageType.Error;
                    LogInfo(catalog, catalog.Info);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when there are no DorraRio settings or when the type is not Default. Each
        /// supported query picks a builder that fills a fresh table for the configured company
        /// code. Failures, including those from the remote client, are logged together with the
        /// inner message and then wrapped.
        /// </summary>
        private async Task<DataTable> GetDorraRioDataTableAsync(Catalog catalog)
        {
            if (catalog.DorraRioConfig == null)
                return null;
            try
            {
                if (catalog.CatalogType != CatalogTypeEnum.Default)
                    return null;

                switch (catalog.Query)
                {
                    case "COMPANY":
                        return await ProcessDorraRioCatalogAsync(catalog, BuildDorraRioCompanyAsync, catalog.DorraRioConfig.CompanyCode);

                    case "VENDOR":
                        return await ProcessDorraRioCatalogAsync(catalog, BuildDorraRioVendorAsync, catalog.DorraRioConfig.CompanyCode);

                    case "CHARTOFACCOUNT":
                        return await ProcessDorraRioCatalogAsync(catalog, BuildGillsChartOfAccountsAsync, catalog.DorraRioConfig.CompanyCode);

                    case "ACCLEVEL":
                        return await ProcessDorraRioCatalogAsync(catalog, BuildDorraRioAccountingLevelsAsync, catalog.DorraRioConfig.CompanyCode);

                    case "LOCATIONS":
                        return await ProcessDorraRioCatalogAsync(catalog, BuildDorraRioLocationsAsync, catalog.DorraRioConfig.CompanyCode);

                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                LogError(catalog, ex.Message + (ex.InnerException != null ? ": " + ex.InnerException.Message : ""));
                throw new SyncCatalogException(SyncText.CannotGetDataFromSource, ex);
            }
        }

        /// <summary>
        /// Creates a new client from the catalog's server settings on every call. The builder adds
        /// columns and rows to an empty table, which is returned even if no rows were added.
        /// </summary>
        private async Task<DataTable> ProcessDorraRioCatalogAsync(
            Catalog catalog,
            Func<DataTable, DorraRioApiClient, string, Task> action,
            string companyCode)
        {
            var data = new DataTable();
            var client = new DorraRioApiClient(
                catalog.DorraRioConfig.ServerUrl,
                catalog.DorraRioConfig.APIKey,
                catalog.DorraRioConfig.ClientID);
            await action(data, client, companyCode);
            return data;
        }

        /// <summary>
        /// Adds one row per authorized company that matches the code. Rows are added by position,
        /// so the order of the values array must follow the column order exactly.
        /// </summary>
        private async Task BuildDorraRioCompanyAsync(DataTable table, DorraRioApiClient client, string companyCode)
        {
            table.Columns.Add("Code");
            table.Columns.Add("Name");
            table.Columns.Add("Short Name");
            table.Columns.Add("Address1");
            table.Columns.Add("Address2");
            table.Columns.Add("City");
            table.Columns.Add("State");
            table.Columns.Add("Province");
            table.Columns.Add("Are");
            table.Columns.Add("ZIP");
            table.Columns.Add("Country");
            table.Columns.Add("Phone1");
            table.Columns.Add("Phone2");
            table.Columns.Add("Fax1");
            table.Columns.Add("Fax2");
            table.Columns.Add("Fax3");

            var companies = await GetAuthorizedCompaniesAsync(client, companyCode);

            foreach (var comp in companies)
                table.Rows.Add(new object[]
                    {
                        comp.code, comp.name, comp.shortName, comp.address1, comp.address2, comp.city, comp.state,
                        comp.province, comp.area, comp.zip, comp.country, comp.phone1, comp.phone2, comp.fax1, comp.fax2,
                        comp.fax3
                    });
        }

        /// <summary>
        /// The first column joins the company code and the vendor code with an underscore, e.g.
        /// company X and vendor 10 give X_10, so the same vendor code under two companies yields
        /// two keys. Vendors with a blank code are skipped, and a missing category, type or terms
        /// gives a null cell.
        /// </summary>
        private async Task BuildDorraRioVendorAsync(DataTable table, DorraRioApiClient client, string companyCode)
        {
            table.Columns.Add("Id");
            table.Columns.Add("Company Code");
            table.Columns.Add("Code");
            table.Columns.Add("Name");
            table.Columns.Add("Address1");
            table.Columns.Add("Address2");
            table.Columns.Add("City");
            table.Columns.Add("State");
            table.Columns.Add("ZIP");
            table.Columns.Add("Country");
            table.Columns.Add("Category");
            table.Columns.Add("Type");
            table.Columns.Add("Terms");

            var companies = await GetAuthorizedCompaniesAsync(client, companyCode);

            foreach (var comp in companies)
            {
                var vendors = await client.GetVendorsAsync(comp.code);
                foreach (var vendor in vendors.Where(m => !string.IsNullOrEmpty(m?.code)))
                    table.Rows.Add(new object[]
                        {
                            comp.code + "_" + vendor.code, comp.code, vendor.code, vendor.name, vendor.address1,
                            vendor.address2, vendor.city, vendor.state, vendor.zip, vendor.country, vendor.category?.code,
                            vendor.type?.code, vendor.terms?.code
                        });
            }
        }

        /// <summary>
        /// The key joins the company code and the account number. Accounts with a blank number are
        /// skipped. The account type fields are null when the type is missing.
        /// </summary>
        private async Task BuildGillsChartOfAccountsAsync(DataTable table, DorraRioApiClient client, string companyCode)
        {
            table.Columns.Add("Id");
            table.Columns.Add("Company Code");
            table.Columns.Add("Account Number");
            table.Columns.Add("Short Name");
            table.Columns.Add("Description");
            table.Columns.Add("Status");
            table.Columns.Add("Type Code");
            table.Columns.Add("Type Name");
            table.Columns.Add("Type Description");
            table.Columns.Add("User Last Maintained");
            table.Columns.Add("Date Last Maintained");

            var companies = await GetAuthorizedCompaniesAsync(client, companyCode);
            foreach (var comp in companies)
            {
                var chartOfAccounts = await client.GetChartOfAccountsAsync(comp.code);

                foreach (var account in chartOfAccounts.Where(m => !string.IsNullOrEmpty(m?.accountNumber)))
                {
                    // The date is parsed with the invariant culture but written with the short
                    // date pattern of the current culture. Text in any other form is stored
                    // unchanged.
                    var dateLastMaintained = DateTime.TryParseExact(account.dateLastMaintained, "yyyyMMdd",
                        DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out var dt) ? dt.ToString("d") : account.dateLastMaintained;
                    table.Rows.Add(new object[]
                        {
                            comp.code + "_" + account.accountNumber, comp.code, account.accountNumber, account.shortName,
                            account.description, account.status, account.accountType?.code, account.accountType?.shortName,
                            account.accountType?.description, account.userLastMaintained, dateLastMaintained
                        });
                }
            }
        }

        /// <summary>
        /// Queries levels 1 to 3 for each company, one call per level. Each row is keyed as
        /// company_level_code, e.g. company X, level 2 and code AB give X_2_AB. The level number is
        /// stored in its own column.
        /// </summary>
        private async Task BuildDorraRioAccountingLevelsAsync(DataTable table, DorraRioApiClient client, string companyCode)
        {
            table.Columns.Add("Id");
            table.Columns.Add("Company Code");
            table.Columns.Add("Level");
            table.Columns.Add("Code");
            table.Columns.Add("Name");
            table.Columns.Add("Description");
            table.Columns.Add("Status");
            table.Columns.Add("Type");

            var companies = await GetAuthorizedCompaniesAsync(client, companyCode);

            foreach (var comp in companies)
            {
                for (var levelIndex = 1; levelIndex <= 3; levelIndex++)
                {
                    var levels = await client.GetAccountingLevelsAsync(comp.code, levelIndex);
                    foreach (var level in levels.Where(m => !string.IsNullOrEmpty(m?.code)))
                        table.Rows.Add(new object[]
                            {
                                $"{comp.code}_{levelIndex}_{level.code}", comp.code, levelIndex, level.code, level.shortName,
                                level.description, level.status, level.type
                            });
                }
            }
        }

        /// <summary>
        /// The key joins the company and location codes, but unlike the other builders no company
        /// column is stored. The client is called with a one-element company array for each
        /// company.
        /// </summary>
        private async Task BuildDorraRioLocationsAsync(DataTable table, DorraRioApiClient client, string companyCode)
        {
            table.Columns.Add("Id");
            table.Columns.Add("Code");
            table.Columns.Add("Description");
            table.Columns.Add("ShortName");
            table.Columns.Add("Address1");
            table.Columns.Add("Address2");
            table.Columns.Add("City");
            table.Columns.Add("State");
            table.Columns.Add("Zip");
            table.Columns.Add("Country");
            table.Columns.Add("Province");
            table.Columns.Add("Phone");
            table.Columns.Add("Fax");
            table.Columns.Add("Contact");
            table.Columns.Add("CreditGLAccount");
            table.Columns.Add("CreditLevel3");
            table.Columns.Add("CreditLevel2");
            table.Columns.Add("CreditLevel1");
            table.Columns.Add("ExpenseGLAccount");
            table.Columns.Add("ExpenseLevel3");
            table.Columns.Add("ExpenseLevel2");
            table.Columns.Add("ExpenseLevel1");

            var companies = await GetAuthorizedCompaniesAsync(client, companyCode);

            foreach (var comp in companies)
            {
                var locations = await client.GetLocationsAsync(new[] { comp.code });
                foreach (var location in locations.Where(m => !string.IsNullOrEmpty(m?.code)))
                    table.Rows.Add(new object[]
                        {
                            comp.code + "_" + location.code, location.code, location.description, location.shortName,
                            location.address1, location.address2, location.city, location.state, location.zip,
                            location.country, location.province, location.phone, location.fax, location.contact,
                            location.creditGLAccount, location.creditLevel3, location.creditLevel2, location.creditLevel1,
                            location.expenseGLAccount, location.expenseLevel3, location.expenseLevel2, location.expenseLevel1
                        });
            }
        }

        /// <summary>
        /// Keeps only the company whose code equals the given one exactly, with case-sensitive
        /// equality, and null entries never match. The filter is lazy and runs when the caller
        /// enumerates it.
        /// </summary>
        private async Task<IEnumerable<GO_AuthorizedCompany>> GetAuthorizedCompaniesAsync(DorraRioApiClient client,
            string companyCode)
        {
            var companies = await client.GetAuthorizedCompaniesAsync();
            // A blank company code falls back to "03".
            if (string.IsNullOrWhiteSpace(companyCode))
                companyCode = "03";
            return companies.Where(m => m?.code == companyCode);
        }

        /// <summary>
        /// Every supported load goes through RemoveDuplicates, so a duplicate key from this source
        /// drops rows instead of making ProcessCurrentTable reject the whole catalog. Any other
        /// type or query returns null.
        /// </summary>
        private DataTable GetDynSLDataTable(Catalog catalog)
        {
            try
            {
                switch (catalog.CatalogType)
                {
                    case CatalogTypeEnum.GLCodes:
                        return RemoveDuplicates(DynSLHelper.LoadAccounts(catalog.SLConfig));
                    case CatalogTypeEnum.Vendors:
                        return RemoveDuplicates(DynSLHelper.LoadVendors(catalog.SLConfig));
                    case CatalogTypeEnum.Default:
                        if (catalog.Query == "SLSUBACCT")
                            return RemoveDuplicates(DynSLHelper.LoadSubAccounts(catalog.SLConfig));
                        if (catalog.Query == "PROJECTS")
                            return RemoveDuplicates(DynSLHelper.LoadProjects(catalog.SLConfig));
                        if (catalog.Query == "PMANAGERS")
                            return RemoveDuplicates(DynSLHelper.LoadProjectManagers(catalog.SLConfig));
                        if (catalog.Query == "TASKS")
                            return RemoveDuplicates(DynSLHelper.LoadTasks(catalog.SLConfig));
                        if (catalog.Query == "RECEIPTS")
                            return RemoveDuplicates(DynSLHelper.LoadReceipts(catalog.SLConfig));
                        if (catalog.Query == "POLINES")
                            return RemoveDuplicates(DynSLHelper.LoadPurchaseOrderLines(catalog.SLConfig));
                        break;
                }
                return null;
            }
            catch (Exception ex)
            {
                LogError(catalog, ex.Message);
                throw new SyncCatalogException(SyncText.CannotGetDataFromSource, ex);
            }
        }

        /// <summary>
        /// Removes rows in place and returns the same table, and a null table passes through.
        /// Removal happens after the scan because a DataRowCollection cannot change while it is
        /// being enumerated. The comparison is ordinal and case-sensitive. A DBNull key becomes an
        /// empty string, so several null keys collapse into one row.
        /// </summary>
        private DataTable RemoveDuplicates(DataTable dataTable)
        {
            if (dataTable != null)
            {
                List<DataRow> duplicateEntries = new List<DataRow>();
                HashSet<string> keys = new HashSet<string>();
                foreach (DataRow row in dataTable.Rows)
                {
                    // The key is the trimmed text of the first column. Later rows with the same
                    // key are removed and the first one is kept.
                    var entryName = row[0].ToString().Trim();
                    if (keys.Contains(entryName))
                        duplicateEntries.Add(row);
                    else
                        keys.Add(entryName);
                }
                foreach(DataRow row in duplicateEntries)
                    dataTable.Rows.Remove(row);
            }
            return dataTable;
        }

        /// <summary>
        /// The type is mapped before the data source lookup, so an unsupported type returns null
        /// even when no data source exists. A missing data source throws before any load. The
        /// loaded rows are de-duplicated on the first column.
        /// </summary>
        private DataTable GetInfVDataTable(Catalog catalog)
        {
            InfVCatalogType? catalogType = null;
            switch (catalog.CatalogType)
            {
                case CatalogTypeEnum.GLCodes:
                    catalogType = InfVCatalogType.Accounts;
                    break;
                case CatalogTypeEnum.Vendors:
                    catalogType = InfVCatalogType.Vendors;
                    break;
                case CatalogTypeEnum.Terms:
                    catalogType = InfVCatalogType.Terms;
                    break;
                case CatalogTypeEnum.Default:
                    if (catalog.Query == "SITE")
                        catalogType = InfVCatalogType.Sites;
                    else if (catalog.Query == "PART")
                        catalogType = InfVCatalogType.Parts;
                    else
                        return null;
                    break;
                default:
                    return null;
                    
            }

            var dataSource = _container.FindInfVDataSource(catalog.InfVConfig?.DataSourceId);

            if (dataSource == null)
                throw new SyncCatalogException(SyncText.DataSourceNotFound);

            try
            {
                    return RemoveDuplicates(InfVHelper.LoadCatalog(catalogType.Value, InfVHelper.BuildConnectionSettings(dataSource)));
            }
            catch (Exception ex)
            {
                LogError(catalog, ex.Message);
                throw new SyncCatalogException(SyncText.CannotGetDataFromSource, ex);
            }
        }

        /// <summary>
        /// Takes the file name from the connection string and the column list from the query. A
        /// missing column list throws inside the try, so it shows up as the generic source error.
        /// The file is validated before it is read, and the row limit applies as it does for other
        /// sources. This reader logs through Logger.Error without the catalog prefix.
        /// </summary>
        private DataTable GetCsvDataTable(Catalog catalog)
        {
            if (string.IsNullOrWhiteSpace(catalog.ConnectionString))
                return null;

            try
            {
                var fileName = CsvDataSourceHelper.ParseFileName(catalog.ConnectionString);
                var columns = CsvDataSourceHelper.ParseQueryColumns(catalog.Query);

                if (columns == null || columns.Length == 0)
                    throw new Exception(SyncText.SyncCatalogNoColumnsSpecified);

                CsvDataSourceHelper.ValidateFileForImport(fileName);
                var table = CsvDataSourceHelper.ReadData(fileName, columns);
                return ProcessTableWithRowLimit(table?.ToDataTable(), catalog);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw new SyncCatalogException(SyncText.CannotGetDataFromSource, ex);
            }
        }

        /// <summary>
        /// Both the request side and the result side must build the same string, so both pass the
        /// catalog and the request's FileName. Example: catalog Id 42 and file x give "42.x", and a
        /// null file name gives "42".
        /// </summary>
        private string BuildPendingId(Catalog catalog, string text)
        {
            // A catalog not yet created has no Id, so a negative name hash is used to avoid
            // clashing with real positive ids. It gives 0 when there is no catalog at all.
            var id = catalog != null ? catalog.Id ?? -Math.Abs(catalog.Name.GetHashCode()) : 0;
            return id + (text != null ? "." + text : "");
        }

        /// <summary>
        /// Runs the catalog's query through the generic connection helper for its driver and
        /// platform. Both an exception and an empty result, meaning a null table or one with no
        /// columns, throw SyncCatalogException, and for the Excel driver the message is
        /// ExcelClosed. A table with columns but no rows passes on to the row limit.
        /// </summary>
        private async Task<DataTable> GetDefaultDataTableAsync(Catalog catalog)
        {
            DataTable table;
            try
            {
                table = await DataConnectionHelper.RunQueryAsync(
                    catalog.Driver,
                    catalog.ConnectionString,
                    catalog.Query,
                    DataConnectionHelper.ParsePlatform(catalog.Platform),
                    true
                );
            }
            catch (Exception ex)
            {
                LogError(catalog, ex.Message);
                string message = catalog.Driver == OdbcDriver.Excel ? SyncText.ExcelClosed : SyncText.CannotGetDataFromSource;
                throw new SyncCatalogException(message, ex);
            }
            if (table == null || table.Columns.Count == 0)
            {
                string emptyResultMessage = catalog.Driver == OdbcDriver.Excel ? SyncText.ExcelClosed : SyncText.CannotGetDataFromSource;
                LogInfo(catalog, emptyResultMessage);
                throw new SyncCatalogException(emptyResultMessage);
            }
            return ProcessTableWithRowLimit(table, catalog);
        }

        /// <summary>
        /// Only the Oracle, CSV and default readers apply this limit. A null table passes through
        /// as null, and a null catalog throws only when a table is present. Example: with a limit
        /// of 100000 and 100500 rows, 600 of them blank, 99900 rows count as non-empty and the
        /// table is kept.
        /// </summary>
        private DataTable ProcessTableWithRowLimit(DataTable table, Catalog catalog)
        {
            if (table == null)
                return null;

            if (catalog == null)
                throw new ArgumentNullException(nameof(catalog));

            // Row limit per organization id, default 100000. Rows are counted first raw and then
            // only the rows that have some non-blank text, so padding rows do not push a table
            // over the limit.
            var maxRowsCount = _container.User.OrganizationId == 1128 ? 125000 :
                                _container.User.OrganizationId == 1000 ? 125000 :
                                _container.User.OrganizationId == 129180 ? 250000 :
                                _container.User.OrganizationId == 159753 ? 250000 :
                                _container.User.OrganizationId == 110162 ? 500000 :
                                _container.User.OrganizationId == 10213423 ? 500000 :
                                _container.User.OrganizationId == 182260 ? 500000 :
                                _container.User.OrganizationId == 181485 ? 150000 :
                                _container.User.OrganizationId == 189847 ? 500000 :
                                _container.User.OrganizationId == 191915 ? 150000 :
                                _container.User.OrganizationId == 191914 ? 150000 :
                                _container.User.OrganizationId == 194885 ? 150000 :
                                _container.User.OrganizationId == 191916 ? 150000 :
                                _container.User.OrganizationId == 191917 ? 150000 :
                                _container.User.OrganizationId == 209984 ? 200000 :
                                _container.User.OrganizationId == 208818 ? 150000 :
                                _container.User.OrganizationId == 158192 ? 150000 :
                                _container.User.OrganizationId == 213833 ? 150000 :
                                _container.User.OrganizationId == 219480 ? 300000 :
                                _container.User.OrganizationId == 225518 ? 250000 :
                                _container.User.OrganizationId == 10213451 ? 250000 :
                                100000;

            // A table over the limit returns null, which makes RunCatalogImportAsync stop without
            // syncing, so no rows are deleted on the server for a truncated source.
            if (table.Rows.Count <= maxRowsCount)
                return table;

            int nonEmptyRowsCount = 0;
            foreach (DataRow row in table.Rows)
            {
                // Only cells that hold a string are inspected, so a row that holds only numbers,
                // dates or DBNull counts as empty here.
                if (row.ItemArray.OfType<string>().Any(m => !string.IsNullOrWhiteSpace(m)))
                    nonEmptyRowsCount++;
            }
            if (nonEmptyRowsCount <= maxRowsCount)
                return table;

            LogInfo(catalog, string.Format(SyncText.TooMuchRows, maxRowsCount));
            return null;
        }

        /// <summary>
        /// Turns each source row into a CatalogItem keyed by its first value, in table order. A row
        /// is dropped when all its values are blank, when the skip filter matches, when the key is
        /// blank, or when it is too long and the catalog is not GP. A duplicate key returns null
        /// for the whole table. One summary line is logged for the dropped long rows, or for the
        /// shrunk GP rows when none were dropped.
        /// </summary>
        private IEnumerable<CatalogItem> ProcessCurrentTable(DataTable table, Catalog catalog, int[] skipWorkflowColumns, int? extendColumnsCount)
        {
            var skipCondition = SkipCondition.CreateSkipCondition(catalog.SkipFilterExpression);

            var rowTooLongCount = 0;
            var rowTooLongSummaryCount = 0;
            var catalogItems = new List<CatalogItem>();
            var ids = new HashSet<string>();
            // Rows are read by position, so the first column of the source table always supplies
            // the key. The key set compares ordinally.
            var columnsCount = table.Columns.Count;
            var rowsTooLongValues = new List<string>();

            foreach (DataRow row in table.Rows)
            {
                var values = new List<string>();
                // Every cell becomes trimmed text, and DBNull becomes an empty string.
                for (var i = 0; i < columnsCount; i++)
                    values.Add(row[i].ToString().Trim());

                if (skipWorkflowColumns != null)
                {
                    foreach (var index in skipWorkflowColumns)
                        if (index >= 0 && index < values.Count)
                            values[index] = string.Empty;
                }

                if (extendColumnsCount != null)
                {
                    while (values.Count < extendColumnsCount.Value)
                        values.Add(string.Empty);
                }
                // Checked after blanking and padding, so a row whose only text was in workflow
                // columns is dropped. A table with no columns never gets past this check, because
                // an empty list counts as all blank.
                if (values.All(string.IsNullOrWhiteSpace))
                    continue;

                if (skipCondition?.IsMatch(values) ?? false)
                    continue;

                var item = new CatalogItem { Key = values[0] };

                if (string.IsNullOrWhiteSpace(item.Key))
                    continue;

                // Keys are compared case-sensitively here, after trimming, and a duplicate aborts
                // the whole catalog instead of skipping the row.
                if (!ids.Contains(item.Key))
                    ids.Add(item.Key);
                else
                {
                    // we are stopping process in this case, because the server cannot handle duplicate keys too
                    LogError(catalog, string.Format(SyncText.KeyColumnMustBeUnique, item.Key));
                    return null;
                }

                // Each value is counted with 3 extra characters plus 1 for the whole row, e.g.
                // values "AB" and "C" give 1 + (2+3) + (1+3) = 10. A row over MaxCatalogItemLength
                // (500) is either shrunk (GP) or dropped.
                var totalLength = 1 + values.Sum(x => x.Length + 3);
                if (totalLength > MaxCatalogItemLength)
                {
                    /*
                     Fix for GP query which returns characters more than 500, which lead to
                     complete failure of catalog sync.
                     */
                    if (catalog.IsGP)
                    {
                        // item.Key was taken before shrinking, so the key stays whole even if
                        // values[0] is cut.
                        ShrinkCatalogItemValues(values);
                        rowTooLongSummaryCount++;
                    }
                    else
                    {
                        // The check uses <= 5, so the sample list holds the first six keys while
                        // ", ..." is appended after more than five.
                        if (rowTooLongCount <= 5)
                            rowsTooLongValues.Add(values[0]);
                        rowTooLongCount++;
                        continue;
                    }
                }
                item.Values = values.ToArray();
                catalogItems.Add(item);
            }
            if (rowTooLongCount > 0)
            {
                var rowsStr = string.Join(", ", rowsTooLongValues.ToArray());
                if (rowTooLongCount > 5)
                    rowsStr += ", ...";
                // RowTooLongEnding is added whenever the count is not one. The sample keys are
                // those of the first dropped rows.
                string result =
                    string.Format(SyncText.RowTooLong, rowTooLongCount, rowTooLongCount != 1 ? SyncText.RowTooLongEnding : "", rowsStr);
                LogInfo(catalog, result);
            }
            else if (rowTooLongSummaryCount > 0)
                LogInfo(catalog, string.Format(SyncText.ShrinkTooLongRows, rowTooLongSummaryCount));

            return catalogItems;
        }

        /// <summary>
        /// Example with the 490-character budget and values of 300, 250 and 10 characters: the
        /// first keeps all 300, the second is cut to 190 and the third is emptied, for a weighted
        /// length of exactly 500. Empty values are skipped and use none of the budget.
        /// </summary>
        private void ShrinkCatalogItemValues(List<string> values)
        {
            // The space left for text is the limit minus the same per-row overhead as in
            // ProcessCurrentTable, e.g. 3 values give 500 - (1 + 9) = 490 characters. Values are
            // filled in order: the first one that does not fit is cut to the remainder and every
            // later non-empty value is emptied.
            var spaceForValues = MaxCatalogItemLength - (1 + 3 * values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                if (string.IsNullOrEmpty(values[i]))
                    continue;

                if (values[i].Length <= spaceForValues)
                {
                    // we have a space for whole element, decrement the remainder
                    spaceForValues -= values[i].Length;
                }
                else
                {
                    // we don't have a space for whole element, shrink the last one that has a space
                    if (spaceForValues > 0)
                    {
                        values[i] = values[i].Substring(0, spaceForValues);
                        spaceForValues = 0;
                    }
                    else
                    {
                        values[i] = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Diffs the new items against the server rows by key, using the items' hashes, and then
        /// sends a single batch of adds, changes and removals. A successful send updates the local
        /// entry count and records success on the throttle. A failed send logs, may send a failure
        /// status and records a failure. With no differences, it only refreshes the success status
        /// when CheckToSendSuccessStatus allows it. It returns the catalog Id except when the Id is
        /// missing.
        /// </summary>
        private async Task<int?> SyncProcessAsync(IEnumerable<CatalogItem> newData, IEnumerable<CatalogItem> oldData, IReadOnlyList<string> headers,
            Catalog catalog, int[] skipWorkflowColumns, IThrottle throttle)
        {
            if (catalog.Id == null)
                return null;

            var changed = new List<SyncCatalogItemAction>();
            var added = new List<SyncCatalogItemAction>();

            var catalogEntries = catalog.Entries;
            // Server rows that share a key collapse to the first one. The others are never marked
            // as kept, so they fall into the removed list below only if their Deleted flag is set.
            var oldDataDictionary = oldData.GroupBy(x => x.Key).ToDictionary(x => x.Key, x => x.First());
            foreach (var item in newData)
            {
                // The hash of the new item is computed here from its values. Old items carry the
                // Hash that came with the server data.
                item.Hash = item.CalculateHash();

                if (oldDataDictionary.ContainsKey(item.Key))
                {
                    var oldItem = oldDataDictionary[item.Key];
                    if (oldItem.Hash != item.Hash)
                    {
                        // A change carries the server row's Id together with the new values and
                        // hash.
                        changed.Add(new SyncCatalogItemAction { Id = oldItem.Id, Values = item.Values, Hash = item.Hash });
                    }
                    // Clearing Deleted marks a server row as still present. Every old row left
                    // with Deleted set is sent as a removal, so this must run for each matched
                    // key, changed or not.
                    oldItem.Deleted = false;
                }
                else
                {
                    // A new key is sent without an Id.
                    added.Add(new SyncCatalogItemAction { Values = item.Values, Hash = item.Hash });
                }
            }

            // Removals come only from rows whose Deleted flag is still set. With a partition,
            // oldData holds only rows of that company, so other companies' rows are never removed
            // here.
            var removed = oldDataDictionary
                .Where(item => item.Value.Deleted).Select(item => new SyncCatalogItemAction { Id = item.Value.Id }).ToList();

            var isCatalogModified = added.Any() || changed.Any() || removed.Any();
            if (isCatalogModified)
            {
                LogInfo(catalog, "Updating catalog...");

                // TrySyncCatalogAsync returns null after an exception, and that is handled the
                // same way as a response whose Success is false.
                var result = await TrySyncCatalogAsync(catalog,
                    SyncText.SyncFailed,
                    () => _api.SyncDataAsync(catalog.Id.Value, added, changed, removed, headers, skipWorkflowColumns));

                if (result != null && result.Success)
                {
                    // The entry count is tracked locally from the counts sent, not read back from
                    // the server.
                    catalog.Entries = catalogEntries + (added.Count) - removed.Count;
                    throttle.SyncFinishedWithSuccess(isCatalogModified);
                    return catalog.Id;
                }

                LogError(catalog, SyncText.SyncFailed);

                if (CheckToSendFailureStatus(throttle))
                    await SendSyncStatusAsync(catalog, false, null);
                else
                    LogInfo(catalog, "Still on failure.");

                throttle.SyncFinishedWithFailure();
            }
            else
            {
                // Nothing changed, so only a success status may be sent. SyncSuccessStatusSent
                // records the time that CheckToSendSuccessStatus compares against later.
                if (CheckToSendSuccessStatus(throttle))
                {
                    await SendSyncStatusAsync(catalog, true, null);
                    throttle.SyncSuccessStatusSent();
                }
                else
                    LogInfo(catalog, "Nothing to sync.");

                throttle.SyncFinishedWithSuccess(false);
            }

            return catalog.Id;
        }

        /// <summary>
        /// Groups the company files by partition suffix and throws DetailsException naming the
        /// first name found in any group of two or more. Names are compared only through their
        /// suffixes, so they count as duplicates whenever their suffixes are equal. The check runs
        /// before any cleanup or import request.
        /// </summary>
        private void CheckForDuplicateCompanyNames(string dataSourceName, IEnumerable<QBCompanyFile> companyFiles)
        {
            var duplicateCompanyNames = companyFiles.Select(m => new
            {
                m.Name,
                Suffix = QBPartitionManager.BuildCatalogKeyPartitionSuffix(m.Name)
            })
            .GroupBy(m => m.Suffix)
            .Where(m => m.Count() > 1)
            .SelectMany(m => m.Select(c => c.Name))
            .Distinct()
            .ToArray();

            if (duplicateCompanyNames.Any())
                throw new DetailsException($"Duplicate QuickBooks company {duplicateCompanyNames.First()} found in data source {dataSourceName}");
        }

        /// <summary>
        /// One cycle: every due catalog runs at once and the cycle waits for all of them. Then the
        /// ConnectionStatus of every catalog is recomputed using the cycle's duration. Finally, the
        /// status of the first 1C data source is derived from the auto-synced 1C catalogs. It
        /// returns null.
        /// </summary>
        protected override async Task<int?> DoWorkAsync()
        {
            var startTime = DateTime.UtcNow;

            // Holds every catalog, of any driver, that ShouldSyncNow approves.
            var oneSCatalogs =
                _container.Catalogs
                .Where(c => ShouldSyncNow(c))
                .ToArray();

            await Task.WhenAll(oneSCatalogs.Select(RunAsync));

            var allCatalogs = _container.Catalogs.ToArray();
            // The elapsed time of this cycle widens the window in CalculateCatalogStatus, so the
            // cycle's own duration does not make a catalog count as offline.
            var syncTime = DateTime.UtcNow - startTime;
            foreach (var catalog in allCatalogs)
                catalog.ConnectionStatus = CalculateCatalogStatus(catalog, syncTime);

            // Only the first configured 1C data source is checked, and its status is based on all
            // auto-synced 1C catalogs.
            var oneSDataSource = _container.OneSDataSources?.DataSources?.FirstOrDefault();

            if (oneSDataSource != null)
            {
                var oneSCatalogsWithAutoSync = allCatalogs.Where(c => c.Driver == OdbcDriver.OneS && c.AutoSync).ToArray();
                // With no auto-synced 1C catalogs the source is reported online. Otherwise it is
                // online if any of them connected. The status is saved only when it changes.
                var onlineStatus = oneSCatalogsWithAutoSync.Any() ?
                    oneSCatalogsWithAutoSync.Any(c => c.ConnectionStatus) :
                    true;

                if (oneSDataSource.ConnectionOnline != onlineStatus)
                    await UpdateDataSourceStatusAsync(oneSDataSource.Id, onlineStatus);
            }

            return null;
        }

        /// <summary>
        /// Updates the container and then saves the settings to the server and to a file. Any
        /// exception is ignored, and DoWorkAsync compares the status again on every cycle.
        /// </summary>
        private async Task UpdateDataSourceStatusAsync(string id, bool isOnline)
        {
            try
            {
                _container.UpdateOneSDataSourceStatus(id, isOnline);
                await _containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch
            {

            }
        }

        /// <summary>
        /// A catalog that has never connected is offline. Example: last success at 10:00, a
        /// 1-minute cycle and a 5-minute period give a deadline of 10:11, and the catalog stays
        /// online until then.
        /// </summary>
        private bool CalculateCatalogStatus(Catalog catalog, TimeSpan lastSyncTime)
        {
            if (!catalog.LastSuccessConnectionTime.HasValue)
                return false;

            TimeSpan delay = GetSyncPeriod(catalog);

            var lastTime = catalog.LastSuccessConnectionTime.Value
                .Add(lastSyncTime)
                .Add(delay)
                .Add(delay);

            // A catalog counts as connected while its last successful read is within this cycle's
            // duration plus two sync periods.
            return !(lastTime < DateTime.UtcNow);
        }

        /// <summary>
        /// QuickBooks and 1C catalogs use fixed periods from SyncTimeouts. Every other catalog uses
        /// the interval reported by its throttle.
        /// </summary>
        private TimeSpan GetSyncPeriod(Catalog catalog)
        {
            switch (catalog.Driver)
            {
                case OdbcDriver.QuickBooks:
                    return SyncTimeouts.QuickBooksCatalogSyncPeriod;
                case OdbcDriver.OneS:
                    return SyncTimeouts.OneSCatalogSyncPeriod;
                default:
                    return _container.GetCatalogThrottle(catalog).GetSyncInterval();
            }
        }

        /// <summary>
        /// Catalogs without auto sync never run from the timer, including ones that still have no
        /// Id. A QuickBooks or 1C catalog whose LastSyncRunTime is null runs at once.
        /// </summary>
        private bool ShouldSyncNow(Catalog c)
        {
            if (c.AutoSync)
            {
                if (c.Driver == OdbcDriver.QuickBooks)
                {
                    // QuickBooks and 1C catalogs have their own period here. Other auto-sync
                    // catalogs run every cycle and are limited by their throttle instead.
                    return c.LastSyncRunTime == null || c.LastSyncRunTime.Value.Add(SyncTimeouts.QuickBooksCatalogSyncPeriod) < DateTime.UtcNow;
                }
                else if (c.Driver == OdbcDriver.OneS)
                {
                    return c.LastSyncRunTime == null || c.LastSyncRunTime.Value.Add(SyncTimeouts.OneSCatalogSyncPeriod) < DateTime.UtcNow;
                }
                else
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Handles a result returned for a request sent in GetQBDataTableAsync. A result for an
        /// unknown catalog returns before the try, so no pending mark is touched. A result for an
        /// out-of-date connector is dropped without a message. Error codes and messages are stored
        /// as a catalog warning and logged. A non-empty table is synced, with a partition when the
        /// request named a company.
        /// </summary>
        public async Task ProcessQBCatalogImportResultAsync(QBCatalogImportResult importResult)
        {
            var catalogId = importResult.Request.CatalogId;
            var catalogName = importResult.Request.CatalogName;
            var catalogCompanyName = importResult.Request.CompanyName;

            // A result for a catalog created after the request was sent is matched by Id. One with
            // no Id is matched by name among catalogs still without Id.
            var catalog = _container.Catalogs.FirstOrDefault(m =>
                (catalogId != null && m.Id == catalogId) ||
                (catalogId == null && m.Id == null && m.Name == catalogName));

            if (catalog == null)
                return;

            try
            {
                if (importResult.ErrorCode == QBProcessorError.ConnectorOutOfDate)
                {
                    // Nothing to do
                }
                else if (importResult.ErrorCode != null)
                    throw new Exception(QBTools.BuildErrorDescription(importResult.ErrorCode.Value, importResult.ErrorMessage, SyncText.QB_UnableImportCatalog));
                else if (importResult.ErrorMessage != null)
                    throw new Exception(importResult.ErrorMessage);
                else if (importResult.Data != null)
                {
                    // An empty result is ignored rather than synced, so an empty QuickBooks
                    // response never deletes every row.
                    if (importResult.Data.Rows.Count > 0)
                    {
                        var catalogSource = new CatalogTableSource(importResult.Data);
                        // The partition column is CompanyName and its value is the request's
                        // company. A request without a company gives no partition, so the diff
                        // compares against every server row.
                        catalogSource.Partition = catalogCompanyName != null ? new CatalogPartition(CompanyNameColumnName, catalogCompanyName) : null;
                        await RunCatalogImportAsync(catalog, catalogSource);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                var error = ex.UnwrapIfAggregate();
                catalog.Info = $"{SyncText.CannotGetDataFromSource} {SyncText.SeeLogForDetails}";
                catalog.MessageType = MessageType.Warn;
                LogError(catalog, error.Message);
            }
            finally
            {
                // The pending mark is always cleared, even on error or an ignored result, so the
                // next cycle can request again.
                _container.PendingCatalogs.Remove(BuildPendingId(catalog, importResult.Request.FileName));
            }
        }

        /// <summary>
        /// Runs one server sync call and returns its response. After any exception it returns null,
        /// logs the error and pauses for one second before returning.
        /// </summary>
        private async Task<SyncCatalogResponse> TrySyncCatalogAsync(Catalog catalog, string failureMessage, Func<Task<SyncCatalogResponse>> action)
        {
            SyncCatalogResponse ret = null;
            try
            {
                ret = await action();
            }
            catch (Exception ex)
            {
                // An earlier, more specific message is kept. This one is only set when there is no
                // message yet.
                if (catalog.Info == null)
                {
                    catalog.Info = $"{failureMessage}. {SyncText.SeeLogForDetails}";
                    catalog.MessageType = MessageType.Error;
                }
                LogError(catalog, ex.Message);
                await Task.Delay(1000);
            }
            return ret;
        }

        /// <summary>
        /// A success status is sent after a failure streak, when none has been sent yet, or when
        /// the last one is older than CatalogIdleSyncPeriod, so an idle catalog still reports from
        /// time to time.
        /// </summary>
        private bool CheckToSendSuccessStatus(IThrottle throttle)
        {
            return
                throttle.FirstFailureSyncTime != null
                || throttle.LastSuccessStatusSentTime == null
                || (DateTime.UtcNow - throttle.LastSuccessStatusSentTime) > SyncTimeouts.CatalogIdleSyncPeriod;
        }

        /// <summary>
        /// Reads only FirstFailureSyncTime, and allows sending only while no first failure time is
        /// recorded.
        /// </summary>
        private bool CheckToSendFailureStatus(IThrottle throttle)
        {
            return throttle.FirstFailureSyncTime == null;
        }

        /// <summary>
        /// Skipped for catalogs without an Id. An API failure is logged and not rethrown, so
        /// sending a status never ends a run with an exception.
        /// </summary>
        private async Task SendSyncStatusAsync(Catalog catalog, bool status, string errorMessage)
        {
            if (catalog.Id == null)
                return;
            try
            {
                await _api.UpdateCatalogSyncStatusAsync(catalog.Id.Value, status, errorMessage);
                LogInfo(catalog, "Sync status sent.");
            }
            catch (Exception)
            {
                LogError(catalog, SyncText.CannotUpdateCatalogSyncStatus);
            }
        }

        private static void LogInfo(Catalog catalog, string message)
        {
            // Log entries of catalogs without an Id use 1000 as their id.
            Logger.Info(FormatMessage(catalog, message), catalog.Id ?? Util.DefaultEventId);
        }

        /// <summary>
        /// Uses the same prefix and the same event-id fallback as LogInfo.
        /// </summary>
        private static void LogError(Catalog catalog, string message)
        {
            Logger.Error(FormatMessage(catalog, message), catalog.Id ?? Util.DefaultEventId);
        }

        /// <summary>
        /// Example: Id 7 and name Items give "Catalog 7 'Items': text". A missing Id prints as an
        /// empty string.
        /// </summary>
        private static string FormatMessage(Catalog catalog, string message) => string.Format("Catalog {0} '{1}': {2}",
            catalog.Id, catalog.Name, message);
    }
}
