/*
 * Exercises the service's housekeeping operations through a running ServiceHarness. Each test sets
 * up its own temp folder, local listener or seeded form and removes it afterwards. Api and NewTask
 * create tasks on form 500 directly in the harness cloud under the harness login, so backups and
 * cancellation have data to read. The update and proxy tests run small local HTTP or TCP servers
 * on background threads and stop them in finally blocks. The hung-helper test works on
 * ConnectorFactory's private live-client table through reflection rather than through the service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Connector.Client;
using Connector.Interfaces;
using Newtonsoft.Json.Linq;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Utils;
using Xunit;
using ZenleMex.Api;
using ZenleMex.Sync;

/// <summary>
/// The service's housekeeping jobs through the running service (ServiceHarness): backups, logs,
/// updates, proxy settings; and the hung-helper check over ConnectorFactory's live helpers.
/// </summary>
public class MaintenanceTests
{
    /// <summary>
    /// A client of the harness cloud signed in with the harness's own login and secret, so the
    /// tasks it creates are the ones the service sees.
    /// </summary>
    private static ApiCommunicator Api(string serverUrl) => new ApiCommunicator(null,
        new ZenleMex.AppSettings.Settings { Server = serverUrl, Login = ServiceHarness.Login, SecretKey = ServiceHarness.Secret });

    /// <summary>
    /// Creates a task on form 500 with the given number in field 1 and returns the new task id,
    /// blocking until the cloud answers.
    /// </summary>
    private static int NewTask(ApiCommunicator api, string no) =>
        api.CreateFormTaskAsync(500, new[] { new FormFieldValue { FieldId = 1, Text = no } }).GetAwaiter().GetResult().TaskWithNotes.Id;

    private static string TempFolder()
    {
        // A fresh folder name per call keeps runs apart, and each test deletes its folder at the
        // end.
        var folder = Path.Combine(Path.GetTempPath(), "maint-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void Backup_WritesEveryTask_WithItsFilesWhenAsked_IntoAFolderNamedForItsStart()
    {
        var folder = TempFolder();
        using (var harness = new ServiceHarness())
        {
            var api = Api(harness.Cloud.BaseUrl);
            // Two tasks, of which only the second gets an attached file.
            var plain = NewTask(api, "A-1");
            var withFile = NewTask(api, "B-2");
            var upload = Path.Combine(folder, "scan.txt");
            File.WriteAllText(upload, "scanned invoice");
            // The upload returns an id that the comment then attaches, so the file belongs to that
            // note, whose id is kept for the attachment path.
            var guid = api.UploadFileAsync(upload).GetAwaiter().GetResult();
            var note = api.AddCommentOrThrowAsync(new AddCommentParams { TaskId = withFile, Text = "scan", AttachmentIds = new[] { guid } })
                .GetAwaiter().GetResult().TaskWithNotes.Notes.Last().Id;

            // Runs the backup twice, without files and with files. Each run writes into its own
            // target folder, so each target holds exactly one backup directory.
            foreach (var withFiles in new[] { false, true })
            {
                var target = Path.Combine(folder, withFiles ? "with" : "without");
                Directory.CreateDirectory(target);
                harness.Service.StartBackUp(target, withFiles);
                // The backup has ended once BackupInfo reports InProgress false. If it never does,
                // the failure message carries the service log.
                Assert.True(ServiceHarness.WaitFor(() => harness.Service.GetItems().BackupInfo?.InProgress == false), harness.ServiceLog());

                var backup = Directory.GetDirectories(target).Single();
                Assert.Matches(@"^Lorlerex Backup For \d{4}-\d{2}-\d{2} \d{2}-\d{2}-\d{2}$", Path.GetFileName(backup));
                // The tasks are saved as one JSON array in 1.txt, and both task ids must appear
                // regardless of order.
                var tasks = JArray.Parse(File.ReadAllText(Path.Combine(backup, "1.txt")));
                Assert.Equal(new[] { plain, withFile }, tasks.Select(t => (int)t["Id"]).OrderBy(i => i));
                // Attachments are laid out by task id and note id under Attachments/1. The file
                // exists only in the run with files, and there it keeps its uploaded content.
                var attachment = Path.Combine(backup, "Attachments", "1", $"Task #{withFile}", $"Note #{note}", "scan.txt");
                Assert.Equal(withFiles, File.Exists(attachment));
                if (withFiles)
                    Assert.Equal("scanned invoice", File.ReadAllText(attachment));
            }
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Backup_OfNoTasks_EndsAtOnce_ACancelledOneStops_AndChangeKeepsTheNewFolder()
    {
        var folder = TempFolder();
        using (var harness = new ServiceHarness())
        {
            // With no tasks the run ends at once, logs that fact and creates no backup folder.
            harness.Service.StartBackUp(folder, false);
            Assert.True(ServiceHarness.WaitFor(() => harness.Service.GetItems().BackupInfo?.InProgress == false));
            Assert.Contains("No tasks to backup", harness.ServiceLog());
            Assert.Empty(Directory.GetDirectories(folder));

            // 120 tasks come in three batches of 50, ten seconds apart: cancelling after the first stops the rest.
            var api = Api(harness.Cloud.BaseUrl);
            for (var i = 0; i < 120; i++)
                NewTask(api, "T-" + i);
            harness.Service.StartBackUp(folder, false);
            string file = null;
            // Waits for the first batch file to appear, which means the first 50 tasks have been
            // written.
            Assert.True(ServiceHarness.WaitFor(() => (file = Directory.GetFiles(folder, "1.txt", SearchOption.AllDirectories).FirstOrDefault()) != null));
            // Cancelling clears the backup info straight away.
            Assert.Null(harness.Service.CancelBackup().BackupInfo);
            // 13 seconds is longer than the ten-second gap between batches, so a second batch
            // would have been appended by now had the cancel not stopped it.
            Thread.Sleep(13000);
            // The cancelled file is left without its closing bracket, so one is added before
            // parsing. It holds only the first 50 tasks.
            Assert.Equal(50, JArray.Parse(File.ReadAllText(file) + "]").Count);
            Assert.Null(harness.Service.GetItems().BackupInfo);

            // ChangeBackUp only stores the new folder and the with-files choice and starts no run,
            // as InProgress stays false.
            var items = harness.Service.ChangeBackUp(Path.Combine(folder, "next"), true);
            Assert.Equal(Path.Combine(folder, "next"), items.BackupInfo.Path);
            Assert.True(items.BackupInfo.WithFiles);
            Assert.False(items.BackupInfo.InProgress);
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Logs_AreZipped_WrittenToTheEventLog_AndSentToASupportTask()
    {
        // Adds a support form, 600, whose fields the service identifies by Code, and
        // supportForm=600 in the extra config points log sending at that form.
        var seed = ServiceHarness.Seed();
        ((JArray)seed["forms"]).Add(JObject.Parse(@"{ ""id"": 600, ""name"": ""Support"", ""fields"": [
            { ""LocalId"": 1, ""Name"": ""User"", ""Code"": ""UserId"", ""FieldType"": ""Number"" },
            { ""LocalId"": 2, ""Name"": ""Organization"", ""Code"": ""OrganizationId"", ""FieldType"": ""Number"" },
            { ""LocalId"": 3, ""Name"": ""Version"", ""Code"": ""TalroRioVersion"", ""FieldType"": ""String"" },
            { ""LocalId"": 4, ""Name"": ""Text logs"", ""Code"": ""TextLogs"", ""FieldType"": ""Files"" },
            { ""LocalId"": 5, ""Name"": ""OS log"", ""Code"": ""OSLog"", ""FieldType"": ""Files"" } ] }"));
        var zip = Path.Combine(Path.GetTempPath(), $"logs-{Guid.NewGuid():N}.zip");
        using (var harness = new ServiceHarness(seed, extraConfig: "supportForm=600\n"))
        {
            // The service reports the same log folder that Util names.
            Assert.Equal(Util.LogFolder, harness.Service.GetLogFolderPath());

            // The archive must contain at least one TalroRio*.log file.
            Assert.True(harness.Service.ZipLogFolder(zip));
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Contains(archive.Entries, e => e.Name.StartsWith("TalroRio") && e.Name.EndsWith(".log"));
            // The code refuses to overwrite an archive.
            Assert.False(harness.Service.ZipLogFolder(zip));

            // The client's note goes to the event log, which the service log read here also shows.
            // Including the zip path makes the text unique to this run.
            harness.Service.WriteEventLog("Note from the client " + zip);
            Assert.True(ServiceHarness.WaitFor(() => harness.ServiceLog().Contains("Note from the client " + zip)));

            // Sending logs runs in the background. StartSendLogs returns an operation id, and
            // CheckSendLogsStatus is polled until Completed, which must report the same id and no
            // error.
            var started = harness.Service.StartSendLogs();
            Assert.NotEqual(Guid.Empty, started.Id);
            AsyncOperation<int> status = null;
            Assert.True(ServiceHarness.WaitFor(() => (status = harness.Service.CheckSendLogsStatus()).Status == AsyncOperationStatus.Completed), harness.ServiceLog());
            Assert.Equal(started.Id, status.Id);
            Assert.Null(status.ErrorMessage);
            // The send creates exactly one task on form 600. Its Files field 4 holds an archive
            // named TalroRioLogs-…, and field 1 holds a user number.
            var support = harness.CloudState()["Tasks"].OfType<JObject>().Single(t => (int)t["FormTemplateId"] == 600);
            var textLogs = support["Form"].Single(v => (int)v["Field"]["Id"] == 4);
            Assert.StartsWith("TalroRioLogs-", (string)textLogs["Files"][0]["Name"]);
            Assert.Equal(42, (int)support["Form"].Single(v => (int)v["Field"]["Id"] == 1)["Number"]);
        }
        File.Delete(zip);
    }

    private static string BuildInstaller(string folder, string version)
    {
        // Builds a minimal installer database with msibuild: a Property table holding ProductName
        // and a ProductVersion equal to the given version. Each query runs as its own process, and
        // a non-zero exit code fails the test.
        var path = Path.Combine(folder, $"setup-{version}.msi");
        foreach (var query in new[]
                 {
                     "CREATE TABLE `Property` (`Property` CHAR(72) NOT NULL, `Value` LONGCHAR NOT NULL LOCALIZABLE PRIMARY KEY `Property`)",
                     "INSERT INTO `Property` (`Property`, `Value`) VALUES ('ProductName', 'TalroRio')",
                     $"INSERT INTO `Property` (`Property`, `Value`) VALUES ('ProductVersion', '{version}')"
                 })
        {
            var msibuild = Process.Start(new ProcessStartInfo("msibuild", $"\"{path}\" -q \"{query}\"") { UseShellExecute = false });
            msibuild.WaitForExit();
            Assert.Equal(0, msibuild.ExitCode);
        }
        return path;
    }

    [Fact]
    public void Update_ReplacesAnOlderDownloadedInstaller_WithTheNewerOneTheCloudNames()
    {
        var folder = TempFolder();
        var oldInstaller = BuildInstaller(folder, "1.0.0.0");
        var newInstaller = BuildInstaller(folder, "99.1.0.0");
        // The service downloads to this fixed path. Its current bytes are saved and written back
        // in finally, or the file is deleted if there was none.
        var target = Util.DefaultUpdateFilePath;
        var saved = File.Exists(target) ? File.ReadAllBytes(target) : null;
        // A local HTTP server answers every request with the new installer's bytes, whatever the
        // path. Once the listener is closed, GetContext throws and the thread ends.
        var web = new HttpListener();
        var url = $"http://127.0.0.1:{ServiceHarness.FreePort()}/";
        web.Prefixes.Add(url);
        web.Start();
        new Thread(() =>
        {
            while (web.IsListening)
            {
                try
                {
                    var context = web.GetContext();
                    var bytes = File.ReadAllBytes(newInstaller);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception) { return; }
            }
        }) { IsBackground = true }.Start();
        try
        {
            // Placing an older installer at the target makes the service fetch the newer version
            // the seed names.
            File.Copy(oldInstaller, target, true);
            var seed = ServiceHarness.Seed();
            // msiVersion and msiUrl in the seed are what the harness cloud announces as the latest
            // installer and its download address.
            seed["msiVersion"] = "99.1.0.0";
            seed["msiUrl"] = url + "TalroRioSetup.msi";
            using (var harness = new ServiceHarness(seed))
            {
                // The wait ends only when the target holds exactly the new installer's bytes, not
                // just any file.
                Assert.True(ServiceHarness.WaitFor(() => File.Exists(target) && File.ReadAllBytes(target).SequenceEqual(File.ReadAllBytes(newInstaller))),
                    harness.ServiceLog());
                Assert.Equal("99.1.0.0", harness.Service.GetItems().LastVersion);
            }
        }
        finally
        {
            web.Close();
            if (saved != null) File.WriteAllBytes(target, saved);
            else File.Delete(target);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ProxySettings_AreSaved_AndTheServiceSignsInThroughTheProxy()
    {
        // Port 0 lets the system pick a free port, which is then read back from the endpoint.
        var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        var port = ((IPEndPoint)proxy.LocalEndpoint).Port;
        var requests = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // The fake proxy records the first line of each request and reads past the headers to the
        // blank line. It then answers 502 with an empty body, and stops once the listener is
        // stopped.
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using (var client = proxy.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        requests.Enqueue(reader.ReadLine());
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        var reply = Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (Exception) { return; }
            }
        }) { IsBackground = true }.Start();
        try
        {
            using (var harness = new ServiceHarness())
            {
                // Proxies are bypassed for 127.0.0.1 (where the stand-in listens), so the cloud is named by this
                // machine's name here: signing in again then goes to the proxy, which answers 502.
                var host = Dns.GetHostName().ToLowerInvariant();
                // DatacenterAddress sets the cloud address, which the settings file then stores as
                // server_url.
                harness.Service.SetProxySettings(new ProxySettings
                {
                    Server = "127.0.0.1", Port = port.ToString(), UserLogin = "proxy-user", UserPassword = "proxy-secret",
                    Scheme = "http", DatacenterAddress = host
                });

                var read = harness.Service.GetProxySettings();
                Assert.Equal(("127.0.0.1", port.ToString(), "proxy-user", host), (read.Server, read.Port, read.UserLogin, read.DatacenterAddress));
                // The settings are also saved to the settings file, which is checked key by key.
                var config = File.ReadAllText(Util.SettingsFileName);
                Assert.Contains("proxy_addr=127.0.0.1", config);
                Assert.Contains($"proxy_port={port}", config);
                Assert.Contains("proxy_user=proxy-user", config);
                Assert.Contains($"server_url=http://{host}/", config);

                // Signing in again goes through the proxy. The proxy sees the auth POST with the
                // full URL, as requests sent to a proxy carry, and its 502 ends in
                // NoAnswerFromServer.
                var items = harness.Service.ChangeCredentialsAsync(ServiceHarness.Login, ServiceHarness.Secret);

                Assert.Contains($"POST http://{host}/api/v4/auth HTTP/1.1", requests);
                Assert.Equal(ChangeCredentialsErrorCode.NoAnswerFromServer, items.ChangeCredentialsError);
            }
        }
        finally
        {
            proxy.Stop();
        }
    }

    [Fact]
    public void HangupManager_EndsAHelperWhoseRequestOutlastedItsTimeout()
    {
        // liveClients is private, so it is read through reflection. The clients present before the
        // test are recorded so that the one this proxy starts can be told apart.
        var live = (System.Collections.IDictionary)typeof(ConnectorFactory).GetField("liveClients", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var before = live.Keys.OfType<ConnectorClient>().ToArray();
        using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(PlatformBitness.x64))
        {
            // A first call makes sure the helper process is running and has a process id.
            Assert.NotNull(connector.Connector.GetPlatformInfoAsync().GetAwaiter().GetResult());
            var client = live.Keys.OfType<ConnectorClient>().Except(before).Single();
            var pid = client.ProcessId.Value;
            // A fresh helper does not yet count as hung.
            Assert.Empty(ConnectorFactory.GetHangConnectors());
            // As if its last request had been sent 21 minutes ago (the DataSource helpers' work timeout is 20).
            typeof(ConnectorClient).GetField("lastActivityUtc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, DateTime.UtcNow.AddMinutes(-21));

            // Start(true) begins the periodic check, and Start(false) in finally stops it even
            // when an assertion fails.
            var manager = new ConnectorsHangupManager();
            manager.Start(true);
            try
            {
                // The manager ends the helper: first the client drops its process id, then the
                // process itself must be gone. GetProcessById throws ArgumentException once no
                // process has that id, which also counts as ended.
                Assert.True(ServiceHarness.WaitFor(() => client.ProcessId == null, 20));
                Assert.True(ServiceHarness.WaitFor(() => { try { return Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return true; } }, 10));
            }
            finally
            {
                manager.Start(false);
            }
        }
    }
}
