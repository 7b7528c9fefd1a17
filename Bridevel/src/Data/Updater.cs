using System;
using System.Data;
using System.Text;
using System.Collections;

namespace Bridevel.Data
{
	/// <remarks>
	/// <para>A Updater object is used to process insert, update and delete statements.
	/// <para>Updater objects should always be used with the Using block.
	/// <code>
	///	using (Updater updater = new Updater(instance, "LEGACY", "USERS"))
	///	{ 
	///		updater.Prepare("DELETE FROM USERS WHERE UserId = :UserId");
	///		updater.Parameters["UserId"] = "USER01";
	///		updater.Execute();
	///	}
	///	</code>
	///
	/// </remarks>
	/// <example>
	/// <h3>Example</h3>
	/// <code>
	///	// Deletes all users in the users table that have select in their title
	///	using (Updater updater = new Updater(instance, "LEGACY", "USERS"))
	///	{ 
	///		updater.Prepare("DELETE FROM USERS WHERE NAME = \"SELECT\"");
	///		updater.Execute();
	///	}
	///	</code>
	/// <h3>Dataspace and table name shortcuts for deletes</h3>
	/// <para> If a dataspace and table name is provided in the constructor of an Updater object any delete statement
	/// processed by that object may automatically translate the table names. As an example if "LEGACY" is used as a
	/// dataspace name and "USERS" is used as the name of the table in the above examples, the delete statement in the last example
	/// "DELETE * FROM USERS" may be written as "DELETE * FROM LEGACY.USERS".
	/// <example>
	/// <code>
	///	// Deletes all users in the USERS table that have select in their title
	///	using (Updater updater = new Updater(instance, "LEGACY", "USERS"))
	///	{ 
	///		updater.Prepare("DELETE * FROM LEGACY.USERS WHERE NAME = \"SELECT\"");
	///		updater.Execute();
	///	}
	///	</code>
	/// </example>
	/// </para>
	/// </remarks>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class Updater : IDisposable
	{
		/// <summary>
		/// Set by Prepare and read by Execute. Native statements get no audit values.
		/// </summary>
		enum StatementType {Unknown=0, Update=1, Insert=2, Delete=3, Native=4};
		private Instance instance;
		private string dataspaceName;
		private string tableName;
		private IDbCommand command;
		private ArrayList workColumns;
		private StatementType statementType;
		/// <summary>
		/// How many leading command parameters Updater fills itself. Caller indexes are shifted by
		/// this amount.
		/// </summary>
		private int parameterOffset;
		private bool disposed;
		private string preparedCommandText;

		/// <summary>
		/// -1 until a translator records where an audit placeholder sits. Each translator resets
		/// only its own indexes.
		/// </summary>
		private int recordIdentityIndex = -1;
		private int recordCreatedIndex = -1;
		private int recordModifiedIndex = -1;
		private int recordUserIndex = -1;
		private int recordModifyUserIndex = -1;

		/// <summary>
		/// The dataspace name
		/// </summary>
		/// <value>A string that contains a dataspace name.</value>
		public string DataspaceName
		{
			get { return dataspaceName; }
			set { dataspaceName = value; }
		}

		/// <summary>
		/// The table name
		/// </summary>
		/// <value>A string that contains a table name.</value>
		public string TableName
		{
			get { return tableName; }
			set { tableName = value; }
		}

		/// <summary>
		/// Constructs an Updater object. The Updater object provides services to execute update statements against
		/// the selected database.
		/// </summary>
		/// <remarks>
		/// If the dataspace and table names are known then other constructors may be used to specify these values.
		/// </remarks>
		/// <param name="instance">The Instance object for which to process an update statement.</param>
		public Updater(Instance instance)
		{
			this.instance = instance;
		}

		/// <summary>
		/// Constructs an Updater object. The Updater object provides services to execute update statements against
		/// the selected database.
		/// </summary>
		/// <param name="instance">The Instance object for which to process an update statement.</param>
		/// <param name="dataspaceName">The dataspace name.</param>
		/// <param name="tableName">The table name.</param>
		/// <remarks>
		/// Providing a dataspace and table name when a Updater object is created allows:
		/// <para>
		/// <list type="bullet">
		///		<item>Only other values need to be determined in the update statement.</item>
		///		<item>For deletes only other values need to be determined in the delete statement.</item>
		/// </list>
		/// </para>
		/// </remarks>
		public Updater(Instance instance, string dataspaceName, string tableName)
		{
			this.instance = instance;
			this.dataspaceName = dataspaceName;
			this.tableName = tableName;
		}
		
		//------------------------------------------------------------------------------
		// Update
		//------------------------------------------------------------------------------
		/// <summary>
		/// Loads an sql statement and parses it for replacement variables.
		/// </summary>
		/// <remarks> 
		///	<para>Parameters that are unknown until runtime have a preceeding ":" such as ":WrkOrderNumber"
		///	<para>Where table dataspace and table name are used in the constructor data space names and table names need not 
		///	preceed field names.
		///	<para>String values used in update statements must be enclosed in double quotes such as:
		///	"Update WORKORDERS set WORKORDERS.DESCRIPTION = ":WrkOrderDesc" where WORKORDERS.NUMBER = ":WrkOrderNumber""
		/// </remarks>
		/// <example>
		/// <h3>Example</h3>
		/// <para>
		/// The following example changes the description of work order 100 to "Replace Belts".
		/// <code>
		///		using (Updater updater = new Updater(appInstance, "APPMGR", "WORKORDERS"))
		///		{
		///			// Update the next work order number in the sys_def table
		///			updater.Prepare("Update APPMGR.WORKORDERS set APPMGR.WORKORDERS.DESCRIPTION = \":WrkOrderDesc\" " +
		///							"where APPMGR.WORKORDERS.NUMBER = \":WrkOrderNumber\"");
		///			updater.Parameters["WrkOrderNumber"] = "100";
		///			updater.Parameters["WrkOrderDesc"] = "Replace Belts;
		///			updater.Execute();
		///		}
		/// </code>
		/// </para>
		/// </example>
		/// <param name="sql">A string that contains the sql statement with substitution variables.</param>
		/// <exception cref="DataManagerException">Thrown when the statement specifies the wrong table</exception>
		public void Prepare(String sql)
		{
			Prepare(sql, false);
		}

		/// <summary>
		///	Converts an update, insert or delete statement to T-SQL or PL/SQL if required.
		/// </summary>
		/// <remarks>
		///	<para>The syntax of update, insert and delete statements is somewhat different between SQLBASE and T-SQL
		/// or PL\SQL.  The Update class assists in the conversion of the statement by handling cases where table name and
		/// dataspace name may be provided. So where the syntax used is
		///     "DELETE FROM WORKORDERS WHERE WORKORDERS.WOPRODUCTLINE = "CHEM"
		///	"updater.Prepare()" will translate it to
		///     "DELETE FROM WF.WORKORDERS WHERE WORKORDERS.WOPRODUCTLINE = "CHEM"
		///	- when "LRM" and "WORKORDERS" are defined as the dataspace and tablename in the constructor.
		///	</para>
		///	<para>If your application needs to execute non-standard SQL you may preceed the sql statement with
		///	"NATIVE_SYNTAX:(USE THE NATIVE STATEMENT SYNTAX)"
		///	</para>
		///	Note that the "CommandText" property can be used to retrieve the translated SQL statement.
		/// </remarks>
		/// <example>
		/// <h3> Example</h3>
		/// <para> The following examples demonstrate the supported shortcuts.
		/// <para>Assuming WF is defined as the dataspace and WORKORDERS as the tablename in the constructor.		
		/// <list>
		///		<item>"INSERT INTO ORD_VER VALUES(1)" is translated to
		///		<code>"INSERT INTO WF.ORD_VER VALUES(1, RECORD_IDENTITY, RECORD_CREATED, RECORD_MODIFIED, RECORD_USER, RECORD_MODIFY_USER)"</code></item>
		///		<item> "UPDATE WORKORDERS SET DESCRIPTION = "Junk"" is translated to
		///		<code>"UPDATE WF.WORKORDERS SET DESCRIPTION = "Junk" RECORD_MODIFIED = current_dateTime,
		///				RECORD_MODIFY_USER = "${cl_user}""</code>
		///		where "current_dateTime" is substituted with the current date and time and "${cl_user}" with the current user.
		///		<para><note>RECORD_MODIFIED and RECORD_MODIFY_USER are only added if the dataspace and table name are provided in an Updater constructor.
		///		If the dataspace and table name are not provided in the constructor, the user must include them in the update statement</note>
		///		<item> "DELETE * FROM WORKORDERS WHERE NUMBER = 2" is translated to
		///		<code>"DELETE WF.WORKORDERS WHERE WORKORDERS.NUMBER = 2"</code>
		///		<item>"DELETE * FROM WF.WORKORDERS WHERE NUMBER = 2" is parsed as is.
		///	</list>
		/// <para>
		/// The following example changes the description of work order 100 to "Replace Belts".
		/// <code>
		///		using (Updater updater = new Updater(appInstance, "LRM", "WORKORDERS"))
		///		{
		///			// Update the next work order number in the sys_def table
		///			updater.Prepare("Update WORKORDERS set WORKORDERS.DESCRIPTION = \":WrkOrderDesc\" " +
		///							"where WORKORDERS.NUMBER = \":WrkOrderNumber\"");
		///			updater.Parameters["WrkOrderNumber"] = "100";
		///			updater.Parameters["WrkOrderDesc"] = "Replace Belts;
		///			updater.Execute();
		///		}
		/// </code>
		/// </para>
		/// </example>
		/// <param name="sql">A String containing the update statement.</param>
		/// <param name="noCountOff">Set SQLSERVER NOCOUNT OFF prior to execution.</param>
		/// <exception cref="DataManagerException">Thrown when the statement specifies the wrong table or the statement is malformed.</exception>
		public void Prepare(String sql, bool noCountOff)
		{
			if (disposed)
				throw new ObjectDisposedException(ToString());

			// This must be reset first. Only a non-legacy update sets it again, and a leftover 2
			// would shift every index of the next statement.
			parameterOffset = 0;
			string preparedSql = string.Empty;
			// Any sql shorter than 14 characters throws ArgumentOutOfRangeException here, before
			// the type check. The NATIVE_SYNTAX: prefix is matched without regard to case. The
			// rest is sent untranslated, with no table check, no audit columns and no NOCOUNT
			// prefix.
			if (string.Compare(sql.Substring(0,14), "NATIVE_SYNTAX:", true) == 0)
			{
				preparedSql = sql.Substring(14);
				statementType = StatementType.Native;
			}
			else
			{
				// The type comes from the first six characters, ignoring case. Leading blanks or
				// any other verb end in UpdaterStatementTypeInvalid.
				if (string.Compare(sql.Substring(0, 6), "INSERT", true) == 0)
				{
					preparedSql = TranslateInsertStatement(sql);
					statementType = StatementType.Insert;
				}
				else if (string.Compare(sql.Substring(0, 6), "UPDATE", true) == 0)
				{
					preparedSql = TranslateUpdateStatement(sql);
					statementType = StatementType.Update;
				}
				else if (string.Compare(sql.Substring(0, 6), "DELETE", true) == 0)
				{
					preparedSql = TranslateDeleteStatement(sql);
					statementType = StatementType.Delete;
				}
				else
				{
					throw new DataManagerException("UpdaterStatementTypeInvalid", new object[0]);
				}

				if (instance.DbmsType == DbmsType.SqlServer)
				{
					// With NOCOUNT ON, SqlCommand.ExecuteNonQuery reports -1. Turning it off for
					// this batch lets Execute return the affected row count.
					preparedSql = noCountOff ? " SET NOCOUNT OFF; " + preparedSql : preparedSql;
				}
			}
			// Re-preparing replaces the command, and its parameters are not carried over.
			if (command != null) instance.CloseCommand(command);
			command = instance.GetNewCommand(preparedSql);

			if (statementType == StatementType.Update && !instance.IsLegacyConnection)
			{
				// The update translator placed RECORD_MODIFIED and RECORD_MODIFY_USER as the first
				// two placeholders, at indexes 0 and 1. They are filled while parameterOffset is
				// still 0. The indexer only appends when the index equals the current count, so
				// these two must go in first and in this order.
				Parameters[recordModifiedIndex] = DateTime.Now;
				Parameters[recordModifyUserIndex] = instance.LocalUserID;
				// From here the caller's index is shifted by two. Parameters[0] becomes command
				// parameter 2, named "@Param2" on SQL Server and "Param2" otherwise.
				parameterOffset = 2;
			}

			// Keeps the caller's text, prefix included; NativeCommandText gives the translated
			// form.
			preparedCommandText = sql;
		}

		//------------------------------------------------------------------------------
		// Instance
		//------------------------------------------------------------------------------
		/// <summary>
		/// The Instance object used by the Updater object.
		/// </summary>
		/// <value>An Instance object.</value>
		public Instance Instance
		{
			get { return instance; }
		}

		/// <summary>
		///	Native Command Text after connection specific optimizations.
		/// </summary>
		/// <value>A string.</value>
		public string NativeCommandText
		{
			get
			{
				if (command == null)
					return null;
				else
					return command.CommandText;
			}
		}

		/// <summary>
		///	Command Text prior to connection specific optimizations.
		/// </summary>
		/// <value>A string.</value>
		public string CommandText
		{
			get
			{
				if (command == null)
					return null;
				else
					return preparedCommandText;
			}
		}

		//------------------------------------------------------------------------------
		// Parameters
		//------------------------------------------------------------------------------
		public ParameterCollection Parameters
		{
			get
			{
				// Each access makes a new wrapper with no state of its own, so values go straight
				// to the current command.
				return new ParameterCollection(this);
			}
		}

		/// <summary>
		/// The wait time before terminating the prepared command.
		/// </summary>
		/// <value>The time in seconds.</value>
		public int CommandTimeout
		{
			// Needs a command from Prepare or one of the DataSet methods; before that, command is
			// null.
			get { return command.CommandTimeout; }
			set { command.CommandTimeout = value; }
		}

		public class ParameterCollection
		{
			private Updater updater;

			public ParameterCollection(Updater updater)
			{
				this.updater = updater;
			}

			public object this[int Index]
			{
				set
				{
					Index += updater.parameterOffset;
					string parameterName;
					// A new parameter is appended only when Index equals the current count. Any
					// other index updates an existing parameter, so first-time values must be set
					// in ascending order.
					if (updater.command.Parameters.Count == Index)
					{
						IDbDataParameter parameter;

						parameterName = "Param";
						if (updater.instance.IsSqlServerConnection)
						{
							parameterName = "@Param";
						}
						// A null value throws here; use DBNull.Value for NULL. Enums are sent as
						// Int32, and the unboxing cast below throws InvalidCastException for an
						// enum whose underlying type is not int.
						if (value.GetType().IsEnum)
						{
							parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.Int32);
							value = (Int32)value;
						}
						else switch (Type.GetTypeCode(value.GetType()))
						{
							// The value stays a bool; only the DbType is Int32.
							case TypeCode.Boolean:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.Int32);
								break;
							case TypeCode.Byte:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.Byte);
								break;
							case TypeCode.Char:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.UInt32);
								break;
							case TypeCode.DateTime:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.Date);
								break;
							case TypeCode.DBNull:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.String, 255);
								break;
							case TypeCode.Decimal:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.Decimal);
								// Environment.Version starts with "1" only on a 1.x runtime. On
								// .NET Framework 4.0 the scale is left unset.
								if (Environment.Version.ToString().StartsWith("1"))
								{
									parameter.Scale = (byte)8;
								}
								break;
							case TypeCode.Double:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.Double);
								break;
							case TypeCode.Empty:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.String, 255);
								break;
							case TypeCode.Int16:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.Int16);
								break;
							case TypeCode.Int32:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.Int32);
								break;
							case TypeCode.Int64:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.Int64);
								break;
							case TypeCode.SByte:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.SByte);
								break;
							case TypeCode.Single:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.Single);
								break;
							case TypeCode.String:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.String, 255);
								break;
							case TypeCode.UInt16:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.UInt16);
								break;
							case TypeCode.UInt32:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.UInt32);
								break;
							case TypeCode.UInt64:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.UInt64);
								break;
							default:
								parameter = updater.instance.GetNewParameter(parameterName + Index.ToString(), DbType.Binary);
								break;
						}
						// Empty strings and DateTime.MinValue are sent as NULL. A string's own
						// length replaces the size given when the parameter was created.
						if (value is string && ((string)value).Length == 0)
						{
							parameter.Value = System.DBNull.Value;
						}
						else if (value is string)
						{
							parameter.Size = ((string)value).Length;
							parameter.Value = value;
						}
						else if (value is DateTime && ((DateTime)value) == DateTime.MinValue)
						{
							parameter.Value = System.DBNull.Value;
						}
						else
						{
							parameter.Value = value;
						}
						updater.command.Parameters.Add(parameter);
					}
					else
					{
						// An existing parameter keeps its name and DbType from first use. Only
						// Value, and Size for strings, change, even if a value of another type is
						// passed.
						IDbDataParameter parameter = (IDbDataParameter)updater.command.Parameters[Index];
						if (value is string && ((string)value).Length == 0)
						{
							parameter.Value = System.DBNull.Value;
						}
						else if (value is string)
						{
							parameter.Size = ((string)value).Length;
							parameter.Value = value;
						}
						else if (value is DateTime && ((DateTime)value) == DateTime.MinValue)
						{
							parameter.Value = System.DBNull.Value;
						}
						else
						{
							parameter.Value = value;
						}
					}
				}
			}
		}

		//------------------------------------------------------------------------------
		// Execute
		//------------------------------------------------------------------------------
		/// <summary>
		/// Executes a parameterized SQL statement.
		/// </summary>
		/// <returns>An integer indicating the number of rows processed.</returns>
		public int Execute()
		{
			if (disposed)
				throw new ObjectDisposedException(ToString());

			if (statementType == StatementType.Insert)
			{
				if (!instance.IsLegacyConnection)
				{
					// Audit values are set on every Execute, so each run inserts a fresh identity.
					// Their indexes follow all of the caller's placeholders, and the indexer only
					// appends at the current count. Every caller parameter must therefore be set
					// before the first Execute.
					Parameters[recordIdentityIndex] = GenerateRecordIdentity();
					Parameters[recordCreatedIndex] = DateTime.Now;
					Parameters[recordUserIndex] = instance.LocalUserID;
				}
			}
			else if (statementType == StatementType.Delete)
			{
				// The user context is set before the delete runs, so the session already carries
				// the user when the statement executes.
				SetUserContextVariable();
			}
			// Requires a prior Prepare, since command is null before it. Returns the provider's
			// affected-row count.
			return command.ExecuteNonQuery();
		}

		//------------------------------------------------------------------------------
		// Dispose
		//------------------------------------------------------------------------------
		/// <summary>
		/// Closes the Updater object.
		/// </summary>
		/// <seealso cref="IDisposable"/>
		~Updater()
		{
			Dispose(false);
		}

		//------------------------------------------------------------------------------
		// Dispose
		//------------------------------------------------------------------------------
		/// <summary>
		/// Releases all resources used by the Updater object.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		//------------------------------------------------------------------------------
		// Dispose
		//------------------------------------------------------------------------------
		/// <summary>
		/// Releases all resources used by the Updater object.
		/// </summary>
		/// <seealso cref="IDisposable"/>
		protected virtual void Dispose(bool disposing)
		{
			// Close runs only once, and later calls do nothing.
			if (!disposed)
			{
				Close();
				disposed = true;
			}
		}

		//------------------------------------------------------------------------------
		// Close
		//------------------------------------------------------------------------------
		/// <summary>
		/// Closes the Updater object.
		/// </summary>
		public void Close()
		{
			// Close does not mark the object disposed. A later Prepare or DataSet call creates a
			// new command, and CommandText and NativeCommandText return null until then.
			if (command != null)
			{
				instance.CloseCommand(command);
				command = null;
			}

			preparedCommandText = null;
		}

		/// <summary>
		/// Updates all rows in a DataSet.
		/// </summary>
		/// <remarks>
		/// <para>
		///	Rows that are marked as deleted in the DataSet are removed from the database.  
		///	Changed rows in the DataSet are updated in the database.
		///	Rows that are added to the DataSet are added to the database.
		/// </para>
		/// <para>
		///	Note that unlike the ADO.NET classes there is no need to define SQL commands for
		/// inserts, updates and deletes. The Updater object constructs the sql based on the RecordSet.
		/// </para>
		/// <para>
		///	<note>This method is not available when using legacy connections.</note>
		/// </para>
		/// </remarks>
		/// <example>
		/// <h3>Example</h3>
		/// <para>
		///	This example updates all changed records in a RecordSet.
		///	<code>
		///		using (Updater updater = new Updater(appInstance))
		///		{
		///			updater.UpdateAll(dataSet);
		///		}
		///	</code>
		/// </para>
		/// </example>
		/// <param name="dataSet">The DataSet to update into the database.</param>
		public void UpdateAll(DataSet dataSet)
		{
			if (disposed)
				throw new ObjectDisposedException(ToString());

			// Any prepared statement is discarded. The row methods rewrite CommandText and the
			// parameters of this one command for each row.
			if (command != null) instance.CloseCommand(command);
			command = instance.GetNewCommand();

			// The DataSet table is chosen by tableName; when there is none, nothing is written.
			// The statements themselves use the row's own table name.
			DataTable dataTable = (DataTable)dataSet.Tables[tableName];
			if (dataTable != null)
			{
				// Deletes run first, then updates, then inserts, so a key freed by a deleted row
				// can be taken by an added row in the same pass. Each row executes on its own, and
				// an exception stops the pass with earlier rows already sent.
				foreach(DataRow row in dataTable.Select("", "", DataViewRowState.Deleted))
				{
					DeleteRow(row);
				}
				
				foreach(DataRow row in dataTable.Select("", "", DataViewRowState.ModifiedCurrent))
				{
					if (row.IsModified)
						UpdateRow(row);
				}
				
				foreach(DataRow row in dataTable.Select("", "", DataViewRowState.Added))
				{
					InsertRow(row);
				}
			}
		}

		/// <summary>
		/// Updates all rows in a DataSet.
		/// </summary>
		/// <remarks>
		/// <para>
		///	Changed rows in the DataSet are updated in the database.
		///	Rows that are added to the DataSet are added to the database.
		/// </para>
		/// <para>
		///	Note that unlike the ADO.NET classes there is no need to define SQL commands for
		/// inserts and updates. The Updater object constructs the sql based on the RecordSet.
		/// </para>
		/// <para>
		///	<note>This method is not available when using legacy connections.</note>
		/// </para>
		/// </remarks>
		/// <example>
		/// <h3>Example</h3>
		/// <para>
		///	This example updates all changed records in a RecordSet.
		///	<code>
		///		using (Updater updater = new Updater(appInstance))
		///		{
		///			updater.UpdateCurrentRows(dataSet);
		///		}
		///	</code>
		/// </para>
		/// </example>
		/// <param name="dataSet">The DataSet to update into the database.</param>
		public void UpdateCurrentRows(DataSet dataSet)
		{
			if (disposed)
				throw new ObjectDisposedException(ToString());

			if (command != null) instance.CloseCommand(command);
			// As in UpdateAll, any prepared statement is discarded.
			command = instance.GetNewCommand();

			DataTable dataTable = (DataTable)dataSet.Tables[tableName];
			if (dataTable != null)
			{
				foreach(DataRow row in dataTable.Select("", "", DataViewRowState.ModifiedCurrent))
				{
					if (row.IsModified)
						UpdateRow(row);
				}
				
				foreach(DataRow row in dataTable.Select("", "", DataViewRowState.Added))
				{
					InsertRow(row);
				}
			}
		}

		/// <summary>
		/// Deletes all rows marked deleted in a DataSet.
		/// </summary>
		/// <remarks>
		/// <para>
		///	Rows that are marked as deleted in the DataSet are removed from the database.
		/// </para>
		/// <para>
		///	Note that unlike the ADO.NET classes there is no need to define SQL commands for
		/// deletes. The Updater object constructs the sql based on the RecordSet.
		/// </para>
		/// </remarks>
		/// <example>
		/// <h3>Example</h3>
		/// <para>
		///	This example updates all changed records in a RecordSet.
		///	<code>
		///		using (Updater updater = new Updater(appInstance))
		///		{
		///			updater.DeleteMarkedRows(dataSet);
		///		}
		///	</code>
		/// </para>
		/// </example>
		/// <param name="dataSet">The DataSet to update into the database.</param>
		public void DeleteMarkedRows(DataSet dataSet)
		{
			if (disposed)
				throw new ObjectDisposedException(ToString());

			if (command != null) instance.CloseCommand(command);
			// As in UpdateAll, any prepared statement is discarded.
			command = instance.GetNewCommand();

			DataTable dataTable = (DataTable)dataSet.Tables[tableName];
			if (dataTable != null)
			{
				foreach(DataRow row in dataTable.Select("", "", DataViewRowState.Deleted))
				{
					DeleteRow(row);
				}
			}
		}

		//------------------------------------------------------------------------------
		// DeleteRow
		//------------------------------------------------------------------------------
		private void DeleteRow(DataRow dataRow)
		{
			bool legacy = instance.IsLegacyConnection;
			bool parametric = false;
			string parameterPrefixCharacter = "";
			string parameterBaseName = "Param";
			// Oracle text uses ":Param0" while the parameter is named "Param0". SQL Server uses
			// "@Param0" for both. Other providers get positional ?, so parameters must be added in
			// placeholder order.
			if (command is Oracle.ManagedDataAccess.Client.OracleCommand)
			{
				parameterPrefixCharacter = ":Param";
				parameterBaseName = "Param";
				parametric = true;
			}
			else if (command is System.Data.SqlClient.SqlCommand)
			{
				parameterPrefixCharacter = "@Param";
				parameterBaseName = "@Param";
				parametric = true;
			}

			StringBuilder sql = new StringBuilder();
			sql.Append("delete from " + instance.TranslateTableName(dataspaceName, dataRow.Table.TableName));
			
			int parameterIndex;
			if (legacy)
			{
				sql.Append(" where ");
				parameterIndex = 0;
				// Legacy rows are found through the constraint named "PrimaryKey", using original
				// values. A null original becomes IS NULL and gets no parameter.
				foreach (DataColumn dataColumn in ((UniqueConstraint)dataRow.Table.Constraints["PrimaryKey"]).Columns)
				{
					if (parameterIndex > 0)
						sql.Append(" and ");
					sql.Append(QuoteToken(dataColumn.ColumnName));
					if (dataRow[dataColumn, DataRowVersion.Original] == System.DBNull.Value)
					{
						sql.Append(" IS NULL");
					}
					else if (parametric)
					{
						sql.Append(" = " + parameterPrefixCharacter + parameterIndex);
					}
					else
					{
						sql.Append(" = ?");
					}
					parameterIndex++;
				}
			}
			else
			{
				// Otherwise the row is found by its original RECORD_IDENTITY, so a changed
				// identity still reaches the stored row.
				if (parametric)
				{
					sql.Append(" where RECORD_IDENTITY = " + parameterPrefixCharacter + "0");
				}
				else
				{
					sql.Append(" where RECORD_IDENTITY = ?");
				}
			}
			command.CommandText = sql.ToString();
			command.Parameters.Clear();
			parameterIndex = 0;
			if (legacy)
			{
				foreach (DataColumn dataColumn in ((UniqueConstraint)dataRow.Table.Constraints["PrimaryKey"]).Columns)
				{
					if (dataRow[dataColumn, DataRowVersion.Original] != System.DBNull.Value)
					{
						IDbDataParameter dataParameter = instance.GetNewParameter(parameterBaseName + parameterIndex++, Domain.ToDbType(dataColumn.ColumnDataType));
						dataParameter.Direction = ParameterDirection.Input;
						// Precision and scale are set only for types other than strings and
						// binary.
						if (dataParameter.DbType != DbType.String
							 && dataParameter.DbType != DbType.Binary
							 && dataParameter.DbType != DbType.AnsiString
							 )
						{
							dataParameter.Precision = (byte)dataColumn.NumericPrecision;
							dataParameter.Scale = (byte)dataColumn.NumericScale;
						}
						dataParameter.Value = dataRow[dataColumn, DataRowVersion.Original];
						command.Parameters.Add(dataParameter);
					}
				}
			}
			else
			{
				IDbDataParameter dataParameter = instance.GetNewParameter(parameterBaseName + parameterIndex++, DbType.String);
				dataParameter.Direction = ParameterDirection.Input;
				dataParameter.Value = dataRow["RECORD_IDENTITY", DataRowVersion.Original];
				command.Parameters.Add(dataParameter);
			}

			SetUserContextVariable();
			command.ExecuteNonQuery();
		}

		//------------------------------------------------------------------------------
		// InsertRow
		//------------------------------------------------------------------------------
		private void InsertRow(DataRow dataRow)
		{
			bool legacy = instance.IsLegacyConnection;
			bool parametric = false;
			string parameterPrefixCharacter = "";
			string parameterBaseName = "Param";
			if (command is Oracle.ManagedDataAccess.Client.OracleCommand)
			{
				parameterPrefixCharacter = ":Param";
				parameterBaseName = "Param";
				parametric = true;
			}
			else if (command is System.Data.SqlClient.SqlCommand)
			{
				parameterPrefixCharacter = "@Param";
				parameterBaseName = "@Param";
				parametric = true;
			}

			StringBuilder sql = new StringBuilder();
			// Audit values are written into the row only when it has none. Caller-supplied values
			// are kept, and the row ends up holding what was inserted.
			if (!legacy)
			{
				if (dataRow.IsNull("RECORD_IDENTITY"))
				{
					dataRow["RECORD_IDENTITY"] = GenerateRecordIdentity();
				}
				if (dataRow.IsNull("RECORD_CREATED"))
				{
					dataRow["RECORD_CREATED"] = DateTime.Now;
				}
				if (dataRow.IsNull("RECORD_USER"))
				{
					dataRow["RECORD_USER"] = this.instance.LocalUserID;
				}
			}
			sql.Append("insert into " + instance.TranslateTableName(dataspaceName, dataRow.Table.TableName) + " (");

			int parameterCount = 0;
			int parameterIndex;
			foreach (DataColumn dataColumn in dataRow.Table.Columns)
			{
				if (!dataRow.IsNull(dataColumn))
				{
					if (!dataColumn.IsMetaData || (Domain.IsRecordMetaData(dataColumn.ColumnName) && !legacy))
					{
						if (parameterCount > 0)
							sql.Append(",");
						sql.Append(QuoteToken(dataColumn.ColumnName));
						parameterCount++;
					}
				}
			}

			sql.Append(") values (");
			parameterIndex = 0;
			while (parameterIndex < parameterCount)
			{
				if (parameterIndex > 0)
					sql.Append(",");
				if (parametric)
				{
					sql.Append(parameterPrefixCharacter + parameterIndex);
				}
				else
				{
					sql.Append("?");
				}
				parameterIndex++;
			}
			sql.Append(")");
			
			command.CommandText = sql.ToString();
			command.Parameters.Clear();
			parameterIndex = 0;
			// This loop must use exactly the same filter as the column-list loop above, because
			// placeholders and parameters are matched by position. The empty-string swap below
			// runs after the IsNull test, so the column keeps its placeholder and is sent as NULL.
			// The row itself is also changed to DBNull.
			foreach (DataColumn dataColumn in dataRow.Table.Columns)
			{
				if (!dataRow.IsNull(dataColumn)) 
				{
					if (!dataColumn.IsMetaData || (Domain.IsRecordMetaData(dataColumn.ColumnName) && !legacy))
					{
						IDbDataParameter dataParameter = instance.GetNewParameter(parameterBaseName + parameterIndex++, Domain.ToDbType(dataColumn.ColumnDataType));
						// if a NULL can be interpreted as an empty string, pass the NULL explicitly
						if (dataParameter.DbType == DbType.String || dataParameter.DbType == DbType.AnsiString)
						{
							if (dataRow[dataColumn].ToString().Length == 0)
							{
								dataRow[dataColumn] = System.Convert.DBNull;
							}
						}
						dataParameter.Direction = ParameterDirection.Input;
						if (dataParameter.DbType != DbType.String
							 && dataParameter.DbType != DbType.Binary
							 && dataParameter.DbType != DbType.AnsiString)
						{
							dataParameter.Precision = (byte)dataColumn.NumericPrecision;
							dataParameter.Scale = (byte)dataColumn.NumericScale;
						}
						dataParameter.Value = dataRow[dataColumn];
						if (dataParameter.DbType.ToString() == "Binary")
							dataParameter.Size += 2;
						command.Parameters.Add(dataParameter);
					}
				}
			}

			command.ExecuteNonQuery();
		}

		//------------------------------------------------------------------------------
		// UpdateRow
		//------------------------------------------------------------------------------
		private void UpdateRow(DataRow dataRow)
		{
			bool legacy = instance.IsLegacyConnection;
			bool parametric = false;
			string parameterPrefixCharacter = "";
			string parameterBaseName = "Param";
			if (command is Oracle.ManagedDataAccess.Client.OracleCommand)
			{
				parameterPrefixCharacter = ":Param";
				parameterBaseName = "Param";
				parametric = true;
			}
			else if (command is System.Data.SqlClient.SqlCommand)
			{
				parameterPrefixCharacter = "@Param";
				parameterBaseName = "@Param";
				parametric = true;
			}

			StringBuilder sql = new StringBuilder();

			if (!legacy)
			{
				// The stamps go into the row itself, so the DataSet holds the values that were
				// written.
				dataRow["RECORD_MODIFIED"] = DateTime.Now;
				dataRow["RECORD_MODIFY_USER"] = this.instance.LocalUserID;
			}

			sql.Append("update " + instance.TranslateTableName(dataspaceName, dataRow.Table.TableName) + " set ");

			int parameterCount = 0;
			int parameterIndex;
			int valueChangedCount = 0;

			foreach (DataColumn dataColumn in dataRow.Table.Columns)
			{
				// This uses the same filter as the parameter loop below, so names and parameters
				// pair up by position.
				if (dataRow.IsChangedValue(dataColumn.ColumnName))
				{
					if (!dataColumn.IsMetaData || (Domain.IsRecordMetaData(dataColumn.ColumnName) && !legacy))
					{
						if (dataColumn.ColumnName != "RECORD_MODIFIED" && dataColumn.ColumnName != "RECORD_MODIFY_USER")
							valueChangedCount++;
						if (parameterCount > 0)
							sql.Append(",");
						sql.Append(QuoteToken(dataColumn.ColumnName));
						if (parametric)
						{
							sql.Append(" = " + parameterPrefixCharacter + parameterCount);
						}
						else
						{
							sql.Append(" = ?");
						}
						parameterCount++;
					}
				}
			}
			// The stamps set above always count as changed, so they are left out of this count.
			// When nothing else changed, the row is accepted locally and no statement is sent.
			if (valueChangedCount == 0)
			{
				dataRow.AcceptChanges();
				return; // Only the modification stamp changed.
			}

			if (legacy)
			{
				sql.Append(" where ");
				parameterIndex = 0;
				foreach (DataColumn dataColumn in ((UniqueConstraint)dataRow.Table.Constraints["PrimaryKey"]).Columns)
				{
					if (parameterIndex > 0)
						sql.Append(" and ");
					sql.Append(QuoteToken(dataColumn.ColumnName));
					if (dataRow[dataColumn, DataRowVersion.Original] == System.DBNull.Value)
					{
						sql.Append(" IS NULL");
					}
					else if (parametric)
					{
						sql.Append(" = " + parameterPrefixCharacter + parameterCount);
					}
					else
					{
						sql.Append(" = ?");
					}
					parameterIndex++;
					parameterCount++;
				}
			}
			else
			{
				if (parametric)
				{
					// The identity placeholder takes the next number after the SET list. With one
					// changed column plus the two stamps, SET uses Param0 to Param2 and this one
					// is Param3. The parameter created for it below gets the same number, because
					// both counters advance over the same columns.
					sql.Append(" where RECORD_IDENTITY = " + parameterPrefixCharacter + parameterCount++);
				}
				else
				{
					sql.Append(" where RECORD_IDENTITY = ?");
				}
			}

			command.CommandText = sql.ToString();
			command.Parameters.Clear();
			parameterIndex = 0;
			foreach (DataColumn dataColumn in dataRow.Table.Columns)
			{
				if (dataRow.IsChangedValue(dataColumn.ColumnName))
				{
					if (!dataColumn.IsMetaData || (Domain.IsRecordMetaData(dataColumn.ColumnName) && !legacy))
					{
						IDbDataParameter dataParameter = instance.GetNewParameter(parameterBaseName + parameterIndex++, Domain.ToDbType(dataColumn.ColumnDataType));
						// if a NULL can be interpreted as an empty string, pass the NULL explicitly
						if (dataParameter.DbType == DbType.String || dataParameter.DbType == DbType.AnsiString)
						{
							if (dataRow[dataColumn].ToString().Length == 0)
							{
								dataRow[dataColumn] = System.Convert.DBNull;
							}
						}
						dataParameter.Direction = ParameterDirection.Input;
						if (dataParameter.DbType != DbType.String
							 && dataParameter.DbType != DbType.Binary
							 && dataParameter.DbType != DbType.AnsiString)
						{
							dataParameter.Precision = (byte)dataColumn.NumericPrecision;
							dataParameter.Scale = (byte)dataColumn.NumericScale;
						}
						dataParameter.Value = dataRow[dataColumn];
						command.Parameters.Add(dataParameter);
					}
				}
			}

			// Key parameters follow the SET parameters, in the same order as the WHERE clause
			// built above.
			if (legacy)
			{
				foreach (DataColumn dataColumn in ((UniqueConstraint)dataRow.Table.Constraints["PrimaryKey"]).Columns)
				{
					if (dataRow[dataColumn, DataRowVersion.Original] != System.DBNull.Value)
					{
						IDbDataParameter dataParameter = instance.GetNewParameter(parameterBaseName + parameterIndex++, Domain.ToDbType(dataColumn.ColumnDataType));
						dataParameter.Direction = ParameterDirection.Input;
						if (dataParameter.DbType != DbType.String
							 && dataParameter.DbType != DbType.Binary
							 && dataParameter.DbType != DbType.AnsiString)
						{
							dataParameter.Precision = (byte)dataColumn.NumericPrecision;
							dataParameter.Scale = (byte)dataColumn.NumericScale;
						}
						dataParameter.Value = dataRow[dataColumn, DataRowVersion.Original];
						command.Parameters.Add(dataParameter);
					}
				}
			}
			else
			{
				IDbDataParameter dataParameter = instance.GetNewParameter(parameterBaseName + parameterIndex, DbType.String);
				dataParameter.Direction = ParameterDirection.Input;
				dataParameter.Value = dataRow["RECORD_IDENTITY", DataRowVersion.Original];
				command.Parameters.Add(dataParameter);
			}

			command.ExecuteNonQuery();
		}

		//------------------------------------------------------------------------------
		// GenerateRecordIdentity
		//------------------------------------------------------------------------------
		private static int createCount;
		public static string GenerateRecordIdentity()
		{
			DateTime now = DateTime.Now;
			// createCount sits in the low bits, so two ids taken in the same tick still differ.
			// Only the lowest 11 base-36 digits of the sum survive ToBase36.
			string id = ToBase36((now.Ticks << 16) + (Environment.TickCount << 8) + createCount++);
			int hash = 0;
			foreach (char character in id.ToCharArray())
			{
				hash = (hash + character) % 36;
			}
			string validator = ToBase36(hash);
			// ToBase36 pads to 11 digits, so index 10 is the single base-36 digit of hash, 0 to
			// 35. Example: hash 11 gives "0000000000B", and the id gains a trailing "B" for 12
			// characters in all.
			id += validator[10].ToString();

			return id;
		}

		//------------------------------------------------------------------------------
		// ToBase36
		//------------------------------------------------------------------------------
		private static string ToBase36(long inputValue)
		{
			// The value is read as unsigned 64-bit. Eleven digits cover values below 36^11 =
			// 131,621,703,842,267,136, and anything above that is dropped. Digits fill from the
			// right, and unused leading places keep their '0'.
			ulong x = (ulong)inputValue;
			StringBuilder returnValue = new StringBuilder();
			returnValue.Append("00000000000");
			for (int i = 0; i < 11; ++i)
			{
				int index = (int)(x % 36); x /= 36;
				returnValue[10 - i] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[index];
			}
			return returnValue.ToString();
		}

		private string TranslateInsertStatement(string sql)
		{
			string token;
			StringBuilder translated = new StringBuilder();
			Boolean valuesClause = false;
			ArrayList valuesTokens = new ArrayList();
			int valueIndex = -1;
			workColumns = new ArrayList();
			recordIdentityIndex = -1;
			recordCreatedIndex = -1;
			recordUserIndex = -1;

			Lex parser = new Lex(sql);
			token = parser.Next();
			translated.Append(token);  // Should be "INSERT"
			token = parser.Next();
			// The loop ends at the first empty token from Lex.
			while (token.Length > 0)
			{
				token = TranslateToken(token);
				if (token == "INTO")
				{
					translated.Append(" " + token);
					token = parser.Next(); // Should be table name
					// The table name must match tableName exactly, including case, or
					// UpdaterWrongTable is thrown.
					if (token != tableName)
						throw new DataManagerException("UpdaterWrongTable", new object[]{tableName, token});
					translated.Append(" " + instance.TranslateTableName(dataspaceName, token));
				}
				else if (token == ")")
				{
					// On a non-legacy connection, audit columns are added before every ')'. In the
					// VALUES list they become three more ? placeholders whose parameter indexes
					// are recorded. In the column list they are added as names.
					if (!instance.IsLegacyConnection)
					{
						if (valuesClause)
						{
							// workColumns.Count is the number of ? seen so far in VALUES, so the
							// audit placeholders always come after all of the caller's.
							recordIdentityIndex = workColumns.Count;
							translated.Append(", ?");
							workColumns.Add("RECORD_IDENTITY");
							recordCreatedIndex = workColumns.Count;
							translated.Append(", ?");
							workColumns.Add("RECORD_CREATED");
							recordUserIndex = workColumns.Count;
							translated.Append(", ?");
							workColumns.Add("RECORD_USER");
						}
						else
						{
							valuesTokens.Add("RECORD_IDENTITY");
							translated.Append(", RECORD_IDENTITY");
							valuesTokens.Add("RECORD_CREATED");
							translated.Append(", RECORD_CREATED");
							valuesTokens.Add("RECORD_USER");
							translated.Append(", RECORD_USER");
						}
					}
					translated.Append(token);
				}
				else if (token == "," || token == "(" || token == ")")
				{
					translated.Append(token);
				}
				else
				{
					if (token == "RECORD_IDENTITY" || token == "RECORD_CREATED" || token == "RECORD_USER")
						throw new DataManagerException("UpdaterSyntaxError", new object[0]);
					if (token == "VALUES")
					{
						translated.Append(" " + token);
						valuesClause = true;
						valueIndex = 0;
					}
					else if (valuesClause)
					{
						if (token == "?")
						{
							workColumns.Add(valuesTokens[valueIndex++]);
						}
						translated.Append(" " + token);
					}
					else
					{
						valuesTokens.Add(token);
						translated.Append(" " + token);
					}
				}
				token = parser.Next();
			}

			// Append column list or have to be in same order as columns declared
			if (!valuesClause)
			{
				// Without VALUES, one ? is generated per listed column, audit columns included.
				// Example: "INSERT INTO USERS (NAME, TITLE)" becomes "INSERT INTO" plus the table
				// name as TranslateTableName returns it, then "( NAME, TITLE, RECORD_IDENTITY,
				// RECORD_CREATED, RECORD_USER) VALUES (?,?,?,?,?)". The audit indexes are 2, 3 and
				// 4.
				translated.Append(" VALUES (");
				for (int i = 0; i < valuesTokens.Count; ++i)
				{
					string columnName = (string)valuesTokens[i]; 
					workColumns.Add(columnName);
					if (i > 0)
						translated.Append(",");
					translated.Append("?");
					if (columnName == "RECORD_IDENTITY")
					{
						recordIdentityIndex = i;
					}
					else if (columnName == "RECORD_CREATED")
					{
						recordCreatedIndex = i;
					}
					else if (columnName == "RECORD_USER")
					{
						recordUserIndex = i;
					}
				}
				translated.Append(")");
			}

			return translated.ToString();
		}

		private string TranslateUpdateStatement(string sql)
		{
			string token;
			StringBuilder translated = new StringBuilder();
			bool setClause = false;
			bool afterEquals = false;
			workColumns = new ArrayList();
			recordModifiedIndex = -1;
			recordModifyUserIndex = -1;

			Lex parser = new Lex(sql);
			token = parser.Next();
			translated.Append(token);  // Should be "UPDATE"
			token = parser.Next(); // Should be table name
			// The table must follow UPDATE directly and match tableName exactly.
			if (token != tableName)
				throw new DataManagerException("UpdaterWrongTable", new object[]{tableName, token});
			translated.Append(" " + instance.TranslateTableName(dataspaceName, token));
			token = parser.Next();
			while (token.Length > 0)
			{
				token = TranslateToken(token);
				if (token == "," || token == "(" || token == ")")
				{
					translated.Append(token);
				}
				else
				{
					// The stamp columns belong to Updater. Naming them anywhere outside an
					// assigned value throws UpdaterSyntaxError.
					if (token == "RECORD_MODIFIED")
						throw new DataManagerException("UpdaterSyntaxError", new object[0]);
					else if (token == "RECORD_MODIFY_USER")
						throw new DataManagerException("UpdaterSyntaxError", new object[0]);
					if (token == "SET")
					{
						translated.Append(" " + token);
						setClause = true;
						// The two stamp placeholders always come first, at parameter indexes 0 and
						// 1, and Prepare relies on that. The trailing comma expects at least one
						// caller assignment after SET.
						if (!instance.IsLegacyConnection)
						{
							workColumns.Add("RECORD_MODIFIED");
							translated.Append(" RECORD_MODIFIED = ?,");
							recordModifiedIndex = 0;
							workColumns.Add("RECORD_MODIFY_USER");
							translated.Append(" RECORD_MODIFY_USER = ?,");
							recordModifyUserIndex = 1;
						}
					}
					else if (token == "WHERE")
					{
						translated.Append(" " + token);
						setClause = false;
					}
					else if (setClause)
					{
						translated.Append(" " + token);
						token = parser.Next();
						translated.Append(" " + token);
						token = parser.Next();
						// Copies the assigned value up to the ',' or WHERE that ends it.
						// afterEquals then stops the outer loop from reading ahead, because that
						// ending token is already in token and must still pass through the outer
						// branches.
						while (token != "," && token != "WHERE" && token.Length > 0)
						{
							token = TranslateToken(token);
							translated.Append(" " + token);
							token = parser.Next();
							afterEquals = true;
						}
					}
					else
					{
						translated.Append(" " + TranslateToken(token));
					}
				}
				if (!afterEquals)
				{
					token = parser.Next();
				}
				afterEquals = false;
			}

			return translated.ToString();
		}

		private string TranslateDeleteStatement(string sql)
		{
			string token;
			StringBuilder translated = new StringBuilder();

			Lex parser = new Lex(sql);
			token = parser.Next();
			translated.Append(token);  // Should be "DELETE"
			token = parser.Next();
			while (token.Length > 0)
			{
				token = TranslateToken(token);
				if (token == "FROM")
				{
					translated.Append(" " + token);
					token = parser.Next(); // Should be table name
					// The name after FROM must match tableName exactly.
					if (token != tableName)
						throw new DataManagerException("UpdaterWrongTable", new object[]{tableName, token});
					translated.Append(" " + instance.TranslateTableName(dataspaceName, token));
				}
				else if (token == "," || token == "(" || token == ")")
				{
					translated.Append(token);
				}
				else
				{
					translated.Append(" " + token);
				}
				token = parser.Next();
			}

			return translated.ToString();
		}

		private string TranslateSelectStatement(string sql)
		{
			string token;
			StringBuilder translated = new StringBuilder();

			Lex parser = new Lex(sql);
			token = parser.Next();
			translated.Append(token);  // Should be "SELECT"
			token = parser.Next();
			while (token.Length > 0)
			{
				token = TranslateToken(token);
				if (token == "FROM")
				{
					translated.Append(" " + token);
					token = parser.Next(); // Should be table name
					if (token != tableName)
						throw new DataManagerException("UpdaterWrongTable", new object[]{tableName, token});
					translated.Append(" " + instance.TranslateTableName(dataspaceName, token));
				}
				else if (token == "," || token == "(" || token == ")")
				{
					translated.Append(token);
				}
				else
				{
					translated.Append(" " + token);
				}
				token = parser.Next();
			}

			return translated.ToString();
		}

		private string TranslateToken(string token)
		{
			// Tokens between # are parsed with DateTime.Parse under the current culture. #NOW# and
			// SYSDATE take the current local time. The result is placed in the statement unquoted.
			if (token[0] == '#' ||  // Escaped date time or time
				token == "SYSDATE") // Oracle sys date
			{
				DateTime dateTimeValue;
				if (token == "#NOW#" || token == "SYSDATE")
				{
					dateTimeValue = DateTime.Now;
				}
				else
				{
					dateTimeValue = DateTime.Parse(token.Substring(1, token.Length - 2));
				}
				// For a DbmsType not listed, the switch falls through and the token reaches the
				// checks below unchanged.
				switch (instance.DbmsType)
				{
					case DbmsType.SqlServer:
						return dateTimeValue.ToString("yyyy-MM-dd HH:mm:ss");
					case DbmsType.Oracle:
					case DbmsType.OracleLegacy:
						return dateTimeValue.ToString("yyyy-MM-dd HH:mm:ss");
					case DbmsType.SqlBase:
					case DbmsType.SqlBaseLegacy:
						return dateTimeValue.ToString("yyyy-MM-dd-HH:mm:ss");
					case DbmsType.IbmAs400Legacy:
						return dateTimeValue.ToString("yyyy-MM-dd-HH.mm.ss");
				}
			}
			// Matching is case-sensitive: only upper-case TRUE, FALSE, KEY and INITIAL are
			// rewritten.
			if (token == "FALSE")
			{
				return "0";
			}
			if (token == "TRUE")
			{
				return "1";
			}
			// KEY and INITIAL are wrapped in double quotes, as QuoteToken does for generated
			// statements.
			if (token == "KEY")
			{
				return "\"KEY\"";
			}
			if (token == "INITIAL")
			{
				return "\"INITIAL\"";
			}

			return token;
		}

		private string QuoteToken(string token)
		{
			switch(token)
			{
				case "KEY":
					return "\"KEY\"";
				case "INITIAL":
					return "\"INITIAL\"";
			}
			return token;
		}
		private Authority GetAuthorityFlags(Role role, string dataspaceName, string tableName, string columnName)
		{
			RoleAuthority roleAuthority = role.RoleAuthorities[dataspaceName, tableName, columnName];
			if (roleAuthority == null)
			{
				return Authority.All;
			}
			return roleAuthority.Flags;
		}

		private void SetUserContextVariable()
		{
			// This runs only when the instance audits deletions. It uses its own command, so the
			// prepared one is left as it is.
			if (instance.IsAuditingDeletions)
			{
				IDbCommand instanceCommand = null;
				try
				{
					instanceCommand = instance.GetNewCommand();
					// LocalUserID is concatenated into a string literal, so single quotes are
					// doubled. A null user becomes an empty string.
					string userId = (instance.LocalUserID ?? string.Empty).Replace("'", "''");
					// SQL Server takes the procedure name as the first statement of the batch.
					// Other databases get an anonymous PL/SQL block.
					if (instanceCommand is System.Data.SqlClient.SqlCommand)
					{
						instanceCommand.CommandText = "SP_SET_USER_CONTEXT '" + userId + "'";
					}
					else
					{
						instanceCommand.CommandText = "BEGIN SP_SET_USER_CONTEXT ('" + userId + "'); END;";
					}
					// Any failure here is ignored, and the statement that follows runs without the
					// context.
					instanceCommand.ExecuteNonQuery();
				}
				catch
				{
				}
				finally
				{
					if (instanceCommand != null) instanceCommand.Dispose();
				}
			}
		}
	}
}
