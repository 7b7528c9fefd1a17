/*
 * Runs import and export work against ODBC and OLE DB sources through a connector proxy created
 * for a chosen platform bitness. Each public method opens a proxy, picks the OLE DB or the ODBC
 * call from the driver, and disposes the proxy when done. A failed result goes through
 * ProcessResultError. That method logs the failure and, only when the caller asks for it, throws
 * DataSourceProviderException. The other methods parse or label the bitness, find which bitness
 * has a named ODBC driver installed, and wrap a query so that it returns at most a given number of
 * rows.
 */
using Connector.Client;
using Connector.Data;
using Connector.Interfaces;
using Newtonsoft.Json;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Resources;
using TalraVan.Utils;
using static TalraVan.Utils.Extensions;
using System;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TalraVan.Odbc
{
    /// <summary>
    /// Contains methods for running data import or export tasks using ODBC drivers
    /// </summary>
    public static class DataConnectionHelper
    {
        public static async Task<DataTable> RunQueryAsync(
            OdbcDriver driver,
            string connectionString,
            string query,
            PlatformBitness platformBitness = PlatformBitness.Unknown,
            bool throwException = false,
            TimeSpan? timeout = null)
        {
            // The same timeout drives both the command timeout and the wait below. It is truncated
            // to whole seconds, so 90.7 s becomes 90. With no timeout the command gets 30 s.
            var queryTask = Task.Run(() => RunQueryInternal(driver, connectionString, query, platformBitness, (int?)timeout?.TotalSeconds ?? 30));
            // With no timeout the delay never ends, so only the query task can complete the
            // WhenAny.
            var delayTask = Task.Delay(timeout ?? Timeout.InfiniteTimeSpan);
            var completedTask = await Task.WhenAny(queryTask, delayTask);
            DataTableResult result;
            if (completedTask == queryTask)
            {
                // A successful result is turned into a DataTable and returned. A failed or null
                // result falls through to error handling.
                result = await queryTask;
                if (result?.IsSuccess ?? false)
                    return result?.Table?.ToDataTable();
            }
            else
            {
                // When the delay wins, the query's result is not read, and the error is reported
                // as a timeout.
                result = new DataTableResult{ ErrorMessage = SyncText.DbQueryTimeout };
            }

            // If throwException is true and there is a message, this throws. Otherwise the error
            // is logged and null is returned.
            ProcessResultError(result, connectionString, throwException);

            return null;
        }

        private static DataTableResult RunQueryInternal(
           OdbcDriver driver,
           string connectionString,
           string query,
           PlatformBitness platformBitness,
           int commandTimeoutSeconds)
        {
            using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(platformBitness))
            {
                // The OLE DB read is not given the command timeout. Only the ODBC read receives
                // it.
                return driver == OdbcDriver.UniversalOleDb
                    ? connector.Connector.ReadOleDBData(connectionString, query)
                    : connector.Connector.ReadOdbcData(connectionString, query, commandTimeoutSeconds);
            }
        }

        public static string[] GetWorkSheets(OdbcDriver driver, string connectionString, PlatformBitness platformBitness = PlatformBitness.Unknown, bool throwException = false)
        {
            using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(platformBitness))
            {
                var result = driver == OdbcDriver.UniversalOleDb
                    ? connector.Connector.ReadOleDBWorksheets(connectionString)
                    : connector.Connector.ReadOdbcWorksheets(connectionString);
                if (result?.IsSuccess ?? false)
                    return result?.Worksheets;
                
                ProcessResultError(result, connectionString, throwException);

                return null;
            }
        }

        public static PlatformBitness ParsePlatform(string platformName)
        {
            // Enum.TryParse is case-sensitive here, so "x64" gives Unknown while "X64" parses.
            if (Enum.TryParse<PlatformBitness>(platformName, out var bitness))
                return bitness;

            return PlatformBitness.Unknown;
        }

        public static string GetBitnessLabel(PlatformBitness platformBitness)
        {
            switch (platformBitness)
            {
                case PlatformBitness.X86:
                    return "32-bit";
                case PlatformBitness.X64:
                    return "64-bit";
                // Unknown and any other value fall back to listing both bitnesses.
                default:
                    return "32,64-bit";
            }
        }

        public static OdbcSchema GetSchema(OdbcDriver driver, string connectionString, string worksheetName, PlatformBitness platformBitness = PlatformBitness.Unknown)
        {
            using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(platformBitness))
            {
                var result = driver == OdbcDriver.UniversalOleDb
                    ? connector.Connector.ReadOleDBSchema(connectionString, worksheetName)
                    : connector.Connector.ReadOdbcSchema(connectionString, worksheetName);
                // A successful result with no table name also gives null. Errors from this method
                // are only logged, never thrown.
                if (result?.IsSuccess ?? false)
                    return result.TableName != null
                        ? new OdbcSchema {TableName = result.TableName, Columns = result.Columns}
                        : null;

                ProcessResultError(result, connectionString, false);
            }
            return null;
        }

        public static bool CheckConnection(OdbcDriver driver, string connectionString, PlatformBitness platformBitness = PlatformBitness.Unknown)
        {
            using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(platformBitness))
            {
                return CheckConnection(driver, connectionString, connector.Connector);
            }
        }

        public static bool CheckConnection(OdbcDriver driver, string connectionString, IDataSourceProviderAsync connector)
        {
            if (connector == null) throw new ArgumentNullException(nameof(connector));

            var result = driver == OdbcDriver.UniversalOleDb
                  ? connector.CheckOleDBConnection(connectionString)
                  : connector.CheckOdbcConnection(connectionString);
            // Any error message is logged at Info level only. The return value comes from
            // IsSuccess alone.
            if (result?.ErrorMessage != null) Logger.Info(result.ErrorMessage);
            return result?.IsSuccess ?? false;
        }

        public static async Task<bool> CheckConnectionAsync(OdbcDriver driver, string connectionString, PlatformBitness platformBitness = PlatformBitness.Unknown)
        {
            // Oracle is checked through a separate provider, using settings built from the parsed
            // connection description instead of the raw string.
            if (driver == OdbcDriver.OracleSql)
                return await CheckOracleConnectionAsync(connectionString, platformBitness);

            return await CheckDataSourceConnectionAsync(driver, connectionString, platformBitness);
        }

        private static async Task<bool> CheckOracleConnectionAsync(string connectionString, PlatformBitness platformBitness)
        {
            var settings = OraDbHelper.BuildSettings(Util.ParseConnectionDescription(connectionString));
            using (var connector = ConnectorFactory.CreateProxy<IOraDbProviderAsync>(platformBitness))
            {
                var checkResult = await connector.Connector.TestConnectionAsync(settings);
                if (checkResult?.ErrorMessage != null) Logger.Info(checkResult.ErrorMessage);
                // Success here means a non-null result with no error message. There is no
                // IsSuccess flag in this check.
                return checkResult != null && checkResult.ErrorMessage == null;
            }
        }

        public static async Task<bool> CheckDataSourceConnectionAsync(OdbcDriver driver, string connectionString, PlatformBitness platformBitness = PlatformBitness.Unknown)
        {
            using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(platformBitness))
            {
                var checkResult = driver == OdbcDriver.UniversalOleDb
                    ? await connector.Connector.CheckOleDBConnectionAsync(connectionString)
                    : await connector.Connector.CheckOdbcConnectionAsync(connectionString);
                if (checkResult?.ErrorMessage != null) Logger.Info(checkResult.ErrorMessage);
                return checkResult?.IsSuccess ?? false;
            }
        }

        public static PlatformBitness GetOdbcDriverPlatform(string driverNameX86, string driverNameX64 = null)
        {
            // A null name throws, while an empty or blank name just gives Unknown.
            if (driverNameX86 == null) throw new ArgumentNullException(nameof(driverNameX86));

            if (string.IsNullOrWhiteSpace(driverNameX86))
                return PlatformBitness.Unknown;
            // On a 64-bit OS the 64-bit provider is tried first, so a driver installed for both
            // bitnesses gives X64. A 32-bit OS tries X86 only.
            var order = Environment.Is64BitOperatingSystem
                ? new[] {PlatformBitness.X64, PlatformBitness.X86}
                : new[] {PlatformBitness.X86};

            var driverNames = new System.Collections.Generic.Dictionary<PlatformBitness, string>();
            driverNames.Add(PlatformBitness.X86, driverNameX86);
            // With no separate 64-bit name, both bitnesses look for the same name. So
            // GetOdbcDriverPlatform("X Driver") matches "X Driver" under either one.
            driverNames.Add(PlatformBitness.X64, String.IsNullOrWhiteSpace(driverNameX64) ? driverNameX86 : driverNameX64);

            foreach (var platform in order)
            {
                // TryCreateProxy can give null for a bitness whose provider cannot be started.
                // That bitness is skipped, and the next one is tried.
                using (var connector = ConnectorFactory.TryCreateProxy<IDataSourceProviderAsync>(platform))
                {
                    if (connector != null)
                    {
                        var drivers = connector.Connector.GetOdbcDriverNames();
                        if (drivers != null && drivers.Any(m => string.Equals(m, driverNames[platform], StringComparison.InvariantCultureIgnoreCase)))
                            return platform;
                    }
                }
            }

            return PlatformBitness.Unknown;
        }
        
        private static void ProcessResultError(ConnectionResultBase result, string connectionString, bool throwException)
        {
            // The message is logged only when it will not be thrown. The file or generic line
            // below is logged every time. A null result logs just "Cannot open odbc connection."
            // and never throws.
            if (result?.ErrorMessage != null && !throwException)
                Logger.Error(result.ErrorMessage);

            if (result?.FileName != null)
                Logger.Error(string.Format(SyncText.OdbcSourceIsNotAccessible, result.FileName));
            else
                Logger.Error("Cannot open odbc connection.");

            if (throwException && result?.ErrorMessage != null)
                throw new DataSourceProviderException(result.ErrorMessage);
        }

        public static string BuildQueryWithLimit(OdbcDriver driver, string query, int limit)
        {
            // Trailing semicolons are removed so that the query can sit inside parentheses. For
            // example, "SELECT * FROM t;" with limit 5 under Sql becomes "WITH cte_x AS (SELECT *
            // FROM t) SELECT TOP 5 * FROM cte_x;".
            var cleanQuery = query.Trim().TrimEnd(';');
            // Hyphens in the Guid are changed to underscores so that the name is a plain
            // identifier. Each call uses a new name.
            var cteName = $"cte_{Guid.NewGuid()}".Replace('-', '_');

            switch (driver)
            {
                case OdbcDriver.MySql:
                case OdbcDriver.PostgreSQL:
                     return $"WITH {cteName} AS ({cleanQuery}) SELECT * FROM {cteName} LIMIT {limit};";

                    case OdbcDriver.OracleSql:
                    return $"SELECT * FROM ({cleanQuery}) WHERE rownum <= {limit};";
                
                case OdbcDriver.Sql:
                    return $"WITH {cteName} AS ({cleanQuery}) SELECT TOP {limit} * FROM {cteName};";
                
                default:
                    // Other drivers get the original query back, not trimmed and not limited.
                    return query;
            }
        }
    }
}
