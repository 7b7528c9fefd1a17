/*
 * Drives the service's InfV jobs end to end. Each test creates an InfVDatabase, starts a
 * ServiceHarness seeded with a form and registers the InfV data source over the service API. It
 * then runs an export, import or catalog job and checks both the task values in the cloud and the
 * rows in the database. Source and Map build the data source and field mappings every test shares,
 * and all settings name the data source by the one DataSourceId. Rows a job reads are inserted
 * before the data source is added, and tasks are created before Export or Import runs on them.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using Connector.Interfaces;
using Newtonsoft.Json.Linq;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using Tests;
using Xunit;
using static ServiceHarness;

/// <summary>
/// The service's Dorveren VISUAL (InfV) jobs from the service's start (ServiceHarness: ZenleMex.exe -console against
/// the cloud stand-in), with an InfV data source added over WCF that points at an InfVDatabase (PostgreSQL through
/// the Oracle stand-in). The database is made before the harness, so the service inherits its TNS_ADMIN.
/// </summary>
public class InfVServiceTests
{
    /// <summary>
    /// Every settings object and catalog config points at the data source by this id, so Source
    /// must register it under the same value or the jobs find no data source.
    /// </summary>
    const string DataSourceId = "infv-ds";

    /// <summary>
    /// Builds one field mapping. Header fields leave Table empty, while line fields pass "Item" so
    /// the mapped column is read or written per invoice or order line.
    /// </summary>
    static ExternalSourceMapping Map(int fieldId, string tableField, string table = "") =>
        new ExternalSourceMapping { FieldId = fieldId, Table = table, TableField = tableField };

    /// <summary>The data source as the client adds it.</summary>
    static InfVDataSource Source(InfVDatabase db, string password = InfVDatabase.OwnerPassword)
    {
        // Provider, server, database and owner come from the database's own settings, so only the
        // password can differ; passing a wrong one makes the connection test's login fail.
        var settings = db.Settings(password);
        return new InfVDataSource { Id = DataSourceId, Name = "VISUAL test", Provider = settings.Provider, Server = settings.Server, DatabaseName = settings.DatabaseName, OwnerUser = settings.OwnerUser, OwnerPassword = settings.OwnerPassword };
    }

    [Fact]
    public void InvoiceTask_BecomesAPayableWithItsVoucherId_AndADuplicateIsRefused()
    {
        using (var db = new InfVDatabase())
        using (var harness = new ServiceHarness(Seed(701, Field(1, "Vendor", "String"), Field(2, "Invoice No", "String"), Field(3, "Total", "Money"), Field(4, "Invoice date", "Date"),
                   Field(5, "Posting date", "Date"), Field(6, "Payable GL", "String"), Field(7, "Lines", "Table"), Field(8, "GL", "String", 7), Field(9, "Amount", "Money", 7), Field(10, "Voucher", "String"))))
        {
            // The data source must exist in the service before Export runs, because the settings
            // refer to it only by DataSourceId.
            harness.Service.AddOrUpdateInfVDataSource(Source(db));
            // ResultTxnIDFieldId 10 names the field that receives the voucher id the export gets
            // back. Fields 8 and 9 are mapped with table "Item", so each row of the Lines table
            // becomes one payable line.
            var settings = new ExportSettings
            {
                Id = "infv-invoice", Name = "VISUAL invoices", IntegrationType = IntegrationType.InfVInvoice, Rules = new RuleBase[0], SyncManagers = new int[0],
                DataSourceId = DataSourceId, ResultTxnIDFieldId = 10,
                FieldsMapping = new[] { Map(1, "VendorID"), Map(2, "InvoiceID"), Map(3, "Total"), Map(4, "InvoiceDate"), Map(5, "PostingDate"), Map(6, "PayableAccount"), Map(8, "GLAccountID", "Item"), Map(9, "Amount", "Item") }
            };
            // A local function, so the duplicate run gets fresh values with the same invoice
            // number. The line amounts 100 and 50.25 add up to the header total 150.25, and each
            // line value names its row through RowId.
            JObject[] Values(string number) => new[]
            {
                new JObject { ["FieldId"] = 1, ["Text"] = "V1" }, new JObject { ["FieldId"] = 2, ["Text"] = number }, new JObject { ["FieldId"] = 3, ["Amount"] = 150.25 },
                new JObject { ["FieldId"] = 4, ["Date"] = "2026-01-10" }, new JObject { ["FieldId"] = 5, ["Date"] = "2026-01-12" }, new JObject { ["FieldId"] = 6, ["Text"] = "2000" },
                new JObject { ["FieldId"] = 7, ["Rows"] = new JArray(new JObject { ["Id"] = 1 }, new JObject { ["Id"] = 2 }) },
                new JObject { ["FieldId"] = 8, ["RowId"] = 1, ["Text"] = "5200" }, new JObject { ["FieldId"] = 9, ["RowId"] = 1, ["Amount"] = 100 },
                new JObject { ["FieldId"] = 8, ["RowId"] = 2, ["Text"] = "6100" }, new JObject { ["FieldId"] = 9, ["RowId"] = 2, ["Amount"] = 50.25 },
            };
            var taskId = AddTask(harness, 701, Values("SVC-INFV-1"));

            Export(harness, 701, settings, taskId);

            // The voucher is read back from field 10. If it is missing, the failure message lists
            // the task's comments, where the export reports why it stopped.
            var voucher = (string)Value(harness, taskId, 10)?["Text"];
            Assert.False(string.IsNullOrEmpty(voucher), string.Join("\n", Comments(harness, taskId)));
            Assert.Contains("VISUAL result invoice document: " + voucher, Comments(harness, taskId));
            // The payable header is looked up by the returned voucher, and Single fails if the
            // export wrote more than one row for it.
            Assert.Equal("V1 SVC-INFV-1 150.25", string.Join(" ", db.Rows($"SELECT vendor_id, invoice_id, total_amount FROM payable WHERE voucher_id = '{voucher}'").Single()));
            // Lines come back ordered by line_no, so the first task row maps to line one. Amounts
            // are compared as the database prints them, with two decimals, so 100 reads as 100.00.
            Assert.Equal(new[] { "5200 100.00", "6100 50.25" }, db.Rows($"SELECT gl_account_id, amount FROM payable_line WHERE voucher_id = '{voucher}' ORDER BY line_no").Select(r => string.Join(" ", r)));

            // A second task with the same vendor and invoice number is exported with the same
            // settings.
            var duplicate = AddTask(harness, 701, Values("SVC-INFV-1"));
            Export(harness, 701, settings, duplicate);
            // The refusal is reported as a comment on the duplicate task that names its task id.
            Assert.Contains(Comments(harness, duplicate), c => c.Contains($"Task {duplicate}: invoice already exists in VISUAL"));
            // The payable table still holds a single row, so the refused export wrote nothing.
            Assert.Single(db.Rows("SELECT voucher_id FROM payable"));
        }
    }
    [Fact]
    public void PaidState_IsReadBackIntoTheTask_AndAnUnknownVoucherIsNoted()
    {
        using (var db = new InfVDatabase())
        using (var harness = new ServiceHarness(Seed(702, Field(1, "Voucher", "String"), Field(2, "Paid", "Checkmark"), Field(3, "Paid amount", "Money"), Field(4, "Paid on", "Date"), Field(5, "Remaining", "Money"))))
        {
            // Two vouchers for the same vendor: V9 has 100 paid of 250 and V10 has 80 paid of 80,
            // both with status 'P' and a last paid date.
            db.Run("INSERT INTO payable (voucher_id, vendor_id, invoice_id, total_amount, paid_amount, pay_status, last_paid_date) VALUES ('V9', 'V1', 'PAID-1', 250, 100, 'P', '2026-02-01'), ('V10', 'V1', 'PAID-2', 80, 80, 'P', '2026-02-03')");
            harness.Service.AddOrUpdateInfVDataSource(Source(db));
            // Field 1 supplies the voucher to look up, and fields 2 to 5 receive the paid flag,
            // paid amount, paid date and remaining amount.
            var settings = new ExportSettings
            {
                Id = "infv-paid", Name = "VISUAL paid", IntegrationType = IntegrationType.InfVInvoicePaid, Rules = new RuleBase[0], SyncManagers = new int[0],
                DataSourceId = DataSourceId, SourceDocumentFieldId = 1, ResultFieldId = 2, ResultPaidAmountFieldId = 3, ResultPaymentDateFieldId = 4, ResultRemainingAmountFieldId = 5
            };
            // Three tasks: one partly paid voucher, one fully paid voucher and one that names a
            // voucher the table lacks.
            var part = AddTask(harness, 702, new JObject { ["FieldId"] = 1, ["Text"] = "V9" });
            var full = AddTask(harness, 702, new JObject { ["FieldId"] = 1, ["Text"] = "V10" });
            var unknown = AddTask(harness, 702, new JObject { ["FieldId"] = 1, ["Text"] = "NONE" });

            // Only the unknown task is exported explicitly. The other two are not, so their values
            // are waited for below rather than read at once.
            Export(harness, 702, settings, unknown);

            // A voucher with no payable row is reported as a comment on its task.
            Assert.Contains(Comments(harness, unknown), c => c.Contains("VISUAL voucher not found: NONE"));
            // Waits until the paid date of the full task and the remaining amount of the partial
            // one are set; both are needed by the checks that follow.
            Assert.True(ServiceHarness.WaitFor(() => Value(harness, full, 4) != null && Value(harness, part, 5) != null), harness.ServiceLog());
            Assert.Equal("Checked", (string)Value(harness, full, 2)?["Checkmark"]);
            // V10 was paid in full, so its flag is checked and the paid amount is the whole 80.
            Assert.Equal(80m, (decimal)Value(harness, full, 3)["Decimal"]);
            Assert.Equal(new DateTime(2026, 2, 3), ((DateTime)Value(harness, full, 4)["Date"]).Date);
            // V9's remaining amount is 250 total minus 100 paid, which is 150, and its partial
            // payment leaves the flag unchecked.
            Assert.Equal(150m, (decimal)Value(harness, part, 5)["Decimal"]);
            Assert.NotEqual("Checked", (string)Value(harness, part, 2)?["Checkmark"]);
        }
    }

    [Fact]
    public void TestInfVConnection_ReportsOk_AndAWrongLoginAsAConnectionError()
    {
        // The connection test needs no seeded form and no registered data source, because the
        // source is passed to the call directly.
        using (var db = new InfVDatabase())
        using (var harness = new ServiceHarness())
        {
            Assert.Equal(TestConnectionResultCode.Ok, harness.Service.TestInfVConnection(Source(db)).Code);
            // The same source, but with a wrong owner password.
            var wrong = harness.Service.TestInfVConnection(Source(db, "wrong"));
            Assert.Equal(TestConnectionResultCode.ConnectionError, wrong.Code);
            // The login failure surfaces as a connection error, and its message carries this
            // database error code.
            Assert.Contains("ORA-01017", wrong.Message);
        }
    }
    [Fact]
    public void VendorCatalog_ReachesTheCloud_WithTheActiveVendors()
    {
        using (var db = new InfVDatabase())
        using (var harness = new ServiceHarness())
        {
            harness.Service.AddOrUpdateInfVDataSource(Source(db));
            // AutoSync makes the service push the vendor catalog on its own; the test triggers no
            // sync.
            harness.Service.ChangeCatalogSyncSettings(new Catalog
            {
                Name = "VISUAL vendors", Driver = TalraVan.Odbc.OdbcDriver.InfV, CatalogType = CatalogTypeEnum.Vendors, AutoSync = true, InfVConfig = new InfVCatalogConfig { DataSourceId = DataSourceId }
            });

            JToken catalog = null;
            // Waits up to 60 seconds for a catalog of this name with at least one item. On failure
            // the message adds the service log and the harness output.
            Assert.True(ServiceHarness.WaitFor(() => (catalog = harness.CloudState()["Catalogs"].FirstOrDefault(c => (string)c["Name"] == "VISUAL vendors" && c["Items"].Any())) != null, 60), harness.ServiceLog() + harness.Output);
            // Exactly one vendor must come through, and only the first two values of its item are
            // compared, so any further columns do not matter.
            Assert.Equal(new[] { "V1|Acme" }, catalog["Items"].Select(i => string.Join("|", i["Values"].Select(v => (string)v).Take(2))));
        }
    }

    const string PurchaseOrderOfTheRun =
        "INSERT INTO purchase_order (id, vendor_id, site_id, currency_id, order_date, status, terms_id, total_amt_ordered, sell_rate) VALUES ('PO1', 'V1', 'S1', 'US', '2026-01-05', 'R', 'N30', 100, 1);" +
        "INSERT INTO purc_order_line (purc_order_id, line_no, part_id, order_qty, total_received_qty, unit_price, line_status, site_id, gl_expense_acct_id, fixed_charge, trade_disc_percent) VALUES ('PO1', 1, 'P1', 10, 10, 10, 'A', 'S1', '5200', 0, 0);" +
        "INSERT INTO receiver (id, purc_order_id, site_id, received_date) VALUES ('RC1', 'PO1', 'S1', '2026-01-08');" +
        "INSERT INTO receiver_line (receiver_id, line_no, purc_order_id, purc_order_line_no, received_qty, user_received_qty, unit_price, transaction_id) VALUES ('RC1', 1, 'PO1', 1, 10, 10, 10, 501)";

    [Fact]
    public void PurchaseOrderImport_FillsTheInvoiceTaskWithTheVendorAndTheOrderLines()
    {
        using (var db = new InfVDatabase())
        using (var harness = new ServiceHarness(Seed(703, Field(1, "PO Number", "String"), Field(2, "Vendor", "String"), Field(3, "Invoice Total", "Money"), Field(4, "Lines", "Table"),
                   Field(5, "Item Description", "String", 4), Field(6, "Item Qty", "Number", 4), Field(7, "Item Price", "Money", 4), Field(8, "Item GL Code", "String", 4),
                   Field(9, "u_HasDiffBetweenPOTotalAndInvoiceTotal", "Checkmark"), Field(10, "Line No", "String", 4))))
        {
            // The order must be in the database before the import reads it.
            db.Run(PurchaseOrderOfTheRun);
            harness.Service.AddOrUpdateInfVDataSource(Source(db));
            // SourceNumberFieldId 1 takes the order number from field 1. Header field 2 receives
            // the vendor, and the "Item" fields 5, 6, 7, 8 and 10 receive one table row per order
            // line.
            var settings = new ImportSettings
            {
                Id = "infv-po", Name = "VISUAL PO import", IntegrationType = IntegrationType.InfVPurchaseOrderImport, SyncManagers = new int[0], DataSourceId = DataSourceId, SourceNumberFieldId = 1,
                FieldsMapping = new[] { Map(2, "VendorID"), Map(5, "PartIDAndDescription", "Item"), Map(6, "Qty", "Item"), Map(7, "UnitPrice", "Item"), Map(8, "GLExpenseAccountID", "Item"), Map(10, "LineNo", "Item") }
            };
            // The invoice total of 100 equals the order total of 10 × 10, so the comment reports a
            // variance of 0 and field 9 stays unchecked.
            var taskId = AddTask(harness, 703, new JObject { ["FieldId"] = 1, ["Text"] = "PO1" }, new JObject { ["FieldId"] = 3, ["Amount"] = 100 });

            Import(harness, 703, settings, taskId);

            Assert.Contains(Comments(harness, taskId), c => c.Contains("Loaded 1 purchase order(s).") && c.Contains("Variance: 0"));
            Assert.Equal("V1", (string)Value(harness, taskId, 2)?["Text"]);
            // Collects the row value of each mapped line field in the order 5, 6, 7, 8, 10, taking
            // whichever of Text, Number or Decimal it carries. The description field joins the
            // part id with the part's description.
            Assert.Equal("PART#: P1 Steel rod|10|10|5200|1", string.Join("|", new[] { 5, 6, 7, 8, 10 }.Select(f => Task(harness, taskId)["Form"].Single(v => (int)v["Field"]["Id"] == f && v["RowId"] != null))
                .Select(v => (string)(v["Text"] ?? v["Number"] ?? v["Decimal"]))));
            Assert.NotEqual("Checked", (string)Value(harness, taskId, 9)?["Checkmark"]);
        }
    }

    [Fact]
    public void GRMatching_WritesTheReceiverOfEachInvoiceLine_AndApprovesTheTask()
    {
        using (var db = new InfVDatabase())
        using (var harness = new ServiceHarness(Seed(704, Field(1, "PO Number", "String"), Field(2, "Lines", "Table"), Field(3, "Line No", "String", 2), Field(4, "Qty", "Number", 2),
                   Field(5, "Receiver", "String", 2), Field(6, "Received", "Date", 2))))
        {
            // Receipt matching reads the same order and its receiver.
            db.Run(PurchaseOrderOfTheRun);
            harness.Service.AddOrUpdateInfVDataSource(Source(db));
            // Fields mapped with the "Receipt:" prefix are filled from the receiver matched to the
            // line: field 5 expects RC1 and field 6 its received date.
            var settings = new ImportSettings
            {
                Id = "infv-grm", Name = "VISUAL GR matching", IntegrationType = IntegrationType.InfVGRMatching, SyncManagers = new int[0], DataSourceId = DataSourceId, SourceNumberFieldId = 1,
                FieldsMapping = new[] { Map(3, "LineNo", "Item"), Map(4, "Qty", "Item"), Map(5, "Receipt:ReceiverID", "Item"), Map(6, "Receipt:ReceivedDate", "Item") }
            };
            var taskId = AddTask(harness, 704, new JObject { ["FieldId"] = 1, ["Text"] = "PO1" }, new JObject { ["FieldId"] = 2, ["Rows"] = new JArray(new JObject { ["Id"] = 1 }) },
                new JObject { ["FieldId"] = 3, ["RowId"] = 1, ["Text"] = "1" }, new JObject { ["FieldId"] = 4, ["RowId"] = 1, ["Number"] = 10 });

            Import(harness, 704, settings, taskId);

            Assert.Equal("RC1", (string)Value(harness, taskId, 5)?["Text"]);
            Assert.Equal(new DateTime(2026, 1, 8), ((DateTime)Value(harness, taskId, 6)["Date"]).Date);
            // A matched task is approved, and this shows as the approval choice of its last note.
            Assert.Equal("Approved", (string)Task(harness, taskId)["Notes"].Last()["ApprovalChoice"]);
        }
    }
}
