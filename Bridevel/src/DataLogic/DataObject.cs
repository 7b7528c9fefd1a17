using System;
using System.Text;
using System.Data;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Resources;
using Microsoft.Scripting.Hosting;

namespace Bridevel.DataLogic {
/// <summary>
/// <para>(INTERNAL USE ONLY) Base class for data objects: creates queries and updaters,
/// loads related data and raises the data object events.</para>
/// </summary>
[SeldaDexAttribute(false), EditorBrowsable(EditorBrowsableState.Never), DebuggerStepThrough, Customizable(true)]
public class DataObject : IDataObjectEvents {

	/// <summary>
	/// Queries and updaters made by NewQuery and NewUpdater are added here and disposed together by
	/// Cleanup.
	/// </summary>
	protected System.Collections.ArrayList disposables = new ArrayList();

	public static object Create(string className)
	{
		return Bridevel.Data.Dbms.CreateObject(className, null);
	}

	public static object Create(string className, string libraryName)
	{
		return Bridevel.Data.Dbms.CreateObject(className, libraryName, null);
	}

	public static object Create(Type type)
	{
		// The library name is the assembly's full name cut at the first comma. For example "Lib,
		// Version=..., Culture=..." gives "Lib".
		return Bridevel.Data.Dbms.CreateObject(type.FullName, type.Assembly.FullName.Substring(0, type.Assembly.FullName.IndexOf(",")), null);
	}

	/// <summary>
	/// Disposes the queries and updaters created by this object and clears the list.
	/// </summary>
	protected virtual void Cleanup()
	{
		// Null entries are skipped. The list is cleared afterwards, so calling Cleanup a second
		// time does nothing.
		foreach (IDisposable disposable in disposables) {
			if (disposable != null)
				disposable.Dispose();
		}
		disposables.Clear();
	}

	protected virtual int CompareDataspaceVersions(string version1, string version2)
	{
		return Bridevel.Data.Dbms.CompareDataspaceVersions(version1, version2);
	}

	protected string dataspaceName;

	public string DataspaceName
	{
		get
		{
			return dataspaceName;
		}
	}

		public string MinimumDataspaceVersion {
			get {
				return minimumDataspaceVersion;
			}
			set {
				int result = CompareDataspaceVersions (value, "0.0.0");
				minimumDataspaceVersion = value;
			}
		}

		protected string minimumDataspaceVersion;

		public TableDefinition TableDefinition
		{
			get
			{
				return tableDefinition;
			}
		}

		protected TableDefinition tableDefinition;

		public string DatabaseInstanceName
		{
			get
			{
				return databaseInstanceName;
			}
		}

		protected string databaseInstanceName;

		/// <summary>
		/// number of levels of data to save, execute, or import per call to SaveData (0 = unlimited)
		/// </summary>
		public int InputLevelCount {
			get {
				return inputLevelCount;
			}
			set {
				// A DataDocument may not change the level count. Setting it there throws
				// InputLevelCountIllegalUse.
				if (this is DataDocument) {
					throw new Bridevel.Data.DataManagerException ("InputLevelCountIllegalUse");
				}
				inputLevelCount = value;
			}
		}

		private int inputLevelCount;

		/// <summary>
		/// whether foreign keys are checked on delete
		/// </summary>
		public bool CheckForeignKeysOnDelete {
			get {
				return checkForeignKeysOnDelete;
			}
			set {
				checkForeignKeysOnDelete = value;
			}
		}

		private bool checkForeignKeysOnDelete = true;

	public Bridevel.Data.Query NewQuery()
	{
		Bridevel.Data.Query query = Bridevel.Data.Dbms.Query(databaseInstanceName);
		disposables.Add(query);
		return query;
	}

	public Bridevel.Data.Updater NewUpdater(string tableName)
	{
		Bridevel.Data.Updater updater = Bridevel.Data.Dbms.Updater(databaseInstanceName,dataspaceName, tableName);
		disposables.Add(updater);
		return updater;
	}

	public Bridevel.Data.Updater NewUpdater()
	{
		Bridevel.Data.Updater updater = Bridevel.Data.Dbms.Updater(databaseInstanceName);
		disposables.Add(updater);
		return updater;
	}

	public Bridevel.Data.Updater NewUpdater(string dataspaceName, string tableName)
	{
		Bridevel.Data.Updater updater = Bridevel.Data.Dbms.Updater(databaseInstanceName, dataspaceName, tableName);
		disposables.Add(updater);
		return updater;
	}

	/// <summary>
	/// Queries the related data for the specified tableName, sqlCommand, additionalWhereClause and parameters.
	/// </summary>
	/// <returns>
	/// 	the base implementation returns null
	/// </returns>
	public virtual object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters) {
		return null;
	}

