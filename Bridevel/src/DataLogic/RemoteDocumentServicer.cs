/*
 * Serves document operations to remote callers. Each call forwards to a data object created fresh
 * for that call. The databaseInstanceName parameter carries a tab-separated string, not a plain
 * name. Parts 0 and 1 go to the inherited PreInitialize. Parts 2 and 3 go to DataObject.Create.
 * The connection name passed on is part 1, a semicolon, then part 0. For example, "a\tb\tc\td"
 * gives PreInitialize("a","b"), Create("c","d") and the name "b;a".
 */
using System;
using System.IO;
using System.Resources;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// This class provides the same behaviors as the DataManagerDocument class.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public sealed class RemoteDocumentServicer : RemoteServicer, IDataDocument {


		/// <summary>
		/// Replaced on every call, so it only holds the object created by the most recent request.
		/// </summary>
		private IDataDocument dataObject;
		
		public RemoteDocumentServicer() {
		}
		
		
		public DataSet Browse(string databaseInstanceName, 
										string columnNames, 
										string searchCondition, 
										string sortColumns, 
										int startRecord, 
										int maxRecords) {
			// Fewer than four tab-separated parts makes the indexing below throw
			// IndexOutOfRangeException, and any parts after the fourth are ignored. The same
			// split, set-up and forwarding pattern repeats in every method of this class.
			string[] arguments = databaseInstanceName.Split('\t');
			// PreInitialize runs before the data object is created, so that object is built after
			// the servicer's set-up.
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			// The two leading parts are joined in reverse order here, so the result does not match
			// the order of the incoming string.
			return this.dataObject.Browse(arguments[1] + ";" + arguments[0], 
										columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}		
		
		public DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.dataObject.LoadSchema(arguments[1] + ";" + arguments[0], additionalRelatedColumns);
		}
		
		public DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.dataObject.Load(arguments[1] + ";" + arguments[0], additionalRelatedColumns, keyValues);
		}
		
		/// <summary>
		/// The stream comes first in this overload and is passed through untouched.
		/// </summary>
		public DataSet Load(Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.dataObject.Load(stream, arguments[1] + ";" + arguments[0], additionalRelatedColumns, keyValues);
		}
		
		public DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.dataObject.LoadByIdentity(arguments[1] + ";" + arguments[0], additionalRelatedColumns, recordIdentity);
		}
	
		public DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.dataObject.Find(arguments[1] + ";" + arguments[0], additionalRelatedColumns, keyValues);
		}

		/// <summary>
		/// Returns the data object's answer directly, with no extra lookup here.
		/// </summary>
		public bool Exists(string databaseInstanceName, params object[] keyValues) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.dataObject.Exists(arguments[1] + ";" + arguments[0], keyValues);
		}
			
		/// <summary>
		/// This Save overload writes to the given stream and returns nothing, unlike the
		/// DataSet-returning overload below it.
		/// </summary>
		public void Save(string databaseInstanceName, Stream stream, DataSet dataSet) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			this.dataObject.Save(arguments[1] + ";" + arguments[0], stream, dataSet);
		}
		
		public DataSet Save(string databaseInstanceName, DataSet inputDataSet) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.dataObject.Save(arguments[1] + ";" + arguments[0], inputDataSet);
		}
		
		/// <summary>
		/// The table name, SQL text, extra where clause and parameters are passed through
		/// unchanged. Any handling of them happens in the data object.
		/// </summary>
		public object[] QueryRelatedData(
						string databaseInstanceName, 
						string tableName, 
						string sqlCommand, 
						string additionalWhereClause, 
						object[] parameters) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.dataObject.QueryRelatedData(arguments[1] + ";" + arguments[0], tableName, sqlCommand, additionalWhereClause, parameters);
		}
		
		public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.dataObject.QueryData(arguments[1] + ";" + arguments[0], tableName, sqlCommand, parameters, dataSet);
		}
		
		/// <summary>
		/// Workflow text is returned and accepted as plain strings keyed by class name, workflow
		/// name and data identity.
		/// </summary>
		public string LoadWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.dataObject.LoadWorkflow(arguments[1] + ";" + arguments[0], className, workflowName, dataIdentity);
		}
		
		public void SaveWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity, 
																	string workflowData, bool active) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			this.dataObject.SaveWorkflow(arguments[1] + ";" + arguments[0], className, workflowName, dataIdentity, workflowData, active);
		}		
		
		/// <summary>
		/// This method sends the BOD with the contents of the DataSet specified to the ESB.
		/// This method must be called within the transaction (Save) which updates the 
		/// data in the DataSet.  This method spans multiple transactions.
		/// </summary>
		public void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.dataObject = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			// The attribute array is passed through unchanged along with the data set.
			this.dataObject.SaveBod(arguments[1] + ";" + arguments[0], dataSet, bodAttributes);
		}
	}
}
