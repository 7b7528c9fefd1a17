using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Text;
using Bridevel.Data;
using Bridevel.DataLogic;
using DataRow = Bridevel.Data.DataRow;
using DataSet = Bridevel.Data.DataSet;
using DataTable = Bridevel.Data.DataTable;

namespace Bridevel.BusinessLogic
{
	/// <summary>
	/// Base of business documents, services and transactions: holds the instance name and the
	/// DataSet the data object hands back, and turns the DataSet's column and row events into the
	/// overridable hooks (OnDataColumnChanging ... OnDataRowDeleted) of the business classes.
	/// </summary>
	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[System.ComponentModel.Design.Serialization.DesignerSerializer(typeof(BusinessObjectSerializer), typeof(System.ComponentModel.Design.Serialization.CodeDomSerializer))]
	public abstract class BusinessObject : Component
	{
		protected string databaseInstanceName = String.Empty;
		protected DataSet dataSet;
		protected bool inDataLoad;
		protected AdditionalRelatedColumnCollection additionalRelatedColumns = new AdditionalRelatedColumnCollection();

		private int monitorsDetached;
		private ArrayList changingColumns = new ArrayList();
		[NonSerialized] private Stopwatch timer;

		private static bool remotingRequested;
		private static string loginInstanceGroup = String.Empty;
		private static string loginUserID = String.Empty;
		private static string loginToken = String.Empty;
		private static string loginUserName = String.Empty;

		public event EventHandler ViewChanged;
		public event ProgressEventHandler Progress;

		protected BusinessObject()
		{
		}

		protected BusinessObject(string databaseInstanceName) : this()
		{
			this.databaseInstanceName = databaseInstanceName;
		}

		#region Properties
		/// <summary>The data object (DataDocument/DataService/DataTransaction) class of this business object.</summary>
		public virtual Type DataObjectType
		{
			get { return null; }
		}

		/// <summary>The serviced component class used on the COM+ path.</summary>
		public virtual Type ServicedComponentType
		{
			get { return null; }
		}

		public virtual string DatabaseInstanceName
		{
			get { return databaseInstanceName; }
			set { databaseInstanceName = value; }
		}

		/// <summary>
		/// The kind of instance the class belongs to: the second part of its namespace, upper-cased
		/// ("Bridevel.Vmfg.Shared.Terms" gives "VMFG"); empty outside Bridevel.
		/// </summary>
		public string DatabaseInstanceType
		{
			get
			{
				string[] parts = GetType().FullName.Split('.');
				return (parts.Length > 1 && parts[0] == "Bridevel") ? parts[1].ToUpperInvariant() : String.Empty;
			}
		}

		/// <summary>The DataSet; loads the default schema the first time it is asked for.</summary>
		public DataSet DataSet
		{
			get
			{
				if (dataSet == null)
				{
					LoadDefaultSchema();
					// A query whose schema is built later starts from an empty DataSet.
					if (dataSet == null)
						dataSet = new DataSet();
					if (monitorsDetached == 0)
					{
						HookTables(true);
					}
				}
				return dataSet;
			}
		}

		public DataTableCollection Tables
		{
			get { return DataSet == null ? null : DataSet.Tables; }
		}

		/// <summary>The first row of the first table; null when nothing was found.</summary>
		public DataRow Row
		{
			get
			{
				DataRowCollection rows = Rows;
				return (rows == null || rows.Count == 0) ? null : (DataRow)rows[0];
			}
		}

		/// <summary>The rows of the first table, or null without tables.</summary>
		public DataRowCollection Rows
		{
			get
			{
				DataSet ds = DataSet;
				return (ds == null || ds.Tables.Count == 0) ? null : ds.Tables[0].Rows;
			}
		}

		/// <summary>The version of the dataspace the loaded DataSet came from.</summary>
		public string DataspaceVersion
		{
			get { return DataSet == null ? null : DataSet.DataspaceVersion; }
		}

		public AdditionalRelatedColumnCollection AdditionalRelatedColumns
		{
			get { return additionalRelatedColumns; }
		}

		public static bool RemotingRequested
		{
			get { return remotingRequested; }
			set { remotingRequested = value; }
		}

		public static string LoginInstanceGroup
		{
			get { return loginInstanceGroup ?? String.Empty; }
			set { loginInstanceGroup = value; }
		}

		public static string LoginUserID
		{
			get { return loginUserID ?? String.Empty; }
			set { loginUserID = value; }
		}

		public static string LoginToken
		{
			get { return loginToken ?? String.Empty; }
			set { loginToken = value; }
		}

		public static string LoginUserName
		{
			get { return loginUserName ?? String.Empty; }
			set { loginUserName = value; }
		}
		#endregion

