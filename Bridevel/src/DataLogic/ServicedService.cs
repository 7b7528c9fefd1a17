/*
 * Runs service operations inside a required COM+ transaction. Each method creates a data object
 * from the type given by DataObjectType and forwards its arguments unchanged. It then votes:
 * SetComplete on success, or SetAbort and a rethrow on any exception. All four methods vote,
 * including the two query methods. With the base DataObjectType returning null, the forwarding
 * call throws NullReferenceException, which is handled as an abort.
 */
using System;
using System.EnterpriseServices;
using System.ComponentModel;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// Base Class for Service Objects which are acccessed via Remoting
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Transaction(TransactionOption.Required)]
	public class ServicedService : ServicedComponent, IDataService
	{
		/// <summary>
		/// Needs a public parameterless constructor on the type; the cast throws
		/// InvalidCastException if it does not implement IDataService.
		/// </summary>
		public virtual IDataService CreateDataObject()
		{
			Type dataObjectType = DataObjectType;
			if (dataObjectType != null)
			{
				return (IDataService)Activator.CreateInstance(dataObjectType);
			}
			return null;
		}

		/// <summary>
		/// Virtual hook that supplies the created type; the base returns null.
		/// </summary>
		public virtual Type DataObjectType
		{
			get
			{
				return null;
			}
		}

		public DataSet Prepare(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
		{
			DataSet dataSet = null;
			try
			{
				// Creation happens inside the try, so failing to build the object also votes
				// abort.
				dataSet = CreateDataObject().Prepare(databaseInstanceName, additionalRelatedColumns);
			}
			catch (Exception)
			{
				// Votes to roll back, then rethrows the same exception with its stack trace.
				ContextUtil.SetAbort();
				throw;
			}
			// Runs only after a successful call; votes to commit.
			ContextUtil.SetComplete();
			return dataSet;
		}

		public DataSet Execute(string databaseInstanceName, DataSet inputDataSet)
		{
			DataSet dataSet = null;
			try
			{
				// Same vote pattern as Prepare.
				dataSet = CreateDataObject().Execute(databaseInstanceName, inputDataSet);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
			return dataSet;
		}

		public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
		{
			object[] retainedData = null;
			try
			{
				// Unlike the same method in ServicedDocument and ServicedTransaction, this one is
				// wrapped in the vote pattern.
				retainedData = CreateDataObject().QueryRelatedData(databaseInstanceName, tableName, sqlCommand, additionalWhereClause, parameters);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
			return retainedData;
		}

		public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet inputDataSet)
		{
			DataSet dataSet = null;
			try
			{
				// Same vote pattern as Prepare; the caller's DataSet is passed as the last
				// argument.
				dataSet = CreateDataObject().QueryData(databaseInstanceName, tableName, sqlCommand, parameters, inputDataSet);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}
			ContextUtil.SetComplete();
			return dataSet;
		}
	}
}
