using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using SAP.Middleware.Connector;

namespace SAPConnector
{
    public class SAPConnectorException : Exception
    {
        public SAPConnectorException(string message) : base(message) { }
        public SAPConnectorException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class CostCenterInfo
    {
        public string ControllingArea { get; set; }
        public string CostCenter { get; set; }
    }

    public class CostCenterAdditionalInfo
    {
        public string BudgetOwner { get; set; }
        public string ProfitCenter { get; set; }
        public string Department { get; set; }
    }

    /// <summary>
    /// A function module parameter: a scalar (string), a structure (dictionary of fields) or a table (DataTable,
    /// one row per table row, its columns the fields).
    /// </summary>
    public class SapParameter
    {
        public string Name { get; }
        public object Value { get; }

        public SapParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// A connection to an SAP system over RFC, from the RFC configuration parameters (NAME, USER, PASSWD, CLIENT,
    /// SYSID, ASHOST, SYSNR, LANG ...). Open reaches the system and logs on; a failure carries the RFC
    /// exception as its inner exception.
    /// </summary>
    public class SapConnection : IDisposable
    {
        private readonly RfcConfigParameters parameters = new RfcConfigParameters();

        public RfcDestination Destination { get; private set; }

        public SapTransaction CurrentTransaction { get; set; }

        public SapConnection(Dictionary<string, string> connectionParams)
        {
            foreach (var item in connectionParams)
                parameters[item.Key] = item.Value;
        }

        public void Open()
        {
            try
            {
                var destination = RfcDestinationManager.GetDestination(parameters);
                destination.Ping();
                Destination = destination;
            }
            catch (Exception ex)
            {
                throw new SAPConnectorException("Cannot connect to SAP: " + ex.Message, ex);
            }
        }

        internal RfcDestination OpenedDestination => Destination ?? throw new SAPConnectorException("The connection is not open.");

        public void Dispose()
        {
            Destination = null;
            CurrentTransaction = null;
        }
    }

    /// <summary>
    /// A stateful session on the connection: the calls between StartSession and EndSession share one context
    /// (so a BAPI and the BAPI_TRANSACTION_COMMIT after it are one unit of work).
    /// </summary>
    public class SapSession
    {
        private readonly SapConnection connection;

        public SapSession(SapConnection connection)
        {
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        public void StartSession() => RfcSessionManager.BeginContext(connection.OpenedDestination);

        public void EndSession() => RfcSessionManager.EndContext(connection.OpenedDestination);
    }

    /// <summary>
    /// Reads the rows of one table parameter in turn; Item is the current row.
    /// </summary>
    public class SapDataReader
    {
        private readonly IRfcTable table;
        private int index = -1;

        internal SapDataReader(IRfcTable table)
        {
            this.table = table;
        }

        public bool Read() => ++index < table.RowCount;

        public IRfcStructure Item => table[index];
    }

    /// <summary>
    /// One call of a function module: Parameters are set on the function before it is invoked; the results are
    /// read back as a DataSet of the table parameters, a reader over one table, a structure or a value.
    /// </summary>
    public class SapCommand
    {
        [JsonIgnore]
        public SapConnection Connection { get; }

        public string FunctionName { get; }

        public SapParameterCollection Parameters { get; } = new SapParameterCollection();

        private IRfcFunction function;

        public SapCommand(string functionName, SapConnection connection)
        {
            FunctionName = functionName;
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        private IRfcFunction Invoke()
        {
            var destination = Connection.OpenedDestination;
            var f = destination.Repository.CreateFunction(FunctionName);
            foreach (var parameter in Parameters)
            {
                switch (parameter.Value)
                {
                    case DataTable table:
                        var rfcTable = f.GetTable(parameter.Name);
                        foreach (DataRow row in table.Rows)
                        {
                            rfcTable.Append();
                            foreach (DataColumn column in table.Columns)
                                rfcTable.SetValue(column.ColumnName, row[column] is DBNull ? null : row[column]);
                        }
                        break;
                    case IDictionary<string, object> structure:
                        var rfcStructure = f.GetStructure(parameter.Name);
                        foreach (var field in structure)
                            rfcStructure.SetValue(field.Key, field.Value);
                        break;
                    default:
                        f.SetValue(parameter.Name, parameter.Value);
                        break;
                }
            }
            f.Invoke(destination);
            function = f;
            return f;
        }

        private IRfcFunction Function => function ?? throw new SAPConnectorException($"{FunctionName} has not been executed.");

        public DataSet ExecuteDataSet()
        {
            var f = Invoke();
            var dataSet = new DataSet(FunctionName);
            foreach (var name in f.TableNames)
                dataSet.Tables.Add(ToDataTable(name, f.GetTable(name)));
            return dataSet;
        }

        /// <summary>
        /// The table parameters by name, as the function module left them.
        /// </summary>
        public Dictionary<string, IRfcTable> ExecuteRfcTables()
        {
            var f = Invoke();
            return f.TableNames.ToDictionary(n => n, n => f.GetTable(n));
        }

        /// <summary>
        /// Invokes the function module and throws when its RETURN table holds an error (E) or abort (A) message.
        /// </summary>
        public void ExecuteRfcOrThrow()
        {
            var f = Invoke();
            if (!f.TableNames.Contains("RETURN"))
                return;
            var table = f.GetTable("RETURN");
            for (int i = 0; i < table.RowCount; i++)
            {
                var type = table[i].GetString("TYPE");
                if (type == "E" || type == "A")
                    throw new SAPConnectorException($"{FunctionName}: {type} {table[i].GetString("ID")}-{table[i].GetString("NUMBER")} {table[i].GetString("MESSAGE")}");
            }
        }

        public SapDataReader ExecuteReader(string tableName) => new SapDataReader(Invoke().GetTable(tableName));

        public Dictionary<string, object> GetStructure(string name)
        {
            var structure = Function.GetStructure(name);
            return structure.FieldNames.ToDictionary(n => n, n => structure.GetValue(n), StringComparer.OrdinalIgnoreCase);
        }

        public object GetValue(string name) => Function.GetValue(name);

        private static DataTable ToDataTable(string name, IRfcTable table)
        {
            var result = new DataTable(name);
            foreach (var field in table.FieldNames)
                result.Columns.Add(field);
            for (int i = 0; i < table.RowCount; i++)
                result.Rows.Add(result.Columns.Cast<DataColumn>().Select(c => table[i].GetValue(c.ColumnName) ?? (object)DBNull.Value).ToArray());
            return result;
        }
    }
}