		#region Static helpers
		public static Instance GetInstanceInfo(string databaseInstanceName)
		{
			return Dbms.GetInstanceInfo(databaseInstanceName);
		}

		/// <summary>The name qualified with the login instance group ("GROUP:NAME").</summary>
		public static string QualifiedInstanceName(string databaseInstanceName)
		{
			if (databaseInstanceName.IndexOf(':') > 0)
			{
				return databaseInstanceName;
			}
			string group = LoginInstanceGroup.Length > 0 ? LoginInstanceGroup : Dbms.GetInstanceGroupName();
			return (group == null || group.Length == 0) ? databaseInstanceName : group + ":" + databaseInstanceName;
		}

		public static int CompareDataspaceVersions(string version1, string version2)
		{
			return Dbms.CompareDataspaceVersions(version1, version2);
		}
		#endregion

		#region Query
		/// <summary>A query on this object's instance.</summary>
		public Query NewQuery()
		{
			return new Query(Dbms.GetInstanceInfo(databaseInstanceName));
		}

		/// <summary>A Bridevel.Data.Query bound to the business object's instance.</summary>
		public class Query : Bridevel.Data.Query
		{
			public Query(Instance instance) : base(instance)
			{
			}
		}
		#endregion

		#region Protected methods
		/// <summary>
		/// The instance argument handed to the data object: the name itself locally; for remoting
		/// "token TAB name TAB class TAB library", as the Remote*Servicer classes split it.
		/// </summary>
		protected string SessionInstanceName(string databaseInstanceName)
		{
			if (!RemotingRequested)
			{
				return databaseInstanceName;
			}
			Type type = DataObjectType;
			string library = type == null ? String.Empty : type.Assembly.GetName().Name;
			string className = type == null ? String.Empty : type.FullName;
			return LoginToken + "\t" + databaseInstanceName + "\t" + className + "\t" + library;
		}

		protected virtual void OnViewChanged(EventArgs e)
		{
			if (ViewChanged != null)
			{
				ViewChanged(this, e);
			}
		}

		/// <summary>True while the given column's change is being handled (until the row's change event has run).</summary>
		protected bool IsChanging(string columnName)
		{
			return changingColumns.Contains(columnName);
		}

		protected void StartTimer()
		{
			timer = Stopwatch.StartNew();
		}

		protected void EndTimer(string operation)
		{
			if (timer != null)
			{
				timer.Stop();
				Trace.WriteLine(GetType().FullName + "." + operation + ": " + timer.ElapsedMilliseconds + " ms", "Bridevel");
				timer = null;
			}
		}

		protected void WriteLogEntry(Exception exception)
		{
			Trace.WriteLine(GetType().FullName + ": " + exception, "Bridevel");
		}

		public void BeginLoadData()
		{
			inDataLoad = true;
			DetachEventMonitors();
			foreach (System.Data.DataTable table in DataSet.Tables)
			{
				table.BeginLoadData();
			}
		}

		public void EndLoadData()
		{
			foreach (System.Data.DataTable table in DataSet.Tables)
			{
				table.EndLoadData();
			}
			AttachEventMonitors();
			inDataLoad = false;
			OnViewChanged(EventArgs.Empty);
		}

		protected void SendProgress(string statusText, int currentCount, int maxCount)
		{
			SendProgress(new ProgressEventArgs(statusText, currentCount, maxCount));
		}

		protected void SendProgress(string statusText, string statusText2, int currentCount, int maxCount)
		{
			SendProgress(new ProgressEventArgs(statusText, statusText2, currentCount, maxCount));
		}

		private void SendProgress(ProgressEventArgs e)
		{
			if (Progress != null)
			{
				Progress(this, e);
				if (e.Cancel)
				{
					throw new OperationCanceledException(e.StatusText);
				}
			}
		}

		/// <summary>Tells the server where to write sample BODs (ESB_SAMPLE_BOD_PATH).</summary>
		protected void SetSampleBODPathExtendedProperty()
		{
			string path = Environment.GetEnvironmentVariable("ESB_SAMPLE_BOD_PATH");
			if (path != null && path.Length > 0)
			{
				DataSet.ExtendedProperties["ESB_SAMPLE_BOD_PATH"] = path;
			}
		}

		/// <summary>Passes the login user on to the server, which checks the licence itself.</summary>
		protected void SetLicenseExtendedProperty()
		{
			DataSet.ExtendedProperties["LOGIN_USER_ID"] = LoginUserID;
		}

