/*
 * Forwards each IDataService call to a data object chosen per call by the tab-separated instance
 * string. For "a\tb\tC\tD", PreInitialize("a","b") runs, DataObject.Create("C","D") builds the
 * target, and the target receives "b;a".
 */
using System;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// The IDataService half of the query servicer: the query's own Prepare/Execute and related
	/// data, handed on to the data object named in the instance argument.
	/// </summary>
	public sealed partial class RemoteQueryServicer
	{
		/// <summary>
		/// Needs at least four tab-separated fields, or the indexing throws; extra fields are
		/// ignored. A target that is not an IDataService makes the cast throw.
		/// </summary>
		private IDataService CreateServiceObject(string[] instanceArray)
		{
			PreInitialize(instanceArray[0], instanceArray[1]);
			return (IDataService)DataObject.Create(instanceArray[2], instanceArray[3]);
		}

		public DataSet Prepare(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			// Swaps the first two fields into "field1;field0" before forwarding.
			return CreateServiceObject(instanceArray).Prepare(instanceArray[1] + ";" + instanceArray[0], additionalRelatedColumns);
		}

		public DataSet Execute(string databaseInstanceName, DataSet inputDataSet)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			return CreateServiceObject(instanceArray).Execute(instanceArray[1] + ";" + instanceArray[0], inputDataSet);
		}

		public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			return CreateServiceObject(instanceArray).QueryRelatedData(instanceArray[1] + ";" + instanceArray[0], tableName, sqlCommand, additionalWhereClause, parameters);
		}

		public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			return CreateServiceObject(instanceArray).QueryData(instanceArray[1] + ";" + instanceArray[0], tableName, sqlCommand, parameters, dataSet);
		}
	}
}
