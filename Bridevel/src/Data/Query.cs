/*
 * Wraps one database command from an Instance, preparing it from either a system-table name, a
 * "NATIVE_SYNTAX:" passthrough or a statement translated by StatementTranslator. After Prepare,
 * the command is used in one of two ways: FillDataSet and FillDataSetSchema load results into a
 * DataSet, while Execute opens a reader that the indexers, Read and the typed To* getters then
 * walk. Parameters are bound positionally through ParameterCollection, which writes straight into
 * the prepared command. Close, and Dispose through it, release the reader, the command and any
 * adapter, so Prepare must run again before further use.
 */
namespace Bridevel.Data;

using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;

[EditorBrowsable(EditorBrowsableState.Never)]
public class Query : IDisposable {
	private Instance instance;
	private IDbCommand command;
	private DbDataAdapter dataAdapter;
	private IDataReader reader;
	private bool disposed;
	/// <summary>
	/// Holds the text given to Prepare before translation, while the command itself holds the
	/// translated text.
	/// </summary>
	private string preparedCommandText;
	private int timer;

	public Query(Instance instance) {
		this.instance = instance;
	}

	~Query() {
		Dispose(false);
	}

	public void Dispose() {
		Dispose(true);
		System.GC.SuppressFinalize(this);
	}


	protected virtual void Dispose(bool disposing) {
		if(!disposed) {
			Close();
			disposed = true;
		}
	}

	/// <summary>
	/// Any open reader and the previous command are released first, so one Query holds at most one
	/// command at a time.
	/// </summary>
	public void Prepare(string sqlCommand) {

		CloseReader();
		string newCommand = string.Empty;

		// Only inputs no longer than "BRIDEVEL_RELATIONSHIP" (21 characters) can be bare
		// system-table names, so longer text skips the case-insensitive name check.
		if(sqlCommand.Length <= "BRIDEVEL_RELATIONSHIP".Length) {

			string upCommand = sqlCommand.ToUpper();

			switch(upCommand) {
				case "BRIDEVEL_TABLE":
				case "BRIDEVEL_COLUMN":
				case "BRIDEVEL_INDEX":
				case "BRIDEVEL_ENUM":
				case "BRIDEVEL_DATASPACE":
				case "BRIDEVEL_NUMBERING":
				case "BRIDEVEL_SETTINGS":
				case "BRIDEVEL_RELATIONSHIP":
				case "BRIDEVEL_LOGINS":
				case "BRIDEVEL_USER":
				case "BRIDEVEL_ROLE":
				case "BRIDEVEL_ROLE_AUTH":
				case "BRIDEVEL_TRANS_LOG":
				case "BRIDEVEL_SYNC":
				case "BRIDEVEL_DOMAIN":
				// The caller's casing is kept, so "bridevel_user" becomes "select * from
				// bridevel_user".
				newCommand = "select * from " + sqlCommand;
				break;
				default:
				// The "NATIVE_SYNTAX:" prefix is case-sensitive and 14 characters long. Text after
				// it reaches the database untranslated.
				newCommand = sqlCommand.StartsWith("NATIVE_SYNTAX:") ? sqlCommand.Substring(14) : TranslateStatement(sqlCommand);
				break;
			}
		}
		else if(sqlCommand.StartsWith("NATIVE_SYNTAX:")) {
			newCommand = sqlCommand.Substring(14);
		}
		else {
			newCommand = TranslateStatement(sqlCommand);
		}

		if(command != null) {
			instance.CloseCommand(command);
		}

		command = instance.GetNewCommand(newCommand);
		// This keeps the untranslated input, which CommandText returns and the decimal parameter
		// check searches.
		preparedCommandText = sqlCommand;
	}

	public Instance Instance {
		get {
			return instance;
		}
	}

	public string NativeCommandText {
		get {
			if(command == null)
				return null;

			return command.CommandText;
		}
	}

	public string CommandText {
		get {
			if(command == null) {
				return null;
			}

			return preparedCommandText;
		}
	}

