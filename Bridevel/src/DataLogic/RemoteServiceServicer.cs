/*
 * Forwards service calls from remote clients to an IDataService created per call. Each method
 * splits databaseInstanceName on tabs and checks the database through PreInitialize with fields 0
 * and 1. It then creates the object from fields 2 and 3 and forwards the rest of the arguments
 * unchanged. The name passed on is field 1, a semicolon, then field 0, so "a\tb\tc\td" becomes
 * "b;a".
 */
using System;
using System.Runtime.Remoting;
using System.EnterpriseServices;
using System.ComponentModel;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// Provides Access to Service Objects from Remote Clients
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public sealed class RemoteServiceServicer : RemoteServicer, IDataService
	{
		/// <summary>
		/// Reassigned at the start of every method, so it only ever holds the object for the call
		/// in progress or the last one.
		/// </summary>
		private IDataService dataObject;

		public RemoteServiceServicer()
		{
		}

		/// <summary>
		/// The cast throws InvalidCastException if the created object does not implement
		/// IDataService.
		/// </summary>
		public DataSet Prepare(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataService)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.Prepare(instanceArray[1] + ";" + instanceArray[0], additionalRelatedColumns);
		}

		/// <summary>
		/// Same sequence as Prepare; the input DataSet goes to the created object's Execute, and
		/// its result is returned.
		/// </summary>
		public DataSet Execute(string databaseInstanceName, DataSet inputDataSet)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataService)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.Execute(instanceArray[1] + ";" + instanceArray[0], inputDataSet);
		}

		/// <summary>
		/// Same sequence as Prepare; the SQL text and where clause are forwarded without
		/// inspection.
		/// </summary>
		public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataService)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.QueryRelatedData(instanceArray[1] + ";" + instanceArray[0], tableName, sqlCommand, additionalWhereClause, parameters);
		}

		/// <summary>
		/// Same sequence as Prepare; the supplied DataSet is passed on and the created object's
		/// result is returned.
		/// </summary>
		public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataService)DataObject.Create(instanceArray[2], instanceArray[3]);
			return dataObject.QueryData(instanceArray[1] + ";" + instanceArray[0], tableName, sqlCommand, parameters, dataSet);
		}
	}
}
