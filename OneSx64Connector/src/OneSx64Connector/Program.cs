/*
 * A /test argument anywhere in args runs a connection test through the x64 provider. Otherwise the
 * provider is registered for both service interfaces and the worker runs with all arguments.
 */
using Connector.Interfaces;
using Connector.Server;
using OneSConnector;
using OneSConnector.Tools;

using System.Linq;

namespace OneSx64Connector
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Any(m => m == "/test"))
            {
                new TestCommands(new OneSx64ProviderService()).TestOneSConnection(args);
            }
            else
            {
                var worker = new OneSConnectorWorker();
                // Each factory ignores its worker argument and builds a new provider on every
                // call.
                worker.RegisterService<IOneSProvider>((w) => new OneSx64ProviderService());
                worker.RegisterService<IOneSHRMProvider>((w) => new OneSx64ProviderService());
                worker.Run(args);
                
            }
        }
    }
}
