/*
 * Runs the service's SAP Business One, SAP ERP, Oracle and Dynamics GP jobs end to end and checks
 * what comes back. Each test seeds a cloud with a form and its catalogs through ServiceHarness and
 * creates a task. It then runs an export, import, connection test or catalog sync through the
 * running service. Results are read back from task values, task comments, cloud state or the ERP
 * database the fixtures hold. SAP ERP tests work on their own copy of the company file and delete
 * it in a finally block. The GP test starts its own cloud server on a free port and drives the
 * export provider directly, through a factory that records every lookup.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Odbc;
using Tests;
using Xunit;
using static ServiceHarness;

/// <summary>
/// The service's Oracle, SAP Business One, Dynamics GP and SAP ERP jobs run from the service's start
/// (ServiceHarness: ZenleMex.exe -console against the cloud stand-in), over the helpers and their stand-ins,
/// with the data ErpHelperFixture makes (Oracle and GP databases on PostgreSQL, a SAP B1 company file).
/// </summary>
public class ErpServiceTests : IClassFixture<ErpHelperFixture>, IClassFixture<ErpServiceTests.SapCompanyFixture>
{
    /// <summary>
    /// Shared by every test in the class through xUnit's class fixture. The SAP Business One tests
    /// use its SapServer for settings and SapQuery to read posted documents back.
    /// </summary>
    readonly ErpHelperFixture data;
    /// <summary>
    /// Hands each SAP ERP test a fresh company file, so no test sees another test's postings.
    /// </summary>
    readonly SapCompanyFixture sap;

    /// <summary>
    /// xUnit builds each fixture once for the class and passes the same instances to every test's
    /// constructor.
    /// </summary>
    public ErpServiceTests(ErpHelperFixture data, SapCompanyFixture sap) { this.data = data; this.sap = sap; }

    /// <summary>
    /// The SAP ERP company (SAPTests' SQLite file) is made once, before the class's first test, and copied per test:
    /// SQLite files written in this process after a service run of the Oracle jobs came out empty under Mono.
    /// </summary>
    public sealed class SapCompanyFixture : IDisposable
    {
        /// <summary>
        /// The single template company, built when the fixture is made. All per-test copies are
        /// taken from its database file, and it is disposed with the fixture.
        /// </summary>
        readonly SAPTests template = new SAPTests();

        /// <summary>
        /// Returns the path of a new copy that the caller owns. Every SAP test deletes its copy in
        /// a finally block, even when assertions fail.
        /// </summary>
        public string Copy()
        {
            // A fresh GUID in "N" format (32 hex digits, no dashes) gives each copy its own name.
            // File.Copy would throw if the target already existed.
            var copy = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "erp_service_sap_" + Guid.NewGuid().ToString("N") + ".db");
            // SapCompany reads the template's private database path by reflection, so the copy is
            // byte-for-byte the template's file.
            System.IO.File.Copy(SapCompany(template), copy);
            return copy;
        }

        /// <summary>
        /// Runs once, after the class's last test, releasing the template company.
        /// </summary>
        public void Dispose() => template.Dispose();
    }

    /// <summary>The service's log lines of this run's jobs.</summary>
    static string Log(ServiceHarness harness) => harness.ServiceLog() + harness.Output;

    /// <summary>
    /// Maps a form field id to an ERP field name. The table argument marks line-level mappings
    /// ("Item" for Business One, "I" for SAP PO matching); the empty default means a header field.
    /// </summary>
    static ExternalSourceMapping Map(int fieldId, string tableField, string table = "") =>
        new ExternalSourceMapping { FieldId = fieldId, Table = table, TableField = tableField };

    // ---------------- SAP Business One

    TalraVan.DataContract.SAPB1ConnectionSettings SapB1(SAPb1AppVesion version, string password = "secret") => new TalraVan.DataContract.SAPB1ConnectionSettings
    {
        Server = data.SapServer, CompanyDB = "SBODEMO", UserLogin = "manager", UserPassword = password, AppVersion = version, PlatformBitness = Connector.Client.PlatformBitness.x64
    };

    /// <summary>
    /// The A/P export writes the new document number into field 8 and a comment naming it. With
    /// IsUniqueCheck set, a second task carrying the same invoice number is refused.
    /// </summary>
    [Fact]
    public void SapB1_APInvoiceTask_IsPostedWithItsDocumentNumber_AndADuplicateIsRefused()
    {
        // A fourth Field argument names the parent table field, so fields 5–7 are columns of table
        // 4. Field 8 has no mapping and only receives the result.
        using (var harness = new ServiceHarness(Seed(601, Field(1, "Vendor", "String"), Field(2, "Invoice No", "String"), Field(3, "Posting date", "Date"),
                   Field(4, "Lines", "Table"), Field(5, "GL", "String", 4), Field(6, "Qty", "Number", 4), Field(7, "Price", "Money", 4), Field(8, "Doc No", "String"))))
        {
            // ResultTxnIDFieldId tells the job which field gets the posted document number. The
            // test reads field 8 back for exactly that reason.
            var settings = new ExportSettings
            {
                Id = "sapb1-ap", Name = "A/P invoices", IntegrationType = IntegrationType.SAPB1_APInvoice, Rules = new RuleBase[0],
                IsUniqueCheck = true, ResultTxnIDFieldId = 8, SyncManagers = new int[0], SAPB1Settings = SapB1(SAPb1AppVesion.v10),
                SAPB1Mapping = new[] { Map(1, "VendorId"), Map(2, "InvoiceNumber"), Map(3, "PostingDate"), Map(5, "GLAccountId", "Item"), Map(6, "Quantity", "Item"), Map(7, "Price", "Item") }
            };
            // Builds the task values for one invoice number. Table field 4 declares row Id 1, and
            // each line value points at it through RowId. Calling it twice with the same number
            // produces the duplicate.
            JObject[] Values(string number) => new[]
            {
                new JObject { ["FieldId"] = 1, ["Text"] = "V100" }, new JObject { ["FieldId"] = 2, ["Text"] = number }, new JObject { ["FieldId"] = 3, ["Date"] = DateTime.Today.ToString("yyyy-MM-dd") },
                new JObject { ["FieldId"] = 4, ["Rows"] = new JArray(new JObject { ["Id"] = 1 }) },
                new JObject { ["FieldId"] = 5, ["RowId"] = 1, ["Text"] = "6100-01" }, new JObject { ["FieldId"] = 6, ["RowId"] = 1, ["Number"] = 3 }, new JObject { ["FieldId"] = 7, ["RowId"] = 1, ["Amount"] = 7.5 },
            };
            // Creates the task in form 601 on the harness's cloud and returns its id.
            var taskId = AddTask(harness, 601, Values("SVC-AP-1"));

            Export(harness, 601, settings, taskId);

            // The null-conditional makes a missing result field fail the NotNull assertion below,
            // rather than throw a NullReferenceException here.
            var docNum = (string)Value(harness, taskId, 8)?["Text"];
            Assert.NotNull(docNum);
            Assert.Contains("SAP Business One result AP invoice document: " + docNum, Comments(harness, taskId));
            // The document number is interpolated unquoted because DocNum is numeric. Rows[0]
            // throws if the number matches no header row.
            var header = data.SapQuery($"select CardCode, NumAtCard, DocTotal from OPCH where DocNum = {docNum}").Rows[0];
            Assert.Equal("SVC-AP-1", header["NumAtCard"]);
            // The one line carries quantity 3 at price 7.5, so the header total is 3 × 7.5 = 22.5.
            Assert.Equal(22.5, Convert.ToDouble(header["DocTotal"]));

            // A new task with the same invoice number "SVC-AP-1" as the posted one.
            var duplicate = AddTask(harness, 601, Values("SVC-AP-1"));
            Export(harness, 601, settings, duplicate);
            // The refusal arrives as a task comment, not as an exception, so the test searches the
            // comments for it.
            Assert.Contains(Comments(harness, duplicate), c => c.Contains("Duplicate invoice document"));
        }
    }

    /// <summary>
    /// The goods receipt's line batch comes from a template mapped to an id no form field has. The
    /// test checks the batch number stored with the posted document.
    /// </summary>
    [Fact]
    public void SapB1_GoodsReceiptTask_IsPostedWithTheBatchNumberTemplate()
    {
        // Fields 3–6 are columns of table 2. Header field 7 receives the id that the batch query
        // below uses as DocEntry.
        using (var harness = new ServiceHarness(Seed(603, Field(1, "PO", "String"), Field(2, "Lines", "Table"), Field(3, "Item", "String", 2), Field(4, "Qty", "Number", 2),
                   Field(5, "Price", "Money", 2), Field(6, "Work order", "String", 2), Field(7, "Receipt", "String"))))
        {
            var settings = new ExportSettings
            {
                Id = "sapb1-gr", Name = "Goods receipts", IntegrationType = IntegrationType.SAPB1_GoodsReceipt, Rules = new RuleBase[0], SyncManagers = new int[0],
                ResultTxnIDFieldId = 7, SAPB1Settings = SapB1(SAPb1AppVesion.v9),
                // a mapped id of 1xxxx that no form field has: the batch number template
                SAPB1Mapping = new[] { Map(1, "PurchaseOrderNo"), Map(3, "ItemCode", "Item"), Map(4, "Quantity", "Item"), Map(5, "UnitPrice", "Item"), Map(6, "WorkOrder", "Item"), Map(10001, "BatchNumberTemplate", "Item") }
            };
            // The asserted batch "PO88-XYZ-WO9" joins three task values with dashes: the PO
            // "PO88", the middle part of item code "AB-XYZ-100", and work order "WO9".
            var taskId = AddTask(harness, 603, new JObject { ["FieldId"] = 1, ["Text"] = "PO88" }, new JObject { ["FieldId"] = 2, ["Rows"] = new JArray(new JObject { ["Id"] = 1 }) },
                new JObject { ["FieldId"] = 3, ["RowId"] = 1, ["Text"] = "AB-XYZ-100" }, new JObject { ["FieldId"] = 4, ["RowId"] = 1, ["Number"] = 2 },
                new JObject { ["FieldId"] = 5, ["RowId"] = 1, ["Amount"] = 10 }, new JObject { ["FieldId"] = 6, ["RowId"] = 1, ["Text"] = "WO9" });

            Export(harness, 603, settings, taskId);

            // Here the result field holds the document entry, not a display number, as the
            // DocEntry filter below shows.
            var documentId = (string)Value(harness, taskId, 7)?["Text"];
            Assert.NotNull(documentId);
            // Rows[0][0] takes the first column of the first matching batch row. It throws if the
            // receipt has no batch.
            Assert.Equal("PO88-XYZ-WO9", data.SapQuery($"select BatchNumber from DocumentBatches where ObjType = 59 and DocEntry = {documentId}").Rows[0][0]);
        }
    }

    /// <summary>
    /// An A/R invoice for customer C100 is posted, and its header is read back from OINV.
    /// </summary>
    [Fact]
    public void SapB1_ARInvoiceTask_IsPostedForTheCustomer()
    {
        using (var harness = new ServiceHarness(Seed(604, Field(1, "Customer", "String"), Field(2, "Ref", "String"), Field(3, "Lines", "Table"), Field(4, "Item", "String", 3),
                   Field(5, "Qty", "Number", 3), Field(6, "Price", "Money", 3), Field(7, "Doc No", "String"))))
        {
            var settings = new ExportSettings
            {
                Id = "sapb1-ar", Name = "A/R invoices", IntegrationType = IntegrationType.SAPB1_ARInvoice, Rules = new RuleBase[0], SyncManagers = new int[0],
                ResultTxnIDFieldId = 7, SAPB1Settings = SapB1(SAPb1AppVesion.v10),
                SAPB1Mapping = new[] { Map(1, "CustomerId"), Map(2, "CustomerRefNo"), Map(4, "ItemCode", "Item"), Map(5, "Qty", "Item"), Map(6, "Price", "Item") }
            };
            // One line of quantity 4 at price 2.5, so the expected DocTotal is 4 × 2.5 = 10.
            var taskId = AddTask(harness, 604, new JObject { ["FieldId"] = 1, ["Text"] = "C100" }, new JObject { ["FieldId"] = 2, ["Text"] = "AR-SVC-1" },
                new JObject { ["FieldId"] = 3, ["Rows"] = new JArray(new JObject { ["Id"] = 1 }) }, new JObject { ["FieldId"] = 4, ["RowId"] = 1, ["Text"] = "BOLT" },
                new JObject { ["FieldId"] = 5, ["RowId"] = 1, ["Number"] = 4 }, new JObject { ["FieldId"] = 6, ["RowId"] = 1, ["Amount"] = 2.5 });

            Export(harness, 604, settings, taskId);

            var docNum = (string)Value(harness, taskId, 7)?["Text"];
            Assert.Contains("SAP Business One result AR invoice document: " + docNum, Comments(harness, taskId));
            var header = data.SapQuery($"select CardCode, NumAtCard, DocTotal from OINV where DocNum = {docNum}").Rows[0];
            // DocTotal is converted to double so it compares equal to the boxed 10.0. The other
            // two values are compared as stored.
            Assert.Equal(new object[] { "C100", "AR-SVC-1", 10.0 }, new[] { header["CardCode"], header["NumAtCard"], Convert.ToDouble(header["DocTotal"]) });
        }
    }

    /// <summary>
    /// GR matching is an import. Fields 6 and 7 start empty and must be filled with the matched
    /// receipt's document number and line.
    /// </summary>
    [Fact]
    public void SapB1_GRMatching_LinksTheInvoiceLineToItsGoodsReceipt()
    {
        using (var harness = new ServiceHarness(Seed(605, Field(1, "PO", "String"), Field(2, "Lines", "Table"), Field(3, "Item", "String", 2), Field(4, "Qty", "Number", 2),
                   Field(5, "Price", "Money", 2), Field(6, "GR DocNum", "String", 2), Field(7, "GR Line", "String", 2))))
        {
            var settings = new ImportSettings
            {
                Id = "sapb1-grm", Name = "GR matching", IntegrationType = IntegrationType.SAPB1_GRMatching, SyncManagers = new int[0], SAPB1Settings = SapB1(SAPb1AppVesion.v9),
                SAPB1Mapping = new[] { Map(1, "PurchaseOrderNo"), Map(3, "ItemCode", "Item"), Map(4, "Quantity", "Item"), Map(5, "Price", "Item"), Map(6, "BaseGRDocNum", "Item"), Map(7, "BaseGRLineNo", "Item") }
            };
            // The task gives only PO, item, quantity and price. The receipt columns are left for
            // the matching job to write.
            var taskId = AddTask(harness, 605, new JObject { ["FieldId"] = 1, ["Text"] = "PO-77" }, new JObject { ["FieldId"] = 2, ["Rows"] = new JArray(new JObject { ["Id"] = 1 }) },
                new JObject { ["FieldId"] = 3, ["RowId"] = 1, ["Text"] = "AB-XYZ-100" }, new JObject { ["FieldId"] = 4, ["RowId"] = 1, ["Number"] = 4 }, new JObject { ["FieldId"] = 5, ["RowId"] = 1, ["Amount"] = 10 });

            Import(harness, 605, settings, taskId);

            Assert.Contains("Matching finished successfully", Comments(harness, taskId));
            // Value is indexed without the null-conditional, so an unfilled field throws instead
            // of failing an assertion.
            Assert.Equal(new[] { "900", "1" }, new[] { (string)Value(harness, taskId, 6)["Text"], (string)Value(harness, taskId, 7)["Text"] });
        }
    }

    /// <summary>
    /// The PO number is typed with surrounding spaces. The import must still find PO-77 and fill
    /// the vendor, document number and both lines.
    /// </summary>
    [Fact]
    public void SapB1_PurchaseOrderImport_FillsTheTaskWithThePOAndItsLines()
    {
        using (var harness = new ServiceHarness(Seed(602, Field(1, "PO No", "String"), Field(2, "Vendor", "String"), Field(3, "Doc Num", "Number"),
                   Field(4, "Lines", "Table"), Field(5, "Item", "String", 4), Field(6, "Qty", "Number", 4))))
        {
            // SourceNumberFieldId picks the field whose text is looked up as the PO number. The
            // mappings then say which PO data lands in which field.
            var settings = new ImportSettings
            {
                Id = "sapb1-po", Name = "PO import", IntegrationType = IntegrationType.SAPB1_POImport, SyncManagers = new int[0],
                SourceNumberFieldId = 1, SAPB1Settings = SapB1(SAPb1AppVesion.v9),
                SAPB1Mapping = new[] { Map(2, "Vendor"), Map(3, "DocNum"), Map(5, "ItemCode", "Item"), Map(6, "Quantity", "Item") }
            };
            var taskId = AddTask(harness, 602, new JObject { ["FieldId"] = 1, ["Text"] = " PO-77 " });

            Import(harness, 602, settings, taskId);

            Assert.Equal("Acme Supplies", (string)Value(harness, taskId, 2)["Text"]);
            // Numeric fields come back under "Number", so the cast reads the document number as an
            // int.
            Assert.Equal(500, (int)Value(harness, taskId, 3)["Number"]);
            // All values of item field 5 are taken from the form and ordered by RowId, so the PO's
            // lines keep their order.
            var items = Task(harness, taskId)["Form"].Where(v => (int)v["Field"]["Id"] == 5).OrderBy(v => (int)v["RowId"]).Select(v => (string)v["Text"]);
            Assert.Equal(new[] { "AB-XYZ-100", "BOLT" }, items);
        }
    }

    /// <summary>
    /// A connection test with a wrong password must report the error message. A vendor catalog set
    /// to sync automatically must reach the cloud.
    /// </summary>
    [Fact]
    public void SapB1_VendorCatalog_ReachesTheCloud_AndAWrongLoginIsReported()
    {
        // No seed is needed: this test creates nothing in a form, it only syncs a catalog.
        using (var harness = new ServiceHarness())
        {
            // Password "nope" must give ConnectionError together with the exact message text.
            var wrong = harness.Service.TestSAPB1Connection(SapB1(SAPb1AppVesion.v10, "nope"));
            Assert.Equal(TestConnectionResultCode.ConnectionError, wrong.Code);
            Assert.Equal("Failed to connect: Invalid user name or password.", wrong.Message);
            Assert.Equal(TestConnectionResultCode.Ok, harness.Service.TestSAPB1Connection(SapB1(SAPb1AppVesion.v9)).Code);

            // With AutoSync on, the service syncs the catalog in the background, so the test polls
            // the cloud instead of waiting on a call.
            harness.Service.ChangeCatalogSyncSettings(new Catalog
            {
                Name = "SAP B1 vendors", Driver = TalraVan.Odbc.OdbcDriver.SAPB1, CatalogType = CatalogTypeEnum.Vendors, AutoSync = true, SAPB1Config = SapB1(SAPb1AppVesion.v10)
            });

            JToken catalog = null;
            // The condition also requires items, because a catalog can exist in the cloud before
            // its rows arrive. The service log becomes the failure message if 60 runs out.
            Assert.True(ServiceHarness.WaitFor(() => (catalog = harness.CloudState()["Catalogs"].FirstOrDefault(c => (string)c["Name"] == "SAP B1 vendors" && c["Items"].Any())) != null, 60), Log(harness));
            // Each item's values are joined with "|" and sorted, since sync order is not fixed.
            // The second vendor's empty third value shows as a trailing "|".
            Assert.Equal(new[] { "V100|Acme Supplies|Net 30", "V200|O'Brien Parts|" }, catalog["Items"].Select(i => string.Join("|", i["Values"].Select(v => (string)v))).OrderBy(v => v));
        }
    }

    // ---------------- SAP ERP (the SAP system is a copy of SAPTests' SQLite company per test)

    static string SapCompany(SAPTests company) =>
        (string)typeof(SAPTests).GetField("database", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(company);

    /// <summary>
    /// The server value is the path of the per-test company copy, not a host name. The password
    /// parameter lets the login test pass a wrong one.
    /// </summary>
    static TalraVan.DataContract.SAPConnectionSettings Sap(string server, string password = "secret") => new TalraVan.DataContract.SAPConnectionSettings
    {
        UserLogin = "rfcuser", UserPassword = password, ClientId = "100", SystemId = "DEV", Server = server, InstanceNo = "00", CompanyCode = "1000"
    };

    /// <summary>The seed with a form and the catalogs SAP tasks pick values from (company codes, vendors, GL codes, cost centers, WBS).</summary>
    static JObject SapSeed(int formId, params JObject[] fields)
    {
        // Starts from the plain seed, then appends five catalogs with ids 950–954. The SAP catalog
        // fields below refer to those ids.
        var seed = Seed(formId, fields);
        // Each catalog has one column, and every item string is wrapped in a one-element array,
        // which is one row with one value.
        foreach (var (id, name, column, items) in new[] { (950, "SAP company codes", "Code", new[] { "1000" }), (951, "SAP vendor list", "Id", new[] { "100200" }),
                     (952, "SAP GL codes", "GL Code", new[] { "400000", "410000" }), (953, "SAP cost center list", "Id", new[] { "471100" }), (954, "SAP WBS list", "Id", new[] { "E0100010001000001" }) })
            ((JArray)seed["catalogs"]).Add(new JObject { ["Id"] = id, ["Name"] = name, ["Columns"] = new JArray(column), ["Items"] = new JArray(items.Select(i => new JArray(i))) });
        return seed;
    }

    /// <summary>
    /// Resolves the cloud's item id by matching the item's first value. Single throws on zero or
    /// several matches. It reads live cloud state, so the harness must already be running.
    /// </summary>
    static JObject CatalogValue(ServiceHarness harness, int fieldId, int catalogId, string value, int? rowId = null) => new JObject
    {
        ["FieldId"] = fieldId, ["RowId"] = rowId,
        ["CatalogItem"] = harness.CloudState()["Catalogs"].Single(c => (int)c["Id"] == catalogId)["Items"].Single(i => (string)i["Values"][0] == value)["Id"]
    };

    /// <summary>
    /// Builds a catalog-typed field and links it to its catalog through CatalogId. A parent id
    /// makes it a table column.
    /// </summary>
    static JObject Catalog(int id, string name, int catalogId, int? parent = null)
    {
        var field = Field(id, name, "Catalog", parent);
        field["CatalogId"] = catalogId;
        return field;
    }

    [Fact]
    public void Sap_InvoiceTask_IsPostedAndItsDocumentNumberComesBack()
    {
        // Each test gets its own company copy. The finally block deletes it even when the harness
        // or an assertion throws.
        var company = sap.Copy();
        try
        {
            // Fields 12–16 are columns of table 11. Of these, 13, 15 and 16 pick from the GL, cost
            // center and WBS catalogs.
            using (var harness = new ServiceHarness(SapSeed(611, Catalog(1, "Company code", 950), Catalog(2, "Vendor", 951), Field(3, "Invoice Number", "String"),
                       Field(4, "Invoice Date", "Date"), Field(5, "PostingDate", "Date"), Field(6, "Invoice Total", "Money"), Field(7, "Tax Code", "String"), Field(8, "Tax", "Money"),
                       Field(9, "Document Number", "String"), Field(10, "System Message", "String"), Field(11, "Invoice Details", "Table"), Field(12, "Item No", "String", 11),
                       Catalog(13, "Item GL Code", 952, 11), Field(14, "Item Total", "Money", 11), Catalog(15, "Item Cost Center", 953, 11), Catalog(16, "Item WBS Element", 954, 11))))
            {
                // No mapping is given: this job works from the field names of the form.
                var settings = new ExportSettings
                {
                    Id = "sap-inv", Name = "SAP invoices", IntegrationType = IntegrationType.SAP, Rules = new RuleBase[0], SyncManagers = new int[0], SAPSettings = Sap(company)
                };
                // The lines total 60 + 40 = 100; adding tax 8 gives the invoice total of 108. Row
                // 1 carries a cost center and row 2 a WBS element.
                var taskId = AddTask(harness, 611, CatalogValue(harness, 1, 950, "1000"), CatalogValue(harness, 2, 951, "100200"), new JObject { ["FieldId"] = 3, ["Text"] = "inv-1" },
                    new JObject { ["FieldId"] = 4, ["Date"] = "2024-03-10" }, new JObject { ["FieldId"] = 5, ["Date"] = "2024-03-12" }, new JObject { ["FieldId"] = 6, ["Amount"] = 108 },
                    new JObject { ["FieldId"] = 7, ["Text"] = "I1" }, new JObject { ["FieldId"] = 8, ["Amount"] = 8 },
                    new JObject { ["FieldId"] = 11, ["Rows"] = new JArray(new JObject { ["Id"] = 1 }, new JObject { ["Id"] = 2 }) },
                    new JObject { ["FieldId"] = 12, ["RowId"] = 1, ["Text"] = "1" }, CatalogValue(harness, 13, 952, "400000", 1), new JObject { ["FieldId"] = 14, ["RowId"] = 1, ["Amount"] = 60 }, CatalogValue(harness, 15, 953, "471100", 1),
                    new JObject { ["FieldId"] = 12, ["RowId"] = 2, ["Text"] = "2" }, CatalogValue(harness, 13, 952, "410000", 2), new JObject { ["FieldId"] = 14, ["RowId"] = 2, ["Amount"] = 40 }, CatalogValue(harness, 16, 954, "E0100010001000001", 2));

                // After the export, the posted document number is expected in field 9.
                Export(harness, 611, settings, taskId);

                // the number after BKPFF in the RW-605 message, as the helper tests read it
                Assert.Equal("1900000001", (string)Value(harness, taskId, 9)?["Text"]);
            }
        }
        finally { System.IO.File.Delete(company); }
    }

    /// <summary>
    /// The paid-status check runs as an export. It reads a document number from the task and writes
    /// the status back.
    /// </summary>
    [Fact]
    public void Sap_PaidStatusIsReadIntoTheTask()
    {
        var company = sap.Copy();
        try
        {
            using (var harness = new ServiceHarness(SapSeed(612, Catalog(1, "Company code", 950), Field(2, "Document Number", "String"), Field(3, "Paid status", "String"))))
            {
                // SourceDocumentFieldId gives the field read as the document number.
                // PaidStatusFieldId gives the field that receives the status text.
                var settings = new ExportSettings
                {
                    Id = "sap-paid", Name = "SAP paid", IntegrationType = IntegrationType.SAP_CheckingPaid, Rules = new RuleBase[0], SyncManagers = new int[0],
                    SAPSettings = Sap(company), SourceDocumentFieldId = 2, PaidStatusFieldId = 3
                };
                // The company code is chosen through the catalog, and document number "5100000007"
                // is looked up in the copied company.
                var taskId = AddTask(harness, 612, CatalogValue(harness, 1, 950, "1000"), new JObject { ["FieldId"] = 2, ["Text"] = "5100000007" });

                Export(harness, 612, settings, taskId);

                Assert.Equal("Paid", (string)Value(harness, taskId, 3)?["Text"]);
            }
        }
        finally { System.IO.File.Delete(company); }
    }

    [Fact]
    public void Sap_PurchaseOrderIsMatchedIntoTheTask()
    {
        var company = sap.Copy();
        try
        {
            // Fields are declared out of id order. Only 4–6 have table 3 as parent; 7–9 are header
            // fields.
            using (var harness = new ServiceHarness(SapSeed(613, Field(1, "PO Number", "String"), Field(2, "System Message", "String"), Field(3, "Invoice Details", "Table"),
                       Field(7, "Invoice Total", "Money"), Field(8, "Tax", "Money"), Field(9, "Freight", "Money"),
                       Field(4, "Item No", "String", 3), Field(5, "Item Total", "Money", 3), Field(6, "Funds", "Money", 3))))
            {
                // Item-level mappings ("I") send the PO line's NET_VALUE to field 5 and
                // FUNDS_AVAILABLE to field 6.
                var settings = new ImportSettings
                {
                    Id = "sap-po", Name = "SAP PO matching", IntegrationType = IntegrationType.SAP_PO_Matching, SyncManagers = new int[0], SAPSettings = Sap(company),
                    SAPMapping = new[] { Map(5, "NET_VALUE", "I"), Map(6, "FUNDS_AVAILABLE", "I") }
                };
                var taskId = AddTask(harness, 613, new JObject { ["FieldId"] = 1, ["Text"] = "4500000001" });

                Import(harness, 613, settings, taskId);

                // Header values have a null RowId, so the JTokenType.Integer filter leaves only
                // line values. Each row becomes item number plus funds; missing funds would leave
                // nothing after the space.
                var rows = Task(harness, taskId)["Form"].Where(v => v["RowId"].Type == JTokenType.Integer).GroupBy(v => (int)v["RowId"]).OrderBy(g => g.Key)
                    .Select(g => $"{(string)g.Single(v => (int)v["Field"]["Id"] == 4)["Text"]} {(decimal?)g.SingleOrDefault(v => (int)v["Field"]["Id"] == 6)?["Decimal"]}").ToArray();
                // only the goods-receipt-based item (GR_IND X) becomes a line; the invoice total is the lines' net value
                Assert.Equal(new[] { "00010 250" }, rows);
                // Money fields come back under "Decimal", hence the decimal cast of the invoice
                // total.
                Assert.Equal(400m, (decimal)Value(harness, taskId, 7)["Decimal"]);
            }
        }
        finally { System.IO.File.Delete(company); }
    }

    /// <summary>
    /// The job must fill one table row per goods receipt of PO 4500000001, each with its receipt
    /// number.
    /// </summary>
    [Fact]
    public void Sap_GoodsReceiptsOfThePOAreMatchedIntoTheTask()
    {
        var company = sap.Copy();
        try
        {
            using (var harness = new ServiceHarness(SapSeed(614, Field(1, "PO Number", "String"), Field(2, "GR", "Table"), Field(3, "Item GR No", "String", 2))))
            {
                var settings = new ImportSettings
                {
                    Id = "sap-gr", Name = "SAP GR matching", IntegrationType = IntegrationType.SAP_GR_Matching, SyncManagers = new int[0], SAPSettings = Sap(company)
                };
                var taskId = AddTask(harness, 614, new JObject { ["FieldId"] = 1, ["Text"] = "4500000001" });

                Import(harness, 614, settings, taskId);

                // Receipt numbers are read from column field 3 and ordered by RowId, so row order
                // is part of the assertion.
                var numbers = Task(harness, taskId)["Form"].Where(v => (int)v["Field"]["Id"] == 3).OrderBy(v => (int)v["RowId"]).Select(v => (string)v["Text"]);
                Assert.Equal(new[] { "5000000001", "5105600001", "5105600002" }, numbers);
            }
        }
        finally { System.IO.File.Delete(company); }
    }

    /// <summary>
    /// Password "wrong" must report SAP's logon message. A cost center catalog queried by "COCC"
    /// must reach the cloud with a single item.
    /// </summary>
    [Fact]
    public void Sap_CostCenterCatalog_ReachesTheCloud_AndAWrongLoginIsReported()
    {
        var company = sap.Copy();
        try
        {
            using (var harness = new ServiceHarness())
            {
                // The same company copy is used for both checks; only the password differs.
                var wrong = harness.Service.TestSAPConnection(Sap(company, "wrong"));
                Assert.Equal(TestConnectionResultCode.ConnectionError, wrong.Code);
                Assert.Equal("Name or password is incorrect (repeat logon)", wrong.Message);

                // Query "COCC" with the Default catalog type names the cost center source. The
                // catalog carries SAP settings instead of a connection string.
                harness.Service.ChangeCatalogSyncSettings(new Catalog
                {
                    Name = "SAP cost centers", Driver = OdbcDriver.SAP, CatalogType = CatalogTypeEnum.Default, Query = "COCC", AutoSync = true, SAPConfig = Sap(company)
                });

                JToken catalog = null;
                Assert.True(ServiceHarness.WaitFor(() => (catalog = harness.CloudState()["Catalogs"].FirstOrDefault(c => (string)c["Name"] == "SAP cost centers" && c["Items"].Any())) != null, 60), Log(harness));
                // Single requires exactly one cost center. Its seven values are joined with "|"
                // and compared in order.
                Assert.Equal("1000-471100|471100|Workshop|1010|J. Smith|Maintenance|1000", string.Join("|", catalog["Items"].Single()["Values"].Select(v => (string)v)));
            }
        }
        finally { System.IO.File.Delete(company); }
    }

    // ---------------- Oracle (the Oracle stand-in over ErpHelperFixture's PostgreSQL database)

    static string OracleConnectionString(string password = ErpHelperFixture.OraPassword) =>
        TalraVan.Odbc.OraDbHelper.GetTestConnectionString(ErpHelperFixture.Ora().DataSource, ErpHelperFixture.OraUser, password);

    /// <summary>
    /// The lookup query runs with the task's invoice number, and the selected columns fill the
    /// mapped fields.
    /// </summary>
    [Fact]
    public void Oracle_LookupImport_FillsTheTaskFromTheInvoiceRow()
    {
        using (var harness = new ServiceHarness(Seed(621, Field(1, "Invoice No", "String"), Field(2, "Vendor", "String"), Field(3, "Amount", "Money"))))
        {
            var ora = ErpHelperFixture.Ora();
            // "{Invoice No}" names the form field whose text goes into the query. The mappings tie
            // positions 1 and 2 of the select list to VENDOR and AMOUNT.
            var settings = new ImportSettings
            {
                Id = "ora-lookup", Name = "Oracle lookup", IntegrationType = IntegrationType.OraDb_Lookup, SyncManagers = new int[0],
                OraDbSettings = new OraDbSettings
                {
                    DataSource = ora.DataSource, UserLogin = ora.UserLogin, UserPassword = ora.UserPassword,
                    FormFieldsQuerySettings = new OraDbQuerySettings { SqlQuery = "select vendor, amount from ap_lookup where invoice_no = '{Invoice No}'" },
                    FieldMapping = new[] { Map(2, "1:VENDOR"), Map(3, "2:AMOUNT") }
                }
            };
            // Only the invoice number is set; vendor and amount must come from the ap_lookup row.
            var taskId = AddTask(harness, 621, new JObject { ["FieldId"] = 1, ["Text"] = "INV-1" });

            Import(harness, 621, settings, taskId);

            Assert.Equal("Acme", (string)Value(harness, taskId, 2)?["Text"]);
            // Amount is a Money field, so it is read from "Decimal" as 100.50.
            Assert.Equal(100.50m, (decimal)Value(harness, taskId, 3)["Decimal"]);
        }
    }

    /// <summary>
    /// Three checks run before the sync: a wrong-password test, a correct one, and a blank query,
    /// which must give an error and no columns.
    /// </summary>
    [Fact]
    public void Oracle_Catalog_ReachesTheCloud_AWrongPasswordAndABlankQueryAreReported()
    {
        using (var harness = new ServiceHarness())
        {
            // Password "scott" must fail, and the message must begin with Oracle's error code.
            var wrong = harness.Service.TestConnectionDiscover(OdbcDriver.Oracle, OracleConnectionString("scott"), Connector.Client.PlatformBitness.x64);
            Assert.False(wrong.IsSuccess);
            Assert.StartsWith("ORA-01017", wrong.Message);
            // The correct password must succeed even with bitness Any.
            Assert.True(harness.Service.TestConnectionDiscover(OdbcDriver.Oracle, OracleConnectionString(), Connector.Client.PlatformBitness.Any).IsSuccess);
            // The query is whitespace only. The x86 bitness and the 30 passed after it do not
            // change the expected error about the query.
            var blank = harness.Service.GetQueryInfoAsync(OdbcDriver.Oracle, OracleConnectionString(), " ", Connector.Client.PlatformBitness.x86, 30);
            Assert.Contains("query", blank.ErrorMessage);
            Assert.Null(blank.Columns);

            // Unlike the SAP catalogs, this one gives its platform as the string "x64" and reaches
            // the database through a connection string.
            harness.Service.ChangeCatalogSyncSettings(new Catalog
            {
                Name = "Oracle invoices", Driver = OdbcDriver.Oracle, Platform = "x64", AutoSync = true, ConnectionString = OracleConnectionString(),
                Query = "select invoice_no, vendor from ap_lookup order by invoice_no"
            });

            JToken catalog = null;
            Assert.True(ServiceHarness.WaitFor(() => (catalog = harness.CloudState()["Catalogs"].FirstOrDefault(c => (string)c["Name"] == "Oracle invoices" && c["Items"].Any())) != null, 60), Log(harness));
            // Results are sorted before comparing, so a different sync order does not fail the
            // test.
            Assert.Equal(new[] { "INV-1|Acme", "INV-2|Globex" }, catalog["Items"].Select(i => string.Join("|", i["Values"].Select(v => (string)v))).OrderBy(v => v));
        }
    }

    // ---------------- Dynamics GP (eConnect stand-in over ErpHelperFixture's PostgreSQL database)

    /// <summary>
    /// GP's own SQL Server reads (EConnectDataProvider: duplicate, vendor and GL checks in T-SQL) cannot run here;
    /// they are answered by <see cref="GpReads"/> through the factory's seam, while the connector is the real one
    /// (x64\GPx64Connector.exe over the eConnect stand-in).
    /// </summary>
    sealed class GpFactory : ZenleMex.ImportExport.IeConnectExporterFactory
    {
        /// <summary>
        /// Every CreateEConnectDataProvider call returns this one instance. That lets the test
        /// read, after the export, every check the job made.
        /// </summary>
        public readonly GpReads Reads = new GpReads();
        /// <summary>
        /// The connector comes from the default factory, so posting goes through the real connector
        /// path.
        /// </summary>
        public ZenleMex.ImportExport.IGPConnectorWrapper CreateGPConnector() => new ZenleMex.ImportExport.DefaultEConnectExporterFactory().CreateGPConnector();
        /// <summary>
        /// The connection string is ignored; every read is answered by Reads.
        /// </summary>
        public ZenleMex.ImportExport.IeConnectDataProvider CreateEConnectDataProvider(string connectionString) => Reads;
    }

    sealed class GpReads : ZenleMex.ImportExport.IeConnectDataProvider
    {
        /// <summary>
        /// Records each check in call order as "doc", "vendor" or "gl" plus the value checked.
        /// </summary>
        public readonly System.Collections.Generic.List<string> Checked = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Records the document number and returns null for every invoice. The export in this test
        /// succeeds with that answer.
        /// </summary>
        public string CheckInvoiceDuplication(Connector.Interfaces.GP_PMTransactionInsert pmTransaction, string dateFormat) { Checked.Add("doc " + pmTransaction.DOCNUMBR); return null; }
        /// <summary>
        /// Reports every vendor as Found, so vendor validation never stops the export.
        /// </summary>
        public ZenleMex.ImportExport.CheckStatus CheckVendorExists(string vendor) { Checked.Add("vendor " + vendor); return ZenleMex.ImportExport.CheckStatus.Found; }
        /// <summary>
        /// Reports every GL code as Found, so both the expense and payables accounts pass.
        /// </summary>
        public ZenleMex.ImportExport.CheckStatus CheckGLCodeExists(string glcode) { Checked.Add("gl " + glcode); return ZenleMex.ImportExport.CheckStatus.Found; }
        public void AttachDocument(string docNumber, string fileName, byte[] fileData) { }
        public ZenleMex.ImportExport.GPPOInfo FindPOByNumber(string poNumber) => null;
        public System.Collections.Generic.List<ZenleMex.ImportExport.GPPOLineItem> GetReceiptPOItems(string poNumber) => null;
        public void Dispose() { }
    }

    /// <summary>
    /// Builds the export provider for form 631 with the recording factory. It exposes the protected
    /// ExportTaskAsync so the test can call it directly.
    /// </summary>
    sealed class GpExport : ZenleMex.ImportExport.GPInvoiceExportProvider
    {
        public GpExport(System.Collections.Generic.IReadOnlyCollection<FieldMetaData> form, ExportSettings settings, ZenleMex.Api.ApiCommunicator api, GpFactory factory)
            : base(631, form, settings, api, null, new ZenleMex.ImportExport.WorkerLogger(), false, factory) { }
        /// <summary>
        /// Returns the provider's own success flag, which the test asserts is true.
        /// </summary>
        public System.Threading.Tasks.Task<bool> Export(TalraVan.Models.LorlerexApi.TaskWithNotes task) => ExportTaskAsync(task);
    }

    [Fact]
    public void Gp_InvoiceTask_BecomesAVoucherWithTheNextVoucherNumber()
    {
        // Integrated security: the eConnect stand-in logs in to PostgreSQL as PGUSER.
        if (Environment.GetEnvironmentVariable("PGUSER") == null) Environment.SetEnvironmentVariable("PGUSER", "postgres");
        // Form 631 picks the vendor from catalog 960 and line GL codes from catalog 961. Both
        // catalogs are appended to the seed below.
        var seed = Seed(631, Catalog(1, "Vendor", 960), Field(2, "Invoice Number", "String"), Field(3, "Invoice Date", "Date"), Field(4, "Invoice Total", "Money"), Field(5, "Tax", "Money"),
            Field(6, "Invoice Details", "Table"), Catalog(7, "Item GL Code", 961, 6), Field(8, "Item Qty", "Number", 6), Field(9, "Item Price", "Money", 6), Field(10, "Item Total", "Money", 6));
        ((JArray)seed["catalogs"]).Add(new JObject { ["Id"] = 960, ["Name"] = "GP vendors", ["Columns"] = new JArray("Id", "Name"), ["Items"] = new JArray { new JArray("ACME", "Acme") } });
        ((JArray)seed["catalogs"]).Add(new JObject { ["Id"] = 961, ["Name"] = "GP accounts", ["Columns"] = new JArray("GL Code"), ["Items"] = new JArray { new JArray("000-6100-00"), new JArray("000-6200-00") } });
        // The cloud server reads its seed from this file, so the seed is written out before the
        // server starts.
        var usersFile = System.IO.Path.GetTempFileName();
        System.IO.File.WriteAllText(usersFile, seed.ToString());
        // Binding to port 0 lets the OS pick a free port. The listener is stopped so the cloud
        // server can bind that port next.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using (var cloud = new LorlerexCloud.CloudServer(port, usersFile))
        {
            cloud.Start();
            // The API client logs in with the same credentials the harness uses against the cloud.
            var api = new ZenleMex.Api.ApiCommunicator(null, new ZenleMex.AppSettings.Settings { Server = cloud.BaseUrl, Login = ServiceHarness.Login, SecretKey = ServiceHarness.Secret });
            // Fetches form 631's field definitions, which the export provider needs to read the
            // task.
            var form = api.GetFormsAsync().Result.Fields[631];
            // Looks up a catalog item's cloud id by its first value, reading the server's "_state"
            // JSON on every call.
            int ItemOf(int catalogId, string value)
            {
                using (var web = new WebClient { Encoding = Encoding.UTF8 })
                    return (int)JObject.Parse(web.DownloadString(cloud.BaseUrl + "_state"))["Catalogs"].Single(c => (int)c["Id"] == catalogId)["Items"].Single(i => (string)i["Values"][0] == value)["Id"];
            }
            var fields = new[]
            {
                new JObject { ["FieldId"] = 1, ["CatalogItem"] = ItemOf(960, "ACME") }, new JObject { ["FieldId"] = 2, ["Text"] = "GP-INV-" + port }, new JObject { ["FieldId"] = 3, ["Date"] = "2026-03-01" },
                new JObject { ["FieldId"] = 4, ["Amount"] = 70 }, new JObject { ["FieldId"] = 5, ["Amount"] = 5 },
                new JObject { ["FieldId"] = 6, ["Rows"] = new JArray(new JObject { ["Id"] = 1 }, new JObject { ["Id"] = 2 }) },
                new JObject { ["FieldId"] = 7, ["RowId"] = 1, ["CatalogItem"] = ItemOf(961, "000-6100-00") }, new JObject { ["FieldId"] = 10, ["RowId"] = 1, ["Amount"] = 40 },
                // without a line total, quantity times price
                new JObject { ["FieldId"] = 7, ["RowId"] = 2, ["CatalogItem"] = ItemOf(961, "000-6200-00") }, new JObject { ["FieldId"] = 8, ["RowId"] = 2, ["Number"] = 3 }, new JObject { ["FieldId"] = 9, ["RowId"] = 2, ["Amount"] = 10 },
            };
            // The JObjects are converted to FormFieldValue for the API. .Result blocks until the
            // task exists.
            var taskId = api.CreateFormTaskAsync(631, fields.Select(f => f.ToObject<TalraVan.Models.FormFieldValue>()).ToArray()).Result.TaskWithNotes.Id;
            // The export takes a task with its notes, so the created task is read back in that
            // shape.
            var task = ZenleMex.ImportExport.TaskHelper.ReadTaskAsync(taskId, api, new ZenleMex.ImportExport.WorkerLogger()).Result;
            // The server is given as "host,port", and the database is the fixture's GP database.
            // BatchNameTemplate should land unchanged in the voucher's bachnumb.
            var settings = new ExportSettings { Id = "gp-inv", IntegrationType = IntegrationType.GPInvoice, Server = $"{ErpHelperFixture.Host},{ErpHelperFixture.Port}", Database = ErpHelperFixture.GpDb, BatchNameTemplate = "TALRORIO" };
            var factory = new GpFactory();

            // The export runs synchronously through .Result and must report success.
            Assert.True(new GpExport(form, settings, api, factory).Export(task).Result);

            // One document check, one vendor check, then for each line its expense GL followed by
            // payables account 000-2100-00. The task never names that payables account.
            Assert.Equal(new[] { "doc GP-INV-" + port, "vendor ACME", "gl 000-6100-00", "gl 000-2100-00", "gl 000-6200-00", "gl 000-2100-00" }, factory.Reads.Checked);
            // The voucher row is found by the port-bearing document number.
            var voucher = ErpHelperFixture.Query(ErpHelperFixture.Odbc(ErpHelperFixture.GpDb), $"select vchnumwk, vendorid, doctype, prchamnt, taxamnt, docamnt, bachnumb from pm10000 where docnumbr = 'GP-INV-{port}'").Rows[0];
            Assert.Matches("^[0-9]{17}$", (string)voucher["vchnumwk"]);
            // Purchases of 70 are the lines' 40 + 3 × 10. Tax of 5 makes the document amount 75,
            // and doctype 1 is the asserted invoice type.
            Assert.Equal(new object[] { "ACME", 1, 70m, 5m, 75m, "TALRORIO" }, new[] { voucher["vendorid"], Convert.ToInt32(voucher["doctype"]), Convert.ToDecimal(voucher["prchamnt"]), Convert.ToDecimal(voucher["taxamnt"]), Convert.ToDecimal(voucher["docamnt"]), voucher["bachnumb"] });
            // each line: an expense debit (type 6) and a payables credit (type 2) of its total
            var dists = ErpHelperFixture.Query(ErpHelperFixture.Odbc(ErpHelperFixture.GpDb), $"select disttype, actnumst, debitamt, crdtamnt from pm_distribution where vchrnmbr = '{voucher["vchnumwk"]}' order by dstsqnum");
            // Rows are ordered by dstsqnum, so the debit/credit pair of each line stays together.
            // Amounts are formatted without decimals.
            Assert.Equal(new[] { "6 000-6100-00 40 0", "2 000-2100-00 0 40", "6 000-6200-00 30 0", "2 000-2100-00 0 30" },
                dists.Rows.Cast<System.Data.DataRow>().Select(r => $"{r["disttype"]} {r["actnumst"]} {Convert.ToDecimal(r["debitamt"]):0} {Convert.ToDecimal(r["crdtamnt"]):0}"));
        }
        System.IO.File.Delete(usersFile);
    }

    /// <summary>
    /// The test connection must return a code and some message, even though the server address
    /// cannot be reached.
    /// </summary>
    [Fact]
    public void Gp_TestConnection_ReportsTheSqlServerErrorAsTheCodeDoes()
    {
        using (var harness = new ServiceHarness())
        {
            // GP's SQL Server is reached with SqlClient before the helper is asked; nothing here speaks its protocol.
            var result = harness.Service.TestGPConnection("127.0.0.1,1", "TWO");
            // Port 1 is not listening, yet the asserted code is DatabaseMismatch rather than a
            // connection error. Only a non-empty message is required besides it.
            Assert.Equal(TestGPConnectionResultCode.DatabaseMismatch, result.Code);
            Assert.False(string.IsNullOrEmpty(result.Message));
        }
    }
}
