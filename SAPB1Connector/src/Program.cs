/*
 * Runs the connector either as a worker or, when the first argument is "/test", as a console
 * harness that calls one ISAPB1Provider operation and prints the outcome. Main strips "/test", and
 * Test picks a routine by the next switch. Each routine gets a fresh service from a new
 * SAPB1SharedConnectorWorker, builds its settings through BuildTestConnectionSettings, and reports
 * either ErrorMessage or the returned data. Catalog and posting results go to the console through
 * PrintTable and BuildDocNumbers, while find and load results are serialized to text files in the
 * working directory. Most routines end with PrintTimemarks, which lists the provider's timing
 * labels.
 */
using System;
using System.Linq;

namespace SAPB1Connector
{
    class Program
    {
        /// <summary>
        /// Any exception from either mode is caught here and only its message is printed, so the
        /// stack trace is lost and Main still returns normally.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // FirstOrDefault gives null for an empty argument list, and null is not "/test",
                // so a run with no arguments starts the worker.
                if (args.FirstOrDefault() == "/test")
                {
                    // Only the "/test" flag is dropped, so "/test /fpo /n:ABC" reaches Test as
                    // ["/fpo", "/n:ABC"].
                    Test(args.Skip(1).ToArray());
                }
                else
                {
                    // In worker mode every argument, including the first, is handed to Run
                    // unchanged.
                    new SAPB1SharedConnectorWorker().Run(args);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// The selecting switch stays in args, so each routine receives it as element zero. That is
        /// why the routines that read options filter by prefix rather than by position.
        /// </summary>
        static void Test(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "/v":
                    TestVendorCatalog(args);
                    break;

                case "/c":
                    TestCustomerCatalog(args);
                    break;

                case "/bp":
                    TestBusinessPartners(args);
                    break;

                case "/gl":
                    TestChartOfAccounts(args);
                    break;

                case "/ii":
                    TestInventoryItemsCatalog(args);
                    break;

                case "/tax":
                    TestTaxCodeCatalog(args);
                    break;

                case "/branch":
                    TestBranchCatalog(args);
                    break;

                case "/api":
                    TestAPInvoice(args);
                    break;

                case "/ari":
                    TestARInvoice(args);
                    break;

                case "/apcm":
                    TestAPCreditMemo(args);
                    break;

                case "/gr":
                    TestGoodsReceipt(args);
                    break;

                case "/fpo":
                    TestFindPurchaseOrder(args);
                    break;

                case "/fgr":
                    TestFindGoodsReceipt(args);
                    break;

                case "/apbgr":
                    TestAPInvoiceForGoodsReceipt(args);
                    break;

                case "/lpo":
                    TestLoadPurchaseOrderTable(args);
                    break;

                case "/lgr":
                    TestLoadGRTable(args);
                    break;

                // A missing switch (null) and any switch not listed above both run the connection
                // test.
                default:
                    TestConnection(args);
                    break;
            }
        }

        /// <summary>
        /// A new settings object is built on every call, so a routine that changed its copy would
        /// not affect the next call.
        /// </summary>
        static Connector.Interfaces.SAPB1ConnectionSettings BuildTestConnectionSettings()
        {
            return new Connector.Interfaces.SAPB1ConnectionSettings()
            {
                Server = "sapserver.example",
                CompanyDB = "TESTING_DB",
                UserLogin = "Manager",
                UserPassword = "<password>",
            };
        }

        /// <summary>
        /// Success is judged only by ErrorMessage being null, in which case OK is printed; this
        /// routine prints no timings.
        /// </summary>
        static void TestConnection(string[] args)
        {
            Console.WriteLine("Test connection..");

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            var result = service.TestConnection(BuildTestConnectionSettings());

            if (result.ErrorMessage != null)
            {
                Console.WriteLine(result.ErrorMessage);
            }
            else
            {
                Console.WriteLine("OK");
            }
        }

