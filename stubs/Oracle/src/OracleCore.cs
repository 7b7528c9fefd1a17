// Stand-in for the Oracle client (ODP.NET), for builds and tests here: the connection, command, parameter and
// adapter hand the SQL on to PostgreSQL through Npgsql. "Data Source" names host[:port]/database (EZConnect
// style) or a TNS descriptor with HOST, PORT and SERVICE_NAME/SID; "User ID" and "Password" log on.
using Npgsql;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Oracle.StandIn
{
    public abstract class OracleConnectionCore : DbConnection
    {
        private string connectionString;
        private string dataSource, user, password;
        internal NpgsqlConnection Inner { get; private set; }

        protected OracleConnectionCore(string connectionString) { ConnectionString = connectionString; }

        protected abstract OracleCommandCore NewCommand();

        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value;
                var b = new DbConnectionStringBuilder { ConnectionString = value ?? "" };
                dataSource = Get(b, "Data Source");
                user = Get(b, "User ID");
                password = Get(b, "Password");
                // Connection pooling is switched off here, unlike ODP.NET, where pooling is on
                // unless the connection string sets Pooling=false.
                var pg = new NpgsqlConnectionStringBuilder { Pooling = false, Username = user, Password = password };
                ParseDataSource(dataSource, pg);
                if (int.TryParse(Get(b, "Connection Timeout"), out var timeout)) pg.Timeout = timeout;
                Inner?.Dispose();
                Inner = new NpgsqlConnection(pg.ConnectionString);
            }
        }

        private static string Get(DbConnectionStringBuilder b, string key) => b.TryGetValue(key, out var v) ? Convert.ToString(v) : null;

        private static void ParseDataSource(string ds, NpgsqlConnectionStringBuilder pg)
        {
            if (string.IsNullOrWhiteSpace(ds))
                return;
            ds = ds.Trim();
            if (ds.StartsWith("("))
            {
                string Part(string name) => Regex.Match(ds, @"\(\s*" + name + @"\s*=\s*([^)\s]+)\s*\)", RegexOptions.IgnoreCase) is var m && m.Success ? m.Groups[1].Value : null;
                pg.Host = Part("HOST") ?? "localhost";
                if (int.TryParse(Part("PORT"), out var p)) pg.Port = p;
                pg.Database = Part("SERVICE_NAME") ?? Part("SID");
                return;
            }
            var ez = Regex.Match(ds, @"^(//)?(?<host>[^:/]+)(:(?<port>\d+))?(/(?<db>[^:/]+))?");
            if (!ez.Groups["db"].Success)
            {
                // A bare net service name: a database of that name on this machine.
                pg.Host = "localhost";
                pg.Database = ds;
                return;
            }
            pg.Host = ez.Groups["host"].Value;
            if (ez.Groups["port"].Success) pg.Port = int.Parse(ez.Groups["port"].Value);
            pg.Database = ez.Groups["db"].Value;
        }

        public override void Open()
        {
            try
            {
                Inner.Open();
            }
            catch (PostgresException e) when (e.SqlState == "28P01" || e.SqlState == "28000")
            {
                // Only a rejected password is turned into an ORA-01017 error; every other server
                // failure surfaces as Npgsql's PostgresException. ODP.NET raises OracleException
                // for all of these.
                throw LogonDenied(e);
            }
            CheckPassword();
        }

        /// <summary>
        /// The rejected logon is an InvalidOperationException that carries the ORA-01017 text,
        /// whereas ODP.NET raises an OracleException whose Number is 1017.
        /// </summary>
        private static Exception LogonDenied(Exception inner) => new InvalidOperationException("ORA-01017: invalid username/password; logon denied", inner);

        // Where PostgreSQL trusts the client without a password, the logon is checked here against the role's
        // stored verifier (when the role may read it), as Oracle checks every logon.
        private void CheckPassword()
        {
            string stored;
            try
            {
                using (var cmd = new NpgsqlCommand("select rolpassword from pg_authid where rolname = current_user", Inner))
                    stored = cmd.ExecuteScalar() as string;
            }
            catch (PostgresException)
            {
                return;
            }
            if (stored != null && !PasswordMatches(stored, Inner.UserName, password ?? ""))
            {
                Inner.Close();
                throw LogonDenied(null);
            }
        }

        internal static bool PasswordMatches(string stored, string role, string password)
        {
            if (stored.StartsWith("md5"))
            {
                using (var md5 = MD5.Create())
                    return stored.Substring(3) == string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(password + role)).Select(x => x.ToString("x2")));
            }
            var m = Regex.Match(stored, @"^SCRAM-SHA-256\$(\d+):([^$]+)\$([^:]+):");
            if (!m.Success)
                return stored == password;
            byte[] salted;
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), Convert.FromBase64String(m.Groups[2].Value), int.Parse(m.Groups[1].Value), HashAlgorithmName.SHA256))
                salted = kdf.GetBytes(32);
            using (var hmac = new HMACSHA256(salted))
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(hmac.ComputeHash(Encoding.UTF8.GetBytes("Client Key")))) == m.Groups[3].Value;
        }

        public override void Close() => Inner.Close();
        public override string Database => Inner.Database;
        public override string DataSource => dataSource;
        /// <summary>
        /// Reports the PostgreSQL server's version string, not an Oracle release.
        /// </summary>
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;
        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        /// <summary>
        /// Returns Npgsql's own transaction object rather than an OracleTransaction.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction(isolationLevel);

        protected override DbCommand CreateDbCommand()
        {
            var cmd = NewCommand();
            cmd.Connection = this;
            return cmd;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public abstract class OracleCommandCore : DbCommand
    {
        private readonly NpgsqlCommand inner = new NpgsqlCommand();
        private OracleConnectionCore connection;
        private DbTransaction transaction;

        protected abstract DbParameter NewParameter();

        // Npgsql takes Oracle's ":name" placeholders as they are.
        public override string CommandText { get => inner.CommandText; set => inner.CommandText = value; }
        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
        public override CommandType CommandType { get => inner.CommandType; set => inner.CommandType = value; }
        public override UpdateRowSource UpdatedRowSource { get => inner.UpdatedRowSource; set => inner.UpdatedRowSource = value; }
        public override bool DesignTimeVisible { get; set; }
        /// <summary>
        /// Parameters sit in Npgsql's collection and are matched to placeholders by name, whereas
        /// ODP.NET binds them by position unless BindByName is set.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection => inner.Parameters;

        protected override DbConnection DbConnection
        {
            get => connection;
            set { connection = (OracleConnectionCore)value; inner.Connection = connection?.Inner; }
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set { transaction = value; inner.Transaction = (NpgsqlTransaction)value; }
        }

        public override void Cancel() => inner.Cancel();
        public override void Prepare() => inner.Prepare();
        protected override DbParameter CreateDbParameter() => NewParameter();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new OracleDataReaderCore(inner.ExecuteReader(behavior));
        public override int ExecuteNonQuery() => inner.ExecuteNonQuery();
        public override object ExecuteScalar() => inner.ExecuteScalar();
    }

    internal static class OracleTypes
    {
        // Oracle type names (both namespaces spell them alike) to the DbType Npgsql sends.
        internal static DbType ToDbType(string oracleType)
        {
            switch (oracleType)
            {
                case "Blob": return DbType.Binary;
                case "Byte": return DbType.Byte;
                case "Date": return DbType.DateTime;
                case "Decimal": return DbType.Decimal;
                case "Double": return DbType.Double;
                case "Int16": return DbType.Int16;
                case "Int32": return DbType.Int32;
                case "Int64": return DbType.Int64;
                default: return DbType.String;
            }
        }
    }
}
