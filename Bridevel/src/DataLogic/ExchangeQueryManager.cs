using System;
using System.Collections;
using System.ComponentModel;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// 	<para>This class defines the exchange query manager object.</para>
	/// </summary>
	/// <remarks>
	/// 	<para>This object can be used as a replacement for any
	/// <see cref="Bridevel.Data.QueryManager"/> object in the system. It provides the
	/// same run-time functionality, but does not have any CodeSmith
	/// dependencies.</para>
	/// </remarks>
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	public class ExchangeQueryManager : IDisposable
	{
		private Bridevel.Data.Instance instance;
		private Hashtable queries;
		private Hashtable updaters;
		private string instanceName;

		#region Public Constructors and Methods
		/// <summary>
		/// 	<para>Initializes a new instance of the <see
		/// cref="ExchangeQueryManager"/> class.</para>
		/// </summary>
		public ExchangeQueryManager(string instanceName, string userID, string password)
		{
			// Stays null when the supplied name is already open, so the name is used exactly as
			// given; otherwise it receives the decorated name built below.
			string conditionalExchangeInstanceName = null;
			// Only an unopened name is decorated with the login group and token before lookup or
			// opening.
			if (!Bridevel.Data.Dbms.InstanceIsOpen(instanceName))
			{
				string instanceGroup = string.Empty;
				string token = string.Empty;

				// A name that already contains ':' is taken to carry its group prefix and gets no
				// second one.
				if (instanceName.IndexOf(":") == -1)
				{
					// The group from the data layer wins; the login group is only a fallback when
					// that is empty.
					instanceGroup = QueryManagerHelpers.InstanceGroupString;
					if (instanceGroup.Length == 0)
					{
						// A null, empty or "_default" login group gives no prefix at all, matching
						// QueryManagerHelpers.InstanceGroupName.
						instanceGroup = BusinessLogic.BusinessObject.LoginInstanceGroup == null ||
							BusinessLogic.BusinessObject.LoginInstanceGroup == string.Empty ||
							BusinessLogic.BusinessObject.LoginInstanceGroup == "_default"
							?
							string.Empty
							: string.Format("{0}:", BusinessLogic.BusinessObject.LoginInstanceGroup);
					}
				}
				// A name that already contains ';' is taken to carry its token and gets no second
				// one.
				if (instanceName.IndexOf(";") == -1)
				{
					token = (BusinessLogic.BusinessObject.LoginToken != null &&
						BusinessLogic.BusinessObject.LoginToken.Length > 0)
						?
						string.Format(";{0}", BusinessLogic.BusinessObject.LoginToken)
						: string.Empty;
				}
				// For example, "Sales" with group "east" and token "abc" becomes "east:Sales;abc";
				// with neither it stays "Sales".
				conditionalExchangeInstanceName = string.Format("{0}{1}{2}",
					instanceGroup,
					instanceName,
					token);
				// An instance already opened under the decorated name is reused rather than opened
				// a second time.
				if (Bridevel.Data.Dbms.InstanceIsOpen(conditionalExchangeInstanceName))
				{
					instanceName = conditionalExchangeInstanceName;
				}
				else
				{
					// The credentials are only used here, when neither the plain nor the decorated
					// name is open yet.
					Bridevel.Data.Dbms.OpenLocal(conditionalExchangeInstanceName,
						userID,
						password);
				}
			}
			// Every later lookup and query runs against the decorated name whenever one was built.
			this.instanceName = conditionalExchangeInstanceName == null ?
				instanceName
				:
				conditionalExchangeInstanceName;
			instance = Bridevel.Data.Dbms.GetInstanceInfo(this.instanceName);
			queries = new Hashtable(199);
			updaters = new Hashtable(199);
		}
	
		#region Destructor
    /// <summary>
		/// 	<para>Releases the <see cref="ExchangeQueryManager"/> instance to be reclaimed
		/// by the garbage collector.</para>
		/// </summary>
		/// <remarks>
		/// 	<para>This destructor calls the <see
		/// cref="ExchangeQueryManager.Dispose"/> method.</para>
		/// </remarks>
		~ExchangeQueryManager()
		{
			Dispose();
		}
		#endregion

		/// <summary>
		/// 	<para>Releases the resources used by the <see
		/// cref="ExchangeQueryManager"/>.</para>
		/// </summary>
		public void Dispose() 
		{
			// Each stored query and updater is disposed and the tables are cleared, so a second
			// call finds nothing left to dispose.
			if (queries != null)
			{
				foreach (Query query in queries.Values)
				{
					query.Dispose();
				}
				queries.Clear();
			}
			if (updaters != null)
			{
				foreach (Updater updater in updaters.Values)
				{
					updater.Dispose();
				}
				updaters.Clear();
			}
		}

		/// <summary>
		/// 	<para>This property provides access to the underlying Instance of the
		/// exchange query manager.</para>
		/// </summary>
		/// <value>
		/// 	<para>Gets a <see cref="Bridevel.Data.Instance"/> object to further determine
		/// the properties of the manager.</para>
		/// </value>
		public Instance Instance  
		{
			get { return instance; }
		}

		/// <overloads>
		/// 	<para>This method is used to add a new query to the query manager.</para>
		/// </overloads>

		/// <param name="queryName"><para>The user-defined name given to a saved
		/// query.</para></param> <param name="sql"><para>The TSQL command text of
		/// the query.</para></param>
		/// <summary>
		/// 	<para>This method is used to add a new query to the exchange query
		/// manager.</para>
		/// </summary>
		/// <overloads>
		/// 	<para>Names may be re-used, but concurrent usage will obviously produce
		/// undesirable results.</para>
		/// </overloads>
		public void AddQuery(string queryName, string sql)
		{

			// Re-adding a name with identical SQL keeps the prepared query; different SQL disposes
			// the old one and prepares a replacement under the same name.
			if (queries.Contains(queryName))
			{
				if ((queries[queryName] as Query).CommandText == sql)
					return;
				else
					(queries[queryName] as Query).Dispose();
			}
			Query query = new Query(instance);
			query.Prepare(sql);
			queries[queryName] = query;
		}

		/// <summary>
		/// 	<para>This method returns a bool indicating whether the
		/// query manager contains a
		/// <see cref="Query"/> with the supplied name./></para>
		/// </summary>
		/// <param name="queryName"> <para>The name of the
		/// query.</para></param>
		/// <returns>
		/// <para>Returns a bool indicating whether the queryManager contains a
		/// <see cref="Query"/> with the supplied name.</para>
		/// </returns>
		public bool ContainsQuery(string queryName)
		{
			return queries.Contains(queryName);
		}

		/// <summary>
		/// 	<para>This method is used to get a result set, with the
		/// supplied name and using the prescribed parameters.</para>
		/// </summary>
		public DataSet GetResultSet(string queryName, params object[] parameters)
		{
			// Start 0 with max -1 returns every row.
			return GetResultSet(queryName, 0, -1, parameters);
		}

		/// <summary>
		/// 	<para>This method is used to get a result set, with the
		/// supplied name, start and max values, using the prescribed
		/// parameters.</para>
		/// </summary>
		/// <remarks>
		/// 	<para>This method can be used in cases where you need to be able to
		/// page the result returned by a query.</para>
		/// </remarks>
		/// <param name="queryName"><para>The name of the
		/// query.</para></param><param name="start"><para>The starting row, index
		/// zero based.</para></param><param name="max"><para>The maximum number of
		/// rows to return.</para></param><param name="parameters"><para>An array of
		/// parameters given to the query.</para></param>
		public DataSet GetResultSet(string queryName, int start, int max, params object[] parameters)
		{
			return GetResultSet(new DataSet(), queryName, start, max, parameters);
		}

		/// <summary>
		/// 	<para>This method is used to get a result set, with the
		/// supplied name, to an existing <see cref="DataSet"/>, using the
		/// prescribed parameters.</para>
		/// </summary>
		/// <param name="dataSet"><para>The name of a preexisting <see
		/// cref="DataSet"/> that the result should be added
		/// to.</para></param><param name="queryName"><para>The name of the
		/// query.</para></param>
		public DataSet GetResultSet(DataSet dataSet, string queryName, params object[] parameters)
		{
			return GetResultSet(dataSet, queryName, 0, -1, parameters);
		}

		/// <summary>
		/// 	<para>This method is used to get a result set, with the supplied name,
		/// to an existing <see cref="DataSet"/>, using the supplied start and max
		/// values and prescribed parameters.</para>
		/// </summary>
		/// <remarks>
		/// 	<para>This method can be used in cases where you need to be able to
		/// page the result returned by a query.</para>
		/// </remarks>
		/// <param name="dataSet"><para>The name of a preexisting <see
		/// cref="DataSet"/> that the result should be added
		/// to.</para></param><param name="queryName"><para>The name of the
		/// query.</para></param><param name="start"><para>The starting row, index
		/// zero based.</para></param><param name="max"><para>The maximum number of
		/// rows to return.</para></param><param name="parameters"><para>An array of
		/// parameters given to the query.</para></param>
		public DataSet GetResultSet(DataSet dataSet, string queryName, int start, int max, params object[] parameters)
		{
			DataTable table = GetResult(queryName, start, max, parameters);
			// The result table is named after the query, so repeating a query into the same data
			// set appends rows to the existing table instead of adding a second one.
			if (dataSet.Tables.Contains(table.TableName))
			{
				// Load mode is held while importing so the rows go in as one batch.
				dataSet.Tables[table.TableName].BeginLoadData();
				foreach (DataRow row in table.Rows)
				{
					dataSet.Tables[table.TableName].ImportRow(row);
				}
				dataSet.Tables[table.TableName].EndLoadData();
			}else{
				dataSet.Tables.Add(table);
			}
			return dataSet;
		}

		/// <summary>
		/// 	<para>This method is used to get a table, with the supplied name,
		/// using the prescribed parameters.</para>
		/// </summary>
		/// <param name="queryName"><para>The name of the
		/// query.</para></param>
		public DataTable GetResultTable(string queryName, params object[] parameters)
		{
			return GetResultTable(queryName, 0, -1, parameters);
		}
		
		/// <summary>
		/// 	<para>This method is used to get a table, with the supplied name and
		/// start and max values, using the prescribed parameters.</para>
		/// </summary>
		/// <remarks>
		/// 	<para>This method can be used in cases where you need to be able to
		/// page the result returned by a query.</para>
		/// </remarks>
		/// <param name="queryName"><para>The name of the
		/// query.</para></param><param name="start"><para>The starting row, index
		/// zero based.</para></param><param name="max"><para>The maximum number of
		/// rows to return.</para></param><param name="parameters"><para>An array of
		/// parameters given to the query.</para></param>
		public DataTable GetResultTable(string queryName, int start, int max, params object[] parameters)
		{
			return GetResult(queryName, start, max, parameters);
		}

		/// <summary>
		/// 	<para>This method is used to return the first row in a query with the
		/// supplied name, using the prescribed parameters.</para>
		/// </summary>
		/// <param name="queryName"><para>The name of the
		/// query.</para></param>
		public DataRow GetResultRow(string queryName, params object[] parameters)
		{
			// Max 1 stops reading after the first row; an empty result gives null, not an
			// exception.
			DataTable table = GetResult(queryName, 0, 1, parameters);
			if (table.Rows.Count <= 0)
				return null;
			return (DataRow)table.Rows[0];
		}

		/// <summary>
		/// 	<para>This method is used to get a row from a sql command.</para>
		/// </summary>
		/// <param name="sql"><para>The sql command as a string.</para></param>
		public DataRow GetRow(string sql, params object[] parameters)
		{
			// The SQL runs under a random temporary name that is closed once the row has been
			// read.
			string tempName = GetTempQueryName();
			AddQuery(tempName, sql);
			DataRow row = GetResultRow(tempName, parameters);
			CloseQuery(tempName);
			return row;
		}

		/// <overloads>
		/// 	<para>This method is used to get a table from a sql command.</para>
		/// </overloads>
		/// <param name="sql"><para>The sql command as a string.</para></param>
		/// <summary>
		/// 	<para>This method is used to get a table from a sql command.</para>
		/// </summary>
		/// <overloads>
		/// 	<para>This method is used to get a table from a sql command.</para>
		/// </overloads>
		public DataTable GetTable(string sql, params object[] parameters)
		{
			return GetTable(GetTempQueryName(), sql, 0, -1, parameters);
		}

		/// <overloads>
		/// 	<para>This method is used to get a table from a sql command, using the
		/// supplied return table name.</para>
		/// </overloads>
		/// <param name="tableName"><para>The name of the result table to
		/// return.</para></param><param name="sql"><para>The sql command as a
		/// string.</para></param>
		/// <summary>
		/// 	<para>This method is used to get a table from a sql command, using the
		/// supplied return table name and optional start and max values.</para>
		/// </summary>
		/// <remarks>
		/// 	<para>This method sets the table name in the DataTable to the supplied
		/// query name. If the command ends in an error for any reason, including
		/// failed permissions, there is a chance no table is returned.</para>
		/// </remarks>
		/// <overloads>
		/// 	<para>This method is used to get a table from a sql command storing the
		/// offset (started row) and maximum number of rows to return.</para>
		/// </overloads>
		public DataTable GetTable(string tableName, string sql, params object[] parameters)
		{
			return GetTable(tableName, sql, 0, -1, parameters);
		}
		
		/// <overloads>
		/// 	<para>This method is used to get a table from a sql command, using the
		/// supplied return table name and optional start and max values.</para>
		/// </overloads>
		/// <param name="sql"><para>The sql command as a string.</para></param><param
		/// name="start"><para>The starting row, index zero based.</para></param>
		/// <param name="max"><para>The maximum number of rows to
		/// return.</para></param>
		/// <summary>
		/// 	<para>This method is used to get a table from a sql command, using the
		/// optional start and max values.</para>
		/// </summary>
		/// <remarks>
		/// 	<para>If the command ends in an error for any reason, including failed
		/// permissions, there is a chance no table is returned.</para>
		/// </remarks>
		/// <overloads>
		/// 	<para>This method is used to get a table from a sql command storing the
		/// offset (started index) and maximum rows to return.</para>
		/// </overloads>
		public DataTable GetTable(string sql, int start, int max, params object[] parameters)
		{
			return GetTable(GetTempQueryName(), sql, start, max, parameters);
		}
		/// <param name="tableName"><para>The name of the result table to
		/// return.</para></param><param name="sql"><para>The sql command as a
		/// string.</para></param><param name="start"><para>The starting row, index
		/// zero based.</para></param><param name="max"><para>The maximum number of
		/// rows to return.</para></param>
		public DataTable GetTable(string tableName, string sql, int start, int max, params object[] parameters)
		{
			// The table name doubles as the query name, so any stored query with that name and
			// different SQL is replaced, and either way it is closed and removed below.
			AddQuery(tableName, sql);
			DataTable table = GetResultTable(tableName,start,max,parameters);
			table.TableName = tableName;
			CloseQuery(tableName);
			return table;
		}

		/// <overloads>
		/// 	<para>This method is used to get a <see cref="DataSet"/> from a sql
		/// command.</para>
		/// </overloads>
		/// <param name="sql"><para>The sql command as a string.</para></param>
		/// <summary>
		/// 	<para>This method is used to get a <see cref="DataSet"/> from a sql
		/// command</para>
		/// </summary>
		/// <remarks>
		/// 	<para>This dataset is appended to the existing dataset.</para>
		/// 	<para>If the command ends in an error for any reason, including failed
		/// permissions, there is a chance no dataset is returned.</para>
		/// </remarks>
		/// <overloads>
		/// 	<para>This method is used to get a <see cref="DataSet"/> from a sql
		/// command.</para>
		/// </overloads>
		public DataSet GetDataSet(string sql, params object[] parameters)
		{
			return GetDataSet(new DataSet(), sql, 0, -1, parameters);
		}

		/// <overloads>
		/// 	<para>This method is used to get a <see cref="DataSet"/> from a sql
		/// command.</para>
		/// </overloads>
		/// <param name="dataSet"><para>The dataset to append the resulting table
		/// to.</para></param><param name="sql"><para>The sql command as a
		/// string.</para></param>
		/// <summary>
		/// 	<para>This method is used to get a <see cref="DataSet"/> from a sql
		/// command.</para>
		/// </summary>
		/// <remarks>
		/// 	<para>This dataset is appended to the supplied dataset.</para>
		/// 	<para>If the command ends in an error for any reason, including failed
		/// permissions, there is a chance no dataset is returned.</para>
		/// </remarks>
		/// <overloads>
		/// 	<para>This method is used to get a <see cref="DataSet"/> from a sql
		/// command.</para>
		/// </overloads>
		public DataSet GetDataSet(DataSet dataSet, string sql, params object[] parameters)
		{
			return GetDataSet(dataSet, sql, 0, -1, parameters);
		}
		
		/// <overloads>
		/// 	<para>This method is used to get a <see cref="DataSet"/> from a sql
		/// command.</para>
		/// </overloads>
		/// <param name="sql"><para>The sql command as a string.</para></param><param
		/// name="start"><para>The starting row, index zero based.</para></param>
		/// <param name="max"><para>The maximum number of rows to
		/// return.</para></param>
		/// <summary>
		/// 	<para>This method is used to get a <see cref="DataSet"/> from a sql
		/// command using offset and max values.</para>
		/// </summary>
		/// <remarks>
		/// 	<para>This dataset is appended to a new dataset.</para>
		/// 	<para>If the command ends in an error for any reason, including failed
		/// permissions, there is a chance no dataset is returned.</para>
		/// </remarks>
		public DataSet GetDataSet(string sql, int start, int max, params object[] parameters)
		{
			return GetDataSet(new DataSet(),sql,start,max,parameters);
		}

		/// <overloads>
		/// 	<para>This method is used to get a <see cref="DataSet"/> from a sql
		/// command.</para>
		/// </overloads>
		/// <param name="dataSet"><para>The dataset to append the resulting table
		/// to.</para></param><param name="sql"><para>The sql command as a
		/// string.</para></param><param name="start"><para>The starting row, index
		/// zero based.</para></param><param name="max"><para>The maximum number of
		/// rows to return.</para></param>
		/// <summary>
		/// 	<para>This method is used to get a <see cref="DataSet"/> from a sql
		/// command using offset and max values storing the result in the supplied
		/// dataset.</para>
		/// </summary>
		/// <remarks>
		/// 	<para>This dataset is appended to the supplied dataset.</para>
		/// 	<para>If the command ends in an error for any reason, including failed
		/// permissions, there is a chance no dataset is returned.</para>
		/// </remarks>
		public DataSet GetDataSet(DataSet dataSet, string sql, int start, int max, params object[] parameters)
		{

			// The temporary name also becomes the result table's name, so each call normally adds
			// a new table rather than appending to one already in the data set.
			string tempName = GetTempQueryName();

			AddQuery(tempName,sql);
			DataSet retVal = GetResultSet(dataSet,tempName,start,max,parameters);
			CloseQuery(tempName);
			return retVal;
		}

		/// <summary>
		/// 	<para>This method is used to execute the updater stored with the
		/// supplied name, using the prescribed parameters.</para>
		/// </summary>
		/// <param name="updaterName"><para>The name of the <see
		/// cref="Updater"/> object stored in the <see
		/// cref="ExchangeQueryManager"/>.</para></param>
		/// <returns>
		/// <para>Returns the value returned by the updater's execution.</para>
		/// </returns>
		public int Execute(string updaterName, params object[] parameters)
		{
			// An unknown updater name raises a UserException instead of being ignored.
			if (!updaters.Contains(updaterName))
			{
				throw new UserException(this,"ExchangeQueryManager_UpdaterNotFound",new object[] { updaterName });
			}
			Updater updater = (Updater)updaters[updaterName];
			// Parameters are assigned by position, so their order must match the updater's
			// parameter order.
			for (int i = 0;i<parameters.Length;i++)
			{
				updater.Parameters[i] = parameters[i];
			}
			return updater.Execute();
		}

		/// <summary>
		/// 	<para>This method is used to close and remove the query that is stored
		/// with the supplied name.</para>
		/// </summary>
		/// <param name="queryName"><para>The name of the query to
		/// close</para></param>
		public void CloseQuery(string queryName)
		{
			// Unknown names are ignored, which lets the ad hoc helpers close unconditionally.
			if (!queries.Contains(queryName))
				return;

			Query query = (Query)queries[queryName];
			// The query is closed before it is disposed and then dropped from the table, so the
			// name can be added again.
			query.Close();
			query.Dispose();

			queries.Remove(queryName);

		}

		/// <summary>
		/// 	<para>This method is used to close and remove the updater that is
		/// stored with the supplied name.</para>
		/// </summary>
		/// <param name="updaterName"><para>The name of the updater to
		/// close</para></param>
		public void CloseUpdater(string updaterName)
		{
			if (!updaters.Contains(updaterName))
				return;
			Updater updater = (Updater)updaters[updaterName];
			updater.Close();
			updater.Dispose();

			updaters.Remove(updaterName);
		}
		#endregion

		#region Helpers
		private string GetTempQueryName(){
			// Each call uses a fresh Guid, and the name is only used between adding and closing
			// the temporary query.
			return string.Format("VXC_QUERY_MANAGER_TEMP_NAME_{0}",Guid.NewGuid().ToString("N"));
		}

		private DataTable GetResult(string queryName, int start, int max, params object[] parameters)
		{
			// An unknown query name raises a UserException; once past this check, failures during
			// execution or reading propagate to the caller.
			if (!queries.Contains(queryName))
			{
				throw new UserException(this,"ExchangeQueryManager_QueryNotFound",new object[] { queryName });
			}

			Query query = (Query)queries[queryName];
			// The table is created before the try and is returned only when execution and reading
			// succeed; a failure is raised rather than returning a partly loaded table.
			DataTable table = new DataTable();
			try
			{
				// Parameters are assigned by position, so their order must match the placeholders
				// in the prepared SQL.
				for (int i = 0;i<parameters.Length;i++)
				{
					query.Parameters[i] = parameters[i];
				}
				query.Execute();

				// Columns are built from the reader's field names and types, so the table's schema
				// follows the query's result shape.
				for (int i = 0;i<query.FieldCount;i++)
				{
					DataColumn column = 
						new DataColumn(query.GetName(i),query.GetFieldType(i));
					table.Columns.Add(column);
					column.Dispose();
				}

				// The query name is used as the table name, which is what GetResultSet matches on
				// when appending.
				table.TableName = queryName;

				try
				{
					table.BeginLoadData();

					int startIndex = 0;

					while (query.Read())
					{
						// The index is compared before it is incremented, so the row with
						// zero-based index equal to start is the first one kept. With start 2 and
						// max 3, rows 0 and 1 are skipped and rows 2, 3 and 4 are returned.
						if (startIndex++ >= start)
						{
							DataRow dr = (DataRow)table.NewRow();

							for(int i = 0; i < query.FieldCount; i++)
							{
								dr[query.GetName(i)] = query[query.GetName(i)];
							}

							table.Rows.Add(dr);
							// A negative max means no limit, so every row from start onward is
							// read.
							if (table.Rows.Count >= max  && max >= 0)
								break;
						}
					}
				}
				finally
				{
					// Load mode is ended in finally so the table leaves it even if reading stops
					// early.
					table.EndLoadData();
				}
			}
			finally
			{
				// The reader is always closed, so the same prepared query can run again after
				// AddQuery finds it unchanged.
				query.CloseReader();
			}
			return table;
		}
		#endregion
	}
}