	/// <summary>
	/// Loads the related data for a relationship(s) that exist in the specified DataRow.
	/// </summary>
	public virtual void LoadRelatedData(Bridevel.Data.DataRow dataRow) {
		// A deleted row is not looked up.
		if (dataRow.RowState == DataRowState.Deleted) {
			return;
		}

		Bridevel.Data.Query query = NewQuery();
		StringBuilder stringBuilder = new StringBuilder();

		string tableName = dataRow.Table.TableName;
		try {
			// The relations scanned are those whose ParentTableName is this row's table. For each
			// one, the key and data columns are looked up in the related table, and the results
			// are copied into this row under alias columns.
			foreach (Bridevel.Data.ForeignDataRelation relation in ((Bridevel.Data.DataSet)dataRow.Table.DataSet).ForeignDataRelations) {
				if (relation.ParentTableName != tableName) {
					continue;
				}
				stringBuilder.Length = 0;
				stringBuilder.Append("select ");

				int i;
				int n = 0;
				// The select list holds the key columns followed by the data columns. The counter
				// n places the commas between them. The key columns are also read back further
				// down.
				for (i = 0; i < relation.KeyColumnNames.Length; i++) {
					if (n > 0) {
						stringBuilder.Append(",");
					}
					stringBuilder.Append(relation.KeyColumnNames[i]);
					n++;
				}
				for (i = 0; i < relation.DataColumnNames.Length; i++) {
					if (n > 0) {
						stringBuilder.Append(",");
					}
					stringBuilder.Append(relation.DataColumnNames[i]);
					n++;
				}

				stringBuilder.Append(" from " + relation.DataspaceName + "." + relation.TableName + " where ");
				for (i = 0; i < relation.KeyColumnNames.Length; i++) {
					if (i > 0) {
						stringBuilder.Append(" and ");
					}
					// There is one "?" placeholder per key column, in order. Parameter i below
					// fills placeholder i, so ParentColumnNames must line up with KeyColumnNames
					// by position.
					stringBuilder.Append(relation.KeyColumnNames[i] + " = ?");
				}

				query.Prepare(stringBuilder.ToString());

				// if one of the parent value to lookup is empty then don't perform the lookup operation

				bool tryLookup = true;
				bool emptyValueFound = false;
				for (i = 0; i < relation.ParentColumnNames.Length; i++) {
					object columnValue = DBNull.Value;

					// A parent column entry may list other column names separated by ';'. The
					// first name that returns a non-DBNull value is used. For example
					// "ShipTo;BillTo" falls back to BillTo when ShipTo is null.
					String[] possibleParentColumnNames = relation.ParentColumnNames[i].Split(';');

					foreach (String possibleParentColumnName in possibleParentColumnNames) {
						columnValue = Bridevel.DataLogic.TableDefinition.GetRelatedColumnValue(dataRow, possibleParentColumnName.Trim());
						if (columnValue != DBNull.Value) {
							break;
						}
					}

					// A null or empty parent value skips the query for this relation. The alias
					// columns are then set to DBNull instead of being looked up with a blank key.
					if (Bridevel.Data.DataRow.ConvertToString(columnValue).Length == 0) {
						emptyValueFound = true;
						break;
					}
					query.Parameters[i] = columnValue;
				}


				if (!emptyValueFound) {
					query.Execute();
					tryLookup = query.Read();
				} else { 
					tryLookup = false;
				}

				for (i = 0; i < relation.KeyColumnNames.Length; i++) {
					string columnName = relation.KeyColumnNames[i];
					string columnAlias = relation.RelationshipName + ":" + columnName;
					// Each column is written to the alias "RelationshipName:ColumnName" in this
					// row. If no row matched, or the lookup was skipped, the alias is cleared to
					// DBNull so an old value is not left behind.
					dataRow[columnAlias] = tryLookup ? query[columnName] : Convert.DBNull;
				}

				for (i = 0; i < relation.DataColumnNames.Length; i++) {
					string columnName = relation.DataColumnNames[i];
					string columnAlias = relation.RelationshipName + ":" + columnName;
					dataRow[columnAlias] = tryLookup ? query[columnName] : Convert.DBNull;
				}

				// The reader is opened only when the query ran, so it is closed only in that case.
				if (!emptyValueFound) {
					query.CloseReader();
				}
			}
		}
		finally {
			// This query is disposed here, but NewQuery also keeps it in 'disposables', so Cleanup
			// will call Dispose on it again.
			query.Dispose();
		}
	}

	// IDataObjectEvents ===================================================

	private event System.EventHandler BeforeAll;

	private event System.EventHandler AfterAll;

	private event DataObjectEventHandler BeforeLoadSchema;

	private event DataObjectEventHandler AfterLoadSchema;

	private event DataObjectEventHandler BeforeLoad;

	private event DataObjectEventHandler AfterLoad;

	private event DataObjectEventHandler BeforeFind;

	private event DataObjectEventHandler AfterFind;

	private event DataObjectEventHandler BeforePrepare;

	private event DataObjectEventHandler AfterPrepare;

