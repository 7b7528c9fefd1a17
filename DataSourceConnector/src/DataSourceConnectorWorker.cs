/*
 * Registers a DataSourceProviderService as the handler for IDataSourceProvider when the worker is
 * constructed.
 */
using Connector.Interfaces;
using Connector.Server;

namespace DataSourceConnector
{
	public class DataSourceConnectorWorker : ConnectorWorker
	{
		public DataSourceConnectorWorker()
		{
			RegisterService<IDataSourceProvider>(w => new DataSourceProviderService());
		}
	}
}
