/*
 * Plain holder for a data source's connection string, platform name, partition query and main
 * query, with no behaviour.
 */
using Connector.Client;

namespace TalraVan.Models.Import
{
	public class JsonDataSource
	{
		public string ConnectionString { get; set; }

		public string Platform { get; set; }

		public string PartitionQuery { get; set; }

		public string Query { get; set; }
	}
}
