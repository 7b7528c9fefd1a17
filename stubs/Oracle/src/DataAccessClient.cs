// Stand-in for the Oracle client's unmanaged-provider namespace (Oracle.DataAccess.Client), for builds and tests
// here; the work is done by Oracle.StandIn over PostgreSQL.
using Oracle.StandIn;
using System.Data.Common;

namespace Oracle.DataAccess.Client
{
    public sealed class OracleConnection : OracleConnectionCore
    {
        public OracleConnection(string connectionString) : base(connectionString) { }
        protected override OracleCommandCore NewCommand() => new OracleCommand();
    }

    public sealed class OracleCommand : OracleCommandCore
    {
        protected override DbParameter NewParameter() => new Npgsql.NpgsqlParameter();
    }

    public sealed class OracleDataAdapter : DbDataAdapter
    {
        /// <summary>
        /// The Oracle class also has parameterless, command and two-string constructors, while this
        /// stub offers only this one.
        /// </summary>
        public OracleDataAdapter(string selectCommandText, OracleConnection connection)
        {
            SelectCommand = new OracleCommand { CommandText = selectCommandText, Connection = connection };
        }
    }

    public sealed class OracleConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource { get => Read("Data Source"); set => this["Data Source"] = value; }
        public string UserID { get => Read("User ID"); set => this["User ID"] = value; }
        public string Password { get => Read("Password"); set => this["Password"] = value; }
        public int ConnectionTimeout { get => int.TryParse(Read("Connection Timeout"), out var t) ? t : 15; set => this["Connection Timeout"] = value; }
        private string Read(string key) => TryGetValue(key, out var v) ? v?.ToString() : null;
    }
}