	private event DataObjectEventHandler BeforeSave;

	private event DataObjectEventHandler AfterSave;

	private event DataObjectRowEventHandler BeforeAutoNumberRow;

	private event DataObjectRowEventHandler SaveRow;

	private event DataObjectEventHandler BeforeExecute;

	private event DataObjectEventHandler AfterExecute;

	private event DataObjectRowEventHandler ExecuteRow;

	private event DataObjectEventHandler BeforeImport;

	private event DataObjectEventHandler AfterImport;

	private event DataObjectRowEventHandler ImportRow;

	private event DataObjectEventHandler BeforeExport;

	private event DataObjectEventHandler AfterExport;

	/// <summary>
	/// A event will occurs before all the events
	/// </summary>
   event System.EventHandler IDataObjectEvents.BeforeAll
    {
        add { BeforeAll += value; } 
        remove { BeforeAll -= value; }      
    }

	/// <summary>
	/// A event will occurs after all the events
	/// </summary>
    event System.EventHandler IDataObjectEvents.AfterAll
    {
        add { AfterAll += value; } 
        remove { AfterAll -= value; }      
    }

	/// <summary>
	/// A event will occurs befor the input dataset is loaded using value of LoadSchema method.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.BeforeLoadSchema
    {
        add { BeforeLoadSchema += value; } 
        remove { BeforeLoadSchema -= value; }      
    }

	/// <summary>
	/// A event will occurs after the input dataset is loaded using value of LoadSchema method.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.AfterLoadSchema
    {
        add { AfterLoadSchema += value; } 
        remove { AfterLoadSchema -= value; }      
    }

	/// <summary>
	/// A event will occurs befor the input dataset is loaded using value of Load method.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.BeforeLoad
    {
        add { BeforeLoad += value; } 
        remove { BeforeLoad -= value; }      
    }

	/// <summary>
	/// A event will occurs after the input dataset is loaded using value of Load method.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.AfterLoad
    {
        add { AfterLoad += value; } 
        remove { AfterLoad -= value; }      
    }

	/// <summary>
	/// A event will occurs befor the input dataset is loaded using value of Find method.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.BeforeFind
    {
        add { BeforeFind += value; } 
        remove { BeforeFind -= value; }      
    }

	/// <summary>
	/// A event will occurs after input dataset is loaded using value of Find method.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.AfterFind
    {
        add { AfterFind += value; } 
        remove { AfterFind -= value; }      
    }

	/// <summary>
	/// A event will occurs before input dataset is modified for Save/Execute/Import methods.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.BeforePrepare
    {
        add { BeforePrepare += value; } 
        remove { BeforePrepare -= value; }      
    }

	/// <summary>
	/// A event will occurs after input dataset has been modified Save/Execute/Import methods.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.AfterPrepare
    {
        add { AfterPrepare += value; } 
        remove { AfterPrepare -= value; }      
    }

	/// <summary>
	/// A event will occurs before input dataset is saved in call for value of SaveData method.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.BeforeSave
    {
        add { BeforeSave += value; } 
        remove { BeforeSave -= value; }      
    }

	/// <summary>
	/// A event will occurs after input dataset is saved in call for value of SaveData method.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.AfterSave
    {
        add { AfterSave += value; } 
        remove { AfterSave -= value; }      
    }

	/// <summary>
	/// A event will occurs before the value of autonumber field is generated for a row that
	/// is being inserted.
	/// </summary>
    event DataObjectRowEventHandler IDataObjectEvents.BeforeAutoNumberRow
    {
        add { BeforeAutoNumberRow += value; } 
        remove { BeforeAutoNumberRow -= value; }      
    }

	/// <summary>
	/// A event will occurs when a row is being inserted or updated
	/// </summary>
    event DataObjectRowEventHandler IDataObjectEvents.SaveRow
    {
        add { SaveRow += value; } 
        remove { SaveRow -= value; }      
    }

	/// <summary>
	/// A event will occurs before input dataset is processed in call for value of ExecuteData method.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.BeforeExecute
    {
        add { BeforeExecute += value; } 
        remove { BeforeExecute -= value; }      
    }

	/// <summary>
	/// A event will occurs after input dataset is processed in call for value of Execute method.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.AfterExecute
    {
        add { AfterExecute += value; } 
        remove { AfterExecute -= value; }      
    }
 
	/// <summary>
	/// A event will occurs when a row is being processed during Execute
	/// </summary>
    event DataObjectRowEventHandler IDataObjectEvents.ExecuteRow
    {
        add { ExecuteRow += value; } 
        remove { ExecuteRow -= value; }      
    }

	/// <summary>
	/// A event will occurs before input dataset is processed in call for value of Import method.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.BeforeImport
    {
        add { BeforeImport += value; } 
        remove { BeforeImport -= value; }      
    }

