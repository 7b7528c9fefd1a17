/*
 * Starts the connector process by passing its command-line arguments to a
 * DataSourceConnectorWorker's Run.
 */
using Connector.Server;
using DataSourceConnector;


namespace DataSourceX64Connector
{
    class Program
    {
        static void Main(string[] args)
        {
            ((ConnectorWorker)new DataSourceConnectorWorker()).Run(args);
        }
    }
}
