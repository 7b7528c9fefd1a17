/*
 * Creates a data source connector worker and runs it with the command-line arguments.
 */
using Connector.Server;
using DataSourceConnector;


namespace DataSourceX86Connector
{
    class Program
    {
        static void Main(string[] args)
        {
            var connector = new DataSourceConnectorWorker();
            ((ConnectorWorker)connector).Run(args);
        }
    }
}