	/// <summary>
	/// A event will occurs after input dataset is processed in call for value of Import method.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.AfterImport
    {
        add { AfterImport += value; } 
        remove { AfterImport -= value; }      
    }

	/// <summary>
	/// A event will occurs when a row is being processed during Import
	/// </summary>
    event DataObjectRowEventHandler IDataObjectEvents.ImportRow
    {
        add { ImportRow += value; } 
        remove { ImportRow -= value; }      
    }

	/// <summary>
	/// A event will occurs before the data set is exported.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.BeforeExport
    {
        add { BeforeExport += value; } 
        remove { BeforeExport -= value; }      
    }

	/// <summary>
	/// A event will occurs after the data set is exported.
	/// </summary>
    event DataObjectEventHandler IDataObjectEvents.AfterExport
    {
        add { AfterExport += value; } 
        remove { AfterExport -= value; }      
    }

	/// <summary>
	/// This method is called before all other events
	/// </summary>
	protected virtual void OnBeforeAll()
    {	
    }

	/// <summary>
	/// This method is called after all other events
	/// </summary>
	protected virtual void OnAfterAll()
    {	
    }

	/// <summary>
	/// This method is called after all the data is saved successfully in the dataspace
	/// </summary>
	protected virtual void OnAfterSaveCommitted(Bridevel.Data.DataSet dataSet)
	{
	}

	/// <summary>
	/// This method is called before the data set is loaded based on the data set schema
	/// </summary>
	protected virtual void OnBeforeLoadSchema(Bridevel.Data.DataSet dataSet)
	{
	}

	/// <summary>
	/// This method is called after the data set is loaded based on the data set schema
	/// </summary>
	protected virtual void OnAfterLoadSchema(Bridevel.Data.DataSet dataSet)
	{
	}

	/// <summary>
	/// This method is called before the data set is loaded based on the specified key values
	/// </summary>
	protected virtual void OnBeforeLoad(Bridevel.Data.DataSet dataSet, object[] keyValues)
	{
	}

	/// <summary>
	/// This method is called after the data set is loaded based on the specified key values
	/// </summary>
	protected virtual void OnAfterLoad(Bridevel.Data.DataSet dataSet, object[] keyValues)
	{
	}

	/// <summary>
	/// This method is called before the data set is loaded based on the where clause 
	/// </summary>
	protected virtual void OnBeforeFind(Bridevel.Data.DataSet dataSet, object[] keyValues)
	{
	}

	/// <summary>
	/// This method is called after the data set is loaded based on the where clause 
	/// </summary>
	protected virtual void OnAfterFind(Bridevel.Data.DataSet dataSet, object[] keyValues)
	{
	}

	/// <summary>
	/// This method is called before the data set is prepare using Save/Execute/Import 
	/// method 
	/// </summary>
	protected virtual void OnBeforePrepare(Bridevel.Data.DataSet dataSet)
	{
	}

	/// <summary>
	/// This method is called after the data set is prepare using Save/Execute/Import 
	/// method 
	/// </summary>
	protected virtual void OnAfterPrepare(Bridevel.Data.DataSet dataSet)
	{
	}

	/// <summary>
	/// This method is called before the data set is saved 
	/// </summary>
	protected virtual void OnBeforeSave(Bridevel.Data.DataSet dataSet)
	{
	}

        /// <summary>
        /// this method is called before the autonumber value of a row being inserted is generated
        /// </summary>
        protected virtual void OnBeforeAutoNumberRow(string tableName, Bridevel.Data.DataRow dataRow)
        {
        }

	/// <summary>
	/// this method is called when a row is being updated or inserted
	/// </summary>
	protected virtual void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
	{
	}

	/// <summary>
	/// This method is called after the data set is saved 
	/// </summary>
	protected virtual void OnAfterSave(Bridevel.Data.DataSet dataSet)
	{
	}

	/// <summary>
	/// This method is called before the data set is executed 
	/// </summary>
	protected virtual void OnBeforeExecute(Bridevel.Data.DataSet dataSet)
	{
	}

	/// <summary>
	/// this method is called when a row is being executed
	/// </summary>
	protected virtual void OnExecuteRow(string tableName, Bridevel.Data.DataRow dataRow)
	{
	}

	/// <summary>
	/// This method is called after the data set is executed 
	/// </summary>
	protected virtual void OnAfterExecute(Bridevel.Data.DataSet dataSet)
	{
	}

	/// <summary>
	/// This method is called before the data DataSet is imported
	/// </summary>
	protected virtual void OnBeforeImport(Bridevel.Data.DataSet dataSet, object[] keyValues)
	{
	}

	/// <summary>
	/// this method is called when a row is being imported
	/// </summary>
	protected virtual void OnImportRow(string tableName, Bridevel.Data.DataRow dataRow)
	{
	}

	/// <summary>
	/// This method is called after the data set is imported
	/// </summary>
	protected virtual void OnAfterImport(Bridevel.Data.DataSet dataSet, object[] keyValues)
	{
	}

