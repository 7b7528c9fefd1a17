/*
 * Runs queries against an Oracle database for the connector and returns failures inside the result
 * object instead of throwing them. Each public method passes a lambda to Process, which creates
 * the result, runs the lambda and turns any exception into ErrorMessage and Exception text. Both
 * operations build the connection string from the settings through BuildConnectionString, so
 * missing settings are also reported as errors. Each call opens and disposes its own connection,
 * and no state is shared between calls.
 */
using Connector.Data;
using Connector.Interfaces;
using Oracle.DataAccess.Client;
using System;
using System.Data;

namespace ORADBConnector
{
    internal class OraDbSharedProviderService : IOraDbProvider
    {
        //------------------------------------------------------------------------
        public ORA_BaseResult TestConnection(OraDbConnectionSettings settings)
        {
            return Process<ORA_BaseResult>((result) =>
            {
                using (var conn = new OracleConnection(BuildConnectionString(settings)))
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        // A trivial one-row query against dual confirms that the login and session
                        // work; any failure throws, and Process records it.
                        cmd.CommandText = "select 1 from dual";
                        using (var reader = cmd.ExecuteReader())
                            if (reader.Read())
                            {
                                result.ErrorMessage = null;
                            }
                    }
                    conn.Close();
                }
            });
        }
        //------------------------------------------------------------------------
        public ORA_ProcessQueryResult ProcessQuery(OraDbConnectionSettings settings, string query)
        {
            return Process<ORA_ProcessQueryResult>(result =>
            {
                // This is raised inside the lambda, so a blank query comes back as an error
                // message rather than as a thrown exception.
                if (string.IsNullOrWhiteSpace(query))
                    throw new ArgumentNullException(nameof(query));

                var dt = new DataTable();

                using (var conn = new OracleConnection(BuildConnectionString(settings)))
                {
                    conn.Open();
                    
                    using (var adapter = new OracleDataAdapter(query, conn))
                        adapter.Fill(dt);

                    conn.Close();
                }

                // This line runs only if Fill succeeded; on an exception, Table keeps whatever
                // value the new result object started with.
                result.Table = ServerDataTable.FromDataTable(dt);
            });
        }
        //------------------------------------------------------------------------
        private T Process<T>(Action<T> action)
            where T : ORA_BaseResult, new()
        {
            var res = new T();

            try
            {
                action.Invoke(res);
            }
            catch (Exception e)
            {
                if (e.InnerException?.Message != null)
                {
                    // Distinct messages are joined, so an outer "Connection failed" with an inner
                    // "timeout" gives "Connection failed; timeout"; identical messages appear only
                    // once.
                    res.ErrorMessage = e.Message != e.InnerException.Message ? $"{e.Message}; {e.InnerException.Message}" : e.Message;
                }
                else
                    res.ErrorMessage = e.Message;
                
                res.Exception = e.ToString();
            }
            return res;
        }
        //------------------------------------------------------------------------
        private static string BuildConnectionString(OraDbConnectionSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            if (string.IsNullOrEmpty(settings.DataSource))
                throw new Exception($"{nameof(OraDbConnectionSettings.DataSource)} is empty");
            if (string.IsNullOrEmpty(settings.UserLogin))
                throw new Exception($"{nameof(OraDbConnectionSettings.UserLogin)} is empty");

            // A null password becomes an empty string, and ConnectionTimeout 10 limits how many
            // seconds Open waits.
            var builder = new OracleConnectionStringBuilder
            {
                DataSource = settings.DataSource,
                UserID = settings.UserLogin,
                Password = settings.UserPassword ?? "",
                ConnectionTimeout = 10
            };

            return builder.ConnectionString;
        }
    }
}
