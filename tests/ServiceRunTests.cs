/*
 * Each test runs the real service through ServiceHarness inside a using block, so the harness is
 * disposed when the test ends. The tests call harness.Service and check the returned items, the
 * service log text, the settings file and the cloud state. Some effects land later, so those
 * checks poll with ServiceHarness.WaitFor and assert that it returned true.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Utils;
using Xunit;

/// <summary>
/// The service as the program runs it (ZenleMex.exe -console with config.txt, through ServiceHarness) against
/// the cloud stand-in, called over WCF the way the desktop client calls it.
/// </summary>
public class ServiceRunTests
{
    [Fact]
    public void Start_LogsIn_StartsManagers_AndGetItemsGivesTheCloudsFormsAndCatalogs()
    {
        using (var harness = new ServiceHarness())
        {
            // GetItems is called straight after construction, so sign-in and loading the sync info
            // must already be done by then: Connected has to be true and the lists have to hold
            // form 500 and catalog 900.
            var items = harness.Service.GetItems();

            Assert.True(items.Connected);
            Assert.Equal("Invoices", items.Forms.Single(f => f.Id == 500).Name);
            Assert.Equal("Vendors", items.Catalogs.Single(c => c.Id == 900).Name);
            var log = harness.ServiceLog();
            Assert.Contains($"Signed in as '{ServiceHarness.Login}'", log);
            // The log must report exactly one catalog and one form, which are the same items found
            // by id above.
            Assert.Contains("GetSyncInfo received 1 catalogs, 1 forms", log);
            Assert.Contains("Sync settings loaded", log);
            // The expected manager count is a fixed number, so adding or removing a manager
            // changes this line.
            Assert.Contains("Started 12 managers", log);
            Assert.Contains("Service started.", log);
        }
    }

    [Fact]
    public void ChangeCredentials_WrongSecretIsInvalidCredentialsAndKeepsConfig_RightOneIsSaved()
    {
        // The seeded user's login is replaced and the harness starts with a null login, so no
        // account matches and GetItems reports not connected.
        var seed = ServiceHarness.Seed();
        seed["users"][0]["login"] = "other@test.org";
        using (var harness = new ServiceHarness(seed, login: null))
        {
            Assert.False(harness.Service.GetItems().Connected);

            // A wrong secret returns InvalidCredentials, and the settings file must not gain the
            // new login, so a refused change leaves the config as it was.
            var refused = harness.Service.ChangeCredentialsAsync("other@test.org", "wrong-key");

            Assert.False(refused.Connected);
            Assert.Equal(ChangeCredentialsErrorCode.InvalidCredentials, refused.ChangeCredentialsError);
            Assert.DoesNotContain("login=other@test.org", File.ReadAllText(Util.SettingsFileName));

            // With ServiceHarness.Secret the change succeeds: Connected is true, the error is null
            // and the forms come back in the same call.
            var accepted = harness.Service.ChangeCredentialsAsync("other@test.org", ServiceHarness.Secret);

            Assert.True(accepted.Connected);
            Assert.Null(accepted.ChangeCredentialsError);
            Assert.Equal("Invoices", accepted.Forms.Single().Name);
            // ReadAllLines with Contains matches a whole line, so the login must sit on a line of
            // its own, unlike the substring check on the refused attempt.
            Assert.Contains("login=other@test.org", File.ReadAllLines(Util.SettingsFileName));
        }
    }

    [Fact]
    public void FormSyncConfig_IsSavedToTheCloud_AndComesBackAfterARestart()
    {
        // The id rt-1 is what the test later searches for in the cloud state.
        var config = JsonConvert.SerializeObject(new JsonSettings { Id = "rt-1", Name = "round trip" });
        using (var harness = new ServiceHarness())
        {
            harness.Service.AddOrUpdateConfig(500, config);

            // The save reaches the cloud later, so the test polls until the FormSettings text
            // holds the id and only then restarts.
            Assert.True(ServiceHarness.WaitFor(() => harness.CloudState()["FormSettings"].ToString().Contains("rt-1")));
            harness.Restart();
            // After Restart the config is read back through GetItems; Single requires exactly one
            // sync config, for form 500 with the name set above.
            var synced = harness.Service.GetItems().DataSyncConfig.Single();
            Assert.Equal(500, synced.FormId);
            Assert.Equal("round trip", synced.Name);
        }
    }

    [Fact]
    public void WriteEventLog_PutsTheClientsMessageInTheServiceLog()
    {
        using (var harness = new ServiceHarness())
        {
            harness.Service.WriteEventLog("message from the desktop client");

            Assert.Contains("message from the desktop client", harness.ServiceLog());
            // The message is also looked for in any .log file under EventLogFolder and its
            // subfolders, polled because that write may come later.
            Assert.True(ServiceHarness.WaitFor(() => Directory.EnumerateFiles(harness.EventLogFolder, "*.log", SearchOption.AllDirectories)
                .Any(f => File.ReadAllText(f).Contains("message from the desktop client"))));
        }
    }
}