	/// <summary>
	/// This method is called before the data set is exported
	/// </summary>
	protected virtual void OnBeforeExport(Bridevel.Data.DataSet dataSet)
	{
	}

	/// <summary>
	/// This method is called after the data set is exported
	/// </summary>
	protected virtual void OnAfterExport(Bridevel.Data.DataSet dataSet)
	{
	}
	
	/// <summary>
	/// This method is called after the data set is cleared during import
	/// </summary>
	protected virtual void OnAfterImportDataSetClear(Bridevel.Data.DataSet importedDataSet, Bridevel.Data.DataSet currentDataSet)
	{
	}
	
	internal void NotifyBeforeAll()
	{
	    // The Notify methods raise an event only when it has at least one handler. The events are
	    // private and are reached only through the explicit IDataObjectEvents accessors above.
	    if (BeforeAll!=null)
		    BeforeAll(this, EventArgs.Empty);
	}

	internal void NotifyAfterAll()
	{
	    if (AfterAll != null)
		    AfterAll(this, EventArgs.Empty);
	}

	internal void NotifyBeforeLoadSchema(DataObjectEventArgs e)
	{
	    if (BeforeLoadSchema != null)
		    BeforeLoadSchema(this, e);
	}

	internal void NotifyAfterLoadSchema(DataObjectEventArgs e)
	{
	    if (AfterLoadSchema != null)
		    AfterLoadSchema(this, e);
	}

	internal void NotifyBeforeLoad(DataObjectEventArgs e)
	{
	    if (BeforeLoad!=null)
		    BeforeLoad(this, e);
	}

	internal void NotifyAfterLoad(DataObjectEventArgs e)
	{
	    if (AfterLoad != null)
		    AfterLoad(this, e);
	}

	internal void NotifyBeforeFind(DataObjectEventArgs e)
	{
	    if (BeforeFind != null)
		    BeforeFind(this, e);
	}

	internal void NotifyAfterFind(DataObjectEventArgs e)
	{
	    if (AfterFind != null)
		    AfterFind(this, e);
	}

	internal void NotifyBeforePrepare(DataObjectEventArgs e)
	{
	    if (BeforePrepare != null)
		    BeforePrepare(this, e);
	}

	internal void NotifyAfterPrepare(DataObjectEventArgs e)
	{
	    if (AfterPrepare != null)
		    AfterPrepare(this, e);
	}

	internal void NotifyBeforeSave(DataObjectEventArgs e)
	{

	    if (BeforeSave != null)
		    BeforeSave(this, e);
	}

	internal void NotifyAfterSave(DataObjectEventArgs e)
	{
	    if (AfterSave != null)
		    AfterSave(this, e);
	}

	internal void NotifySaveRow(DataObjectRowEventArgs e)
	{
	    if (SaveRow != null)
		    SaveRow(this, e);
	}
	
        internal void NotifyBeforeAutoNumberRow(DataObjectRowEventArgs e)
        {
            if (BeforeAutoNumberRow != null)
                BeforeAutoNumberRow(this, e);
        }

	internal void NotifyBeforeExecute(DataObjectEventArgs e)
	{
	    if (BeforeExecute != null)
		    BeforeExecute(this, e);
	}

	internal void NotifyAfterExecute(DataObjectEventArgs e)
	{
	    if (AfterExecute != null)
		    AfterExecute(this, e);
	}

	internal void NotifyExecuteRow(DataObjectRowEventArgs e)
	{
	    if (ExecuteRow != null)
		    ExecuteRow(this, e);
	}

	internal void NotifyBeforeImport(DataObjectEventArgs e)
	{
	    if (BeforeImport != null)
		    BeforeImport(this, e);
	}

	internal void NotifyAfterImport(DataObjectEventArgs e)
	{
	    if (AfterImport != null)
		    AfterImport(this, e);
	}

	internal void NotifyImportRow(DataObjectRowEventArgs e)
	{
	    if (ImportRow != null)
		    ImportRow(this, e);
	}

	internal void NotifyBeforeExport(DataObjectEventArgs e)
	{
	    if (BeforeExport != null)
		    BeforeExport(this, e);
	}

	internal void NotifyAfterExport(DataObjectEventArgs e)
	{
	    if (AfterExport != null)
		    AfterExport(this, e);
	}

	protected void CallOnSaveRow(int level, Bridevel.Data.DataTable dataTable, Bridevel.Data.DataRow dataRow) {
		// A level is processed only while inputLevelCount is 0 (no limit) or greater than level.
		// With inputLevelCount 2, levels 0 and 1 are visited. The same check limits the recursion
		// into child rows.
		if ((inputLevelCount == 0) || (inputLevelCount > level)) {
			OnSaveRow(dataTable.TableName, dataRow);

			foreach (System.Data.DataRelation dataRelation in dataTable.ChildRelations) {
				System.Data.DataTable childTable = (Bridevel.Data.DataTable) dataRelation.ChildTable;
				System.Data.DataRow[] childRows = dataRow.GetChildRows(dataRelation);
				foreach (Bridevel.Data.DataRow childRow in childRows) {
					// Child rows are read into an array before the recursion, so rows that an
					// earlier handler deleted are still in that array and are skipped here.
					if (!childRow.IsDeleted)        // related child row may have been deleted during CallOnSaveRow call
					  CallOnSaveRow(level + 1, (Bridevel.Data.DataTable) childTable, childRow);
				}

			}
		}
	}

