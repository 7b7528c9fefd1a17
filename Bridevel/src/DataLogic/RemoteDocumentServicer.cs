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


		private IDataDocument obj;
		
		public RemoteDocumentServicer() {
		}
		
		
		public DataSet Browse(string databaseInstanceName, 
										string columnNames, 
										string searchCondition, 
										string sortColumns, 
										int startRecord, 
										int maxRecords) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.obj.Browse(arguments[1] + ";" + arguments[0], 
										columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}		
		
		public DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.obj.LoadSchema(arguments[1] + ";" + arguments[0], additionalRelatedColumns);
		}
		
		public DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.obj.Load(arguments[1] + ";" + arguments[0], additionalRelatedColumns, keyValues);
		}
		
		public DataSet Load(Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.obj.Load(stream, arguments[1] + ";" + arguments[0], additionalRelatedColumns, keyValues);
		}
		
		public DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.obj.LoadByIdentity(arguments[1] + ";" + arguments[0], additionalRelatedColumns, recordIdentity);
		}
	
		public DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.obj.Find(arguments[1] + ";" + arguments[0], additionalRelatedColumns, keyValues);
		}

		public bool Exists(string databaseInstanceName, params object[] keyValues) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.obj.Exists(arguments[1] + ";" + arguments[0], keyValues);
		}
			
		public void Save(string databaseInstanceName, Stream stream, DataSet dataSet) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			this.obj.Save(arguments[1] + ";" + arguments[0], stream, dataSet);
		}
		
		public DataSet Save(string databaseInstanceName, DataSet inputDataSet) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.obj.Save(arguments[1] + ";" + arguments[0], inputDataSet);
		}
		
		public object[] QueryRelatedData(
						string databaseInstanceName, 
						string tableName, 
						string sqlCommand, 
						string additionalWhereClause, 
						object[] parameters) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.obj.QueryRelatedData(arguments[1] + ";" + arguments[0], tableName, sqlCommand, additionalWhereClause, parameters);
		}
		
		public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.obj.QueryData(arguments[1] + ";" + arguments[0], tableName, sqlCommand, parameters, dataSet);
		}
		
		public string LoadWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			return this.obj.LoadWorkflow(arguments[1] + ";" + arguments[0], className, workflowName, dataIdentity);
		}
		
		public void SaveWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity, 
																	string workflowData, bool active) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			this.obj.SaveWorkflow(arguments[1] + ";" + arguments[0], className, workflowName, dataIdentity, workflowData, active);
		}		
		
		/// <summary>
		/// This method sends the BOD with the contents of the DataSet specified to the ESB.
		/// This method must be called within the transaction (Save) which updates the 
		/// data in the DataSet.  This method spans multiple transactions.
		/// </summary>
		public void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes) {
			string[] arguments = databaseInstanceName.Split('\t');
			this.PreInitialize(arguments[0], arguments[1]);
			this.obj = (IDataDocument)DataObject.Create(arguments[2], arguments[3]);
			
			this.obj.SaveBod(arguments[1] + ";" + arguments[0], dataSet, bodAttributes);
		}
	}
}
