/*
 * Runs ApiCommunicator against an in-process CloudServer seeded from a temporary JSON file with
 * one organization, one user and one form. The constructor writes that file, picks a free loopback
 * port and starts the server. Dispose stops the server and deletes the file, so each test gets its
 * own server and data. The tests cover login, refused credentials and the versioned sync-settings
 * exchange.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using LorlerexCloud;
using TalraVan.Models.Settings;
using Xunit;
using ZenleMex.Api;
using ZenleMex.Api.Exceptions;
using ZenleMex.Api.Requests;
using ZenleMex.AppSettings;

/// <summary>
/// The service's cloud API client (ApiCommunicator) against the stand-in server (stubs/LorlerexCloud),
/// hosted in-process on a free 127.0.0.1 port with its own user list.
/// </summary>
public class CloudApiTests : IDisposable
{
    private readonly CloudServer _server;
    private readonly string _usersFile;

    public CloudApiTests()
    {
        // The GUID in the file name keeps each instance's user file apart.
        _usersFile = Path.Combine(Path.GetTempPath(), $"cloud-users-{Guid.NewGuid():N}.json");
        File.WriteAllText(_usersFile, @"{ ""organization"": { ""id"": 7, ""name"": ""Test Org"" },
            ""users"": [ { ""login"": ""sync@test.org"", ""secret"": ""right-key"", ""id"": 42, ""firstName"": ""Sync"", ""lastName"": ""Bot"", ""locale"": ""en"" } ],
            ""forms"": [ { ""id"": 500, ""name"": ""Invoices"", ""fields"": [ { ""LocalId"": 1, ""Name"": ""No"", ""FieldType"": ""String"" } ] } ] }");
        // Binding to port 0 lets the operating system choose a free port. The probe is stopped
        // again so CloudServer can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new CloudServer(port, _usersFile);
        _server.Start();
    }

    public void Dispose()
    {
        _server.Dispose();
        File.Delete(_usersFile);
    }

    /// <summary>
    /// The first constructor argument is null here, and Server points at the local server's
    /// BaseUrl.
    /// </summary>
    private ApiCommunicator Client(string login, string secret) =>
        new ApiCommunicator(null, new Settings { Server = _server.BaseUrl, Login = login, SecretKey = secret });

    [Fact]
    public async Task Login_GivesToken_AndEndpointsOfTheServer()
    {
        var api = Client("sync@test.org", "right-key");

        var result = await api.GetAccessTokenAsync();

        Assert.Equal(GetAccessTokenResultCode.Success, result.Code);
        Assert.False(string.IsNullOrEmpty(api.AccessToken));
        // The endpoints arrive from the server after login, so the web app URL equals the server's
        // own base URL.
        Assert.Equal(_server.BaseUrl, api.Endpoints.Base.WebAppUrl);
        var info = await api.GetSyncInfoAsync();
        Assert.Equal(42, info.Profile.Id);
        // Forms is keyed by form id and gives the form's name.
        Assert.Equal("Invoices", info.Forms[500]);
    }

    [Fact]
    public async Task WrongSecret_IsRefusedAsInvalidCredentials()
    {
        var api = Client("sync@test.org", "wrong-key");

        var result = await api.GetAccessTokenAsync();

        Assert.Equal(GetAccessTokenResultCode.InvalidCredentials, result.Code);
        // A refused login leaves AccessToken null.
        Assert.Null(api.AccessToken);
        // Calls needing a token raise TokenRequiredException, which the workers retry later.
        await Assert.ThrowsAsync<TokenRequiredException>(() => api.GetSyncInfoAsync());
    }

    [Fact]
    public async Task SyncSettings_RoundTrip_ReturnsOnlyNewerVersions()
    {
        var api = Client("sync@test.org", "right-key");

        // Organization and form settings both start at version 1. Catalogs go as an empty array
        // rather than null.
        await api.SetSyncSettingsV2Async(new SetSyncSettingsV2Params
        {
            NewOrgSettings = new OrganizationSettingItem { OrgId = 7, Version = 1, Value = "{\"a\":1}" },
            ChangedFormsSettings = new[] { new FormSettingItem { FormTemplateId = 500, Version = 1, Value = "{\"f\":2}" } },
            ChangedCatalogsSettings = new CatalogSettingItem[0]
        });
        // -1 is below any stored version, so this returns everything.
        var all = await api.GetSyncSettingsV2Async(-1);
        // The second write changes only the form, to version 2, and sends no organization
        // settings.
        await api.SetSyncSettingsV2Async(new SetSyncSettingsV2Params
        {
            ChangedFormsSettings = new[] { new FormSettingItem { FormTemplateId = 500, Version = 2, Value = "{\"f\":3}" } },
            ChangedCatalogsSettings = new CatalogSettingItem[0]
        });
        // Asks for versions newer than the organization's version 1. The organization entry is
        // left out (null), and only the form at version 2 comes back.
        var newer = await api.GetSyncSettingsV2Async(all.OrganizationSettings.Version);

        Assert.Equal("{\"a\":1}", all.OrganizationSettings.Value);
        Assert.Equal("{\"f\":2}", all.Forms.Single().Value);
        Assert.Null(newer.OrganizationSettings);
        Assert.Equal("{\"f\":3}", newer.Forms.Single().Value);
        Assert.Equal(2, newer.Forms.Single().Version);
    }
}
