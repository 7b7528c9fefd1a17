/*
 * Exposes document, workflow and chunked large-data operations to remote clients. Each method
 * unpacks a tab-separated instance string, checks that the database is open, creates the target
 * data object and forwards the call to it. Every method runs the same three steps in the same
 * order. It splits databaseInstanceName on tabs, calls PreInitialize with fields 0 and 1, then
 * builds the object from fields 2 and 3 through DataObject.Create. The instance name it forwards
 * is rebuilt as field 1, a semicolon, then field 0, so the callee sees those two fields in swapped
 * order.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using System.EnterpriseServices;
using System.ComponentModel;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// Provides Access to Document Objects from Remote Clients
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public sealed class RemoteLargeDataServicer : RemoteServicer, IDataDocument, IDataLargeDataService
	{
		/// <summary>
		/// Holds the object created by the most recent call. Every method reassigns it before use,
		/// so no value from one call is used by the next.
		/// </summary>
		private IDataDocument dataObject;

		public RemoteLargeDataServicer()
		{
		}

		/// <summary>
		/// Expects at least four tab-separated fields. For "a\tb\tc\td" this calls
		/// PreInitialize("a", "b"), creates the object from "c" and "d", and forwards "b;a" with
		/// the paging and filter arguments unchanged.
		/// </summary>
		public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			// With fewer than four fields, the indexing below throws IndexOutOfRangeException, and
			// fields after the fourth are ignored. A null argument throws NullReferenceException
			// here.
			string[] instanceArray = databaseInstanceName.Split('\t');
			// PreInitialize passes fields 0 and 1 to RemoteDbms.CheckDatabaseOpen. Because this
			// runs first, a failed check throws before any data object is created.
			PreInitialize(instanceArray[0], instanceArray[1]);
			// The cast throws InvalidCastException if the created object does not implement
			// IDataDocument.
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			// Field 1 goes first in the forwarded name, so "a\tb\tc\td" is passed on as "b;a".
			return dataObject.Browse(instanceArray[1] + ";" + instanceArray[0], columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		/// <summary>
		/// Same unpack, check, create and forward sequence as Browse; the related-column array is
		/// passed through as given.
		/// </summary>
		public DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.LoadSchema(instanceArray[1] + ";" + instanceArray[0], additionalRelatedColumns);
		}

		/// <summary>
		/// Same sequence as Browse; the params key values reach the created object in the order the
		/// caller supplied them.
		/// </summary>
		public DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.Load(instanceArray[1] + ";" + instanceArray[0], additionalRelatedColumns, keyValues);
		}

		/// <summary>
		/// Same sequence as Browse; this method neither reads nor positions the stream and hands it
		/// to the created object as received.
		/// </summary>
		public DataSet Load(Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.Load(stream, instanceArray[1] + ";" + instanceArray[0], additionalRelatedColumns, keyValues);
		}

		/// <summary>
		/// Same sequence as Browse, forwarding the record identity string unchanged.
		/// </summary>
		public DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.LoadByIdentity(instanceArray[1] + ";" + instanceArray[0], additionalRelatedColumns, recordIdentity);
		}

		/// <summary>
		/// Same sequence as Browse; the key values pass through unchanged to the created object's
		/// Find.
		/// </summary>
		public DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.Find(instanceArray[1] + ";" + instanceArray[0], additionalRelatedColumns, keyValues);
		}

		/// <summary>
		/// Same sequence as Browse; the boolean comes straight from the created object.
		/// </summary>
		public bool Exists(string databaseInstanceName, params object[] keyValues)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.Exists(instanceArray[1] + ";" + instanceArray[0], keyValues);
		}

		/// <summary>
		/// Same sequence as Browse; returns whatever DataSet the created object's Save returns.
		/// </summary>
		public DataSet Save(string databaseInstanceName, DataSet inputDataSet)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.Save(instanceArray[1] + ";" + instanceArray[0], inputDataSet);
		}

		/// <summary>
		/// Stream overload of Save with the same sequence; nothing is returned, so failures show
		/// only as exceptions.
		/// </summary>
		public void Save(string databaseInstanceName, Stream stream, DataSet dataSet)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			dataObject.Save(instanceArray[1] + ";" + instanceArray[0], stream, dataSet);
		}

		/// <summary>
		/// Same sequence as Browse; the SQL text, extra where clause and parameters are forwarded
		/// without inspection.
		/// </summary>
		public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.QueryRelatedData(instanceArray[1] + ";" + instanceArray[0], tableName, sqlCommand, additionalWhereClause, parameters);
		}

		/// <summary>
		/// Same sequence as Browse; the supplied DataSet is passed on and the created object's
		/// result is returned.
		/// </summary>
		public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.QueryData(instanceArray[1] + ";" + instanceArray[0], tableName, sqlCommand, parameters, dataSet);
		}

		/// <summary>
		/// Same sequence as Browse; returns the workflow data string produced by the created
		/// object.
		/// </summary>
		public string LoadWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.LoadWorkflow(instanceArray[1] + ";" + instanceArray[0], className, workflowName, dataIdentity);
		}

		/// <summary>
		/// Same sequence as Browse; the active flag and workflow data are forwarded as given.
		/// </summary>
		public void SaveWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity, string workflowData, bool active)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			dataObject.SaveWorkflow(instanceArray[1] + ";" + instanceArray[0], className, workflowName, dataIdentity, workflowData, active);
		}

		/// <summary>
		/// The large-data calls use the same object created as IDataDocument. The cast to
		/// IDataLargeDataService below throws InvalidCastException unless that object implements
		/// both interfaces.
		/// </summary>
		public int GetDataSize(string databaseInstanceName, string documentID, string revID)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			// Second cast is needed because the field is typed as IDataDocument, which does not
			// declare GetDataSize.
			return ((IDataLargeDataService)dataObject).GetDataSize(instanceArray[1] + ";" + instanceArray[0], documentID, revID);
		}

		/// <summary>
		/// Same sequence as GetDataSize, including the second cast; seqNo selects which chunk the
		/// created object reads.
		/// </summary>
		public byte[] ReadChunk(string databaseInstanceName, string documentID, string revID, int seqNo)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			return ((IDataLargeDataService)dataObject).ReadChunk(instanceArray[1] + ";" + instanceArray[0], documentID, revID, seqNo);
		}

		/// <summary>
		/// Same sequence as GetDataSize, including the second cast; the byte array is passed on as
		/// received.
		/// </summary>
		public void SaveChunk(string databaseInstanceName, string documentID, string revID, int seqNo, byte[] bytes)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			((IDataLargeDataService)dataObject).SaveChunk(instanceArray[1] + ";" + instanceArray[0], documentID, revID, seqNo, bytes);
		}
		/// <summary>
		/// Same sequence as Browse; the SeldaDexAttribute array is forwarded as given.
		/// </summary>
		public void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataDocument)DataObject.Create(instanceArray[2], instanceArray[3]);
			dataObject.SaveBod(instanceArray[1] + ";" + instanceArray[0], dataSet, bodAttributes);
		}
	}
}
