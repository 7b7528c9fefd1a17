/*
 * Command-line entry point for the connector. With "/test" as the first argument, it runs one or
 * more manual checks against InfVProviderService and prints each result; otherwise it hands all
 * arguments to InfVConnectorWorker. Each check builds its own provider and gets its connection
 * settings from BuildTestConnecionSettings. Each check passes its result through
 * CheckProcessResult, which prints errors or "OK", before printing the returned data as serialized
 * output.
 */
using System;
using System.Linq;
using Connector.Interfaces;
using Connector.Server;
using Bridevel.Data;
using Bridevel.Vmfg.Financials;

namespace InfVx86Connector
{
    class Program
    {
        static void Main(string[] args)
        {
            // The "/test" comparison ignores case. With no arguments, FirstOrDefault gives null,
            // the ?. yields null, and the worker runs.
            if (args.FirstOrDefault()?.ToLower() == "/test")
            {
                // Skip(1) drops "/test", so only the test switches and their "/n:" values reach
                // the dispatcher.
                CommandLineTest(args.Skip(1).ToArray());
                return;
            }

            var worker = new InfVConnectorWorker();
            worker.Run(args);
        }

        private static void CommandLineTest(string[] args)
        {
            try
            {
                // Every switch in the list runs, in the order given, and each test receives the
                // whole array. For example, "/fpo /n:131515" runs TestFindPurchaseOrder, which
                // reads its value from the same array.
                foreach (var item in args)
                {
                    // Arguments without a leading slash and unknown switches are skipped. A
                    // "/n:..." value becomes "n:..." here, matches no case, and so is ignored by
                    // the dispatcher.
                    if (item.StartsWith("/"))
                        switch (item.Substring(1).ToLower())
                        {
                            case "vc":
                                TestLoadCatalog(InfVCatalogType.Vendor, args);
                                break;

                            case "ac":
                                TestLoadCatalog(InfVCatalogType.Account, args);
                                break;

                            case "tc":
                                TestLoadCatalog(InfVCatalogType.Terms, args);
                                break;

                            case "sc":
                                TestLoadCatalog(InfVCatalogType.Site, args);
                                break;

                            case "pc":
                                TestLoadCatalog(InfVCatalogType.PaymentMethod, args);
                                break;

                            case "ci":
                                TestCreateInvoice(args);
                                break;

                            case "cli":
                                TestCreateLinkedInvoice(args);
                                break;

                            case "fpo":
                                TestFindPurchaseOrder(args);
                                break;

                            case "fi":
                                TestFindInvoice(args);
                                break;

                            case "cip":
                                TestCheckInvoicePayment(args);
                                break;
                        }
                }
            }
            catch (Exception e)
            {
                // An exception from any test ends the loop, so any switches after it do not run.
                Console.WriteLine($"Exception: {e}");
            }
        }

        private static void TestLoadCatalog(InfVCatalogType catalogType, string[] args)
        {
            var provider = new InfVProviderService();
            var result = provider.LoadCatalog(catalogType, BuildTestConnecionSettings(args));
            if (!CheckProcessResult(result))
                return;

            // Only result.Data is serialized for catalogs, while the other tests serialize the
            // whole result object.
            Console.WriteLine(ConnectorWorker.SerializeObject(result.Data));
        }

        private static void TestCreateInvoice(string[] args)
        {
            Console.WriteLine("Creating invoice (2)...");

            var provider = new InfVProviderService();
            // Total has to agree with the item lines added below: 2000.00 + 1500.10 = 3500.10.
            var invoice = new InfVInvoice
            {
                SiteID = null,
                VendorID = "4760",
                InvoiceID = "TEST-INV-ID",
                Total = 3500.10m,
                PayableAccount = "6110",
                InvoiceDate = DateTime.Now.Date,
                PayStatus = InfVInvoicePayStatus.PayerAccount,
            };

            invoice.Items.Add(new InfVInvoiceItem
            {
                Reference = "SOME REF TEXT (1)",
                Amount = 2000.00m,
                GLAccountID = "5200",
            });

            invoice.Items.Add(new InfVInvoiceItem
            {
                Reference = "SOME REF TEXT (2)",
                Amount = 1500.10m,
                GLAccountID = "5200",
            });

            // The voucher ID is read only after CheckProcessResult reports no ErrorMessage and no
            // Exception.
            var result = provider.CreateInvoice(invoice, false, BuildTestConnecionSettings(args));
            if (!CheckProcessResult(result))
                return;

            Console.WriteLine("RESULT VOUCHER: " + result.VoucherId);
        }

