/*
 * Runs exports of form 500 end to end through ServiceHarness. Tasks are created through the
 * program's ApiCommunicator, StartExport is sent to the running service, and WaitFor polls the
 * files, the cloud task state and the service log until the outcome shows. ExportAgain repeats the
 * request while the service still refuses it. Further tests skip the service: one queries the
 * register on its own CloudServer, and two subclass export providers to reach their value and
 * timesheet logic directly. Each end-to-end test gets a fresh harness and temp folder from Seed
 * and TempFolder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using LorlerexCloud;
using Newtonsoft.Json.Linq;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using Xunit;
using ZenleMex.Api;
using ZenleMex.ImportExport;
using ZenleMex.Sync;

/// <summary>
/// Exports of a form's tasks: through the running service (ServiceHarness: ZenleMex.exe -console,
/// the cloud stand-in, the client's WCF channel), and the rules they rest on.
/// </summary>
public class ExportTests
{
    /// <summary>
    /// Must match the form id in the seed JSON and every ExportJob below.
    /// </summary>
    private const int FormId = 500;

    /// <summary>Form 500: invoice number (text), amount (money), step field.</summary>
    private static JObject Seed()
    {
        // Starts from the harness seed and replaces only its forms. LocalId values 1-6 are the
        // FieldId values used below. Fields 5 and 6 are columns of table field 4, linked through
        // ParentId.
        var seed = ServiceHarness.Seed();
        seed["forms"] = JArray.Parse(@"[ { ""id"": 500, ""name"": ""Invoices"", ""steps"": [ ""Check"", ""Pay"" ], ""fields"": [
            { ""LocalId"": 1, ""Name"": ""No"", ""Code"": ""No"", ""FieldType"": ""String"" },
            { ""LocalId"": 2, ""Name"": ""Amount"", ""Code"": ""Amount"", ""FieldType"": ""Money"" },
            { ""LocalId"": 3, ""Name"": ""Step"", ""Code"": ""Step"", ""FieldType"": ""TaskStep"" },
            { ""LocalId"": 4, ""Name"": ""Lines"", ""Code"": ""Lines"", ""FieldType"": ""Table"", ""IsTable"": true },
            { ""LocalId"": 5, ""Name"": ""Line amount"", ""Code"": ""LineAmount"", ""FieldType"": ""Money"", ""ParentId"": 4 },
            { ""LocalId"": 6, ""Name"": ""Line text"", ""Code"": ""LineText"", ""FieldType"": ""String"", ""ParentId"": 4 } ] } ]");
        return seed;
    }

    /// <summary>The program's own cloud client, signed in as the sync user, to make and read tasks.</summary>
    private static ApiCommunicator Api(string serverUrl) => new ApiCommunicator(null,
        new ZenleMex.AppSettings.Settings { Server = serverUrl, Login = ServiceHarness.Login, SecretKey = ServiceHarness.Secret });

    /// <summary>
    /// Fills field 1 with text and field 2 with an amount, blocks on the async call and returns the
    /// new task's id.
    /// </summary>
    private static int NewTask(ApiCommunicator api, string no, decimal amount) =>
        api.CreateFormTaskAsync(FormId, new[] { new FormFieldValue { FieldId = 1, Text = no }, new FormFieldValue { FieldId = 2, Amount = amount } })
            .GetAwaiter().GetResult().TaskWithNotes.Id;

    /// <summary>
    /// With the default ";" delimiter and FileName "{ExportName}", the tests expect the file to be
    /// named after Name: "Invoices export.csv".
    /// </summary>
    private static ExportSettings CsvSettings(string folder, string delimiter = ";") => new ExportSettings
    {
        Id = Guid.NewGuid().ToString(),
        Name = "Invoices export",
        FileName = "{ExportName}",
        IntegrationType = IntegrationType.CSV,
        SyncManagers = new int[0],
        DataSource = new CsvDataSource(folder, delimiter, null),
        RemoveLastEmptyLine = true,
        Rules = new RuleBase[]
        {
            new ExportRule
            {
                // This rule matches every task. Each ColumnMap's first argument is the header
                // written to the file, and LorlerexFieldId is the field it reads.
                Condition = new ExportConditionTrue(),
                Map = new[]
                {
                    new ColumnMap("Invoice", "No", ColumnType.STRING) { LorlerexFieldId = 1 },
                    new ColumnMap("Amount", "Amount", ColumnType.CURRENCY) { LorlerexFieldId = 2 }
                }
            }
        }
    };

    /// <summary>
    /// Single throws if the id is missing from the cloud state or appears twice.
    /// </summary>
    private static JObject CloudTask(ServiceHarness harness, int id) =>
        harness.CloudState()["Tasks"].OfType<JObject>().Single(t => (int)t["Id"] == id);

    /// <summary>
    /// A task counts as closed only when CloseDate exists and is not a JSON null.
    /// </summary>
    private static bool IsClosed(JObject task) => task["CloseDate"] != null && task["CloseDate"].Type != JTokenType.Null;

    private static string TempFolder()
    {
        // A GUID-named folder keeps parallel runs from sharing files.
        var folder = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Asks for the export again every 2 s until done holds: the service refuses a job while the previous
    /// one of the same sync is still finishing.
    /// </summary>
    private static bool ExportAgain(ServiceHarness harness, ExportSettings settings, Func<bool> done)
    {
        // MinValue makes the first poll start an export at once.
        var next = DateTime.MinValue;
        return ServiceHarness.WaitFor(() =>
        {
            // done is checked before any request, so no extra job is started once the condition
            // holds.
            if (done())
                return true;
            if (DateTime.UtcNow > next)
            {
                harness.Service.StartExport(new ExportJob { FormId = FormId, Settings = settings });
                next = DateTime.UtcNow.AddSeconds(2);
            }
            // WaitFor keeps polling until true is returned or its limit of 40 runs out.
            return false;
        }, 40);
    }

    [Fact]
    public void CsvExport_WritesOpenTasksToTheFolder_CommentsAndClosesThem_AndSkipsThemNextTime()
    {
        var folder = TempFolder();
        using (var harness = new ServiceHarness(Seed()))
        {
            var api = Api(harness.Cloud.BaseUrl);
            // Three tasks are created, and the third is closed before the export, so only the
            // first two should be written.
            var first = NewTask(api, "A-1", 10.5m);
            var second = NewTask(api, "B;\"2\"", 1234m);
            var finished = NewTask(api, "C-3", 1m);
            api.CloseTaskAsync(finished).GetAwaiter().GetResult();
            var settings = CsvSettings(folder);
            // CloseAfterExport makes the service close each exported task and add a success note.
            settings.CloseAfterExport = true;
            var file = Path.Combine(folder, "Invoices export.csv");

            harness.Service.StartExport(new ExportJob { FormId = FormId, Settings = settings });

            // The second task being closed is the last visible effect of the run. The service log
            // is passed as the failure message.
            Assert.True(ServiceHarness.WaitFor(() => File.Exists(file) && IsClosed(CloudTask(harness, second))), harness.ServiceLog());
            // A value holding the delimiter or a quote is quoted, its quotes doubled; money with a dot.
            Assert.Equal(new[] { "Invoice;Amount", "A-1;10.50", "\"B;\"\"2\"\"\";1234.00" }, File.ReadAllLines(file));
            foreach (var id in new[] { first, second })
            {
                var task = CloudTask(harness, id);
                Assert.True(IsClosed(task));
                Assert.Contains(task["Notes"], n => (string)n["Text"] == $"Export task successful: {id}");
            }
            // The task closed beforehand keeps a single note, so the export added nothing to it.
            Assert.Single(CloudTask(harness, finished)["Notes"]);

            // The exported tasks are closed now: the next run finds nothing and writes no file.
            File.Delete(file);
            // ExportAgain is needed because the first job may still be finishing and would refuse
            // a new one.
            Assert.True(ExportAgain(harness, settings, () => harness.ServiceLog().Contains("Export finished no tasks.")), harness.ServiceLog());
            Assert.False(File.Exists(file));
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void CsvExport_ToAFolderNotOnThisMachine_NeedsTheClient_ThenGoesToItThroughSaveFile()
    {
        // This path is never created, so the service cannot write there itself.
        var missing = Path.Combine(Path.GetTempPath(), "no-such-folder-" + Guid.NewGuid().ToString("N"));
        using (var harness = new ServiceHarness(Seed()))
        {
            NewTask(Api(harness.Cloud.BaseUrl), "A-1", 5m);
            var settings = CsvSettings(missing, ",");

            // No client window has asked for its items yet: the export stops and says why.
            harness.Service.StartExport(new ExportJob { FormId = FormId, Settings = settings });
            Assert.True(ServiceHarness.WaitFor(() => harness.ServiceLog().Contains("Export aborted: Open the program window")), harness.ServiceLog());

            // Acts as a client window asking for its items, after which the service has a client
            // to call back.
            harness.Service.GetItems();

            // Each recorded callback is a pair of a name and an argument. For SaveFile the
            // argument holds the file bytes and the target path.
            Assert.True(ExportAgain(harness, settings, () => harness.Callbacks.Calls.Any(c => c.Item1 == "SaveFile")), harness.ServiceLog());
            var saved = (Tuple<byte[], string>)harness.Callbacks.Calls.First(c => c.Item1 == "SaveFile").Item2;
            Assert.Equal(Path.Combine(missing, "Invoices export.csv"), saved.Item2);
            // With "," as delimiter the content is the header and one row, with no line break
            // after the last row.
            Assert.Equal("Invoice,Amount\r\nA-1,5.00", System.Text.Encoding.UTF8.GetString(saved.Item1));
            // The folder still does not exist: the file went to the client through SaveFile, not
            // onto this machine's disk.
            Assert.False(Directory.Exists(missing));
        }
    }

    [Fact]
    public void InvoiceXmlExport_WritesOneFilePerTask_AndApprovesItOffTheExportStep()
    {
        var folder = TempFolder();
        using (var harness = new ServiceHarness(Seed()))
        {
            var api = Api(harness.Cloud.BaseUrl);
            // Field 4 declares table rows 0 and 1, and fields 5 and 6 put values into them through
            // RowId. Row 1 gets -30 and no text.
            var id = api.CreateFormTaskAsync(FormId, new[]
            {
                new FormFieldValue { FieldId = 1, Text = "INV-7" }, new FormFieldValue { FieldId = 2, Amount = 99.95m },
                new FormFieldValue { FieldId = 4, Rows = new[] { new RowInfo { Id = 0 }, new RowInfo { Id = 1 } } },
                new FormFieldValue { FieldId = 5, RowId = 0, Amount = 129.95m }, new FormFieldValue { FieldId = 6, RowId = 0, Text = "Consulting" },
                new FormFieldValue { FieldId = 5, RowId = 1, Amount = -30m }
            }).GetAwaiter().GetResult().TaskWithNotes.Id;
            var settings = new ExportSettings
            {
                Id = Guid.NewGuid().ToString(),
                Name = "XML invoices",
                IntegrationType = IntegrationType.InvoiceXML,
                SyncManagers = new int[0],
                FilesPath = Path.Combine(folder, "invoice-{No}.xml"),
                StepFieldValue = 1,
                Rules = new RuleBase[0],
                XMLMapping = new[]
                {
                    new ExternalSourceMapping { FieldId = 1, Table = "Invoice", TableField = "ID" },
                    new ExternalSourceMapping { FieldId = 2, Table = "Invoice", TableField = "Dollars" },
                    new ExternalSourceMapping { FieldId = 5, Table = "Transaction", TableField = "Dollars" },
                    new ExternalSourceMapping { FieldId = 6, Table = "Transaction", TableField = "Description" },
                    new ExternalSourceMapping { FieldId = 0, Table = "Total", TableField = "TotalCreditGLAccount", ConstantValue = "2100" }
                }
            };
            var file = Path.Combine(folder, "invoice-INV-7.xml");

            harness.Service.StartExport(new ExportJob { FormId = FormId, Settings = settings });

            Assert.True(ServiceHarness.WaitFor(() => File.Exists(file) && (int)CloudTask(harness, id)["CurrentStep"] == 2), harness.ServiceLog());
            var batch = XDocument.Load(file).Root;
            Assert.Equal("INV-7", (string)batch.Element("Invoice").Attribute("ID"));
            Assert.Equal("99.95", (string)batch.Element("Invoice").Attribute("Dollars"));
            // The description comes from row 0's text, the only row that has one.
            Assert.Equal("Consulting", (string)batch.Element("Description").Attribute("Description"));
            // Each line takes the side of its own sign, so debits equal credits with the balancing line.
            Assert.Equal(new[] { "D129.95", "C30.00", "C99.95" },
                batch.Elements("Transaction").Select(t => (string)t.Attribute("DebitCredit") + (string)t.Attribute("Dollars")));
            Assert.Contains(CloudTask(harness, id)["Notes"], n => (string)n["Text"] == $"Export task successful: {id}");

            // On step 2 now, the task is out of the export's step: the next run skips it.
            File.Delete(file);
            Assert.True(ExportAgain(harness, settings, () => harness.ServiceLog().Contains("Export finished no tasks.")), harness.ServiceLog());
            Assert.False(File.Exists(file));
        }
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Which register tasks an export reads (ExportWorker passes !IncludeFinishedTasks as requireArchive):
    /// open tasks only, closed ones too when finished tasks are included, and with a step set only those on it.
    /// </summary>
    [Fact]
    public async Task Register_GivesOpenTasks_ClosedOnlyWithFinishedTasks_AndOnlyTheSettingsStep()
    {
        var usersFile = Path.GetTempFileName();
        File.WriteAllText(usersFile, Seed().ToString());
        // Binding port 0 lets the OS pick a free port. Its number is read and the listener
        // stopped, so CloudServer can take the port.
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start();
        var portNumber = ((System.Net.IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        using (var cloud = new CloudServer(portNumber, usersFile))
        {
            cloud.Start();
            var api = Api(cloud.BaseUrl);
            // One task stays open, one is closed, and one is approved to step 2, so each filter
            // below has a task to include or drop.
            var open = NewTask(api, "open", 1m);
            var closed = NewTask(api, "closed", 2m);
            await api.CloseTaskAsync(closed);
            var onStep2 = NewTask(api, "step2", 3m);
            await api.ApproveTaskSkipErrorsAsync(onStep2, false);
            // The form's field metadata from sync info is what CreateFormFilter builds the filter
            // from.
            var form = (await api.GetSyncInfoAsync()).Fields[FormId].ToList();

            async Task<int[]> Picked(bool includeFinished, int? step)
            {
                var settings = new ExportSettings { IncludeFinishedTasks = includeFinished, StepFieldValue = step };
                var tasks = await api.GetFilteredRegisterV4Async(FormId, RegisterHelper.CreateFormFilter(settings, form), null, null, !settings.IncludeFinishedTasks);
                // Ids are sorted, so the comparison does not depend on the order the register
                // returns.
                return tasks.Select(t => t.Id).OrderBy(x => x).ToArray();
            }

            // Without finished tasks and without a step, the closed task is dropped. The step-2
            // task stays because no step is set.
            Assert.Equal(new[] { open, onStep2 }, await Picked(false, null));
            Assert.Equal(new[] { open, closed, onStep2 }, await Picked(true, null));
            Assert.Equal(new[] { open }, await Picked(false, 1));
        }
        File.Delete(usersFile);
    }

    /// <summary>The values an export writes do not follow the machine's culture: money and numbers use a dot.</summary>
    [Fact]
    public async Task ExportedValues_UseADecimalDot_WhateverTheCulture()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // ru-RU writes a decimal comma, so any value formatted with the thread culture would come
        // out as "1234,50".
        Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
        try
        {
            // NumberDecimals = 2 gives the field its two decimal places, used by both column types
            // below.
            var form = new[] { new FieldMetaData { LocalId = 2, Name = "Amount", NumberDecimals = 2 } };
            var provider = new ValueProbe(form, CsvSettings(Path.GetTempPath()));
            var values = new Dictionary<int, FormValue>
            {
                [2] = new FormValue { Field = new FormField { Id = 2, Type = FormFieldType.Money }, Decimal = 1234.5m, DecimalNumber = 1234.5m }
            };

            // CURRENCY and NUMBER columns on the same money value must both come out as "1234.50".
            Assert.Equal("1234.50", await provider.Value(new ColumnMap("Money", "Amount", ColumnType.CURRENCY) { LorlerexFieldId = 2 }, values));
            Assert.Equal("1234.50", await provider.Value(new ColumnMap("Number", "Amount", ColumnType.NUMBER) { LorlerexFieldId = 2 }, values));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    /// <summary>A timesheet export with no saved mapping maps the form's fields by the timesheet fields of its format, and keeps that mapping.</summary>
    [Fact]
    public async Task TimesheetExport_WithoutASavedMapping_MapsByTheTimesheetFields()
    {
        // No form field has the code Note-free date: "Invoice Date" is only a name and code here,
        // so the date mapping cannot be found.
        var form = new[] { new FieldMetaData { LocalId = 1, Name = "Note", Code = "Note" }, new FieldMetaData { LocalId = 2, Name = "Invoice Date", Code = "Invoice Date" } };
        var settings = new ExportSettings { Name = "Timesheets", TimesheetFormat = 1 };
        var task = new TaskWithNotes { Id = 1, Form = new[] { new FormValue { Field = new FormField { Id = 1, Type = FormFieldType.Text }, Text = "on site" } } };

        // the single-activity fields have no code for the date, so the task still needs a mapping for it
        await Assert.ThrowsAsync<InvalidOperationException>(() => new TimesheetProbe(form, settings).Export(task));
        // Each entry is shown as Table|TableField|FieldId. One entry with an empty table maps Note
        // to field 1.
        Assert.Equal(new[] { "|Note|1" }, settings.QBMapping.Select(m => $"{m.Table}|{m.TableField}|{m.FieldId}"));
    }

    /// <summary>Builds the timesheets of one task the way the QuickBooks timesheet export does.</summary>
    private sealed class TimesheetProbe : QBTimesheetExportProvider
    {
        /// <summary>
        /// Form, settings and a fresh WorkerLogger are passed through; the other constructor
        /// arguments stay null or false.
        /// </summary>
        public TimesheetProbe(IReadOnlyCollection<FieldMetaData> form, ExportSettings settings)
            : base(ExportTests.FormId, form, settings, null, null, new WorkerLogger(), false, null)
        {
        }

        /// <summary>
        /// Makes ExportTaskAsync callable from the test, so one task can be exported without the
        /// service.
        /// </summary>
        public Task<bool> Export(TaskWithNotes task) => ExportTaskAsync(task);
    }

    /// <summary>Reads one mapped value the way the CSV export does.</summary>
    private sealed class ValueProbe : CsvExportProvider
    {
        public ValueProbe(IReadOnlyCollection<FieldMetaData> form, ExportSettings settings)
            : base(ExportTests.FormId, form, settings, null, null, null, false, new DefaultCsvExportExporterFactory())
        {
        }

        /// <summary>
        /// Calls FindValueAsync with the one map and its CSV column name to read a single formatted
        /// value.
        /// </summary>
        public Task<string> Value(ColumnMap map, Dictionary<int, FormValue> values) =>
            FindValueAsync(1, new[] { map }, map.CsvColumnName, values);
    }
}
