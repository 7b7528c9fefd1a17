// README example: calls the running service (ZenleMex.exe -console) over WCF the way the desktop client does:
// a duplex channel on the "SyncServiceEndpointDuplex80" endpoint of App.config, with a callback object.
// Usage: ServiceExample.exe <login> <secret>   (GetItems, then ChangeCredentialsAsync with the given pair)
using System;
using System.Linq;
using System.ServiceModel;
using TalraVan.DataContract;
using TalraVan.Models;

namespace ServiceExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: ServiceExample.exe <login> <secret>");
                return 2;
            }
            var factory = new DuplexChannelFactory<ISyncServiceDuplex>(new InstanceContext(new Callback()), "SyncServiceEndpointDuplex80");
            ISyncService service = factory.CreateChannel();

            Print("GetItems", service.GetItems());
            var result = service.ChangeCredentialsAsync(args[0], args[1]);
            Print($"ChangeCredentialsAsync({args[0]})", result);
            factory.Abort();
            return result.Connected ? 0 : 1;
        }

        private static void Print(string call, SyncItems items)
        {
            Console.WriteLine($"{call}: connected={items.Connected}" + (items.ChangeCredentialsError == ChangeCredentialsErrorCode.InvalidCredentials
                ? ", invalid credentials" : items.ChangeCredentialsError != null ? $", error {items.ChangeCredentialsError} {items.ChangeCredentialsErrorText}" : ""));
            foreach (var form in items.Forms ?? Enumerable.Empty<Form>())
                Console.WriteLine($"  form {form.Id} {form.Name}: {form.Fields?.Count ?? 0} fields");
            foreach (var catalog in items.Catalogs ?? Enumerable.Empty<Catalog>())
                Console.WriteLine($"  catalog {catalog.Id} {catalog.Name}: {catalog.Columns?.Length ?? 0} columns");
        }

        /// <summary>The service's calls back to the client (files to save, QuickBooks work): printed only.</summary>
        private sealed class Callback : ICallbackContract
        {
            public void SaveFile(byte[] file, string path) => Console.WriteLine($"callback SaveFile {path} ({file?.Length} bytes)");
            public void DoQuickBooksCatalogImport(QBCatalogImportRequest request) => Console.WriteLine("callback DoQuickBooksCatalogImport");
            public void DoQuickBooksExport(QBExportRequest request) => Console.WriteLine("callback DoQuickBooksExport");
            public void DoQuickBooksPOImport(QBPOImportRequest request) => Console.WriteLine("callback DoQuickBooksPOImport");
            public void DoQuickBooksEstimateImport(QBEstimateImportRequest request) => Console.WriteLine("callback DoQuickBooksEstimateImport");
        }
    }
}
