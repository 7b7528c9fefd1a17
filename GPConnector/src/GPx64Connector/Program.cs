/*
 * Entry point that passes the command-line arguments to a new GPSharedConnectorWorker's Run.
 */
using GPConnector;

namespace GPx64Connector
{
    class Program
    {
        static void Main(string[] args)
        {
            new GPSharedConnectorWorker().Run(args);
        }
    }
}
