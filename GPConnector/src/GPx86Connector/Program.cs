/*
 * Entry point: builds the shared GP worker and runs it with the command-line arguments.
 */
using GPConnector;

namespace GPx86Connector
{
    class Program
    {
        static void Main(string[] args)
        {
            new GPSharedConnectorWorker().Run(args);
        }
    }
}