		/// <summary>
		/// Looks up the related tables of the row (all of them, or those keyed on proposedName) and
		/// copies their columns into the row's "RELATIONSHIP:COLUMN" aliases; a key that finds
		/// nothing raises the relation's NotFound / NotAvailable message when verification is on.
		/// </summary>
		protected void LoadAndVerifyRelatedTableData(DataRow dataRow, string proposedName, object proposedValue)
		{
			DataSet ds = dataRow.Table.DataSet as DataSet;
			if (ds == null)
			{
				return;
			}
			string tableName = dataRow.Table.TableName;
			foreach (ForeignDataRelation relation in ds.ForeignDataRelations)
			{
				if (relation.ParentTableName != tableName)
				{
					continue;
				}
				int proposedIndex = -1;
				object[] parameters = new object[relation.ParentColumnNames.Length];
				for (int i = 0; i < relation.ParentColumnNames.Length; i++)
				{
					object value = DBNull.Value;
					foreach (string name in relation.ParentColumnNames[i].Split(';'))
					{
						string columnName = name.Trim();
						if (proposedName != null && proposedName.Length > 0 && columnName == proposedName)
						{
							proposedIndex = i;
							value = proposedValue ?? DBNull.Value;
						}
						else
						{
							value = TableDefinition.GetRelatedColumnValue(dataRow, columnName);
						}
						if (value != DBNull.Value)
						{
							break;
						}
					}
					parameters[i] = value;
				}
				if (proposedName != null && proposedName.Length > 0 && proposedIndex < 0)
				{
					continue;
				}

				StringBuilder sql = new StringBuilder("select ");
				string[] columns = new string[relation.KeyColumnNames.Length + relation.DataColumnNames.Length];
				relation.KeyColumnNames.CopyTo(columns, 0);
				relation.DataColumnNames.CopyTo(columns, relation.KeyColumnNames.Length);
				sql.Append(String.Join(",", columns));
				sql.Append(" from " + relation.DataspaceName + "." + relation.TableName + " where ");
				for (int i = 0; i < relation.KeyColumnNames.Length; i++)
				{
					sql.Append((i > 0 ? " and " : "") + relation.KeyColumnNames[i] + " = ?");
				}

				bool emptyKey = false;
				foreach (object p in parameters)
				{
					if (DataRow.ConvertToString(p).Length == 0)
					{
						emptyKey = true;
					}
				}
				object[] values = emptyKey ? null : QueryRelatedData(tableName, sql.ToString(), relation.AdditionalWhereClause, parameters);
				bool noneFound = values == null || (bool)values[columns.Length];
				bool noDataFound = values == null || (bool)values[columns.Length + 1];
				if (!emptyKey && relation.EnableVerify)
				{
					if (noneFound && relation.NotFoundErrorMessageName.Length > 0)
					{
						throw new UserException(this, relation.NotFoundErrorMessageName, parameters);
					}
					if (noDataFound && relation.NotAvailableErrorMessageName.Length > 0)
					{
						throw new UserException(this, relation.NotAvailableErrorMessageName, parameters);
					}
				}
				for (int i = 0; i < columns.Length; i++)
				{
					string alias = relation.RelationshipName + ":" + columns[i];
					if (dataRow.Table.Columns.Contains(alias))
					{
						dataRow[alias] = (values == null || noDataFound) ? DBNull.Value : values[i];
					}
				}
			}
		}

