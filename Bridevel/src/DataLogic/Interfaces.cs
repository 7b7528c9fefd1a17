/*
 * Declares the contracts of the data-logic layer: event hooks around a data object's work, and
 * server-side interfaces for documents, services, transactions, general queries and chunked binary
 * data. Every operation takes a database instance name as a string, and the query servicer expects
 * that string tab-separated. QueryRelatedData and QueryData have the same signature in the
 * document, service and transaction interfaces, so one forwarding implementation fits all three.
 */
using System;
using System.IO;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// Carries DataObjectEventArgs; the per-row events below use the row variant instead.
	/// </summary>
	public delegate void DataObjectEventHandler(object sender, DataObjectEventArgs e);

	public delegate void DataObjectRowEventHandler(object sender, DataObjectRowEventArgs e);

	/// <summary>The events a data object raises around its loads, saves, imports and exports.</summary>
	public interface IDataObjectEvents
	{
		/// <summary>
		/// BeforeAll and AfterAll use the plain EventHandler, so unlike every other event here
		/// their handlers get no data-object arguments.
		/// </summary>
		event EventHandler BeforeAll;
		event EventHandler AfterAll;
		event DataObjectEventHandler BeforeLoadSchema;
		event DataObjectEventHandler AfterLoadSchema;
		event DataObjectEventHandler BeforeLoad;
		event DataObjectEventHandler AfterLoad;
		event DataObjectEventHandler BeforeFind;
		event DataObjectEventHandler AfterFind;
		event DataObjectEventHandler BeforePrepare;
		event DataObjectEventHandler AfterPrepare;
		event DataObjectEventHandler BeforeSave;
		event DataObjectEventHandler AfterSave;
		/// <summary>
		/// Only four events carry row arguments: auto-numbering, saving, executing and importing;
		/// load, find, prepare and export have no row-level hook.
		/// </summary>
		event DataObjectRowEventHandler BeforeAutoNumberRow;
		event DataObjectRowEventHandler SaveRow;
		event DataObjectEventHandler BeforeExecute;
		event DataObjectEventHandler AfterExecute;
		event DataObjectRowEventHandler ExecuteRow;
		event DataObjectEventHandler BeforeImport;
		event DataObjectEventHandler AfterImport;
		event DataObjectRowEventHandler ImportRow;
		event DataObjectEventHandler BeforeExport;
		event DataObjectEventHandler AfterExport;
	}

	/// <summary>Server side of a business document.</summary>
	public interface IDataDocument
	{
		/// <summary>
		/// Unlike Load, Browse selects by column list, condition and sort text plus a start and
		/// maximum record count, not by key values.
		/// </summary>
		DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords);
		DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns);
		DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues);
		/// <summary>
		/// Same as the overload above, with a Stream as an extra first parameter.
		/// </summary>
		DataSet Load(Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues);
		DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity);
		DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues);
		bool Exists(string databaseInstanceName, params object[] keyValues);
		/// <summary>
		/// This Stream overload returns nothing, while the DataSet-only overload below returns a
		/// DataSet.
		/// </summary>
		void Save(string databaseInstanceName, Stream stream, DataSet dataSet);
		DataSet Save(string databaseInstanceName, DataSet inputDataSet);
		/// <summary>
		/// QueryRelatedData returns a plain object array while QueryData takes and returns a
		/// DataSet; both recur unchanged in IDataService and IDataTransaction.
		/// </summary>
		object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters);
		DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet);
		string LoadWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity);
		void SaveWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity, string workflowData, bool active);
		void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes);
	}

	/// <summary>Server side of a business service.</summary>
	public interface IDataService
	{
		/// <summary>
		/// Service and transaction share Prepare and differ in Execute versus Save, each mapping an
		/// input DataSet to a result DataSet.
		/// </summary>
		DataSet Prepare(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns);
		DataSet Execute(string databaseInstanceName, DataSet inputDataSet);
		object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters);
		DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet);
	}

	/// <summary>Server side of a business transaction.</summary>
	public interface IDataTransaction
	{
		DataSet Prepare(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns);
		DataSet Save(string databaseInstanceName, DataSet inputDataSet);
		object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters);
		DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet);
	}

	/// <summary>Server side of a general query.</summary>
	public interface IDataQueryService
	{
		/// <summary>
		/// The first overload names a target table, a DataSet and parameter values; the second
		/// takes only command text.
		/// </summary>
		DataSet Execute(string databaseInstanceName, DataSet dataSet, string tableName, string sqlCommand, object[] parameterValues, int startRecord, int maxRecords);
		DataSet Execute(string databaseInstanceName, string sqlCommand, int startRecord, int maxRecords);
	}

	/// <summary>Chunked reads and writes of large binary data.</summary>
	public interface IDataLargeDataService
	{
		/// <summary>
		/// Large data is handled in pieces: GetDataSize for the size, then ReadChunk or SaveChunk
		/// per seqNo, each addressed by document and revision ID.
		/// </summary>
		int GetDataSize(string databaseInstanceName, string documentID, string revID);
		byte[] ReadChunk(string databaseInstanceName, string documentID, string revID, int seqNo);
		void SaveChunk(string databaseInstanceName, string documentID, string revID, int seqNo, byte[] bytes);
	}
}
