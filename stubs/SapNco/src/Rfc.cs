// Stand-in for the SAP RFC library (SAP.Middleware.Connector), for builds and tests here: destinations, functions
// with import/export/table parameters, sessions and transactions, answered by SapSystem over a SQLite database.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SAP.Middleware.Connector
{
    public class RfcBaseException : Exception { public RfcBaseException(string message) : base(message) { } }
    public class RfcCommunicationException : RfcBaseException { public RfcCommunicationException(string message) : base(message) { } }
    public class RfcLogonException : RfcBaseException { public RfcLogonException(string message) : base(message) { } }
    public class RfcAbapException : RfcBaseException
    {
        public string Key { get; }
        public RfcAbapException(string key, string message) : base(message) { Key = key; }
    }
    public class RfcAbapRuntimeException : RfcBaseException { public RfcAbapRuntimeException(string message) : base(message) { } }

    public class RfcConfigParameters : Dictionary<string, string>
    {
        public const string Name = "NAME", User = "USER", Password = "PASSWD", Client = "CLIENT", SystemID = "SYSID",
            AppServerHost = "ASHOST", SystemNumber = "SYSNR", Language = "LANG";
    }

    public static class RfcDestinationManager
    {
        public static RfcDestination GetDestination(RfcConfigParameters parameters) => new RfcDestination(parameters);
    }

    public class RfcDestination
    {
        internal RfcConfigParameters Parameters { get; }
        internal SapSystem System { get; private set; }
        internal bool InContext { get; set; }
        public RfcRepository Repository { get; }

        internal RfcDestination(RfcConfigParameters parameters)
        {
            Parameters = parameters;
            Repository = new RfcRepository(this);
        }

        string P(string key) => Parameters.TryGetValue(key, out var v) ? v : null;

        /// <summary>
        /// Reaches the system and logs on with the destination's client, user and password.
        /// </summary>
        public void Ping()
        {
            // NCo's Ping contacts the system on every call, but this stub logs on only on the
            // first call and then keeps the system, so later calls reach nothing.
            if (System == null)
                System = SapSystem.Logon(P(RfcConfigParameters.AppServerHost), P(RfcConfigParameters.SystemNumber), P(RfcConfigParameters.Client),
                    P(RfcConfigParameters.User), P(RfcConfigParameters.Password));
        }
    }

    public class RfcRepository
    {
        readonly RfcDestination destination;
        internal RfcRepository(RfcDestination destination) { this.destination = destination; }

        public IRfcFunction CreateFunction(string name)
        {
            destination.Ping();
            if (!destination.System.HasFunction(name))
                throw new RfcAbapRuntimeException($"FU_NOT_FOUND: function module {name} does not exist");
            return new RfcFunction(name);
        }
    }

    public interface IRfcStructure
    {
        IEnumerable<string> FieldNames { get; }
        object GetValue(string name);
        string GetString(string name);
        void SetValue(string name, object value);
    }

    public interface IRfcTable
    {
        IEnumerable<string> FieldNames { get; }
        int RowCount { get; }
        IRfcStructure this[int index] { get; }
        IRfcStructure CurrentRow { get; }
        void Append();
        void SetValue(string name, object value);
    }

    public interface IRfcFunction
    {
        string Name { get; }
        IEnumerable<string> TableNames { get; }
        void SetValue(string name, object value);
        object GetValue(string name);
        string GetString(string name);
        IRfcStructure GetStructure(string name);
        IRfcTable GetTable(string name);
        void Invoke(RfcDestination destination);
    }

    internal class RfcStructure : IRfcStructure
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public IEnumerable<string> FieldNames => Values.Keys;
        /// <summary>
        /// An unknown field name gives null here, and SetValue adds it, whereas NCo checks names
        /// against the structure's metadata and throws.
        /// </summary>
        public object GetValue(string name) => Values.TryGetValue(name, out var v) ? v : null;
        public string GetString(string name) => GetValue(name)?.ToString() ?? "";
        public void SetValue(string name, object value) => Values[name] = value;
    }

    internal class RfcTable : IRfcTable
    {
        internal readonly List<RfcStructure> Rows = new List<RfcStructure>();
        internal readonly List<string> Columns = new List<string>();
        public IEnumerable<string> FieldNames => Columns.Union(Rows.SelectMany(r => r.Values.Keys), StringComparer.OrdinalIgnoreCase);
        public int RowCount => Rows.Count;
        public IRfcStructure this[int index] => Rows[index];
        public IRfcStructure CurrentRow => Rows.Last();
        public void Append() => Rows.Add(new RfcStructure());
        public void SetValue(string name, object value) => CurrentRow.SetValue(name, value);
        internal RfcStructure Add(params (string, object)[] values)
        {
            var row = new RfcStructure();
            foreach (var (name, value) in values)
                row.SetValue(name, value);
            Rows.Add(row);
            return row;
        }
    }

    internal class RfcFunction : IRfcFunction
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public string Name { get; }
        internal RfcFunction(string name) { Name = name; }
        public IEnumerable<string> TableNames => Values.Where(v => v.Value is RfcTable).Select(v => v.Key).ToList();
        public void SetValue(string name, object value) => Values[name] = value;
        /// <summary>
        /// An unknown parameter name gives null here, and SetValue, GetStructure and GetTable
        /// create it, whereas NCo checks names against the function module's metadata and throws.
        /// </summary>
        public object GetValue(string name) => Values.TryGetValue(name, out var v) ? v : null;
        public string GetString(string name) => GetValue(name)?.ToString() ?? "";
        public IRfcStructure GetStructure(string name)
        {
            if (!(GetValue(name) is RfcStructure s))
                Values[name] = s = new RfcStructure();
            return s;
        }
        public IRfcTable GetTable(string name) => Table(name);
        internal RfcTable Table(string name)
        {
            if (!(GetValue(name) is RfcTable t))
                Values[name] = t = new RfcTable();
            return t;
        }
        internal string Import(string name) => GetValue(name) as string ?? GetValue(name)?.ToString();
        public void Invoke(RfcDestination destination)
        {
            destination.Ping();
            destination.System.Invoke(this, destination);
        }
    }

    /// <summary>
    /// A stateful session: postings made inside it wait for BAPI_TRANSACTION_COMMIT; ending it drops the rest.
    /// </summary>
    public static class RfcSessionManager
    {
        public static void BeginContext(RfcDestination destination) => destination.InContext = true;

        public static void EndContext(RfcDestination destination)
        {
            destination.InContext = false;
            destination.System?.Rollback();
        }
    }

    public class RfcTransaction
    {
        public void Commit(RfcDestination destination)
        {
            destination.Ping();
            destination.System.Commit();
        }
    }
}
