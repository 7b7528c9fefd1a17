/*
 * Drives the running service end to end and checks results where the service writes them. Each
 * DorraRio test instance writes a fresh JSON data file, and the connection's ServerUrl points at
 * it. Exports start through Service.StartExport, and the tests see their effect by polling that
 * file or the task read back over the v3 API with WaitFor. The invoice test depends on order: the
 * invoice export must put the task id into a voucher before a check carrying that id is added and
 * the paid-check export copies it into task fields. SLTests aim at a loopback port with no
 * listener and assert the error text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Odbc;
using Xunit;
using ZenleMex.Api;

namespace Tests
{
    /// <summary>
    /// DorraRio through the running service: invoice export and paid check (ExportDataManager -> ExportWorker ->
    /// DorraRio providers), the DorraRio catalog source (CatalogManager) and TestDorraRioConnection, against the
    /// DorraRio client stand-in (its data file is the "server").
    /// </summary>
    [Collection("ZenleMex service")]
    public class DorraRioTests : IDisposable
    {
        /// <summary>
        /// Shared by every class in the "ZenleMex service" collection, so tasks and catalogs
        /// created here live beside those of other tests.
        /// </summary>
        private readonly ServiceFixture _fx;
        private readonly string _dataFile;
        private readonly DorraRioConnectionSettings _connection;

        public DorraRioTests(ServiceFixture fx)
        {
            _fx = fx;
            // The GUID gives each test instance its own file, and xUnit builds the class once per
            // test, so tests never share DorraRio data.
            _dataFile = Path.Combine(Path.GetTempPath(), $"dorrario-{Guid.NewGuid():N}.json");
            // Seed data: companies 03 and 04, vendors V1 and V2 under 03 and V9 under 04, and one
            // account; apiKey and clientId match the connection settings built next.
            File.WriteAllText(_dataFile, @"{ ""apiKey"": ""go-key"", ""clientId"": ""client-1"",
                ""companies"": [ { ""code"": ""03"", ""name"": ""Main company"" }, { ""code"": ""04"", ""name"": ""Other company"" } ],
                ""vendors"": [ { ""companyCode"": ""03"", ""code"": ""V1"", ""name"": ""First vendor"" }, { ""companyCode"": ""03"", ""code"": ""V2"", ""name"": ""Second vendor"" },
                               { ""companyCode"": ""04"", ""code"": ""V9"", ""name"": ""Vendor of another company"" } ],
                ""accounts"": [ { ""companyCode"": ""03"", ""accountNumber"": ""6100"", ""shortName"": ""Supplies"" } ] }");
            // CompanyCode 03 picks the company whose vendors and batches the service works with;
            // the catalog test relies on it to leave V9 out.
            _connection = new DorraRioConnectionSettings { ServerUrl = _dataFile, APIKey = "go-key", ClientID = "client-1", CompanyCode = "03" };
        }

        /// <summary>
        /// Deletes the data file together with any batches and checks written into it during the
        /// test.
        /// </summary>
        public void Dispose() => File.Delete(_dataFile);

        /// <summary>
        /// An empty Table with the target name in TableField maps a form field to a DorraRio
        /// property; FieldId 0 with a constant supplies a value no form field holds, as with
        /// CompanyCode "03".
        /// </summary>
        private static ExternalSourceMapping Map(int fieldId, string target, string constant = null) =>
            new ExternalSourceMapping { FieldId = fieldId, Table = "", TableField = target, ConstantValue = constant };

        /// <summary>
        /// Each call builds new settings with a fresh Id and no rules or sync managers; the
        /// optional callback sets mapping and result fields before StartExport gets the job, and
        /// callers then poll for the effect with WaitFor.
        /// </summary>
        private void Export(IntegrationType type, Action<ExportSettings> more = null)
        {
            var settings = new ExportSettings
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = type.ToString(),
                IntegrationType = type,
                GOSettings = _connection,
                Rules = new RuleBase[0],
                SyncManagers = new int[0],
            };
            more?.Invoke(settings);
            _fx.Service.StartExport(new ExportJob { FormId = ServiceFixture.InvoiceFormId, Settings = settings });
        }

        /// <summary>
        /// Calls read every 300 ms until done accepts the value and returns it; the deadline is
        /// checked only after a rejected read, so once 40 seconds pass the Assert.True fails with
        /// the what text.
        /// </summary>
        private static T WaitFor<T>(Func<T> read, Func<T, bool> done, string what)
        {
            var until = DateTime.UtcNow.AddSeconds(40);
            while (true)
            {
                var value = read();
                if (done(value)) return value;
                Assert.True(DateTime.UtcNow < until, what);
                Thread.Sleep(300);
            }
        }

        private JObject Task(int id) => (JObject)_fx.CallV3($"v3/task/{id}")["TaskWithNotes"];

        /// <summary>
        /// Returns the whole JSON of the form entry for that field id, or null when the task has no
        /// value for it, so the asserts below test substrings of that JSON.
        /// </summary>
        private static string Field(JObject task, int fieldId) =>
            task["Form"].OfType<JObject>().FirstOrDefault(v => (int)v["Field"]["Id"] == fieldId)?.ToString();

        [Fact]
        public void Invoice_task_becomes_a_batch_and_its_paid_state_comes_back_into_the_task()
        {
            // Six hex characters from a GUID keep the invoice number distinct among tasks in the
            // shared service.
            var invoiceNo = "INV-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var taskId = (int)_fx.CallV3("addform", new JObject
            {
                ["FormId"] = ServiceFixture.InvoiceFormId,
                ["Fields"] = new JArray(
                    new JObject { ["FieldId"] = 1, ["Text"] = invoiceNo },
                    new JObject { ["FieldId"] = 2, ["Text"] = "V1" },
                    new JObject { ["FieldId"] = 3, ["Amount"] = 125.50m },
                    new JObject { ["FieldId"] = 4, ["Date"] = "2024-03-05" })
            })["TaskWithNotes"]["Id"];

            Export(IntegrationType.DorraRioInvoice, s => s.GOMapping = new[]
            {
                Map(1, "InvoiceNumber"), Map(2, "VendorCode"), Map(3, "Total"), Map(4, "InvoiceDate"), Map(0, "CompanyCode", "03"),
            });

            // The batch is found through a voucher whose externalNumber equals the task id, the
            // same link the check added below uses; the null-conditional keeps polling while the
            // file has no invoiceBatches yet.
            var batch = WaitFor(() => JObject.Parse(File.ReadAllText(_dataFile))["invoiceBatches"]?.OfType<JObject>()
                    .FirstOrDefault(b => b["vouchers"].Any(v => (int)v["externalNumber"] == taskId)),
                b => b != null, "no invoice batch for the task");
            Assert.Equal("03", (string)batch["companyCode"]);
            // With a single voucher the batch amount equals the task amount, 125.50.
            Assert.Equal(125.50m, (decimal)batch["batchAmount"]);
            var voucher = batch["vouchers"].Single();
            Assert.Equal("V1", (string)voucher["vendorCode"]);
            Assert.Equal(invoiceNo, (string)voucher["invoice"]["invoiceNumber"]);
            // The form date 2024-03-05 comes out month first, as 03/05/2024.
            Assert.Equal("03/05/2024", (string)voucher["invoice"]["invoiceDate"]);
            Assert.Equal("N", (string)voucher["invoice"]["is1099Invoice"]);
            // Waiting for this note makes the invoice run finish before the check is written and
            // the paid-check run starts.
            WaitFor(() => Task(taskId), t => t["Notes"].Any(n => ((string)n["Text"])?.Contains("successfully exported") == true), "no export comment on the task");

            // The back office pays the voucher; the paid check writes the check into the task.
            new DorraRioApiClient(_dataFile, "go-key", "client-1").AddCheck(new GO_Check
            {
                companyCode = "03", externalNumber = taskId, checkNumber = "CHK-77", checkDate = new DateTime(2024, 4, 1), checkAmount = 125.50m
            });
            // This run maps only the company; result fields 5, 6 and 7 receive number, date and
            // amount of the check whose externalNumber matches the task.
            Export(IntegrationType.DorraRioCheckingPaid, s =>
            {
                s.GOMapping = new[] { Map(0, "CompanyCode", "03") };
                s.ResultPaymentInfoFieldId = 5;
                s.ResultPaymentDateFieldId = 6;
                s.ResultPaidAmountFieldId = 7;
            });

            // Field 5 serves as the sign that the paid run has written back; fields 6 and 7 are
            // read from the same snapshot.
            var paid = WaitFor(() => Task(taskId), t => Field(t, 5) != null, "paid state did not come back");
            Assert.Contains("CHK-77", Field(paid, 5));
            Assert.Contains("2024-04-01", Field(paid, 6));
            // Contains on "125.5" accepts the amount written either as 125.5 or 125.50.
            Assert.Contains("125.5", Field(paid, 7));
        }

        [Fact]
        public void Vendor_catalog_of_the_configured_company_is_synced_into_the_cloud_catalog()
        {
            // AutoSync with Query "VENDOR" and the DorraRio driver makes the service fill the
            // vendor catalog from the connection; the test then only polls the cloud catalog.
            _fx.Wcf.ChangeCatalogSyncSettings(new Catalog
            {
                Id = ServiceFixture.VendorCatalogId,
                Name = "DorraRio vendors",
                Driver = OdbcDriver.DorraRio,
                AutoSync = true,
                Query = "VENDOR",
                CatalogType = CatalogTypeEnum.Default,
                DorraRioConfig = _connection,
            });

            // Waits for at least two rows, the two vendors of company 03.
            var items = WaitFor(() => _fx.CallV3($"catalog/{ServiceFixture.VendorCatalogId}")["CatalogData"]["Data"] as JArray,
                d => d != null && d.Count >= 2, "vendor catalog not synced");
            // Joins each row's values with "|"; for V1 the row starts "03_V1|03|V1|First vendor",
            // its first value joining company and vendor code with an underscore.
            var rows = items.Select(i => string.Join("|", i["Values"].Select(v => (string)v))).ToArray();
            Assert.Contains(rows, r => r.StartsWith("03_V1|03|V1|First vendor"));
            Assert.Contains(rows, r => r.StartsWith("03_V2|03|V2|Second vendor"));
            // V9 belongs to company 04, so it must not appear while the connection names 03.
            Assert.DoesNotContain(rows, r => r.Contains("V9"));
        }

        [Fact]
        public void Test_connection_is_ok_with_the_account_keys_and_reports_a_wrong_key_or_an_unreachable_server()
        {
            Assert.Equal(TestConnectionResultCode.Ok, _fx.Wcf.TestDorraRioConnection(_connection).Code);

            // Without CompanyCode, a wrong key alone must give ConnectionError with a message
            // naming the invalid API key.
            var wrongKey = _fx.Wcf.TestDorraRioConnection(new DorraRioConnectionSettings { ServerUrl = _dataFile, APIKey = "wrong", ClientID = "client-1" });
            Assert.Equal(TestConnectionResultCode.ConnectionError, wrongKey.Code);
            Assert.Contains("invalid API key", wrongKey.Message);

            // Nothing is expected to answer on loopback port 1; only a nonempty message is
            // required, since its text comes from the network layer.
            var unreachable = _fx.Wcf.TestDorraRioConnection(new DorraRioConnectionSettings { ServerUrl = "http://127.0.0.1:1/api", APIKey = "go-key", ClientID = "client-1" });
            Assert.Equal(TestConnectionResultCode.ConnectionError, unreachable.Code);
            Assert.False(string.IsNullOrEmpty(unreachable.Message));
        }
    }

    /// <summary>
    /// Dynamics SL through the running service. DynSLHelper speaks T-SQL to SL's SQL Server, which is not
    /// here: these runs go as far as the code goes without it (mapping, balance check, the connection attempt)
    /// and check that the failure is reported where the code reports it.
    /// </summary>
    [Collection("ZenleMex service")]
    public class SLTests
    {
        private readonly ServiceFixture _fx;
        private readonly DynSLConnectionSettings _noServer;

        public SLTests(ServiceFixture fx)
        {
            _fx = fx;
            // Port 0 lets the OS choose a free port, and stopping the listener at once leaves it
            // closed, so each SQL connection attempt is refused.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Server uses the "host,port" form, and the SLSystem database name is what the
            // expected error message quotes.
            _noServer = new DynSLConnectionSettings { Server = $"127.0.0.1,{port}", SystemDatabase = "SLSystem", UserLogin = "sa", UserPassword = "x", CompanyId = "0060" };
        }

        [Fact]
        public void Test_connection_without_the_SL_server_is_a_connection_error_naming_server_and_database()
        {
            var result = _fx.Wcf.TestSLConnection(_noServer);

            Assert.Equal(TestConnectionResultCode.ConnectionError, result.Code);
            Assert.Contains($"Failed to connect Dynamics SL database {_noServer.Server}/SLSystem", result.Message);
        }

        [Fact]
        public void Voucher_export_refuses_an_unbalanced_invoice_before_any_SQL_and_reports_the_unreachable_server_on_a_balanced_one()
        {
            // Creates an invoice task with vendor V1 and the given total and returns its id; no
            // number or date is set.
            int NewTask(decimal amount) => (int)_fx.CallV3("addform", new JObject
            {
                ["FormId"] = ServiceFixture.InvoiceFormId,
                ["Fields"] = new JArray(new JObject { ["FieldId"] = 2, ["Text"] = "V1" }, new JObject { ["FieldId"] = 3, ["Amount"] = amount })
            })["TaskWithNotes"]["Id"];
            // 99.5 gets "not balanced" before any connection, while 0 passes that check and fails
            // only at the connection, so one export covers both paths.
            var unbalanced = NewTask(99.5m);
            var balanced = NewTask(0m);

            _fx.Service.StartExport(new ExportJob
            {
                FormId = ServiceFixture.InvoiceFormId,
                Settings = new ExportSettings
                {
                    Id = Guid.NewGuid().ToString("N"), Name = "SL vouchers", IntegrationType = IntegrationType.SLVoucher,
                    SLSettings = _noServer, Rules = new RuleBase[0], SyncManagers = new int[0],
                    FieldsMapping = new[]
                    {
                        new ExternalSourceMapping { FieldId = 2, Table = "", TableField = "VendorId" },
                        new ExternalSourceMapping { FieldId = 3, Table = "", TableField = "Total" },
                    },
                }
            });

            string Comments(int id) => string.Join("\n", _fx.CallV3($"v3/task/{id}")["TaskWithNotes"]["Notes"].Select(n => (string)n["Text"]));
            var until = DateTime.UtcNow.AddSeconds(40);
            // Polls until both tasks carry their note, failing after 40 seconds with both tasks'
            // current notes in the message.
            while (!(Comments(unbalanced).Contains("not balanced") && Comments(balanced).Contains("Failed to connect Dynamics SL database")))
            {
                Assert.True(DateTime.UtcNow < until, $"no error comments: '{Comments(unbalanced)}' / '{Comments(balanced)}'");
                Thread.Sleep(300);
            }
            // The unbalanced task must stop before the connection attempt, so it carries no
            // connection error note.
            Assert.DoesNotContain("Failed to connect", Comments(unbalanced));
        }
    }
}