	protected void CallOnSaveRow(int level, Bridevel.Data.DataTable dataTable, Bridevel.Data.DataRow dataRow, string scriptValue) {
		// A null or empty script means there is nothing to run, so child rows are not visited
		// either.
		if (scriptValue == null) {
			return;
		}
		if (scriptValue.Length == 0) {
			return;
		}

		if ((inputLevelCount == 0) || (inputLevelCount > level)) {
			// Each row gets its own engine, compiled script, scope, query and updater. The query
			// and updater stay in 'disposables' until Cleanup runs.
			ScriptEngine engine = Bridevel.Data.Dbms.InitializeScriptEngine();
			ScriptSource source = engine.CreateScriptSourceFromString(scriptValue, Microsoft.Scripting.SourceCodeKind.Statements);

			Bridevel.Data.Query query = NewQuery();
			Bridevel.Data.Updater updater = NewUpdater();

			CompiledCode compiledCode = source.Compile();

			// The script can see the names TableName, DataRow, Updater and Query.
			ScriptScope scope = engine.CreateScope();
			scope.SetVariable("TableName", dataTable.TableName);
			scope.SetVariable("DataRow", dataRow);
			scope.SetVariable("Updater", updater);
			scope.SetVariable("Query", query);

			try {
				compiledCode.Execute(scope);
			}
			catch (Exception e) {
				// Any script exception is wrapped as a ScriptError. Only the message is kept, not
				// the inner exception.
				throw new Bridevel.Data.DataManagerException("ScriptError", "OnSaveRow", e.Message);
			}

			foreach (System.Data.DataRelation dataRelation in dataTable.ChildRelations) {
				System.Data.DataTable childTable = (Bridevel.Data.DataTable) dataRelation.ChildTable;
				System.Data.DataRow[] childRows = dataRow.GetChildRows(dataRelation);
				foreach (Bridevel.Data.DataRow childRow in childRows) {
					if (!childRow.IsDeleted)        // the child row may have been deleted by the script
					  CallOnSaveRow(level + 1, (Bridevel.Data.DataTable) childTable, childRow, scriptValue);
				}

			}
		}
	}

	protected void CallOnExecuteRow(int level, Bridevel.Data.DataTable dataTable, Bridevel.Data.DataRow dataRow) {
		if ((inputLevelCount == 0) || (inputLevelCount > level)) {
			OnExecuteRow(dataTable.TableName, dataRow);

			foreach (System.Data.DataRelation dataRelation in dataTable.ChildRelations) {
				System.Data.DataTable childTable = (Bridevel.Data.DataTable) dataRelation.ChildTable;
				System.Data.DataRow[] childRows = dataRow.GetChildRows(dataRelation);
				foreach (Bridevel.Data.DataRow childRow in childRows) {
					if (!childRow.IsDeleted)        // related child row may have been deleted during CallOnExecuteRow call
					  CallOnExecuteRow(level + 1, (Bridevel.Data.DataTable) childTable, childRow);
				}
			}
		}
	}

	internal void CallOnBeforeAutoNumberRow(Bridevel.Data.DataRow dataRow) {
		OnBeforeAutoNumberRow (dataRow.Table.TableName, dataRow);
	}

	/// <summary>
	/// Returns the localized string from the resources file corresponding the specified message name
	/// </summary>
	/// <example>internal use only</example>
	protected virtual string GetMessage(string messageName, params object[] args) {
		Type activeType = this.GetType ();

		string msgFromResource = GetMessageFromResource(activeType, messageName);
		// When no message is found for a type, the search moves up the base types while the base
		// class namespace starts with "Bridevel". Each type's resources are read from
		// "<namespace>.Messages" in that type's assembly.
		while (msgFromResource == null && activeType.BaseType.Namespace.StartsWith("Bridevel")) {
			activeType = activeType.BaseType;
			msgFromResource = GetMessageFromResource(activeType, messageName);
		}

		string msg = string.Empty;

		try {
			// A missing or empty message, or a format error (such as args that do not match the
			// placeholders), returns an explanatory text instead of throwing.
			if (msgFromResource == null || msgFromResource.Length == 0)
				msg = "Invalid message name passed to DataObject.GetMessage (" + messageName + ")";
			else
				msg = string.Format(msgFromResource, args);
		}
		catch {
			msg = "Problem trying to format message " + messageName;
		}
		return msg;
	}

