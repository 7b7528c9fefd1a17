/*
 * Runs document operations inside a COM+ transaction, which the class attribute requires. Each
 * call creates a fresh data object of the type given by DataObjectType and forwards its arguments
 * unchanged. Most methods then vote on the outcome: ContextUtil.SetComplete on success, or
 * ContextUtil.SetAbort followed by a rethrow on any exception, so callers still receive the
 * original exception. QueryRelatedData and QueryData forward without voting. The base
 * DataObjectType returns null, so calls reach a data object only when a subclass overrides it.
 */
using System;
using System.IO;
using System.EnterpriseServices;
using System.ComponentModel;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// Base Class for Document Objects which are acccessed via Remoting
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Transaction(TransactionOption.Required)]
	public class ServicedDocument : ServicedComponent, IDataDocument
	{
		/// <summary>
		/// Activator.CreateInstance needs a public parameterless constructor on the type, and the
		/// cast throws InvalidCastException if the type does not implement IDataDocument. A null
		/// type gives null, which makes the forwarding call throw NullReferenceException; the
		/// voting methods turn that into an abort.
		/// </summary>
		public virtual IDataDocument CreateDataObject()
		{
			Type dataObjectType = DataObjectType;
			if (dataObjectType != null)
			{
				return (IDataDocument)Activator.CreateInstance(dataObjectType);
			}
			return null;
		}

		/// <summary>
		/// Virtual hook; the base returns null.
		/// </summary>
		public virtual Type DataObjectType
		{
			get
			{
				return null;
			}
		}

		public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			 DataSet dataSet = null;
			 // CreateDataObject runs inside the try, so a failure to create the object also leads
			 // to an abort vote.
			 try
			 {
				 dataSet = CreateDataObject().Browse(databaseInstanceName, columnNames, searchCondition, sortColumns, startRecord, maxRecords);
			 }
			 catch (Exception)
			 {
				 // SetAbort votes to roll back the transaction. The bare throw then rethrows the
				 // same exception with its stack trace intact.
				 ContextUtil.SetAbort();
				 throw;
			 }
			 // Reached only when nothing was thrown. SetComplete votes to commit and marks this
			 // object's work as done.
			 ContextUtil.SetComplete();
			 return dataSet;
		}

		public DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
		{
			DataSet dataSet = null;
			try
			{
				// Same vote pattern as Browse: abort and rethrow on failure, complete on success.
				dataSet = CreateDataObject().LoadSchema(databaseInstanceName, additionalRelatedColumns);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
			return dataSet;
		}

		public DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			DataSet dataSet = null;
			try
			{
				// Same vote pattern as Browse; the key values are forwarded in the caller's order.
				dataSet = CreateDataObject().Load(databaseInstanceName, additionalRelatedColumns, keyValues);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
			return dataSet;
		}

		public DataSet Load(Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			DataSet dataSet = null;
			try
			{
				// Same vote pattern as Browse; this method does not touch the stream and hands it
				// on as received.
				dataSet = CreateDataObject().Load(stream, databaseInstanceName, additionalRelatedColumns, keyValues);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
			return dataSet;
		}

		public DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity)
		{
			DataSet dataSet = null;
			try
			{
				// Same vote pattern as Browse, forwarding the record identity unchanged.
				dataSet = CreateDataObject().LoadByIdentity(databaseInstanceName, additionalRelatedColumns, recordIdentity);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
			return dataSet;
		}

		public DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			DataSet dataSet = null;
			try
			{
				// Same vote pattern as Browse; the key values pass through unchanged.
				dataSet = CreateDataObject().Find(databaseInstanceName, additionalRelatedColumns, keyValues);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
			return dataSet;
		}

		public bool Exists(string databaseInstanceName, params object[] keyValues)
		{
			// The false default is never returned, because a failure rethrows before the return.
			bool exists = false;
			try
			{
				exists = CreateDataObject().Exists(databaseInstanceName, keyValues);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
			return exists;
		}

		public DataSet Save(string databaseInstanceName, DataSet inputDataSet)
		{
			DataSet dataSet = null;
			try
			{
				// Same vote pattern as Browse; a failed save votes abort before the exception
				// reaches the caller.
				dataSet = CreateDataObject().Save(databaseInstanceName, inputDataSet);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
			return dataSet;
		}

		public void Save(string databaseInstanceName, Stream stream, DataSet dataSet)
		{
			try
			{
				// Same vote pattern as Browse; with no return value, failure shows only as the
				// rethrown exception.
				CreateDataObject().Save(databaseInstanceName, stream, dataSet);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
		}

		public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
		{
			// No try block and no vote: an exception propagates without SetAbort, and success
			// calls no SetComplete.
			return CreateDataObject().QueryRelatedData(databaseInstanceName, tableName, sqlCommand, additionalWhereClause, parameters);
		}

		public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
		{
			// Like QueryRelatedData, this forwards directly and casts no transaction vote either
			// way.
			return CreateDataObject().QueryData(databaseInstanceName, tableName, sqlCommand, parameters, dataSet);
		}

		public string LoadWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity)
		{
			string workflowData = null;
			try
			{
				// Same vote pattern as Browse; returns the workflow string from the created
				// object, or rethrows after an abort vote.
				workflowData = CreateDataObject().LoadWorkflow(databaseInstanceName, className, workflowName, dataIdentity);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
			return workflowData;
		}

		public void SaveWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity, string workflowData, bool active)
		{
			try
			{
				// Same vote pattern as Browse; the active flag and workflow data are forwarded as
				// given.
				CreateDataObject().SaveWorkflow(databaseInstanceName, className, workflowName, dataIdentity, workflowData, active);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
		}

		public void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes)
		{
			try
			{
				// Same vote pattern as Browse; the SeldaDexAttribute array is forwarded as given.
				CreateDataObject().SaveBod(databaseInstanceName, dataSet, bodAttributes);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
		}

	}
}