		private object[] QueryRelatedData(string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
		{
			object dataObject = GetType().GetMethod("CreateDataObject", Type.EmptyTypes).Invoke(this, null);
			string instanceName = SessionInstanceName(databaseInstanceName);
			if (dataObject is IDataDocument)
				return ((IDataDocument)dataObject).QueryRelatedData(instanceName, tableName, sqlCommand, additionalWhereClause, parameters);
			if (dataObject is IDataService)
				return ((IDataService)dataObject).QueryRelatedData(instanceName, tableName, sqlCommand, additionalWhereClause, parameters);
			if (dataObject is IDataTransaction)
				return ((IDataTransaction)dataObject).QueryRelatedData(instanceName, tableName, sqlCommand, additionalWhereClause, parameters);
			return null;
		}
		#endregion

		#region Event monitors
		/// <summary>Stops forwarding the DataSet's events to the hooks (nested calls count).</summary>
		protected void DetachEventMonitors()
		{
			if (monitorsDetached++ == 0)
			{
				HookTables(false);
			}
		}

		/// <summary>Forwards the (possibly new) DataSet's events to the hooks again.</summary>
		protected void AttachEventMonitors()
		{
			if (monitorsDetached > 0)
			{
				monitorsDetached--;
			}
			if (monitorsDetached == 0)
			{
				HookTables(true);
			}
		}

		private void HookTables(bool attach)
		{
			if (dataSet == null)
			{
				return;
			}
			foreach (System.Data.DataTable table in dataSet.Tables)
			{
				// Removing first keeps a table from being hooked twice.
				table.ColumnChanging -= new DataColumnChangeEventHandler(Table_ColumnChanging);
				table.ColumnChanged -= new DataColumnChangeEventHandler(Table_ColumnChanged);
				table.RowChanging -= new DataRowChangeEventHandler(Table_RowChanging);
				table.RowChanged -= new DataRowChangeEventHandler(Table_RowChanged);
				table.RowDeleting -= new DataRowChangeEventHandler(Table_RowDeleting);
				table.RowDeleted -= new DataRowChangeEventHandler(Table_RowDeleted);
				if (attach)
				{
					table.ColumnChanging += new DataColumnChangeEventHandler(Table_ColumnChanging);
					table.ColumnChanged += new DataColumnChangeEventHandler(Table_ColumnChanged);
					table.RowChanging += new DataRowChangeEventHandler(Table_RowChanging);
					table.RowChanged += new DataRowChangeEventHandler(Table_RowChanged);
					table.RowDeleting += new DataRowChangeEventHandler(Table_RowDeleting);
					table.RowDeleted += new DataRowChangeEventHandler(Table_RowDeleted);
				}
			}
		}

		private void Table_ColumnChanging(object sender, DataColumnChangeEventArgs e)
		{
			changingColumns.Add(e.Column.ColumnName);
			OnDataColumnChanging((DataRow)e.Row, e.Row.Table.TableName, e.Column.ColumnName, e.ProposedValue);
		}

		private void Table_ColumnChanged(object sender, DataColumnChangeEventArgs e)
		{
			OnDataColumnChanged((DataRow)e.Row, e.Row.Table.TableName, e.Column.ColumnName);
		}

		private void Table_RowChanging(object sender, DataRowChangeEventArgs e)
		{
			if (e.Action == DataRowAction.Add)
				OnDataRowAdding((DataRow)e.Row, e.Row.Table.TableName);
			else if (e.Action == DataRowAction.Change)
				OnDataRowChanging((DataRow)e.Row, e.Row.Table.TableName);
		}

		private void Table_RowChanged(object sender, DataRowChangeEventArgs e)
		{
			try
			{
				if (e.Action == DataRowAction.Add)
					OnDataRowAdded((DataRow)e.Row, e.Row.Table.TableName);
				else if (e.Action == DataRowAction.Change)
					OnDataRowChanged((DataRow)e.Row, e.Row.Table.TableName);
			}
			finally
			{
				changingColumns.Clear();
			}
		}

		private void Table_RowDeleting(object sender, DataRowChangeEventArgs e)
		{
			OnDataRowDeleting((DataRow)e.Row, e.Row.Table.TableName);
		}

		private void Table_RowDeleted(object sender, DataRowChangeEventArgs e)
		{
			OnDataRowDeleted((DataRow)e.Row, e.Row.Table.TableName);
		}
		#endregion

		#region Hooks
		protected virtual void LoadRelatedData(DataRow dataRow)
		{
		}

		protected virtual void LoadRelatedData(DataRow dataRow, string proposedName, object proposedValue)
		{
		}

		/// <summary>Builds the DataSet when no data was loaded yet; the classes override it (e.g. with LoadSchema).</summary>
		protected virtual void LoadDefaultSchema()
		{
			if (this is IBusinessDocument)
			{
				((IBusinessDocument)this).LoadSchema();
			}
			else if (this is IBusinessService)
			{
				((IBusinessService)this).Prepare();
			}
			else if (this is IBusinessTransaction)
			{
				((IBusinessTransaction)this).Prepare();
			}
		}

		/// <summary>Before a column changes: loads the related data the column is a key of.</summary>
		protected virtual void OnDataColumnChanging(DataRow dataRow, string tableName, string columnName, object proposedValue)
		{
			if (!inDataLoad)
			{
				LoadRelatedData(dataRow, columnName, proposedValue);
			}
		}

		protected virtual void OnDataColumnChanged(DataRow dataRow, string tableName, string columnName)
		{
		}

		protected virtual void OnDataRowAdding(DataRow dataRow, string tableName)
		{
		}

		/// <summary>A new row: loads its related data.</summary>
		protected virtual void OnDataRowAdded(DataRow dataRow, string tableName)
		{
			if (!inDataLoad)
			{
				LoadRelatedData(dataRow);
			}
		}

		protected virtual void OnDataRowChanging(DataRow dataRow, string tableName)
		{
		}

		protected virtual void OnDataRowChanged(DataRow dataRow, string tableName)
		{
		}

		protected virtual void OnDataRowDeleting(DataRow dataRow, string tableName)
		{
		}

		protected virtual void OnDataRowDeleted(DataRow dataRow, string tableName)
		{
		}
		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing && dataSet != null)
			{
				DetachEventMonitors();
				dataSet.Dispose();
				dataSet = null;
			}
			base.Dispose(disposing);
		}
	}
}