        private static void TestCreateLinkedInvoice(string[] args)
        {
            var provider = new InfVProviderService();
            // No InvoiceDate is set here, unlike the unlinked test, so the property keeps whatever
            // default InfVInvoice gives it.
            var invoice = new InfVInvoice
            {
                SiteID = null,
                VendorID = "1024",
                InvoiceID = "TEST-1024-1",
                Total = 9142.00m,
                PayableAccount = "3110",
                PayStatus = InfVInvoicePayStatus.PayerAccount,
            };

            invoice.Items.Add(new InfVInvoiceItem
            {
                Reference = "FRAME WELDMENT, CAB SIDE MODULE, GTC-80",
                Amount = 9142.00m,
                GLAccountID = "3120",
                PurchaseOrderID = "131515",
                PurchaseOrderLineNo = 1,
                ReceiverID = "108468",
                ReceiverLineNo = 1,
            });

            var result = provider.CreateInvoice(invoice, false, BuildTestConnecionSettings(args));
            if (!CheckProcessResult(result))
                return;

            Console.WriteLine("RESULT LINKED VOUCHER: " + result.VoucherId);
        }

        private static void TestFindPurchaseOrder(string[] args)
        {
            var provider = new InfVProviderService();
            // Only the first "/n:" argument is used. With none given, PurchaseOrderID is null.
            var request = new InfVFindPurchaseOrderRequest
            {
                PurchaseOrderID = args.FirstOrDefault(m => m.StartsWith("/n:"))?.Substring(3),
                LoadPurchaseReceipts = true,
                LoadInvoicesLines = true
            };

            var result = provider.FindPurchaseOrder(request, BuildTestConnecionSettings(args));
            if (!CheckProcessResult(result))
                return;

            Console.WriteLine(ConnectorWorker.SerializeObject(result));
        }

        private static void TestCheckInvoicePayment(string[] args)
        {
            var provider = new InfVProviderService();
            // Every "/n:" argument becomes a voucher to check. For example, "/n:A /n:B" gives
            // ["A", "B"], and none gives an empty array.
            var request = new InfVCheckInvoicePaymentRequest
            {
                CheckVouchers = args.Where(m => m.StartsWith("/n:")).Select(m => m.Substring(3)).ToArray()
            };

            var result = provider.CheckInvoicePayment(request, BuildTestConnecionSettings(args));
            if (!CheckProcessResult(result))
                return;

            Console.WriteLine(ConnectorWorker.SerializeObject(result));
        }

        private static void TestFindInvoice(string[] args)
        {
            // This test skips InfVProviderService and reads the payable directly through Dbms and
            // SFPayables.
            var invoiceID = args.FirstOrDefault(m => m.StartsWith("/n:"))?.Substring(3);
            var settings = BuildTestConnecionSettings(args);
            // The local database session is opened before SFPayables is created and loaded, using
            // the same settings the provider tests use.
            Dbms.OpenLocal(settings.DatabaseName, settings.LoginUser, settings.LoginPassword);

            var sfPayable = new SFPayables(settings.DatabaseName);
            sfPayable.Load(invoiceID);

            Console.WriteLine(ConnectorWorker.SerializeObject(sfPayable));
        }

        /// <summary>
        /// ErrorMessage is checked before Exception, so a result with both set is reported under
        /// "RESULT ERROR". A null result passes both ?. checks and is reported as "OK".
        /// </summary>
        private static bool CheckProcessResult(InfVResultBase result)
        {
            if (result?.ErrorMessage != null)
            {
                Console.WriteLine("RESULT ERROR: " + result.ErrorMessage);
                Console.WriteLine();
                Console.WriteLine(result.Exception);
                return false;
            }

            if (result?.Exception != null)
            {
                Console.WriteLine("EXCEPTION ERROR: " + result.Exception);
                Console.WriteLine();
                Console.WriteLine(result.Exception);
                return false;
            }

            Console.WriteLine("OK");
            return true;
        }

        /// <summary>
        /// Returns the same fixed SQL Server settings on every call, whatever arguments are passed
        /// in.
        /// </summary>
        private static InfVConnectionSettings BuildTestConnecionSettings(string[] args)
        {
            return new InfVConnectionSettings
            {
                Provider = InfVConnectionProvider.SQLServer,
                DatabaseName = "SAMPLEDB",
                LoginUser = "<DB_USER>",
                LoginPassword = "<DB_PASSWORD>",
            };
        }
    }
}
