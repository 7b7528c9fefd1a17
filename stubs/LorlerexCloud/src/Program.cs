// Stand-in for the Lorlerex cloud API server, for builds and tests here.
// Usage: LorlerexCloud.exe <port> <users.json>   (listens on http://127.0.0.1:<port>/ until stdin closes or Ctrl+C)
using System;
using System.Threading;

namespace LorlerexCloud
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("Usage: LorlerexCloud.exe <port> <users.json>");
                return 2;
            }
            using (var server = new CloudServer(port, args[1]))
            {
                server.Start();
                Console.WriteLine($"LorlerexCloud listening on {server.BaseUrl} (users from {args[1]})");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
