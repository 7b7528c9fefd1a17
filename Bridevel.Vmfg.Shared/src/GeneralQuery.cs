/*
 * Runs SQL given at run time into named tables of the service's data set. Prepare stores one SQL
 * text per table name and clears the shared parameters, so parameters must be set after the last
 * Prepare. Execute passes the SQL and parameter values to GeneralQueryDataService, or to a remote
 * servicer when remoting is requested. The returned data set replaces the current one, and a
 * view-changed event is raised.
 */
using System;
using System.Collections;

using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
	[Serializable]
	public class GeneralQuery : BusinessService, IGeneralQuery
	{
		/// <summary>
		/// Maps each table name to its SQL text; a second Prepare for the same name replaces the
		/// first.
		/// </summary>
		private SortedList preparedTables = new SortedList();
		/// <summary>
		/// One collection serves every prepared query, and it is cleared on each Prepare.
		/// </summary>
		private ParameterCollection parameters = new ParameterCollection();

		public GeneralQuery() {}

		public GeneralQuery(string databaseInstanceName) : 
				base(databaseInstanceName) {}

		public override Type DataObjectType {
			get { return typeof(GeneralQueryDataService); }
		}
		
		public override IDataService CreateDataObject() {
			if(BusinessObject.RemotingRequested) 
				return new RemoteQueryServicer();
			return (IDataService)DataObject.Create(this.DataObjectType);
		}
		
		public virtual void Prepare(string tableName, string sqlCommand) {
			if(preparedTables.ContainsKey(tableName))
				preparedTables.Remove(tableName);
			if(this.Tables.Contains(tableName))
				this.Tables.Remove(tableName);
			preparedTables.Add(tableName, sqlCommand);
			parameters.Clear();
		}
		
		public virtual void Execute() { this.Execute(0, 0); }
		
		public virtual void Execute(string tableName) { 
			this.Execute(tableName, 0, 0); 
		}
		
		/// <summary>
		/// The parameterless and paging forms run the only prepared query; they throw when zero, or
		/// two or more, queries are prepared.
		/// </summary>
		public virtual void Execute(int startRecord, int maxRecords) {
			if(preparedTables.Count != 1)
				throw new Exception("You must define only one query " + 
					"to GeneralQuery to use this form of Execute()");
			string tableName = (string)preparedTables.GetKey(0);
			string sqlCommand = (string)preparedTables.GetByIndex(0);
			DataSet result = ((IDataQueryService)this.CreateDataObject()).Execute(
				this.SessionInstanceName(databaseInstanceName), dataSet, 
				tableName, sqlCommand, (object[])parameters.ToArray(), 
				startRecord, maxRecords);
			if(dataSet != null) dataSet.Dispose();
			dataSet = result;
			base.OnViewChanged(EventArgs.Empty);
		}

		public virtual void Execute(string tableName, int startRecord, 
				int maxRecords) {
			DataSet result = dataSet;
			// The indexer returns null for a name never prepared, and that case throws.
			string sqlCommand = (string)preparedTables[tableName];
			if(sqlCommand == null)
				throw new Exception("Table name " + tableName + 
					" is not a prepared query");
			result = ((IDataQueryService)this.CreateDataObject()).Execute(
				this.SessionInstanceName(databaseInstanceName), dataSet, tableName, 
				sqlCommand, (object[])parameters.ToArray(), 
				startRecord, maxRecords);
			if(dataSet != null) dataSet.Dispose();
			dataSet = result;
			base.OnViewChanged(EventArgs.Empty);
		}
		
		public ParameterCollection Parameters { get { return parameters; } }
		/// <summary>
		/// Left empty, so the tables come only from executed queries.
		/// </summary>
		protected override void LoadDefaultSchema() {}
		DataSet IGeneralQuery.DataSet { get { return (base.DataSet); } }
	}

	public class GeneralQueryDataService : DataService, IDataQueryService
	{
		string schemaTableName = String.Empty;
		
		public GeneralQueryDataService() { }
		
		public DataSet Execute(string databaseInstanceName, DataSet dataSet, 
			string tableName, string sqlCommand, object[] parameterValues, 
			int startRecord, int maxRecords) {
			
			// Stored before NewQuery so the query runs against the caller's database instance.
			// Parameter values are bound by position, in the order they were added.
			this.databaseInstanceName = databaseInstanceName;
			Query query = this.NewQuery();
			try {					
				query.Prepare(sqlCommand);
				for(int i = 0; i < parameterValues.Length; i++) 
					query.Parameters[i] = parameterValues[i];
				query.FillDataSet(dataSet, tableName, startRecord, 
					maxRecords);
			} finally {
				query.Dispose();
			}
			return dataSet;
		}

		/// <summary>
		/// Only the form that takes a table and a data set is supported.
		/// </summary>
		DataSet IDataQueryService.Execute(string databaseInstanceName, string sqlCommand, int startRecord, int maxRecords) {
			throw new NotSupportedException();
		}
	}
}
