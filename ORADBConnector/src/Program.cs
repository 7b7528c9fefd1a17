/*
 * Starts the connector worker, or, when the first argument is /test, checks a connection from the
 * command line and prints the outcome.
 */
using Connector.Interfaces;
using System;
using System.Linq;

namespace ORADBConnector
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                if (args.FirstOrDefault() == "/test")
                {
                    TestConnection(args.Skip(1).ToArray());
                }
                else
                {
                    new OraDbSharedConnectorWorker().Run(args);
                }
            }
            catch (Exception e)
            {
                // Only the message is printed, and the stack trace is dropped.
                Console.WriteLine(e.Message);
            }
        }

        private static void TestConnection(string[] args)
        {
            var settings = new OraDbConnectionSettings();
            ORA_BaseResult res;
            foreach (var arg in args)
            {
                // Arguments take the form /ds:source /u:login /p:password, and each Substring
                // offset equals its prefix length. Unknown arguments are ignored, and a repeated
                // argument overwrites the earlier value.
                if (arg.StartsWith("/ds:"))
                    settings.DataSource = arg.Substring(4);
                else if (arg.StartsWith("/u:"))
                    settings.UserLogin = arg.Substring(3);
                else if (arg.StartsWith("/p:"))
                    settings.UserPassword = arg.Substring(3);
            }

            var provider = new OraDbSharedProviderService();
            res = provider.TestConnection(settings);
            // A non-null ErrorMessage marks failure, because Process fills it for any caught
            // exception.
            if (res.ErrorMessage != null)
            {
                Console.WriteLine("Error: " + res.ErrorMessage);
                Console.WriteLine("Exception: " + res.Exception);
            }
            else
                Console.WriteLine("OK!");
        }
    }
}
