/*
 * Runs transaction operations inside a required COM+ transaction. Each call creates a fresh data
 * object from the type given by DataObjectType and forwards its arguments. Prepare and Save vote
 * SetComplete on success, or SetAbort and a rethrow on failure. The two query methods forward
 * without voting. The base DataObjectType returns null, so a subclass override is needed for calls
 * to reach a data object.
 */
using System;
using System.EnterpriseServices;
using System.ComponentModel;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// Base Class for Transaction Objects which are acccessed via Remoting
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Transaction(TransactionOption.Required)]
	public class ServicedTransaction : ServicedComponent, IDataTransaction
	{
		/// <summary>
		/// Needs a public parameterless constructor on the type; the cast throws
		/// InvalidCastException if it does not implement IDataTransaction.
		/// </summary>
		public virtual IDataTransaction CreateDataObject()
		{
			Type dataObjectType = DataObjectType;
			if (dataObjectType != null)
			{
				return (IDataTransaction)Activator.CreateInstance(dataObjectType);
			}
			return null;
		}

		/// <summary>
		/// Virtual hook for the created type; the base returns null.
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
				// Creation sits inside the try, so a failure there also votes abort.
				dataSet = CreateDataObject().Prepare(databaseInstanceName, additionalRelatedColumns);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				// Rethrows the original exception after the abort vote, keeping its stack trace.
				throw;
			}
			ContextUtil.SetComplete();
			return dataSet;
		}

		public DataSet Save(string databaseInstanceName, DataSet inputDataSet)
		{
			DataSet dataSet = null;
			try
			{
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

		public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
		{
			// Forwards without a try block, so neither SetAbort nor SetComplete is called here;
			// the same holds for QueryData below.
			return CreateDataObject().QueryRelatedData(databaseInstanceName, tableName, sqlCommand, additionalWhereClause, parameters);
		}

		public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
		{
			return CreateDataObject().QueryData(databaseInstanceName, tableName, sqlCommand, parameters, dataSet);
		}
	}
}