        /// <summary>
        /// All the catalog routines have one shape: fetch, print the table only when ErrorMessage
        /// is null, then print the timings on both paths.
        /// </summary>
        static void TestVendorCatalog(string[] args)
        {
            Console.WriteLine("Test vendor catalog..");

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            Connector.Interfaces.SAPB1_CatalogResult res = service.GetVendorsCatalog(BuildTestConnectionSettings());

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }
            else
            {
                PrintTable(res.Table);
            }

            PrintTimemarks(res);
        }

        static void TestCustomerCatalog(string[] args)
        {
            Console.WriteLine("Test customer catalog..");

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            Connector.Interfaces.SAPB1_CatalogResult res = service.GetCustomersCatalog(BuildTestConnectionSettings());

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }
            else
            {
                PrintTable(res.Table);
            }

            PrintTimemarks(res);
        }

        /// <summary>
        /// This result carries two tables, printed customers first. PrintTable throws on a null
        /// table, so a null Customers sends control to Main's handler before Suppliers and the
        /// timings are printed.
        /// </summary>
        static void TestBusinessPartners(string[] args)
        {
            Console.WriteLine("Test business partners..");

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            var res = service.GetBusinessPartners(BuildTestConnectionSettings());

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }
            else
            {
                PrintTable(res.Customers);
                PrintTable(res.Suppliers);
            }

            PrintTimemarks(res);
        }

        static void TestChartOfAccounts(string[] args)
        {
            Console.WriteLine("Test chart of accounts..");

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            Connector.Interfaces.SAPB1_CatalogResult res = service.GetAccountsCatalog(BuildTestConnectionSettings());

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }
            else
            {
                PrintTable(res.Table);
            }

            PrintTimemarks(res);
        }

        static void TestInventoryItemsCatalog(string[] args)
        {
            Console.WriteLine("Test inventory items..");

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            Connector.Interfaces.SAPB1_CatalogResult res = service.GetInventoryItemsCatalog(BuildTestConnectionSettings());

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }
            else
            {
                PrintTable(res.Table);
            }

            PrintTimemarks(res);
        }

        static void TestTaxCodeCatalog(string[] args)
        {
            Console.WriteLine("Test tax codes..");

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            Connector.Interfaces.SAPB1_CatalogResult res = service.GetTaxCodeCatalog(BuildTestConnectionSettings());

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }
            else
            {
                PrintTable(res.Table);
            }

            PrintTimemarks(res);
        }

        static void TestBranchCatalog(string[] args)
        {
            Console.WriteLine("Test branches..");

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            Connector.Interfaces.SAPB1_CatalogResult res = service.GetBranchesCatalog(BuildTestConnectionSettings());

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }
            else
            {
                PrintTable(res.Table);
            }

            PrintTimemarks(res);
        }

        /// <summary>
        /// Posts a two-line invoice in which each line Total is Qty times Price: 4 × 123 = 492 and
        /// 1 × 100 = 100.
        /// </summary>
        static void TestAPInvoice(string[] args)
        {
            const int FirstItemQty = 4;
            const int SecondItemQty = 1;
            Console.WriteLine("Test AP Invoice..");

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            // The dates are relative to the local date of the run, with posting two days back and
            // the due date today, so they change from run to run.
            var invoice = new Connector.Interfaces.SAPB1APInvoice()
            {
                VendorId = "ACME",
                InvoiceNumber = "1234567",
                PostingDate = DateTime.Now.Date.AddDays(-2),
                DueDate = DateTime.Now.Date,
                Description = "test ap invoice",
                DiscountPercent = 1.0M,
                Total = 2000M,
                BuyerPerson = "MH",
            };

            invoice.Items.Add(new Connector.Interfaces.SAPB1APInvoiceItem
            {
                GLAccountId = "11100000-01-001-01",
                ItemDescription = "first item ddescription",
                Qty = FirstItemQty,
                Price = 123.0M,
                Total = 492.0M,
                TaxCode = "EX",
            });

            invoice.Items.Add(new Connector.Interfaces.SAPB1APInvoiceItem
            {
                GLAccountId = "11100000-01-001-01",
                ItemDescription = "second item ddescription",
                Qty = SecondItemQty,
                Price = 100.0M,
                Total = 100.0M,
                TaxCode = "EX",
            });

            // The third argument is null here and in every other posting call in this file.
            Connector.Interfaces.SAPB1_PostInvoiceResult res = service.PostAPInvoice(BuildTestConnectionSettings(), invoice, null);

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }
            else
            {
                Console.WriteLine(BuildDocNumbers(res));
            }

            PrintTimemarks(res);
        }

        /// <summary>
        /// Has the same shape as TestAPInvoice but goes through PostAPCreditMemo, with lines on two
        /// GL accounts and no TaxCode. Line totals again follow Qty × Price, e.g. 3 × 100 = 300.
        /// </summary>
        static void TestAPCreditMemo(string[] args)
        {
            const int FirstItemQty = 4;
            const int SecondItemQty = 3;

            Console.WriteLine("Test AP Credit memo..");

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            var invoice = new Connector.Interfaces.SAPB1APInvoice()
            {
                VendorId = "ACME",
                InvoiceNumber = "vendor ref no",
                PostingDate = DateTime.Now.Date,
                DueDate = DateTime.Now.Date,
                Description = "test ap credit memo",
                DiscountPercent = 1.0M,
            };

            invoice.Items.Add(new Connector.Interfaces.SAPB1APInvoiceItem
            {
                GLAccountId = "11100000-01-001-01",
                ItemDescription = "some item description",
                Qty = FirstItemQty,
                Price = 123.0M,
                Total = 492.0M
            });

            invoice.Items.Add(new Connector.Interfaces.SAPB1APInvoiceItem
            {
                GLAccountId = "21400000-01-001-01",
                ItemDescription = "another item",
                Qty = SecondItemQty,
                Price = 100.0M,
                Total = 300M
            });

            Connector.Interfaces.SAPB1_PostInvoiceResult res = service.PostAPCreditMemo(BuildTestConnectionSettings(), invoice, null);

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }
            else
            {
                Console.WriteLine(BuildDocNumbers(res));
            }

            PrintTimemarks(res);
        }

        static void TestGoodsReceipt(string[] args)
        {
            // The first line is 1 unit at 4 and the second 3 units at 12.
            const int FirstItemUnitPrice = 4; // unit price
            const int FirstItemQty = 1;   // quantity in this posting

            const int SecondItemUnitPrice = 12; // unit price
            const int SecondItemQty = 3; // quantity

            Console.WriteLine("Test Goods Receipt..");

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            // Posting date is five days before the local run date and the tax date three days
            // after it.
            var goodsReceipt = new Connector.Interfaces.SAPB1GoodsReceipt()
            {
                PostingDate = DateTime.Now.Date.AddDays(-5),
                TaxDate = DateTime.Now.Date.AddDays(3),
                ReferenceDoc = "123999",
                JournalRemarks = "JournalMemo memo abc",
                Remarks = "Remarks abc",
                PurchaseOrderNo = "123",
                BuyerPerson = "MH",
            };

            // This line identifies the item by ItemName alone, with no ItemCode and no line
            // PurchaseOrderNo. UnitPrice_Ft and Qty_Ft are given the same constants as UnitPrice
            // and Qty.
            goodsReceipt.Items.Add(new Connector.Interfaces.SAPB1GoodsReceiptItem
            {
                ItemName = "2 3/8\" 4.7# Nulock",
                UnitPrice = FirstItemUnitPrice,
                UnitPrice_Ft = FirstItemUnitPrice,
                Qty = FirstItemQty,
                Qty_Ft = FirstItemQty,
                WarehouseCode = "01", // "DEFAULT WHOUSE"

                BatchNumberTemplate = "123#-{ItemPart}-345#",

                VendorName = "First vendor",
            });

            // Unlike the first line, this one sets both ItemCode and ItemName, and carries its own
            // PurchaseOrderNo alongside the header's.
            goodsReceipt.Items.Add(new Connector.Interfaces.SAPB1GoodsReceiptItem
            {
                ItemCode = "11424JY",
                ItemName = "2 3/8\" 4.7# WB P110",
                UnitPrice = SecondItemUnitPrice,
                UnitPrice_Ft = SecondItemUnitPrice,
                Qty = SecondItemQty,
                Qty_Ft = SecondItemQty,
                WarehouseCode = "01", // "DEFAULT WHOUSE"

                BatchNumberTemplate = "111-JY-345",

                PurchaseOrderNo = "8750",
                VendorName = "Second vendor",
            });

            Connector.Interfaces.SAPB1_GoodsReceiptResult res = service.PostGoodsReceipt(BuildTestConnectionSettings(), goodsReceipt);

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }
            else
            {
                // On success only DocumentId is shown, e.g. "#57 OK!", because this result is not
                // a post-invoice result and so does not go through BuildDocNumbers.
                Console.WriteLine("#" + res.DocumentId + " OK!");
            }

            PrintTimemarks(res);
        }

        /// <summary>
        /// Posts a one-line A/R invoice through PostARInvoice for one unit at 15, using the same
        /// ItemCode, warehouse and batch template as the goods-receipt test's second line.
        /// </summary>
        static void TestARInvoice(string[] args)
        {
            const int ItemPrice = 15;
            const int ItemQty = 1;
            Console.WriteLine("Test A/R Invoice..");

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            var invoice = new Connector.Interfaces.SAPB1ARInvoice()
            {
                CustomerId = "OKLAHOMA",
                CustomerRefNo = "1234567D",
                PostingDate = DateTime.Now.Date.AddDays(-2),
                DueDate = DateTime.Now.Date,
                Description = "test AR Invoice",
                Total = 12M,
                SalesPerson = "MH",
            };

            invoice.Items.Add(new Connector.Interfaces.SAPB1ARInvoiceItem
            {
                ItemCode = "11424JY",
                Price = ItemPrice,
                Qty = ItemQty,
                TaxCode = "0",
                WarehouseCode = "01", // "DEFAULT WHOUSE"
                WorkOrder = "345",
                PurchaseOrderNo = "",
                BatchNumberTemplate = "111-JY-345",
            });


            Connector.Interfaces.SAPB1_PostInvoiceResult res = service.PostARInvoice(BuildTestConnectionSettings(), invoice, null);

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }
            else
            {
                Console.WriteLine(BuildDocNumbers(res));
            }

            PrintTimemarks(res);
        }

        /// <summary>
        /// Reads "/n:" into NumAtCard and "/d:" into DocNum, so "/fpo /n:ABC /d:42" gives NumAtCard
        /// "ABC" and DocNum 42.
        /// </summary>
        static void TestFindPurchaseOrder(string[] args)
        {
            Console.WriteLine("Test find purchase order..");


            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            var req = new Connector.Interfaces.SAPB1FindDocumentRequest()
            {
                NumAtCard = args.Where(m => m.StartsWith("/n:")).Select(m => m.Substring(3)).FirstOrDefault(),
                DocNum = args.Where(m => m.StartsWith("/d:")).Select(m => m.Substring(3)).Select(m => { int val; if (!int.TryParse(m, out val)) return (int?)null; return val; }).FirstOrDefault(),
            };

            Connector.Interfaces.SAPB1_FindPurchaseOrderResult res = service.FindPurchaseOrder(BuildTestConnectionSettings(), req);

            // An error is printed but does not end the routine, so the file below is written on
            // both paths.
            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }

            // The file holds the serialized request, a separator line, then the serialized result.
            var sb = new System.Text.StringBuilder();

            sb.AppendLine(Connector.Server.ConnectorWorker.SerializeObject(req));
            sb.AppendLine("===========");
            sb.AppendLine(Connector.Server.ConnectorWorker.SerializeObject(res));

            // Null parts render as empty text, so a run with only "/n:ABC" writes "R-PO-ABC-.txt".
            // The file is overwritten by any later run with the same values.
            System.IO.File.WriteAllText($"R-PO-{req.NumAtCard}-{req.DocNum}.txt", sb.ToString());

            PrintTimemarks(res);
        }

        static void TestLoadPurchaseOrderTable(string[] args)
        {
            Console.WriteLine("Test load purchase order table..");

            // LoadTable is reached through the concrete SAPB1SharedProviderService, so this
            // routine relies on the worker handing out that type; with any other type the as cast
            // yields null.
            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>() as SAPB1SharedProviderService;
            // Requests the six listed columns from the table named by the second argument.
            Connector.Interfaces.SAPB1_LoadTableResult res = service.LoadTable(BuildTestConnectionSettings(), "OPOR", new[] { "DocEntry", "DocNum", "DocType", "NumAtCard", "CardCode", "CardName" });

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }

            // Only Rows is serialized, to a fixed file name that each run overwrites, and this
            // happens even when ErrorMessage was set.
            System.IO.File.WriteAllText("L-TABLE.txt", Connector.Server.ConnectorWorker.SerializeObject(res.Rows));

            PrintTimemarks(res);
        }

        /// <summary>
        /// Works like TestLoadPurchaseOrderTable, but for a different table and into its own fixed
        /// file.
        /// </summary>
        static void TestLoadGRTable(string[] args)
        {
            Console.WriteLine("Test load GR table..");

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>() as SAPB1SharedProviderService;
            Connector.Interfaces.SAPB1_LoadTableResult res = service.LoadTable(BuildTestConnectionSettings(), "OPDN", new[] { "DocEntry", "DocNum", "DocType", "NumAtCard", "CardCode", "CardName" });

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }

            System.IO.File.WriteAllText("L-GR-TABLE.txt", Connector.Server.ConnectorWorker.SerializeObject(res.Rows));

            PrintTimemarks(res);
        }

        /// <summary>
        /// Only "/n:" is read, so the request's DocNum is left unset.
        /// </summary>
        static void TestFindGoodsReceipt(string[] args)
        {
            Console.WriteLine("Test find goods receipt..");


            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            var req = new Connector.Interfaces.SAPB1FindDocumentRequest()
            {
                NumAtCard = args.Where(m => m.StartsWith("/n:")).Select(m => m.Substring(3)).FirstOrDefault(),
            };

            Connector.Interfaces.SAPB1_FindGRForPurchaseOrderResult res = service.FindGRForPurchaseOrder(BuildTestConnectionSettings(), req);

            if (res.ErrorMessage != null)
            {
                Console.WriteLine(res.ErrorMessage);
            }

            // Without a "/n:" argument, the null NumAtCard concatenates as empty text and the file
            // becomes "R-GR-.txt".
            System.IO.File.WriteAllText("R-GR-" + req.NumAtCard + ".txt", Connector.Server.ConnectorWorker.SerializeObject(res.GoodsReceipts));

            PrintTimemarks(res);
        }

        /// <summary>
        /// Chains two calls: find goods receipts by the "/n:" value, then post an A/P invoice built
        /// from the first receipt found.
        /// </summary>
        static void TestAPInvoiceForGoodsReceipt(string[] args)
        {
            Console.WriteLine("Test posting AP invoice based on goods receipt (EX)..");

            // 1) find goods receipt

            var service = new SAPB1SharedConnectorWorker().GetServiceInstance<Connector.Interfaces.ISAPB1Provider>();

            var gr_req = new Connector.Interfaces.SAPB1FindDocumentRequest()
            {
                NumAtCard = args.Where(m => m.StartsWith("/n:")).Select(m => m.Substring(3)).FirstOrDefault(),
            };

            Connector.Interfaces.SAPB1_FindGRForPurchaseOrderResult gr_res = service.FindGRForPurchaseOrder(BuildTestConnectionSettings(), gr_req);

            if (gr_res.ErrorMessage != null)
            {
                Console.WriteLine(gr_res.ErrorMessage);
            }
            else if (gr_res.GoodsReceipts == null || !gr_res.GoodsReceipts.Any())
            {
                // A null or empty GoodsReceipts list ends the chain here, without posting
                // anything.
                Console.WriteLine("NO GR found!!");
            }
            else
            {
                Console.WriteLine("GR document found!");

                // Writes the same file name as the /fgr routine, so for the same NumAtCard the two
                // routines overwrite each other's output.
                System.IO.File.WriteAllText("R-GR-" + gr_req.NumAtCard + ".txt", Connector.Server.ConnectorWorker.SerializeObject(gr_res.GoodsReceipts));

                // Only the first receipt is used, and any others appear only in the file. The
                // invoice header takes its vendor, its PurchaseOrderNo as InvoiceNumber, and its
                // Total.
                var gr_doc = gr_res.GoodsReceipts.First();

                Console.WriteLine($"GR doc entry {gr_doc.Id}");

                // 2) create AP from GR
                var invoice = new Connector.Interfaces.SAPB1APInvoice()
                {
                    VendorId = gr_doc.VendorId,
                    InvoiceNumber = gr_doc.PurchaseOrderNo,
                    PostingDate = DateTime.Now.Date.AddDays(-2),
                    DueDate = DateTime.Now.Date,
                    Description = "test ap invoice",
                    Total = gr_doc.Total
                };

                // Each receipt line becomes one invoice line with the same item, quantity, price
                // and warehouse. BaseGRDocNum and BaseGRLineNo carry the receipt's DocNum and the
                // line's LineNo to tie the invoice line back to that receipt line.
                foreach (var gr_line in gr_doc.Lines)
                {
                    invoice.Items.Add(new Connector.Interfaces.SAPB1APInvoiceItem
                    {
                        ItemCode = gr_line.ItemCode,
                        Qty = gr_line.Quantity,
                        Price = gr_line.Price,
                        WarehouseCode = gr_line.WarehouseCode,
                        TaxCode = "EX",

                        BaseGRDocNum = gr_doc.DocNum,
                        BaseGRLineNo = gr_line.LineNo,
                    });
                }

                Connector.Interfaces.SAPB1_PostInvoiceResult res = service.PostAPInvoice(BuildTestConnectionSettings(), invoice, null);

                if (res.ErrorMessage != null)
                {
                    Console.WriteLine(res.ErrorMessage);
                }
                else
                {
                    Console.WriteLine(BuildDocNumbers(res));
                }

                // The invoice timings print first; the lookup's timings print after them, and also
                // on the error and not-found paths.
                PrintTimemarks(res);
            }

            PrintTimemarks(gr_res);
        }


        /// <summary>
        /// Formats both identifiers of a posted document: DocNum 1001 with DocumentId 57 gives
        /// "#1001 (DocEntry: 57) OK!".
        /// </summary>
        static string BuildDocNumbers(Connector.Interfaces.SAPB1_PostInvoiceResult invoiceResult)
        {
            return $"#{invoiceResult.DocNum} (DocEntry: {invoiceResult.DocumentId}) OK!";
        }

        /// <summary>
        /// Prints the table name, then one line per column with its index, name and DataType, then
        /// a blank line. After that it prints each row as comma-joined values, or "No rows." when
        /// the row array is null or empty.
        /// </summary>
        static void PrintTable(Connector.Data.ServerDataTable table)
        {
            // The exception goes up to Main's handler, which skips the rest of the calling
            // routine, including its timings.
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            Console.WriteLine("TABLE: '" + table.TableName + "'");

            for(int i = 0; i < table.Columns.Length; i++)
            {
                Console.WriteLine($" COLUMN {i}: {table.Columns[i].Name}, {table.Columns[i].DataType}");
            }

            Console.WriteLine();

            if (table.Rows != null && table.Rows.Length > 0)
            {
                // Each row is an object array whose values are printed in column order.
                foreach (object[] row in table.Rows)
                {
                    Console.WriteLine(string.Join(", ", row));
                }
            }
            else
            {
                Console.WriteLine("No rows.");
            }
        }

        /// <summary>
        /// Does nothing when either the result or its TimeMarks is null. Each mark prints as
        /// "Elapsed - Label", in list order.
        /// </summary>
        static void PrintTimemarks(Connector.Interfaces.SAPB1_BaseResult result)
        {
            if (result?.TimeMarks != null)
            {
                foreach (var timings in result.TimeMarks)
                {
                    Console.WriteLine($"{timings.Elapsed} - {timings.Label}");
                }
            }
        }
    }
}
