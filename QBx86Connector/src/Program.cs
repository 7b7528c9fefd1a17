/*
 * Program entry point with two modes. A first argument of /test, in any letter case, opens one
 * company file through QBProviderService and prints the result fields. Any other invocation runs
 * QBConnectorWorker with all arguments and logs start and stop.
 */
using Connector.Server;
using System;
using System.Linq;

namespace QBx86Connector
{
    class Program
    {
        static void Main(string[] args)
        {
            // With no arguments FirstOrDefault yields null, and the null-conditional keeps ToLower
            // from throwing, so the normal worker path runs.
            if ((args.FirstOrDefault()?.ToLower() == "/test"))
            {
                // The second argument is the company file name; an empty string is passed when it
                // is absent.
                LocalTestForCompanyFile(args.Skip(1).FirstOrDefault() ?? "");
                return;
            }

            var utcStartTime = DateTime.UtcNow;
            EventLogger.WriteInformation("QBConnector started.");

            var connectorWorker = new QBConnectorWorker();
            connectorWorker.Run(args);

            EventLogger.WriteInformation($"QBConnector stopped. Start time: '{utcStartTime}' (UTC).");
        }

        private static void LocalTestForCompanyFile(string fileName)
        {
            try
            {
                Console.WriteLine("Creating service worker..");
                var service = new QBProviderService(new QBConnectorWorker());
                Console.WriteLine($"Opening company file '{fileName}'..");
                var res = service.OpenCompanyFile(fileName);
                Console.WriteLine("Result:");
                Console.WriteLine($"\tCompany file opened: {res.CompanyFileOpened}");
                Console.WriteLine($"\tCompany file: {res.CompanyFile}");
                Console.WriteLine($"\tError: {res.Error}");
                Console.WriteLine($"\tError message: {res.ErrorMessage}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.ToString()}");
            }
        }
    }
}