	/// <summary>
	/// A new wrapper is returned on each access. It holds no state of its own, so every value lands
	/// directly in the current command's parameter list.
	/// </summary>
	public Query.ParameterCollection Parameters {
		get {
			return new Query.ParameterCollection(this);
		}
	}

	/// <summary>
	/// This needs a prepared command. It does nothing to a table that already exists in the
	/// DataSet, so existing columns are never rebuilt or merged.
	/// </summary>
	public void FillDataSetSchema(DataSet dataSet, string tableName) {

		CloseReader();

		StartTimer();

		if(!dataSet.Tables.Contains(tableName)) {

			DataTable table = new DataTable(tableName);

			// A SchemaOnly reader fetches column metadata without returning rows.
			IDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly);

			System.Data.DataTable schema = reader.GetSchemaTable();

			reader.Close();

			foreach(System.Data.DataRow schemaRow in schema.Rows) {
				string columnName = schemaRow["ColumnName"].ToString();
				Type columnType = (Type)schemaRow["DataType"];
				DataColumn column = new DataColumn(columnName, columnType, false);
				column.AllowDBNull = DataRow.ConvertToBoolean(schemaRow["AllowDBNull"]);
				column.Unique = DataRow.ConvertToBoolean(schemaRow["IsUnique"]);
				column.Caption = columnName;
				short precision;
				short scale;
				// When the provider reports no precision or scale (for example DBNull, whose
				// string is empty), TryParse fails and the value stays 0.
				short.TryParse(schemaRow["NumericPrecision"].ToString(), out precision);
				short.TryParse(schemaRow["NumericScale"].ToString(), out scale);
				column.NumericPrecision = precision;
				column.NumericScale = scale;

				table.Columns.Add(column);
			}

			dataSet.Tables.Add(table);
		}

