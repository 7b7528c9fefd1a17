/*
 * Server-side half of GeneralQuery: runs one SQL command with positional parameters into a data
 * set supplied by the caller and returns that same set. The query is disposed in the finally block
 * even when Prepare or FillDataSet throws.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;
using System.ComponentModel;

namespace AlviRio
{
	[EditorBrowsable( EditorBrowsableState.Never )]
	public class GeneralQueryDataService : DataService, IDataQueryService
	{
		private string schemaTableName = string.Empty;

		#region Construction
		public GeneralQueryDataService()
			: base()
		{}
		#endregion

		#region IDataQueryService Members
		public DataSet Execute(string databaseInstanceName, DataSet dataSet, string tableName, string sqlCommand, object[] parameterValues, int startRecord, int maxRecords)
		{
			this.databaseInstanceName = databaseInstanceName;

			Query query = NewQuery();

			try
			{
				query.Prepare( sqlCommand );

				// Values are assigned by position in array order; an empty array adds no
				// parameters.
				for( int i = 0; i < parameterValues.Length; ++i )
					query.Parameters[ i ] = parameterValues[ i ];

				// startRecord and maxRecords are passed through unchanged; the GeneralQuery
				// overloads without a range send 0 for both.
				query.FillDataSet( dataSet, tableName, startRecord, maxRecords );
			}
			finally
			{
				query.Dispose();
			}

			return dataSet;
		}

		DataSet IDataQueryService.Execute( string databaseInstanceName, string sqlCommand, int startRecord, int maxRecords )
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}
