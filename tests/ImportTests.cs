/*
 * Tests the import pipeline end to end through a ServiceHarness. Each integration test seeds form
 * 600 and builds a source: a CSV file, a watched folder, or tables made by Database. It then saves
 * or starts an import job through the service, waits in the service log for the worker's finished
 * line (Finished), and reads the tasks back with Bills or ServiceHarness.Value. The later tests
 * call settings conversion, ConvertHelper, a provider method reached by reflection, and the
 * schedule calculations directly, with no running job.
 */
using System;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Connector.Client;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Odbc;
using TalraVan.Models.Import;
using TalraVan.Utils;
using Xunit;

/// <summary>
/// Form imports (ImportWorker, DataSourceImportProvider with its search strategies, the MySQL and
/// PostgreSQL providers) run by the service as the program starts it (ServiceHarness), against the
/// cloud stand-in's form 600; PostgreSQL and MariaDB on 127.0.0.1 (.ci/run, .ci/mariadb.sh).
/// Then the rules they rest on: column mapping, value conversion, schedule times.
/// </summary>
public class ImportTests
{
    /// <summary>
    /// Neither connection string names a database; Database appends "Database=...;" to them, and
    /// for the PostgreSQL string it first connects to the postgres database to drop and create the
    /// target.
    /// </summary>
    internal const string Pg = "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Uid=postgres;";
    internal const string My = "Driver={MariaDB Unicode};Server=127.0.0.1;Port=3306;Uid=lorlerex;Pwd=lorlerex;";
    /// <summary>
    /// Must match the id of the form Seed adds. Bills and every StartImport use it to pick that
    /// form's tasks.
    /// </summary>
    private const int FormId = 600;

    /// <summary>
    /// Extends the harness's base seed with form 600. Its fields' LocalIds 1 to 4 are the field ids
    /// that Bills, ServiceHarness.Value and the folder test read back. Field 4 is the Files field
    /// the folder import attaches to.
    /// </summary>
    internal static JObject Seed()
    {
        var seed = ServiceHarness.Seed();
        ((JArray)seed["forms"]).Add(JObject.Parse(@"{ ""id"": 600, ""name"": ""Bills"", ""steps"": [ ""Approval"" ], ""fields"": [
            { ""LocalId"": 1, ""Name"": ""Bill No"", ""Code"": ""No"", ""FieldType"": ""String"" },
            { ""LocalId"": 2, ""Name"": ""Amount"", ""Code"": ""Amount"", ""FieldType"": ""Money"" },
            { ""LocalId"": 3, ""Name"": ""Due"", ""Code"": ""Due"", ""FieldType"": ""Date"" },
            { ""LocalId"": 4, ""Name"": ""Scan"", ""Code"": ""Scan"", ""FieldType"": ""Files"" } ] }"));
        return seed;
    }

    /// <summary>Creates database <paramref name="db"/> anew and runs the statements in it.</summary>
    internal static string Database(string server, string db, params string[] sql)
    {
        // The PostgreSQL branch is chosen by the substring "PostgreSQL" in the server string, so
        // Pg gets a maintenance database to connect to and My connects with none.
        using (var c = new OdbcConnection(server + (server.Contains("PostgreSQL") ? "Database=postgres;" : "")))
        {
            c.Open();
            // Dropping before creating gives each run an empty database whatever an earlier run
            // left. The name is spliced into the SQL as is, so callers pass plain identifiers.
            foreach (var q in new[] { $"DROP DATABASE IF EXISTS {db}", $"CREATE DATABASE {db}" })
                using (var cmd = new OdbcCommand(q, c)) cmd.ExecuteNonQuery();
        }
        // This string is returned and later handed to the service's query and connection calls, so
        // it must carry the new database name.
        var cs = server + $"Database={db};";
        using (var c = new OdbcConnection(cs))
        {
            c.Open();
            // Statements run in the given order on one connection. With none, as for import_slow,
            // the database is just created empty.
            foreach (var q in sql)
                using (var cmd = new OdbcCommand(q, c)) cmd.ExecuteNonQuery();
        }
        return cs;
    }