	string GetMessageFromResource(Type type, string messageName) {
		string msgFromResource = null;
		try {
			// Any error here, such as a missing resource, is swallowed and gives null, so the
			// caller moves on to the next base type.
			ResourceManager manager = new ResourceManager(type.Namespace + ".Messages", type.Module.Assembly);         
			msgFromResource = manager.GetString(messageName);
		}
		catch {
		}
		return msgFromResource;
	}

	/// <summary>
	/// Creates an array of strings, as a convenience. This method is no longer needed in the VB.NET
	/// language since you can simply use new string() {"key1", "key2"}. Obviously, this method can still
	/// be used in other languages.
	/// </summary>
	public static string[] CreateStringArray(params string[] keys) {
		return keys;
	}

	/// <summary>
	/// Creates an array of object, as a convenience. This method is no longer needed in the VB.NET
	/// language since you can simply use new object() {"some array elements"}. Obviously, this method can still
	/// be used in other languages.
	/// </summary>
	public static object[] CreateObjectArray(params object[] values) {
		return values;
	}

	protected DataObject() {
	}
}

/// <summary>
/// Provides data for an event.
/// </summary>
/// <remarks>
/// <para>This class is used internally by the framework.</para>
/// </remarks>
/// <example>internal</example>
[EditorBrowsable(EditorBrowsableState.Never)]
public class DataObjectEventArgs {

	private Bridevel.Data.DataSet dataSet;

	public DataObjectEventArgs(Bridevel.Data.DataSet dataSet) {
		this.dataSet = dataSet;
	}

	public Bridevel.Data.DataSet DataSet {
		get {
			return dataSet;
		}
	}
}

/// <summary>
/// Provides data for an event.
/// </summary>
/// <remarks>
/// <para>This class is used internally by the framework.</para>
/// </remarks>
/// <example>internal</example>
[EditorBrowsable(EditorBrowsableState.Never)]
public class DataObjectRowEventArgs {

	private Bridevel.Data.DataRow dataRow;

	public DataObjectRowEventArgs(Bridevel.Data.DataRow dataRow) {
		this.dataRow = dataRow;
	}

	public Bridevel.Data.DataRow DataRow {
		get {
			return dataRow;
		}
	}
}

/// <summary>
/// Parses a range expression for a column into a where phrase.
/// </summary>
/// <remarks>
/// <para>This class is used internally by the framework.</para>
/// </remarks>
[EditorBrowsable(EditorBrowsableState.Never)]
public class RangeParser {

	/// <summary>
	/// Parses a range expression for one column into a where phrase. The expression is a list of
	/// values separated by commas, where "low+high" stands for a range.
	/// </summary>
	private string columnName = String.Empty;
	private string expression = String.Empty;
	private ArrayList arrayList;
	private string wherePhrase = String.Empty;

	class Lex {
		private string currentString;
		private int stringPosition;
		private char last;

		public Lex(string stringValue) {
			currentString = stringValue;
		}

		public string Next() {
			StringBuilder sb = new StringBuilder();
			char ch;
			// 'last' holds a separator that ended the previous token. The '\0' value means nothing
			// is pending, so a real NUL character in the input cannot be held back this way.
			if (last != '\0') {
				ch = last;
				last = '\0';
			}

			else {
				do {
					// Leading whitespace is skipped. Null is returned only when the input is used
					// up. The parser treats null as the end of the expression.
					if (stringPosition == currentString.Length) {
						return null;
					}
					ch = currentString[stringPosition++];
				}
				while (Char.IsWhiteSpace(ch));
			}

			for (; ; ) {
				if (ch == '\"' || ch == '\'') {
					char quote = ch;
					sb.Append (quote);
					for (; ; ) {
						if (stringPosition == currentString.Length) {
							break;
						}
						ch = currentString[stringPosition++];
						// Inside a quoted token, two quote characters in a row produce one quote
						// in the output, and the token does not end there. For example 'O''Brien'
						// gives O'Brien. A quote that is not doubled ends the token. If the input
						// ends before the closing quote, whatever has been read so far is taken as
						// the token.
						if (stringPosition < currentString.Length && ch == quote && currentString[stringPosition]==quote) {     // a doubled quote stands for one quote
						    stringPosition++;
						}
						else if (ch == quote) break;
						sb.Append ((ch));
					}
					sb.Append (quote);
					break;
				}

				else if (ch == ',' || ch == '+') {
					if (sb.Length == 0) {
						sb.Append ((ch));
						break;
					}
					else {
						last = ch;
						break;
					}
				}

				else if (Char.IsWhiteSpace(ch)) {
					break;
				}
				sb.Append((ch));
				if (stringPosition == currentString.Length) {
					break;
				}
				ch = currentString[stringPosition++];
			}

			string s = sb.ToString();
			if (s.Length > 0) {
				if (s[0] == '\'' || s[0] == '\"') {
					// This strips the surrounding quote characters that were added while reading.
					// Because of this, a quoted value can hold spaces, commas or plus signs, and
					// they are kept as data instead of acting as separators.
					s = s.Substring(1, s.Length - 2);
				}
			}
			return s;
		}
	}

