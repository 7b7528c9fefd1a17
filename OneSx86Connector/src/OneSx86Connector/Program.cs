/*
 * With "/test" anywhere in the arguments, runs a connection test through the x86 provider service
 * and exits. Otherwise it registers that service for both provider interfaces and runs the worker
 * with the same arguments.
 */
using System;
using OneSConnector.Tools;

namespace OneSx86Connector
{
    /// <summary>
    /// Windows-сервис для подключения к ИБ 1С 8
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (Array.Exists(args, m => m == "/test"))
            {
                new TestCommands(new OneSx86ProviderService()).TestOneSConnection(args);
                return;
            }

            var worker = new OneSConnector.OneSConnectorWorker();
            // Each interface gets its own factory lambda, which builds a separate
            // OneSx86ProviderService.
            worker.RegisterService<Connector.Interfaces.IOneSProvider>(w => new OneSx86ProviderService());
            worker.RegisterService<Connector.Interfaces.IOneSHRMProvider>(w => new OneSx86ProviderService());

            worker.Run(args);
        }
    }
}