    /// <summary>
    /// Maps the CSV columns No, Amount and Due to form fields of the same names by display name.
    /// Due maps to a Date field, so the CSV dates must be month-first.
    /// </summary>
    private static JsonColumnMap[] BillMap() => new[]
    {
        new JsonColumnMap { CsvColumn = "No", LorlerexField = "Bill No" },
        new JsonColumnMap { CsvColumn = "Amount", LorlerexField = "Amount" },
        new JsonColumnMap { CsvColumn = "Due", LorlerexField = "Due" }
    };

    /// <summary>Field values of the stand-in's tasks of form 600, keyed by bill number: "amount|due".</summary>
    private static string[] Bills(ServiceHarness h) => h.CloudState()["Tasks"]
        .Where(t => (int?)t["FormTemplateId"] == FormId)
        .Select(t => string.Join("|", new[] { 1, 2, 3 }.Select(id => t["Form"].FirstOrDefault(v => (int)v["Field"]["Id"] == id))
            .Select(v => v == null ? "" : (string)v["Text"] ?? ((decimal?)v["Decimal"])?.ToString("0.##", CultureInfo.InvariantCulture) ?? ((DateTime?)v["Date"])?.ToString("yyyy-MM-dd"))))
        .OrderBy(s => s).ToArray();

    /// <summary>
    /// The service log only grows during one harness, so the nth run of the same job is detected by
    /// waiting for at least n finished lines with that job name.
    /// </summary>
    private static bool Finished(ServiceHarness h, string name, int times) =>
        h.ServiceLog().Split('\n').Count(l => l.Contains($"ImportWorker:RunWorker finished. '{name}'")) >= times;