	public RangeParser(string columnName, string expression) {
		this.columnName = columnName;
		this.expression = expression;
		// The expression is parsed and turned into the phrase once, here in the constructor. A
		// syntax error therefore throws at construction, and WherePhrase is fixed after that.
		this.arrayList = ParseExpression();
		this.wherePhrase = GetWherePhrase();
	}

	public string ColumnName {
		get {
			return columnName;
		}
	}

	public string Expression {
		get {
			return expression;
		}
	}

	public string WherePhrase {
		get {
			return wherePhrase;
		}
	}

	private string GetWherePhrase() {
		string s = string.Empty;
		ArrayList singleValues = new ArrayList();

		foreach (object p in this.arrayList) {
			if (p is string[]) {
				string lowerBound = ((string[])p)[0];
				string upperBound = ((string[])p)[1];
				// A pair whose two bounds are both empty adds nothing to the phrase.
				if (lowerBound.Length > 0 && upperBound.Length > 0) {
					// Each range is joined to the ones before it with "or". The whole phrase is
					// wrapped in parentheses below, so the OR-group stays together when the caller
					// joins it to other conditions with "and".
					if (s.Length > 0) {
						s += " or ";
					}
					s += this.columnName + Bridevel.Data.DataTable.FormatExpression(" between '{0}' and '{1}'", lowerBound, upperBound);
				} 
				else if (upperBound.Length > 0) {
					if (s.Length > 0) {
						s += " or ";
					}
					s += this.columnName + Bridevel.Data.DataTable.FormatExpression(" <= '{0}'", upperBound );
				} 
				else if (lowerBound.Length > 0) {
					if (s.Length > 0) {
						s += " or ";
					}
					s += this.columnName + Bridevel.Data.DataTable.FormatExpression(" >= '{0}'", lowerBound );
				}
			} 
			else {
				singleValues.Add(p);
			}
		}		

		// When there is exactly one single value, it becomes "like" if it contains the SQL
		// wildcard characters _ or %, and "=" otherwise. For example with column C, "AB%" gives C
		// like 'AB%'.
		if (s.Length > 0 && singleValues.Count > 0) {
			s += " or ";
		}
		if (singleValues.Count == 1) {
			string value = (string) singleValues[0];
			if (value.IndexOfAny(new char[] { '_', '%' }) >= 0) {
				// This line appends the like condition. When ranges and single values are mixed,
				// the " or " that joins them was added above.
				s += this.columnName + Bridevel.Data.DataTable.FormatExpression(" like '{0}'", value);
			} 
			else {
				s += this.columnName + Bridevel.Data.DataTable.FormatExpression(" = '{0}'", value);
			}
		} 
		else if (singleValues.Count > 1) {
			string valueList = string.Empty;
			foreach (string value in singleValues) {
				if (valueList.Length>0) {
					valueList += ",";
				}
				valueList += Bridevel.Data.DataTable.FormatExpression("'{0}'", value);
			}		
			s +=  this.columnName + " in (" +  valueList + ")";
		}

		// An empty expression gives an empty phrase, without parentheses. The result starts with a
		// space so it can be appended straight after other SQL.
		if (s.Length > 0) {
			s = " (" + s + ")";
		}

		return s;
	}

	private ArrayList ParseExpression() {
		ArrayList bsl = new ArrayList();
		Lex lex = new Lex(expression);
		string tok = lex.Next();
		string value = null;
		while (tok != null) {
			// An expression may not start with a separator, and two separators may not appear in a
			// row. For example ",A" or "A,,B" throws RangeParserExpressionSyntaxError.
			if (tok == "," || tok == "+") {
				throw new Bridevel.Data.DataManagerException ("RangeParserExpressionSyntaxError", expression);
			}

			value = tok;
			tok = lex.Next();
			// A value with no separator after it is added as a single value. When the lexer
			// returns null here, the loop also ends.
			if (tok == null || tok.Length == 0) {
				bsl.Add(value);

			} 
			else if (tok == ",") {
				bsl.Add(value);
				tok = lex.Next();
				value = null;

			} 
			else if (tok == "+") { 
				// "A+B" adds the pair {A, B}, which becomes a between-range. If nothing follows
				// the plus sign, the upper bound is stored as empty, so "A+" means ">= A". If the
				// expression starts with a plus sign it throws, so there is no "<= B" form through
				// this path.
				tok = lex.Next();
				bsl.Add(new string[] {value, tok ?? string.Empty});
				tok = lex.Next();
				if (tok == ",") {
					tok = lex.Next();
				}
			}
		}
		return bsl;
	}

}

} // namespace
