/*
 * Exposes ODBC and OLE DB data sources to the connector: it lists installed drivers and providers,
 * tests connections, reads query results, table lists and column names, and merges rows into an
 * OLE DB table. Each public method builds a result object and turns provider exceptions into
 * ErrorMessage instead of throwing. The read and check methods open a fresh connection inside
 * RetryHelper.DoWithRetry, while the merge opens one directly. Worksheet and schema reads share
 * GetSchema. The merge first reads the target table's column types, then updates or inserts each
 * row, binding values as positional ? parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using Connector;
using Connector.Data;
using Connector.Interfaces;
using Microsoft.Win32;

namespace DataSourceConnector
{
	public class DataSourceProviderService : IDataSourceProvider
	{
		/// <summary>
		/// Applied to every ODBC connection before Open; the OLE DB methods set no connection
		/// timeout.
		/// </summary>
		private const int OdbcConnectionTimeout = 10; //seconds

		public PlatformInfoResult GetPlatformInfo()
		{
			return new PlatformInfoResult
			{
				Is64BitProcess = Environment.Is64BitProcess,
				Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
			};
		}

		public string[] GetOdbcDriverNames()
		{
			// Returns null, not an empty array, when neither the ODBC Drivers key nor odbcinst.ini (unixODBC) is found.
			using (var localMachineRegistryKey = Registry.LocalMachine)
			using (var odbcDriversRegistryKey = localMachineRegistryKey.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers"))
			{
				if (odbcDriversRegistryKey != null)
				{
					return odbcDriversRegistryKey.GetValueNames();
				}
			}

			// unixODBC (no registry): the driver sections of odbcinst.ini
			var odbcInstIni = Path.Combine(Environment.GetEnvironmentVariable("ODBCSYSINI") ?? "/etc", "odbcinst.ini");
			// Sections are trimmed lines wholly enclosed in brackets, so "[My Driver]" yields "My
			// Driver"; the ODBC and ODBC Drivers sections are dropped by name. ODBCSYSINI picks
			// the folder and defaults to /etc. On a non-Unix platform without the registry key,
			// nothing is read and null results.
			if (Environment.OSVersion.Platform == PlatformID.Unix && File.Exists(odbcInstIni))
				return File.ReadAllLines(odbcInstIni).Select(l => l.Trim()).Where(l => l.StartsWith("[") && l.EndsWith("]"))
					.Select(l => l.Trim('[', ']').Trim()).Where(n => n != "ODBC" && n != "ODBC Drivers").ToArray();

			return null;
		}

		/// <summary>
		/// Never returns null: the first column of each enumerator row is taken as a provider name,
		/// and a null or empty table gives an empty array.
		/// </summary>
		public string[] GetOleDbProviderNames()
		{
			var oleDbEnumerator = new OleDbEnumerator();
			var table = oleDbEnumerator.GetElements();
			var names = new List<string>();
			if (table?.Rows != null)
			{
				foreach (DataRow row in table.Rows)
				{
					names.Add(row[0].ToString());
				}
			}

			return names.ToArray();
		}

		/// <summary>
		/// Success means Open completed within OdbcConnectionTimeout, and the connection is closed
		/// at once. Unlike the read methods, any other exception is also caught and reported as
		/// ErrorMessage.
		/// </summary>
		public CheckConnectionResult CheckOdbcConnection(string connectionString)
		{
			var result = new CheckConnectionResult();
			try
			{
				RetryHelper.DoWithRetry(() =>
					{
						using (var connection = new OdbcConnection())
						{
							connection.ConnectionTimeout = OdbcConnectionTimeout;
							connection.ConnectionString = connectionString;
							connection.Open();
							connection.Close();
						}
					}
				);

				result.IsSuccess = true;
			}
			catch (OdbcException ex)
			{
				CatchOdbcException(ex, result, connectionString);
			}
			catch (Exception ex)
			{
				result.ErrorMessage = ex.Message;
			}
			return result;
		}

		/// <summary>
		/// commandTimeoutSeconds bounds the query itself, separately from the 10-second connect
		/// timeout; only OdbcException is translated into the result.
		/// </summary>
		public DataTableResult ReadOdbcData(string connectionString, string query, int commandTimeoutSeconds)
		{
			var result = new DataTableResult();
			try
			{
				RetryHelper.DoWithRetry(() =>
						{
							// A new DataTable is made for each attempt, so rows from a failed
							// attempt are not carried into a retry.
							var dataTable = new DataTable();
							using (var connection = new OdbcConnection())
							{
								connection.ConnectionTimeout = OdbcConnectionTimeout; //connection timeout
								connection.ConnectionString = connectionString;
								connection.Open();
								using (var dataAdapter = new OdbcDataAdapter(query, connection))
								{
									dataAdapter.SelectCommand.CommandTimeout = commandTimeoutSeconds; //(default=30)
									dataAdapter.Fill(dataTable);
								}

								connection.Close();
							}
							result.Table = ServerDataTable.FromDataTable(dataTable);
						}
				);
				result.IsSuccess = true;
			}
			catch (OdbcException ex)
			{
				CatchOdbcException(ex, result, connectionString);
			}

			return result;
		}

		/// <summary>
		/// Returns every TABLE_NAME from the Tables schema collection, in the order the driver or
		/// the fallback query gives.
		/// </summary>
		public WorksheetsResult ReadOdbcWorksheets(string connectionString)
		{
			var result = new WorksheetsResult();
			try
			{
				RetryHelper.DoWithRetry(() =>
						{
							using (var connection = new OdbcConnection())
							{
								connection.ConnectionTimeout = OdbcConnectionTimeout; //connection timeout
								connection.ConnectionString = connectionString;
								connection.Open();

								result.Worksheets = BuildWorksheets(connection);

								connection.Close();
							}
						}
					);
				result.IsSuccess = true;
			}
			catch (OdbcException ex)
			{
				CatchOdbcException(ex, result, connectionString);
			}

			return result;
		}

		/// <summary>
		/// Fills result.TableName and result.Columns for the named table; an unknown name makes
		/// ParseSchema throw ArgumentException, which the OdbcException catch does not handle.
		/// </summary>
		public SchemaResult ReadOdbcSchema(string connectionString, string worksheetName)
		{
			var result = new SchemaResult();
			try
			{
				RetryHelper.DoWithRetry(() =>
						{
							using (var connection = new OdbcConnection())
							{
								connection.ConnectionTimeout = OdbcConnectionTimeout; //connection timeout
								connection.ConnectionString = connectionString;
								connection.Open();

								ParseSchema(connection, worksheetName, result);

								connection.Close();
							}
						}
					);
				result.IsSuccess = true;
			}
			catch (OdbcException ex)
			{
				CatchOdbcException(ex, result, connectionString);
			}

			return result;
		}

		/// <summary>
		/// Besides copying the message, it sets FileName when any reported error has SQLSTATE
		/// HY024: the DBQ entry of the connection string, or "&lt;undefined&gt;" when there is no
		/// DBQ key.
		/// </summary>
		private static void CatchOdbcException(OdbcException ex, ConnectionResultBase result, string connectionString)
		{
			result.ErrorMessage = ex.Message;

			const string dbq = @"DBQ";
			if (ex.Errors?.OfType<OdbcError>().Any(e => e.SQLState == @"HY024") == true)
			{
				var con = new OdbcConnectionStringBuilder(connectionString);
				result.FileName = con.ContainsKey(dbq) ? con[dbq].ToString() : "<undefined>";
			}
		}

		/// <summary>
		/// Mirrors CheckOdbcConnection with the same catch order, but sets no connection timeout,
		/// so the provider's default applies.
		/// </summary>
		public CheckConnectionResult CheckOleDBConnection(string connectionString)
		{
			var result = new CheckConnectionResult();
			try
			{
				RetryHelper.DoWithRetry(() =>
					{
						using (var connection = new OleDbConnection())
						{
							connection.ConnectionString = connectionString;
							connection.Open();
							connection.Close();
						}
					}
				);

				result.IsSuccess = true;
			}
			catch (OleDbException ex)
			{
				CatchOleDBException(ex, result, connectionString);
			}
			catch (Exception ex)
			{
				result.ErrorMessage = ex.Message;
			}
			return result;
		}

		/// <summary>
		/// Unlike ReadOdbcData, no command timeout is set, so the OleDbCommand default holds.
		/// </summary>
		public DataTableResult ReadOleDBData(string connectionString, string query)
		{
			var result = new DataTableResult();
			try
			{
				RetryHelper.DoWithRetry(() =>
						{
							var dataTable = new DataTable();
							using (var connection = new OleDbConnection())
							{
								connection.ConnectionString = connectionString;
								connection.Open();
								using (var dataAdapter = new OleDbDataAdapter(query, connection))
								{
									dataAdapter.Fill(dataTable);
								}

								connection.Close();
							}
							result.Table = ServerDataTable.FromDataTable(dataTable);
						}
				);
				result.IsSuccess = true;
			}
			catch (OleDbException ex)
			{
				CatchOleDBException(ex, result, connectionString);
			}

			return result;
		}

		public WorksheetsResult ReadOleDBWorksheets(string connectionString)
		{
			var result = new WorksheetsResult();
			try
			{
				RetryHelper.DoWithRetry(() =>
						{
							using (var connection = new OleDbConnection())
							{
								connection.ConnectionString = connectionString;
								connection.Open();

								result.Worksheets = BuildWorksheets(connection);

								connection.Close();
							}
						}
					);
				result.IsSuccess = true;
			}
			catch (OleDbException ex)
			{
				CatchOleDBException(ex, result, connectionString);
			}

			return result;
		}

		public SchemaResult ReadOleDBSchema(string connectionString, string worksheetName)
		{
			var result = new SchemaResult();
			try
			{
				RetryHelper.DoWithRetry(() =>
						{
							using (var connection = new OleDbConnection())
							{
								connection.ConnectionString = connectionString;
								connection.Open();

								ParseSchema(connection, worksheetName, result);

								connection.Close();
							}
						}
					);
				result.IsSuccess = true;
			}
			catch (OleDbException ex)
			{
				CatchOleDBException(ex, result, connectionString);
			}

			return result;
		}

		/// <summary>
		/// Uses one connection for all rows, without DoWithRetry. Column types are read once; then
		/// each row is updated when key columns exist and a matching row is found, and inserted
		/// otherwise.
		/// </summary>
		public MergeDataResult MergeOleDBData(string connectionString, ServerDataTable data)
		{
			var result = new MergeDataResult();
			try
			{
				using (var connection = new OleDbConnection())
				{
					connection.ConnectionString = connectionString;
					connection.Open();
					// With null data or rows nothing is written and RowResults stays unset, yet
					// IsSuccess still becomes true.
					if (data?.Rows != null)
					{
						var columnTypes = BuildColumnsType(data.TableName, connection);
						var dataRowResults = new List<MergeDataRowResult>(data.Rows.Length);
						foreach (var dataRow in data.Rows)
						{
							// The row result is added before the attempt, so RowResults keeps one
							// entry per input row in input order. Operation is set before the SQL
							// runs, so a failed row still shows what was tried.
							var dataRowResult = new MergeDataRowResult();
							dataRowResults.Add(dataRowResult);
							try
							{
								// Without key columns every row is inserted, even if an equal row
								// already exists.
								if (data.PKColumns?.Any() == true && CheckRowExistsByPKColumns(data, dataRow, connection, columnTypes))
								{
									dataRowResult.Operation = MergeOperation.Update;
									UpdateRowByPKColumns(data, dataRow, connection, columnTypes);
									continue;
								}

								dataRowResult.Operation = MergeOperation.Insert;
								InsertRow(data, dataRow, connection, columnTypes);
							}
							catch (OleDbException ex)
							{
								// An OleDbException fails only this row and the loop goes on;
								// other exceptions, such as the ArgumentException from the
								// column-count check, leave the whole merge.
								dataRowResult.ErrorMessage = ex.Message;
							}
						}

						result.RowResults = dataRowResults.ToArray();
					}

					connection.Close();
				}

				result.IsSuccess = true;
			}
			catch (OleDbException ex)
			{
				CatchOleDBException(ex, result, connectionString);
			}

			return result;
		}

		/// <summary>
		/// WHERE 1=0 returns no rows, so the reader supplies only metadata: the name and .NET type
		/// of each table column, stored in a case-insensitive map.
		/// </summary>
		private TableColumnTypes BuildColumnsType(string tableName, OleDbConnection connection)
		{
			var tableColumnTypes = new TableColumnTypes(tableName);
			using (var command = new OleDbCommand("SELECT * FROM " + BuildOleDBName(tableName) + " WHERE 1=0", connection))
			using (var reader = command.ExecuteReader())
			{
				for (var i = 0; i < reader.FieldCount; i++)
				{
					tableColumnTypes.ColumnTypes[reader.GetName(i)] = reader.GetFieldType(i);
				}
			}

			//client could send undefined columnTypes, but it not matter because need only field value
			return tableColumnTypes;
		}

		/// <summary>
		/// Builds one ? per client column in client order; for example, columns A and B of table T
		/// give INSERT INTO [T] ([A],[B]) VALUES (?,?). OLE DB binds parameters by position, so
		/// values are added in that same order. A client column absent from the table makes
		/// FindColumnType throw.
		/// </summary>
		private static void InsertRow(ServerDataTable data, object[] dataRow, OleDbConnection connection, TableColumnTypes columnTypes)
		{
			if (dataRow == null)
				throw new ArgumentNullException(nameof(dataRow));
			// Rejects a row whose item count differs from Columns.Length, and a table with no
			// columns.
			data.CheckColumnsCount(dataRow?.Length);

			var queryColumns = string.Join(",", data.Columns.Select(m => BuildOleDBName(m.Name)));
			var queryParameters = string.Join(",", data.Columns.Select(m => @"?"));
			using (var command = new OleDbCommand("INSERT INTO " + BuildOleDBName(data.TableName) + " (" + queryColumns + ") VALUES (" + queryParameters + ")", connection))
			{
				for (var i = 0; i < data.Columns.Length; i++)
				{
					var columnType = columnTypes.FindColumnType(data.Columns[i].Name);
					CheckOleDBParameterType(command.Parameters.AddWithValue(@"?", GetOleDBValue(dataRow[i], columnType)), dataRow[i]);
				}

				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// The check looks at the raw row value, not the converted one, so only real DateTime
		/// values are forced to Date.
		/// </summary>
		private static void CheckOleDBParameterType(OleDbParameter parameter, object value)
		{
			if (value is DateTime)
			{
				parameter.OleDbType = OleDbType.Date; //detection type by value '2016-03-06' as datetime is error
			}
		}

		/// <summary>
		/// Returns true when the keyed SELECT yields at least one row. whereSqlColumns is filled
		/// while string.Join enumerates the conditions, so it lists, in order, exactly the key
		/// columns that got a ? placeholder, and it drives the binding below.
		/// </summary>
		private static bool CheckRowExistsByPKColumns(ServerDataTable data, object[] dataRow, OleDbConnection connection, TableColumnTypes columnTypes)
		{
			if (dataRow == null)
				throw new ArgumentNullException(nameof(dataRow));
			data.CheckColumnsCount(dataRow?.Length);
			data.CheckPKColumns();

			var whereSqlColumns = new List<string>();
			var queryWhere = string.Join(" AND ", data.PKColumns.Select(
					m => BuildWhereValueCondition(m, dataRow[data.Columns.FindIndexByName(m)], whereSqlColumns)
				)
			);
			using (var command = new OleDbCommand("SELECT * FROM " + BuildOleDBName(data.TableName) + " WHERE " + queryWhere, connection))
			{
				foreach (var colName in whereSqlColumns)
				{
					var index = data.Columns.FindIndexByName(colName);
					var columnType = columnTypes.FindColumnType(colName);
					CheckOleDBParameterType(command.Parameters.AddWithValue(@"?", GetOleDBValue(dataRow[index], columnType)), dataRow[index]);
				}

				using (var reader = command.ExecuteReader())
				{
					return reader.Read();
				}
			}
		}

		// returns NumberOfAffectedRows
		private static int UpdateRowByPKColumns(ServerDataTable data, object[] dataRow, OleDbConnection connection, TableColumnTypes columnTypes)
		{
			if (dataRow == null)
				throw new ArgumentNullException(nameof(dataRow));
			data.CheckColumnsCount(dataRow?.Length);
			data.CheckPKColumns();

			// Key columns are left out of SET, matched ignoring case. Parameters are bound with
			// SET values first and WHERE values second, matching placeholder order: columns Id and
			// Name with key Id and row [5, "x"] give UPDATE [T] SET [Name] = ? WHERE [Id] = ?,
			// bound with "x" then 5.
			var columnsForUpdateQuery = data.Columns.Where(m => !data.PKColumns.Contains(m.Name, StringComparer.OrdinalIgnoreCase)).ToArray();
			var queryUpdate = string.Join(", ", columnsForUpdateQuery.Select(m => BuildOleDBName(m.Name) + @" = ?"));
			var whereSqlColumns = new List<string>();
			var queryWhere = string.Join(" AND ", data.PKColumns.Select(
					m => BuildWhereValueCondition(m, dataRow[data.Columns.FindIndexByName(m)], whereSqlColumns)
				)
			);
			using (var command = new OleDbCommand("UPDATE " + BuildOleDBName(data.TableName) + " SET " + queryUpdate + " WHERE " + queryWhere, connection))
			{
				foreach (var column in columnsForUpdateQuery)
				{
					var index = data.Columns.FindIndexByName(column.Name);
					var columnType = columnTypes.FindColumnType(column.Name);
					CheckOleDBParameterType(command.Parameters.AddWithValue(@"?", GetOleDBValue(dataRow[index], columnType)), dataRow[index]);
				}

				foreach (var colName in whereSqlColumns)
				{
					var index = data.Columns.FindIndexByName(colName);
					var columnType = columnTypes.FindColumnType(colName);
					CheckOleDBParameterType(command.Parameters.AddWithValue(@"?", GetOleDBValue(dataRow[index], columnType)), dataRow[index]);
				}

				return command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Brackets a name and doubles any ], so a]b becomes [a]]b]; a null name yields [].
		/// </summary>
		private static string BuildOleDBName(string name)
		{
			return @"[" + name?.Replace(@"]", @"]]") + @"]";
		}

		/// <summary>
		/// Null becomes DBNull.Value. For bool columns, the strings Yes and No in any case become
		/// true and false, and any other string becomes DBNull. Non-string values and all other
		/// column types pass through unchanged.
		/// </summary>
		private static object GetOleDBValue(object value, Type columnType)
		{
			if (value == null)
				return DBNull.Value;

			if (columnType == typeof(bool))
			{
				var valueString = value as string;
				if (valueString != null)
				{
					if (valueString.Equals("Yes", StringComparison.OrdinalIgnoreCase))
						return true;
					if (valueString.Equals("No", StringComparison.OrdinalIgnoreCase))
						return false;
					return DBNull.Value; //always set Error for CheckBoxes...
				}
			}

			return value;
		}

		/// <summary>
		/// A null key value needs IS NULL, because = NULL matches nothing in SQL, so it gets no
		/// placeholder and is not recorded; any other value adds its column to whereSqlColumns.
		/// </summary>
		private static string BuildWhereValueCondition(string name, object value, List<string> whereSqlColumns)
		{
			if (value == null)
				return BuildOleDBName(name) + @" IS NULL";

			whereSqlColumns.Add(name);
			return BuildOleDBName(name) + @" = ?";
		}

		/// <summary>
		/// Same handling as CatchOdbcException, applied to OLE DB errors and an OLE DB connection
		/// string.
		/// </summary>
		private static void CatchOleDBException(OleDbException ex, ConnectionResultBase result, string connectionString)
		{
			result.ErrorMessage = ex.Message;

			const string dbq = @"DBQ";
			if (ex.Errors?.OfType<OleDbError>().Any(e => e.SQLState == @"HY024") == true)
			{
				var con = new OleDbConnectionStringBuilder(connectionString);
				result.FileName = con.ContainsKey(dbq) ? con[dbq].ToString() : "<undefined>";
			}
		}

		private static string[] BuildWorksheets(DbConnection connection)
		{
			using (var table = GetSchema(connection, @"Tables"))
			{
				return table.Rows.Cast<DataRow>().Select(row => row[@"TABLE_NAME"].ToString()).ToArray();
			}
		}

		/// <summary>
		/// The table match is exact and case-sensitive, and columns keep the order of the Columns
		/// collection. With no tables, TableName and Columns are left unset.
		/// </summary>
		private static void ParseSchema(DbConnection connection, string worksheetName, SchemaResult result)
		{
			using (var tables = GetSchema(connection, @"Tables"))
			{
				using (var columns = GetSchema(connection, @"Columns"))
				{
					if (tables?.Rows?.Count > 0)
					{
						var tableIndex = FindWorkSheetId(tables, worksheetName);
						result.TableName = tables.Rows[tableIndex][@"TABLE_NAME"].ToString();
						result.Columns = columns.Rows.Cast<DataRow>()
							.Where(row => row[@"TABLE_NAME"].ToString() == result.TableName)
							.Select(row => row[@"COLUMN_NAME"].ToString())
							.ToArray();
					}
				}
			}
		}

		/// <summary>
		/// Mono's OdbcConnection has no metadata collections (GetSchema throws ArgumentNullException
		/// "xmlStream"); the ODBC path then reads the standard INFORMATION_SCHEMA views.
		/// </summary>
		private static DataTable GetSchema(DbConnection connection, string collectionName)
		{
			try
			{
				return connection.GetSchema(collectionName);
			}
			catch (ArgumentNullException) when (connection is OdbcConnection)
			{
				// The aliases are quoted so the result columns are named exactly TABLE_NAME and
				// COLUMN_NAME, matching the keys read from GetSchema results; any collection other
				// than Tables gets the columns query.
				var query = collectionName == @"Tables"
					? @"SELECT table_name AS ""TABLE_NAME"" FROM information_schema.tables WHERE table_schema NOT IN ('information_schema', 'pg_catalog') ORDER BY table_name"
					: @"SELECT table_name AS ""TABLE_NAME"", column_name AS ""COLUMN_NAME"" FROM information_schema.columns WHERE table_schema NOT IN ('information_schema', 'pg_catalog') ORDER BY table_name, ordinal_position";
				var table = new DataTable(collectionName);
				using (var dataAdapter = new OdbcDataAdapter(query, (OdbcConnection)connection))
					dataAdapter.Fill(table);
				return table;
			}
		}

		/// <summary>
		/// Returns the index of the first row whose TABLE_NAME equals the name; with no match it
		/// throws, so callers never index with -1.
		/// </summary>
		private static int FindWorkSheetId(DataTable table, string workSheetName)
		{
			var index = -1;
			for (var i = 0; i < table.Rows.Count; i++)
			{
				if (table.Rows[i][@"TABLE_NAME"].ToString() == workSheetName)
				{
					index = i;
					break;
				}
			}

			if (index < 0)
				throw new ArgumentException(@"Unknown WorkSheet");
			return index;
		}
	}
}