		EndTimer("Query.FillDataSetSchema: " + tableName);
	}

	/// <summary>
	/// Because the schema is built first and MissingSchemaAction is Ignore, result columns absent
	/// from the table are dropped. If the table already existed, only its existing columns are
	/// filled.
	/// </summary>
	public int FillDataSet(DataSet dataSet, string tableName) {

		CloseReader();

		StartTimer();

		// Ensure that the table exists in the DataSet

		this.FillDataSetSchema(dataSet, tableName);

		dataAdapter = (DbDataAdapter)instance.GetNewDataAdapter(command);

		dataAdapter.MissingSchemaAction = MissingSchemaAction.Ignore;
		// Fill writes to the source table name "Table", and this mapping redirects those rows into
		// tableName.
		dataAdapter.TableMappings.Add("Table", tableName);

		int recordCount = -1;

		try {
			// Returns the number of rows added. recordCount stays -1 only if Fill throws, and the
			// exception then propagates after the adapter is disposed.
			recordCount = dataAdapter.Fill(dataSet, "Table");
		}

		finally {
			dataAdapter.Dispose();
		}

		EndTimer("Query.FillDataSet: " + tableName);
		return recordCount;
	}

	/// <summary>
	/// startRecord is zero-based, so startRecord 20 with maxRecords 10 loads rows 20 to 29 and
	/// returns how many were actually added.
	/// </summary>
	public int FillDataSet(DataSet dataSet, string tableName, int startRecord, int maxRecords) {

		CloseReader();

		// Ensure that the table exists in the DataSet

		this.FillDataSetSchema(dataSet, tableName);

		dataAdapter = (DbDataAdapter)instance.GetNewDataAdapter(command);

		dataAdapter.MissingSchemaAction = MissingSchemaAction.Ignore;

		dataAdapter.TableMappings.Add("Table", tableName);

		int recordCount = dataAdapter.Fill(dataSet, startRecord, maxRecords, "Table");

		EndTimer("Query.FillDataSet: " + tableName);

		return recordCount;
	}

	/// <summary>
	/// The reader opened here is the only one the indexers, Read, GetName and the To* getters use,
	/// so Execute must precede them.
	/// </summary>
	public void Execute() {

		CloseReader();

		StartTimer();
		EndTimer("Query.Execute: " + CommandText);

		reader = command.ExecuteReader();
	}

	/// <summary>
	/// After this call, CommandText and NativeCommandText return null until Prepare runs again.
	/// </summary>
	public void Close() {

		CloseReader();

		if(command != null) {
			instance.CloseCommand(command);
			command = null;
		}
		if(dataAdapter != null) {
			dataAdapter.Dispose();
		}
		preparedCommandText = null;
	}

	public object this[string columnName] {
		get {
			return reader[columnName];
		}
	}

	public object this[int columnIndex] {
		get {
			return reader[columnIndex];
		}
	}

	/// <summary>
	/// Returns 0 rather than throwing when Execute has not run or the reader was closed.
	/// </summary>
	public int FieldCount {
		get {
			if(reader == null) {
				return 0;
			}
			return reader.FieldCount;
		}
	}

	public bool Read() {
		return reader.Read();
	}

	public string GetName(int index) {
		return reader.GetName(index);
	}

	public Type GetFieldType(int index) {
		return reader.GetFieldType(index);
	}

	/// <summary>
	/// Any reader left open keeps its command busy. Prepare, the fill methods and Execute all call
	/// this first.
	/// </summary>
	public void CloseReader() {

		if(reader != null) {

			if(!reader.IsClosed) {
				reader.Close();
			}
			reader = null;
		}
	}

	public bool IsNull(string columnName) {
		int index = GetColumnIndex(columnName);
		return reader.IsDBNull(index);
	}

	/// <summary>
	/// The To* getters map database NULL to a default value: an empty string, 0, DateTime.MinValue
	/// or false.
	/// </summary>
	public string ToString(string columnName) {
		int index = GetColumnIndex(columnName);

		if(reader.IsDBNull(index)) {
			return string.Empty;
		}
		else {
			return Convert.ToString(reader[index]);
		}
	}

	public decimal ToDecimal(string columnName) {
		int index = GetColumnIndex(columnName);

		if(reader.IsDBNull(index)) {
			return 0.0M;
		}
		else {
			return Convert.ToDecimal(reader[index]);
		}
	}

	public DateTime ToDateTime(string columnName) {
		int index = GetColumnIndex(columnName);

		if(reader.IsDBNull(index)) {
			return DateTime.MinValue;
		}
		else {
			return Convert.ToDateTime(reader[index]);
		}
	}

	public int ToInt32(string columnName) {
		int index = GetColumnIndex(columnName);

		if(reader.IsDBNull(index)) {
			return 0;
		}
		else {
			return Convert.ToInt32(reader[index]);
		}
	}

	public Int16 ToInt16(string columnName) {
		int index = GetColumnIndex(columnName);

		if(reader.IsDBNull(index)) {
			return 0;
		}
		else {
			return Convert.ToInt16(reader[index]);
		}
	}

	public bool ToBoolean(string columnName) {
		int index = GetColumnIndex(columnName);

		if(reader.IsDBNull(index)) {
			return false;
		}
		else {
			// The value goes through Int32, so any nonzero number reads as true. A value such as
			// "true" text would need Convert.ToInt32 to accept it.
			return Convert.ToInt32(reader[index]) != 0;
		}
	}

	/// <summary>
	/// Resolves the name through the reader's GetOrdinal and raises DataManagerException
	/// "QueryColumnNotFound" for a negative ordinal.
	/// </summary>
	private int GetColumnIndex(string columnName) {
		int index = reader.GetOrdinal(columnName);

		if(index < 0) {
			throw new DataManagerException("QueryColumnNotFound", columnName);
		}

		return index;
	}

	private string TranslateStatement(string sqlCommand) {
		StatementTranslator translator = new StatementTranslator(this, sqlCommand);
		return translator.TranslateStatement();
	}

	/// <summary>
	/// Stores Environment.TickCount in timer. EndTimer receives a label naming the routine.
	/// </summary>
	protected void StartTimer() {
		timer = Environment.TickCount;
	}

	protected void EndTimer(string routine) {
	}

	public class ParameterCollection {
		private Query query;

		public ParameterCollection(Query query)	{
			this.query = query;
		}

		/// <summary>
		/// Parameters are positional and must be added in order. An Index equal to the current
		/// count appends a new parameter named Param0, Param1 and so on, with an "@" prefix on SQL
		/// Server. Any other Index updates the value of the parameter already at that position.
		/// </summary>
		public object this[int Index] {
			set {
				IDbDataParameter param;
				string param_name = "Param";

				if(query.command.Parameters.Count == Index) {
					if(query.instance.IsSqlServerConnection) {
						param_name = "@Param";
					}
					if(value != null && value.GetType().IsEnum) {
						param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.Int32);
						// The enum value is unboxed to int and bound as Int32.
						value = (int)value;
					}
					else {
						// A null value has no type, so GetTypeCode returns Empty, which binds a
						// 255-length string parameter holding null.
						switch(Type.GetTypeCode(value?.GetType())) {

							case TypeCode.Boolean:
								// A Boolean is bound as Int32, but its value is still assigned as
								// a bool.
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.Int32);
								break;

							case TypeCode.Byte:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.Byte);
								break;

							case TypeCode.Char:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.UInt32);
								break;

							case TypeCode.DateTime:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.Date);
								break;

							case TypeCode.DBNull:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.String, 255);
								break;

							case TypeCode.Decimal:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.Decimal);

								// For commands whose text mentions COR_INBOX or COR_OUTBOX, a
								// whole-valued decimal gets scale 0 and any other decimal gets
								// scale 8. For example, 12.00m gets scale 0 and 12.5m gets scale
								// 8. Every other command always uses scale 8.
								if(query.CommandText.Contains("COR_INBOX") || query.CommandText.Contains("COR_OUTBOX")) {
									if((decimal)value - System.Math.Round((decimal)value) == 0m) {
										param.Scale = 0;
									}
									else
										param.Scale = 8;
								}
								else {
									param.Scale = 8;
								}
								break;

							case TypeCode.Double:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.Double);
								break;

							case TypeCode.Empty:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.String, 255);
								break;

							case TypeCode.Int16:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.Int16);
								break;

							case TypeCode.Int32:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.Int32);
								break;

							case TypeCode.Int64:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.Int64);
								break;

							case TypeCode.SByte:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.SByte);
								break;

							case TypeCode.Single:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.Single);
								break;

							case TypeCode.String:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.String, 255);
								break;

							case TypeCode.UInt16:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.UInt16);
								break;

							case TypeCode.UInt32:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.UInt32);
								break;

							case TypeCode.UInt64:
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.UInt64);
								break;

							default:
								// Any type not listed, such as byte[] or Guid, is bound as Binary.
								param = query.instance.GetNewParameter(param_name + Index.ToString(), DbType.Binary);
								break;
						}
					}
					// An empty string is stored as DBNull. A non-empty string replaces the 255
					// default size with its own length, so "abc" gets Size 3.
					if(value is string && ((string)value).Length == 0) {
						param.Value = System.DBNull.Value;
					}
					else if(value is string) {
						param.Size = ((string)value).Length;
						param.Value = value;
					}
					else {
						param.Value = value;
					}

					query.command.Parameters.Add(param);

				}
				else {
					// The type and name chosen when the parameter was first added are kept. Only
					// Value, and Size for strings, change here.
					IDbDataParameter p = (IDbDataParameter)query.command.Parameters[Index];
					if(value is string && ((string)value).Length == 0) {
						p.Value = System.DBNull.Value;
					}
					else if(value is string) {
						p.Size = ((string)value).Length;
						p.Value = value;
					}
					else {
						p.Value = value;
					}
				}
			}
		}
	}
}
