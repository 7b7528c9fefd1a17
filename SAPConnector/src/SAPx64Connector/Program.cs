/*
 * Process entry point that passes its command-line arguments unchanged to a new
 * SAPSharedConnectorWorker's Run.
 */
using SAPConnector;

namespace SAPx64Connector
{
    class Program
    {
        static void Main(string[] args)
        {
            new SAPSharedConnectorWorker().Run(args);
        }
    }
}