    [Fact]
    public void CsvImport_SavedAndRunNow_CreatesTasks_ThenUpdatesTheTasksItFinds_AndAMissingColumnAbortsTheJob()
    {
        // A fresh GUID-named directory keeps repeated or parallel runs from sharing the CSV file.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "import-csv-" + Guid.NewGuid().ToString("N"))).FullName;
        var csv = Path.Combine(dir, "bills.csv");
        // "10.50" must come back from Bills as "10.5" and "03/01/2024" as "2024-03-01", because
        // Bills prints decimals with "0.##" and dates as yyyy-MM-dd.
        File.WriteAllText(csv, "No;Amount;Due\nB-1;10.50;03/01/2024\nB-2;20;03/02/2024\n");
        // PkFields "No" is the key that finds an existing task. SyncExistingTasks is set so the
        // second run updates B-1 rather than skipping it.
        var json = new JsonSettings
        {
            Id = "csv-bills", Name = "CSV bills", Path = csv, Delimiter = ";",
            ImportSettings = new JsonImportSettings { PkFields = new[] { "No" }, SyncExistingTasks = true, ImportRules = new[] { new JsonImportRule { ColumnMap = BillMap() } } }
        };
        using (var h = new ServiceHarness(Seed()))
        {
            // The same serialized string is passed later to RemoveConfig, which takes the config
            // text as well as the form id.
            var config = JsonConvert.SerializeObject(json);
            h.Service.AddOrUpdateConfig(FormId, config);
            Assert.Equal("CSV bills", h.Service.GetItems().DataSyncConfig.Single(c => c.FormId == FormId).Name);

            // StartImport runs the job at once, with no schedule set. The settings object is
            // rebuilt from the JSON form on each call.
            h.Service.StartImport(new ImportJob { FormId = FormId, Settings = json.GetImportSettings() });
            Assert.True(ServiceHarness.WaitFor(() => Finished(h, "CSV bills", 1), 60));
            Assert.Equal(new[] { "B-1|10.5|2024-03-01", "B-2|20|2024-03-02" }, Bills(h));

            // Second run: B-1 changed (a decimal comma is read as a point), B-3 new; B-2 is left as it is.
            File.WriteAllText(csv, "No;Amount;Due\nB-1;11,25;03/05/2024\nB-3;5;\n");
            // B-2 is absent from this file, so the second run does not remove it. B-3 has an empty
            // Due, which shows up as an empty last segment in Bills.
            h.Service.StartImport(new ImportJob { FormId = FormId, Settings = json.GetImportSettings() });
            Assert.True(ServiceHarness.WaitFor(() => Finished(h, "CSV bills", 2), 60));
            // B-1 keeps a single task with new values, which shows the key lookup found it. Had it
            // failed, a fourth task would appear and the array would not match.
            Assert.Equal(new[] { "B-1|11.25|2024-03-05", "B-2|20|2024-03-02", "B-3|5|" }, Bills(h));
            // "1 created, 1 updated" counts B-3 and B-1 from the second run's file.
            Assert.Contains("Tasks: 1 created, 1 updated", h.ServiceLog());

            // A mapped column the file lacks stops the job before any task is touched.
            File.WriteAllText(csv, "No;Sum;Due\nB-4;1;\n");
            h.Service.StartImport(new ImportJob { FormId = FormId, Settings = json.GetImportSettings() });
            // The aborted run still writes a finished line, which is why waiting for the third one
            // works here.
            Assert.True(ServiceHarness.WaitFor(() => Finished(h, "CSV bills", 3), 60));
            Assert.Contains("Import settings column not found: Amount", h.ServiceLog());
            // Still three tasks: B-4 was not created, so the missing Amount column stopped the
            // whole file, not just one row.
            Assert.Equal(3, Bills(h).Length);

            // Disabling keeps the config listed but not enabled. Only RemoveConfig takes it off
            // the list.
            h.Service.SetImportExportSyncState("csv-bills", false);
            Assert.DoesNotContain(h.Service.GetItems().DataSyncConfig, c => c.FormId == FormId && c.IsSyncEnabled);
            h.Service.RemoveConfig(FormId, config);
            Assert.DoesNotContain(h.Service.GetItems().DataSyncConfig, c => c.FormId == FormId);
        }
    }
    [Fact]
    public void FolderImport_OnItsRealtimeSchedule_MakesATaskPerFileWithTheFileAttached_AndMovesTheFile()
    {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "import-folder-" + Guid.NewGuid().ToString("N"))).FullName;
        var inbox = Directory.CreateDirectory(Path.Combine(root, "in")).FullName;
        var done = Directory.CreateDirectory(Path.Combine(root, "done")).FullName;
        var json = new JsonSettings
        {
            Id = "folder-scans", Name = "Scans", Path = inbox,
            ImportSettings = new JsonImportSettings { ImportFolder = true, FilesField = "Scan", MovePath = done, ScheduledRealtime = true }
        };
        using (var h = new ServiceHarness(Seed()))
        {
            h.Service.AddOrUpdateConfig(FormId, JsonConvert.SerializeObject(json));
            File.WriteAllText(Path.Combine(inbox, "scan1.txt"), "first scan");

            // Waits for both the move into done and the task, since either can show up first.
            Assert.True(ServiceHarness.WaitFor(() => Directory.GetFiles(done).Length == 1 && h.CloudState()["Tasks"].Any(), 60));
            var task = h.CloudState()["Tasks"].Single();
            // Field 4 is the Files field named by FilesField. The attachment keeps the source
            // file's name.
            Assert.Equal("scan1.txt", (string)task["Form"].Single(v => (int)v["Field"]["Id"] == 4)["Files"].Single()["Name"]);
            Assert.Empty(Directory.GetFiles(inbox));
            // The moved file keeps its original name after an added prefix that ends in "_".
            Assert.EndsWith("_scan1.txt", Directory.GetFiles(done).Single());
        }
    }

    [Fact]
    public void DatabaseHelpers_And_MySqlAndPostgreSqlImports_ReadMariaDbAndPostgres_IntoTheForm()
    {
        // Builds a MariaDB database with two tables; empty_bills has no rows and is used to check
        // that columns are reported even for an empty result. M-2 has a NULL due, which Bills
        // prints as an empty segment.
        var my = Database(My, "import_my", "CREATE TABLE bills(no varchar(10), amount decimal(10,2), due date)",
            "INSERT INTO bills VALUES ('M-1',3.50,'2024-02-03'),('M-2',4,NULL)", "CREATE TABLE empty_bills(no varchar(10))");
        var pg = Database(Pg, "import_pg", "CREATE TABLE bills(no varchar(10), amount numeric(10,2), due date)",
            "INSERT INTO bills VALUES ('P-1',1.5,'2024-01-02')");
        // Database mappings use numeric field ids (1, 2, 3 as seeded) rather than the field names
        // the CSV maps use.
        var mapping = new[] { new JsonSqlDbMapping { FieldId = 1, TableField = "no" }, new JsonSqlDbMapping { FieldId = 2, TableField = "amount" }, new JsonSqlDbMapping { FieldId = 3, TableField = "due" } };
        var mySettings = new JsonSettings { Id = "my-bills", Name = "MariaDB bills", IntegrationType = JsonIntegrationType.MySQL_Import,
            ImportSettings = new JsonImportSettings { PkFields = new[] { "no" }, MySQLDbSettings = new JsonMySQLDbSettings { DriverName = "MariaDB Unicode",
                ServerName = "127.0.0.1", DatabaseName = "import_my", UserLogin = "lorlerex", UserPassword = "lorlerex",
                TableSource = new JsonTableSourceSettings { Type = DataSourceObjectType.Query, QueryText = "select no, amount, due from bills" }, FieldMapping = mapping } } };
        var pgSettings = new JsonSettings { Id = "pg-bills", Name = "PostgreSQL bills", IntegrationType = JsonIntegrationType.PostgreSQL_Import,
            ImportSettings = new JsonImportSettings { PkFields = new[] { "no" }, PostgreSQLDbSettings = new JsonPostgreSQLDbSettings {
                ServerName = "127.0.0.1", DatabaseName = "import_pg", UserLogin = "postgres", UserPassword = "",
                TableSource = new JsonTableSourceSettings { Type = DataSourceObjectType.Query, QueryText = "select no, amount, due from bills" }, FieldMapping = mapping } } };
        using (var h = new ServiceHarness(Seed()))
        {
            // With the right password discovery succeeds. The message and error text are joined
            // into the assertion message to help diagnose a failure.
            var found = h.Service.TestConnectionDiscover(OdbcDriver.MySql, my, PlatformBitness.Unknown);
            Assert.True(found.IsSuccess, found.Message + found.ErrorMessage);
            Assert.False(h.Service.TestConnectionDiscover(OdbcDriver.MySql, my.Replace("Pwd=lorlerex", "Pwd=wrong"), PlatformBitness.X64).IsSuccess);
            // Columns come back in the query's select order.
            Assert.Equal(new[] { "no", "amount", "due" }, h.Service.GetQueryInfoAsync(OdbcDriver.Odbc, pg, "select no, amount, due from bills", PlatformBitness.X64, 30).Columns);
            // A quick query started with StartQueryInfoAsync already carries its Result, so no
            // polling is needed.
            var started = h.Service.StartQueryInfoAsync(OdbcDriver.Odbc, my, "select no from empty_bills", PlatformBitness.X64, 30);
            Assert.Equal(new[] { "no" }, started.Result.Columns);
            // A query on a missing table is reported through ErrorMessage on the result rather
            // than as an exception.
            Assert.NotNull(h.Service.GetQueryInfoAsync(OdbcDriver.Odbc, my, "select * from missing", PlatformBitness.X64, 30).ErrorMessage);
            // The query returns a name and a schema-qualified name per table, and it orders by the
            // first column, so the asserted order is fixed.
            var tables = h.Service.GetTableInfo(OdbcDriver.Odbc, my, "select table_name, concat('import_my.', table_name) from information_schema.tables where table_schema = 'import_my' order by 1", PlatformBitness.X64);
            Assert.Equal(new[] { "bills", "empty_bills" }, tables.Tables.Select(t => t.Name));

            // Both jobs are queued for the same form. The wait watches only the PostgreSQL job's
            // finished line, with a 200-second limit.
            h.Service.StartImport(new ImportJob { FormId = FormId, Settings = mySettings.GetImportSettings() });
            h.Service.StartImport(new ImportJob { FormId = FormId, Settings = pgSettings.GetImportSettings() });
            Assert.True(ServiceHarness.WaitFor(() => Finished(h, "PostgreSQL bills", 1), 200));
            // Rows from both databases must land as separate tasks of form 600: three in all.
            Assert.Equal(new[] { "M-1|3.5|2024-02-03", "M-2|4|", "P-1|1.5|2024-01-02" }, Bills(h));
        }
    }

    [Fact]
    public void TaskIdImport_UpdatesExactlyTheTaskWhoseIdTheRowCarries()
    {
        var csv = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "import-taskid-" + Guid.NewGuid().ToString("N"))).FullName, "ids.csv");
        using (var h = new ServiceHarness(Seed()))
        {
            // The two tasks are identical in their fields, so only the task id can tell them
            // apart. AddTask returns the new task's id.
            var first = ServiceHarness.AddTask(h, FormId, new JObject { ["FieldId"] = 1, ["Text"] = "B-1" }, new JObject { ["FieldId"] = 2, ["Amount"] = 10 });
            var second = ServiceHarness.AddTask(h, FormId, new JObject { ["FieldId"] = 1, ["Text"] = "B-1" }, new JObject { ["FieldId"] = 2, ["Amount"] = 10 });
            // One row carries the second task's real id. The other carries an id the harness never
            // issued.
            File.WriteAllText(csv, $"Id;Amount\n{second};42\n999999;5\n");
            var json = new JsonSettings { Id = "csv-ids", Name = "CSV by task id", Path = csv, Delimiter = ";",
                ImportSettings = new JsonImportSettings { UseTaskIdSearch = true, PkFields = new[] { "Id" }, ImportRules = new[] { new JsonImportRule { ColumnMap = new[] {
                    new JsonColumnMap { CsvColumn = "Id", LorlerexField = "Bill No", CustomFormat = "TaskId" }, new JsonColumnMap { CsvColumn = "Amount", LorlerexField = "Amount" } } } } } };

            h.Service.StartImport(new ImportJob { FormId = FormId, Settings = json.GetImportSettings() });
            Assert.True(ServiceHarness.WaitFor(() => Finished(h, "CSV by task id", 1), 60));
            Assert.Equal(42m, (decimal)ServiceHarness.Value(h, second, 2)["Decimal"]);
            // The first task keeps 10, which shows the update touched only the task whose id
            // matched.
            Assert.Equal(10m, (decimal)ServiceHarness.Value(h, first, 2)["Decimal"]);
            // An id the cloud does not know is reported, and its row becomes a new task.
            Assert.Contains("Task ID 999999 does not exist.", h.ServiceLog());
            // Three tasks: the two added above plus one created for the unknown id row, whose
            // amount is 5.
            Assert.Equal(3, Bills(h).Length);
            Assert.Contains("|5|", Bills(h));
        }
    }

    [Fact]
    public void SearchTaskImport_FindsTheTaskByItsKeyThroughTheServerSearch_AndCreatesOneForAnUnknownKey()
    {
        var csv = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "import-search-" + Guid.NewGuid().ToString("N"))).FullName, "bills.csv");
        // The second S-2 row finds the task the first one created instead of making another.
        File.WriteAllText(csv, "No;Amount;Due\nS-1;7;03/01/2024\nS-2;8;\nS-2;;04/05/2024\n");
        using (var h = new ServiceHarness(Seed()))
        {
            ServiceHarness.AddTask(h, FormId, new JObject { ["FieldId"] = 1, ["Text"] = "S-1" }, new JObject { ["FieldId"] = 2, ["Amount"] = 1 });
            // S-10 shares the prefix of S-1; it stays at amount 1 in the expected result, so the
            // search for S-1 must not match it.
            ServiceHarness.AddTask(h, FormId, new JObject { ["FieldId"] = 1, ["Text"] = "S-10" }, new JObject { ["FieldId"] = 2, ["Amount"] = 1 });
            var json = new JsonSettings { Id = "csv-search", Name = "CSV by search", Path = csv, Delimiter = ";",
                ImportSettings = new JsonImportSettings { UseSearchTask = true, PkFields = new[] { "No" }, ImportRules = new[] { new JsonImportRule { ColumnMap = BillMap() } } } };

            h.Service.StartImport(new ImportJob { FormId = FormId, Settings = json.GetImportSettings() });
            Assert.True(ServiceHarness.WaitFor(() => Finished(h, "CSV by search", 1), 60));
            // S-1 is updated in place to 7, and exactly one S-2 task exists.
            Assert.Equal(new[] { "S-1|7|2024-03-01", "S-10|1|", "S-2|8|2024-04-05" }, Bills(h));
        }
    }

    [Fact]
    public void CsvImport_WhoseFormCatalogTheCloudCannotGive_IsRetriedWithoutTouchingTasks()
    {
        var csv = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "import-catalog-" + Guid.NewGuid().ToString("N"))).FullName, "bills.csv");
        File.WriteAllText(csv, "No;Amount;Due\nC-1;7;03/01/2024\n");
        var seed = Seed();
        ((JArray)seed["forms"].Single(f => (int)f["id"] == FormId)["fields"]).Add(JObject.Parse(@"{ ""LocalId"": 5, ""Name"": ""Vendor"", ""Code"": ""Vendor"", ""FieldType"": ""Catalog"", ""CatalogId"": 9999 }"));
        using (var h = new ServiceHarness(seed))
        {
            var json = new JsonSettings { Id = "csv-catalog", Name = "CSV with catalog", Path = csv, Delimiter = ";",
                ImportSettings = new JsonImportSettings { PkFields = new[] { "No" }, ImportRules = new[] { new JsonImportRule { ColumnMap = BillMap() } } } };

            h.Service.StartImport(new ImportJob { FormId = FormId, Settings = json.GetImportSettings() });
            Assert.True(ServiceHarness.WaitFor(() => Finished(h, "CSV with catalog", 1), 60));
            Assert.Contains("Failed to load catalog 9999 from Lorlerex.", h.ServiceLog());
            // No task is created: the catalog failure stops the job before any row is written.
            Assert.Empty(Bills(h));
        }
    }

    [Fact]
    public void StartQueryInfo_OnASlowQuery_IsPolledWithCheckQueryInfoStatus_UntilItsColumnsCome()
    {
        // An empty database is enough, because the query below reads no tables.
        var pg = Database(Pg, "import_slow");
        using (var h = new ServiceHarness(Seed()))
        {
            // The service answers at once only within 55 s; a longer query is handed back as an operation to poll.
            var operation = h.Service.StartQueryInfoAsync(OdbcDriver.Odbc, pg, "select 1 as a, 2 as b from pg_sleep(58)", PlatformBitness.X64, 300);
            Assert.Equal(AsyncOperationStatus.InProgress, operation.Status);
            // Polls every 2 seconds. Each check must return an operation while the query runs; a
            // null would fail the NotNull assertion.
            while (operation.Status == AsyncOperationStatus.InProgress)
            {
                System.Threading.Thread.Sleep(2000);
                operation = h.Service.CheckQueryInfoStatusAsync(operation.Id);
                Assert.NotNull(operation);
            }
            Assert.Equal(new[] { "a", "b" }, operation.Result.Columns);
            // Once the finished result has been handed out, the id is no longer known and the
            // check returns null.
            Assert.Null(h.Service.CheckQueryInfoStatusAsync(operation.Id));
        }
    }

    [Fact]
    public void ConfigColumns_FallBackToTheFieldName_AndOnlyTheLastRuleCatchesEveryRow()
    {
        // Two rules keyed on column Kind. The first has no CsvColumn in its map, and the second
        // maps Total to a field given by code.
        var settings = new JsonSettings { Id = "x", Path = "/tmp/x.csv", ImportSettings = new JsonImportSettings { ImportRules = new[]
        {
            new JsonImportRule { CsvColumn = "Kind", Values = new[] { "bill" }, ColumnMap = new[] { new JsonColumnMap { LorlerexField = "Amount" } } },
            new JsonImportRule { CsvColumn = "Kind", Values = new[] { "credit" }, ColumnMap = new[] { new JsonColumnMap { CsvColumn = "Total", LorlerexFieldCode = "Amount" } } }
        } } }.GetImportSettings();

        var rules = settings.Rules.Cast<ImportRule>().ToArray();
        // With no CsvColumn the map uses the field name "Amount" as the column name.
        Assert.Equal("Amount", rules[0].Map[0].CsvColumnName);
        // The first rule keeps its Equal condition on Kind = "bill".
        Assert.Equal(ImportRuleRelator.Equal, rules[0].Condition.Relator);
        Assert.Equal("Total", rules[1].Map[0].CsvColumnName);
        Assert.Null(rules[1].Map[0].LorlerexColumnName);
        // The last rule becomes True and catches every row, even though it names Kind and
        // "credit".
        Assert.Equal(ImportRuleRelator.True, rules[1].Condition.Relator);
        // Giving both a field name and a field code in one map entry is rejected as invalid
        // config.
        Assert.Throws<InvalidConfigException>(() => JsonColumnMap.ConvertMap(new[] { new JsonColumnMap { LorlerexField = "A", LorlerexFieldCode = "A" } }));
    }

    [Fact]
    public void Values_AcceptCommaOrPointDecimals_AndMonthFirstDates_ElseTheLineIsAborted()
    {
        // A comma is read as the decimal separator, so "11,25" is 11.25. A point works too, and
        // "1234.50" is 1234.5.
        Assert.Equal(11.25m, ConvertHelper.GetNumber("11,25", NumberStyles.Number));
        Assert.Equal(1234.5m, ConvertHelper.GetNumber("1234.50", NumberStyles.Number));
        Assert.Null(ConvertHelper.GetNumber(" ", NumberStyles.Number));
        Assert.Equal(new DateTime(2024, 3, 5), ConvertHelper.GetDateMMDDYY("03/05/2024"));
        // A trailing time is accepted and dropped. A single-digit month and day ("1/2") parse as
        // January 2.
        Assert.Equal(new DateTime(2024, 1, 2), ConvertHelper.GetDateMMDDYY("1/2/2024 12:00:00 AM"));
        // The number 20240315 is read as year 2024, month 03, day 15.
        Assert.Equal(new DateTime(2024, 3, 15), ConvertHelper.GetDateNumber(20240315m));
        // An ISO date and a word where a number is expected both throw LineAbortException, which
        // aborts the line.
        Assert.Throws<TalraVan.Exceptions.LineAbortException>(() => ConvertHelper.GetDateMMDDYY("2024-03-05"));
        Assert.Throws<TalraVan.Exceptions.LineAbortException>(() => ConvertHelper.GetNumber("ten", NumberStyles.Number));
    }

    /// <summary>GP order matching fills each mapped table with the order's lines, and each table lists only its own new rows.</summary>
    [Fact]
    public void GPPOMatching_EachTableListsOnlyTheRowsWrittenForIt()
    {
        // Two table fields, 10 and 20, each with one child column (11 and 21).
        var form = new System.Collections.Generic.List<FieldMetaData>
        {
            new FieldMetaData { LocalId = 10, Name = "Lines", IsTable = true }, new FieldMetaData { LocalId = 11, Name = "Item", ParentId = 10 },
            new FieldMetaData { LocalId = 20, Name = "Receipt", IsTable = true }, new FieldMetaData { LocalId = 21, Name = "Description", ParentId = 20 }
        };
        // Both child columns take values from the same source table "Items", which is what could
        // make one table's rows show up in the other.
        var mapping = new[]
        {
            new ExternalSourceMapping { FieldId = 11, Table = "Items", TableField = "Id" }, new ExternalSourceMapping { FieldId = 21, Table = "Items", TableField = "Description" }
        };
        // The last three constructor arguments are null; only the form, the mapping and the
        // settings are given here.
        var provider = new ZenleMex.ImportExport.GPPOMatchingProvider(1, form, new ImportSettings { GPMapping = mapping }, null, null, null);
        var order = new ZenleMex.ImportExport.GPPOInfo { LineItems = new System.Collections.Generic.List<ZenleMex.ImportExport.GPPOLineItem>
        {
            new ZenleMex.ImportExport.GPPOLineItem { ItemId = "A", ItemDescription = "Bolt", ItemOrdered = 1 },
            new ZenleMex.ImportExport.GPPOLineItem { ItemId = "B", ItemDescription = "Nut", ItemOrdered = 2 }
        } };

        // BuildTaskChanges is non-public, so it is called through reflection. The task has an
        // empty form, so there are no existing rows to keep.
        var changes = (FormFieldValue[])typeof(ZenleMex.ImportExport.GPPOMatchingProvider).GetMethod("BuildTaskChanges", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(provider, new object[] { new TalraVan.Models.LorlerexApi.TaskWithNotes { Form = new TalraVan.Models.LorlerexApi.FormValue[0] }, mapping, order });

        // Two order lines give rows 0 and 1 in each table, not rows 0 to 3 shared across both.
        Assert.Equal(new[] { 0, 1 }, changes.Single(c => c.FieldId == 10).Rows.Select(r => r.Id));
        Assert.Equal(new[] { 0, 1 }, changes.Single(c => c.FieldId == 20).Rows.Select(r => r.Id));
    }

    [Fact]
    public void Schedule_FixedTimesFireOncePerDay_AndRealtimeRunsOnFiveSecondBoundaries()
    {
        var day = new DateTime(2024, 5, 6);
        var fixedTimes = new JsonImportSettings { ScheduledTimes = new[] { "09:30", "17:00" } };
        // At 09:00 nothing is due yet. At 09:30:20 the 09:30 time fires, and at 09:30:40 it does
        // not fire a second time.
        Assert.False(fixedTimes.ShouldRun(day.AddHours(9)));
        Assert.True(fixedTimes.ShouldRun(day.AddHours(9).AddMinutes(30).AddSeconds(20)));
        Assert.False(fixedTimes.ShouldRun(day.AddHours(9).AddMinutes(30).AddSeconds(40)));
        // After 09:30 has fired, NextRun moves on to the day's next time, 17:00.
        Assert.Equal(day.AddHours(17), fixedTimes.NextRun);
        // After the last time of the day, the next run is the first time on the following day.
        Assert.Equal(day.AddDays(1).AddHours(9).AddMinutes(30), fixedTimes.GetNextRun(day.AddHours(18)));

        var realtime = new JsonImportSettings { ScheduledRealtime = true };
        // Realtime rounds up to the next multiple of five seconds: 7 s gives 10 s, and 10 s,
        // already on a boundary, stays 10 s.
        Assert.Equal(day.AddSeconds(10), realtime.GetNextRun(day.AddSeconds(7)));
        Assert.Equal(day.AddSeconds(10), realtime.GetNextRun(day.AddSeconds(10)));
        // Settings with neither fixed times nor realtime have no next run and return null.
        Assert.Null(new JsonImportSettings().GetNextRun(day));
    }
}
