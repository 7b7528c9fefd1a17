// Stand-in for the Oracle client's managed namespace (Oracle.ManagedDataAccess.Client), for builds and tests
// here; the work is done by Oracle.StandIn over PostgreSQL.
using Npgsql;
using Oracle.StandIn;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType
    {
        /// <summary>
        /// The Oracle enum has many more members, such as Clob, Char and TimeStamp, while this stub
        /// keeps only these ten.
        /// </summary>
        Blob, Byte, Date, Decimal, Double, Int16, Int32, Int64, NVarchar2, Varchar2
    }

    public sealed class OracleConnection : OracleConnectionCore
    {
        public OracleConnection(string connectionString) : base(connectionString) { }
        protected override OracleCommandCore NewCommand() => new OracleCommand();
    }

    public sealed class OracleCommand : OracleCommandCore
    {
        protected override DbParameter NewParameter() => new OracleParameter();
    }

    public sealed class OracleParameter : NpgsqlParameter
    {
        public OracleParameter() { }
        public OracleParameter(string name, OracleDbType type) { ParameterName = name; DbType = OracleTypes.ToDbType(type.ToString()); }
        public OracleParameter(string name, OracleDbType type, int size) : this(name, type) { Size = size; }
    }

    public sealed class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter() { }
        public OracleDataAdapter(OracleCommand selectCommand) { SelectCommand = selectCommand; }
    }
}
