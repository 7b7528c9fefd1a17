/*
 * Forwards query execution from remote clients. Each Execute overload splits the tab-separated
 * instance string and checks the database through PreInitialize with fields 0 and 1. It then
 * creates an IDataQueryService from fields 2 and 3 and passes on the name rebuilt as field 1, a
 * semicolon, field 0; for example, "a\tb\tc\td" is forwarded as "b;a".
 */
using System;
using System.Runtime.Remoting;
using System.EnterpriseServices;
using System.ComponentModel;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// Provides Access to Query Objects from Remote Clients
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public sealed partial class RemoteQueryServicer : RemoteServicer, IDataService, IDataQueryService
	{
		/// <summary>
		/// Replaced on every call before use, so it never carries a value between calls.
		/// </summary>
		private IDataQueryService dataObject;

		public RemoteQueryServicer()
		{
		}

		public DataSet Execute(string databaseInstanceName, DataSet dataSet, string tableName, string sqlCommand, object[] parameterValues, int startRecord, int maxRecords)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataQueryService)DataObject.Create(instanceArray[2], instanceArray[3]);
			// startRecord and maxRecords pass through unchanged; this class does no paging itself.
			return dataObject.Execute(instanceArray[1] + ";" + instanceArray[0], dataSet, tableName, sqlCommand, parameterValues, startRecord, maxRecords);
		}

		public DataSet Execute(string databaseInstanceName, string sqlCommand, int startRecord, int maxRecords)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IDataQueryService)DataObject.Create(instanceArray[2], instanceArray[3]);
			// Same sequence as the first overload, with only the SQL text and paging values
			// forwarded.
			return dataObject.Execute(instanceArray[1] + ";" + instanceArray[0], sqlCommand, startRecord, maxRecords);
		}
	}
}
