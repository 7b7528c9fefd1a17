using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LorlerexCloud;
using Newtonsoft.Json.Linq;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalroRio;
using TalroRio.ViewModel;
using Xunit;
using ZenleMex;
using ZenleMex.AppSettings;
using OrgMember = TalraVan.DataContract.OrgMember;
using OrgRole = TalraVan.DataContract.OrgRole;

namespace Tests
{
    /// <summary>
    /// Ties the collection name used by [Collection] to ServiceFixture, so xUnit builds one
    /// fixture, and so one cloud server and one service, for all test classes that name this
    /// collection, and disposes it after the last of them.
    /// </summary>
    [CollectionDefinition("ZenleMex service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// The service (ZenleMex) and its cloud stand-in, started once for the AD and DorraRio tests: SyncWcfService.CreateAsync
    /// as ZenleMexService starts it, so its SynchronizationWorker runs the AD managers, CatalogManager and ExportDataManager.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// These ids are written into the seed file below. SupportFormId is also passed to the
        /// service in Settings, and the structure-report test looks for it in the created task.
        /// </summary>
        public const int SupportFormId = 900;
        public const int InvoiceFormId = 501;
        public const int VendorCatalogId = 910;
        /// <summary>
        /// Path of the seed file, made unique with a GUID and deleted in Dispose after the server
        /// has stopped.
        /// </summary>
        private readonly string _usersFile;

        public ServiceFixture()
        {
            _usersFile = Path.Combine(Path.GetTempPath(), $"ad-cloud-{Guid.NewGuid():N}.json");
            // Seeds one organization, the single sync user whose login and secret Settings and
            // CallV3 use, a support form (user, organization, version and two file fields), an
            // invoice form with seven fields and an empty vendor catalog. LocalIds are numbered
            // within each form.
            File.WriteAllText(_usersFile, @"{ ""organization"": { ""id"": 7, ""name"": ""AD Org"" },
                ""users"": [ { ""login"": ""sync@lorlerex.test"", ""secret"": ""key"", ""id"": 42, ""firstName"": ""Sync"", ""lastName"": ""Bot"", ""locale"": ""en"" } ],
                ""forms"": [ { ""id"": " + SupportFormId + @", ""name"": ""Support"", ""fields"": [
                    { ""LocalId"": 1, ""Name"": ""UserId"", ""FieldType"": ""Number"" }, { ""LocalId"": 2, ""Name"": ""OrganizationId"", ""FieldType"": ""Number"" },
                    { ""LocalId"": 3, ""Name"": ""TalroRioVersion"", ""FieldType"": ""String"" }, { ""LocalId"": 4, ""Name"": ""TextLogs"", ""FieldType"": ""File"" },
                    { ""LocalId"": 5, ""Name"": ""OSLog"", ""FieldType"": ""File"" } ] },
                  { ""id"": " + InvoiceFormId + @", ""name"": ""DorraRio invoices"", ""fields"": [
                    { ""LocalId"": 1, ""Name"": ""Invoice No"", ""FieldType"": ""String"" }, { ""LocalId"": 2, ""Name"": ""Vendor"", ""FieldType"": ""String"" },
                    { ""LocalId"": 3, ""Name"": ""Amount"", ""FieldType"": ""Money"" }, { ""LocalId"": 4, ""Name"": ""Invoice Date"", ""FieldType"": ""Date"" },
                    { ""LocalId"": 5, ""Name"": ""Check No"", ""FieldType"": ""String"" }, { ""LocalId"": 6, ""Name"": ""Paid Date"", ""FieldType"": ""Date"" },
                    { ""LocalId"": 7, ""Name"": ""Paid Amount"", ""FieldType"": ""Money"" } ] } ],
                ""catalogs"": [ { ""Id"": " + VendorCatalogId + @", ""Name"": ""DorraRio vendors"", ""Columns"": [ ""Id"", ""Company Code"", ""Code"", ""Name"" ], ""Items"": [] } ] }");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Cloud = new CloudServer(port, _usersFile);
            Cloud.Start();
            // Run synchronously through GetAwaiter().GetResult(), because a constructor cannot
            // await. A startup exception then surfaces as itself, not wrapped in an
            // AggregateException.
            Service = SyncWcfService.CreateAsync(new Settings { Server = Cloud.BaseUrl, Login = "sync@lorlerex.test", SecretKey = "key", SupportFormId = SupportFormId })
                .GetAwaiter().GetResult();
        }

        public CloudServer Cloud { get; }
        public SyncWcfService Service { get; }
        /// <summary>
        /// The same object seen through its ISyncService contract, so tests call the operations
        /// that the client calls.
        /// </summary>
        public ISyncService Wcf => Service;

        /// <summary>A v3 call to the cloud stand-in as the sync user (for test data and reading back).</summary>
        public JObject CallV3(string name, JObject body = null)
        {
            // Authenticates again on every call. It posts the login and key to the v4 auth
            // endpoint and sends the returned access_token as a Bearer header. With no body it
            // issues a GET to restapi/<name>; with a body it posts the JSON. Either reply is
            // parsed as a JSON object.
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                var auth = JObject.Parse(web.UploadString(Cloud.BaseUrl + "api/v4/auth", new JObject { ["login"] = "sync@lorlerex.test", ["security_key"] = "key" }.ToString()));
                web.Headers[HttpRequestHeader.Authorization] = "Bearer " + auth["access_token"];
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JObject.Parse(body == null ? web.DownloadString(Cloud.BaseUrl + "restapi/" + name) : web.UploadString(Cloud.BaseUrl + "restapi/" + name, body.ToString()));
            }
        }

        public JObject State()
        {
            using (var web = new WebClient())
                return JObject.Parse(web.DownloadString(Cloud.BaseUrl + "_state"));
        }

        public void Dispose()
        {
            // The server is stopped before its seed file is deleted.
            Cloud.Dispose();
            File.Delete(_usersFile);
        }
    }

    /// <summary>
    /// Directory users and groups (slapd on LORLEREX_LDAP, default 127.0.0.1:3389, started by .ci/slapd.sh)
    /// read by TalraVan's ADReader, turned into member and role changes by the client's ADIntegrationHelper (TalroRio)
    /// as ADIntegrationProvider does, and carried out by the service's AD managers against the cloud stand-in.
    /// </summary>
    [Collection("ZenleMex service")]
    public class ADTests : IDisposable
    {
        /// <summary>
        /// Host and port of the test LDAP server. It is used both by the command-line tools and
        /// inside the LdapPath given to ADReader.
        /// </summary>
        private static readonly string Ldap = Environment.GetEnvironmentVariable("LORLEREX_LDAP") ?? "127.0.0.1:3389";
        /// <summary>
        /// Base DN of the test directory. LdapTool binds as cn=admin under it.
        /// </summary>
        private const string Domain = "dc=lorlerex,dc=test";
        private readonly ServiceFixture _fx;
        private readonly string _ou;

        public ADTests(ServiceFixture fx)
        {
            _fx = fx;
            // A fresh unit for each test instance, such as ou=run3f2a9c1b…,dc=lorlerex,dc=test.
            // Tag takes the first eight hex digits of this GUID.
            _ou = $"ou=run{Guid.NewGuid():N},{Domain}";
            // Mono binds a path without a server (the reader's scan of group users) to this host and port.
            var hostPort = Ldap.Split(':');
            AppDomain.CurrentDomain.SetData("System.DirectoryServices.DefaultLdapHost", hostPort[0]);
            AppDomain.CurrentDomain.SetData("System.DirectoryServices.DefaultLdapPort", hostPort.Length > 1 ? hostPort[1] : "389");
            // Creates the unit entry. Its ou value is the text between "ou=" and the first comma,
            // that is "run" followed by the 32 hex digits.
            Ldif($"dn: {_ou}\nchangetype: add\nobjectClass: organizationalUnit\nou: {_ou.Substring(3, _ou.IndexOf(',') - 3)}\n");
        }

        /// <summary>
        /// Removes the unit and every entry under it. LdapTool ignores ldapdelete's exit code, so a
        /// failed cleanup does not fail the test.
        /// </summary>
        public void Dispose() => LdapTool("ldapdelete", "-r " + _ou, "");

        #region directory

        /// <summary>
        /// Runs an OpenLDAP client with a simple bind (-x) as the admin, passing the input on
        /// stdin.
        /// </summary>
        private static void LdapTool(string tool, string args, string input)
        {
            var psi = new ProcessStartInfo(tool, $"-x -H ldap://{Ldap}/ -D cn=admin,{Domain} -w secret {args}")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true
            };
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write(input);
                // Closing stdin lets ldapmodify see the end of its LDIF input. Without it the tool
                // would wait for more input.
                p.StandardInput.Close();
                // Stderr is read to the end before WaitForExit, so a filled error pipe cannot
                // stall the child process.
                var error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A nonzero exit throws with stderr for every tool except ldapdelete, whose
                // failures are ignored. The tests use ldapdelete both for cleanup and for removing
                // entries.
                if (p.ExitCode != 0 && tool != "ldapdelete")
                    throw new InvalidOperationException($"{tool}: {error}");
            }
        }

        /// <summary>
        /// Applies LDIF change records, so each record must carry its own changetype line.
        /// </summary>
        private static void Ldif(string ldif) => LdapTool("ldapmodify", "", ldif);

        private string UserDn(string cn) => $"cn={cn},{_ou}";

        /// <summary>
        /// Adds a user with a random objectGUID (the double colon marks a base64 value) and
        /// userAccountControl 512, or 514 (the account-disabled flag added) when disabled.
        /// givenName is the first word of cn, and mail is left out when null. Returns the new DN.
        /// </summary>
        private string AddUser(string cn, string mail, string sn, bool disabled = false)
        {
            Ldif($"dn: {UserDn(cn)}\nchangetype: add\nobjectClass: user\ncn: {cn}\nsn: {sn}\ngivenName: {cn.Split(' ')[0]}\n" +
                 (mail != null ? $"mail: {mail}\n" : "") +
                 $"objectCategory: person\nuserAccountControl: {(disabled ? 514 : 512)}\nobjectGUID:: {Convert.ToBase64String(Guid.NewGuid().ToByteArray())}\n");
            return UserDn(cn);
        }

        /// <summary>
        /// Adds a group with one member line per DN and a random objectGUID, and returns its DN.
        /// </summary>
        private string AddGroup(string name, params string[] memberDns)
        {
            var dn = $"cn={name},{_ou}";
            Ldif($"dn: {dn}\nchangetype: add\nobjectClass: group\ncn: {name}\ndisplayName: {name}\nobjectCategory: group\n" +
                 $"objectGUID:: {Convert.ToBase64String(Guid.NewGuid().ToByteArray())}\n" + string.Concat(memberDns.Select(m => $"member: {m}\n")));
            return dn;
        }

        /// <summary>
        /// Replaces all values of one attribute with a single new value.
        /// </summary>
        private static void Replace(string dn, string attribute, string value) =>
            Ldif($"dn: {dn}\nchangetype: modify\nreplace: {attribute}\n{attribute}: {value}\n");

        #endregion

        #region the client's part (as TalroRio's ADIntegrationProvider.DoSynchronizationAsync does it)

        private ADIntegrationInfo StoreSettings(params string[] filterGroups)
        {
            var info = new ADIntegrationInfo
            {
                LdapPath = $"{Ldap}/{_ou}",
                MailMapping = new ADIntegrationMappingInfo { PropertyName = "mail" },
                FirstNameMapping = new ADIntegrationMappingInfo { PropertyName = "givenName" },
                LastNameMapping = new ADIntegrationMappingInfo { PropertyName = "sn" },
                FilterGroups = filterGroups.Length > 0 ? filterGroups.Select(g => $"ldap://{Ldap}/{g}").ToArray() : null,
            };
            // "Store Active Directory import settings": no users yet.
            _fx.Wcf.StartADIntegration(info, null);
            // The settings are read back from the service, so later steps use the stored form
            // rather than the local object.
            return _fx.Wcf.GetItems().ADIntegrationInfo;
        }

        private SyncOrgMembersParam BuildSync(ADIntegrationInfo info)
        {
            // The organization's current members; the user and role diffs are both computed
            // against them.
            OrgMember[] orgMembers = _fx.Wcf.GetOrgMembersAsync().Members;
            Assert.NotNull(orgMembers);
            // Scans the unit for users, reading only the mapped properties mail, givenName and sn.
            var reader = new ADReader(null) { RootPath = info.LdapPath };
            reader.UserProperties.AddRange(ADIntegrationHelper.GetMappedProperties(info));
            Assert.True(reader.ScanUsersByProperties(CancellationToken.None, null, null), reader.ErrorMessage);

            IEnumerable<ADSyncUserModel> users;
            SyncOrgRoleInfo[] roles = null;
            // With filter groups, only users in those groups become members, and each of those
            // groups also becomes a role.
            if (info.FilterGroups?.Any() == true)
            {
                var groups = new ADReader(null) { RootPath = info.LdapPath };
                groups.GroupProperties.AddRange(ADReader.GetADGroupsPropertyNames());
                Assert.True(groups.ScanGroupsByProperties(CancellationToken.None, null, null), groups.ErrorMessage);
                var paths = new HashSet<string>(info.FilterGroups);
                var roleGroups = groups.Groups.Where(g => paths.Contains(g.Path)).ToArray();
                // Fails when any stored filter group is missing from the scan, for example when
                // its path does not match the group's Path exactly.
                Assert.Equal(info.FilterGroups.Length, roleGroups.Length);
                // Users are first narrowed to the filter groups' members and then mapped to member
                // records.
                var adMembers = ADIntegrationHelper.BuildADMembersList(ADIntegrationHelper.FilterADUsersByRoles(reader.Users, roleGroups), info, null);
                users = ADIntegrationHelper.BuildSyncUsersList(orgMembers, adMembers, null);
                var adRoles = ADIntegrationHelper.BuildOrgRolesList(ADIntegrationHelper.BuildGroupsWithADMembers(groups, g => paths.Contains(g.Path)));
                // Diffs the service's roles (an empty array when it returns none) against the AD
                // groups. Only entries whose action and member lists pass this filter are sent, so
                // an Update with no added or removed members is dropped.
                roles = ADIntegrationHelper.BuildSyncRolesList(_fx.Wcf.GetOrgRolesAsync().Roles ?? new OrgRole[0], adRoles, orgMembers)
                    .Select(ADIntegrationHelper.BuildSyncOrgRoleInfo)
                    .Where(m => m.SyncAction == SyncOrgRoleAction.Create || m.SyncAction == SyncOrgRoleAction.DeleteLocal
                                || (m.SyncAction == SyncOrgRoleAction.UpdateLocal && m.Role.NewMembers?.Any() == true)
                                || (m.SyncAction == SyncOrgRoleAction.Update && (m.AddMembers?.Any() == true || m.RemoveMembers?.Any() == true)))
                    .ToArray();
            }
            else
                users = ADIntegrationHelper.BuildSyncUsersList(orgMembers, ADIntegrationHelper.BuildADMembersList(reader.Users, info, null), null);

            // Users without a mail address are dropped before the exception list is built.
            var withMail = users.Where(m => !string.IsNullOrEmpty(m?.Email?.Value)).ToList();
            // Members are ordered by mail so the order sent is stable. Null results of
            // BuildSyncOrgMember are removed; the unit test below shows that an unchanged user
            // gives null.
            return new SyncOrgMembersParam
            {
                SyncMembers = ADIntegrationHelper.BuildNonExceptionSyncUsers(withMail, null, out _).OrderBy(m => m.Email.Value)
                    .Select(m => ADIntegrationHelper.BuildSyncOrgMember(m.SyncStatus, m.Member)).Where(m => m != null).ToArray(),
                SyncRoles = roles,
            };
        }

        private void RunSync(ADIntegrationInfo info, SyncOrgMembersParam sync)
        {
            // The reply to the start must already report the run as in progress. After that the
            // loop polls every 200 ms for up to 60 s until InProgress clears.
            Assert.True(_fx.Wcf.StartADIntegration(info, sync).ADIntegrationInfo.InProgress);
            var until = DateTime.UtcNow.AddSeconds(60);
            while (_fx.Wcf.GetItems().ADIntegrationInfo.InProgress)
            {
                Assert.True(DateTime.UtcNow < until, "AD user sync did not finish");
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Finds exactly one member in the cloud state by mail, ignoring case. Single throws when
        /// none or several match.
        /// </summary>
        private JObject Member(string mail) =>
            _fx.State()["Members"].OfType<JObject>().Single(m => string.Equals((string)m["Email"], mail, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Eight hex digits that make mails and role names unique to this instance, since all runs
        /// share one organization. For example, ou=run3f2a9c1b… gives 3f2a9c1b.
        /// </summary>
        private string Tag => _ou.Substring(6, 8);

        private string Mail(string name) => $"{name}.{Tag}@lorlerex.test";

        #endregion

        [Fact]
        public void Directory_users_become_org_members_then_a_changed_one_is_changed_and_removed_or_disabled_ones_are_blocked()
        {
            AddUser("Ann Lee", Mail("ann"), "Lee");
            AddUser("Bob Ray", Mail("bob"), "Ray");
            var carl = AddUser("Carl Fox", Mail("carl"), "Fox");
            var dina = AddUser("Dina Orr", Mail("dina"), "Orr");
            // The fifth user is disabled (514), so only the four enabled users are expected as
            // adds.
            AddUser("Ed Off", Mail("ed"), "Off", disabled: true);
            var info = StoreSettings();

            // Members of other runs in the same organization are not in this directory branch; only this run's are counted.
            SyncOrgMemberInfo[] Mine(SyncOrgMembersParam p) => p.SyncMembers.Where(m => m.Member.Email?.Contains(Tag) == true).ToArray();
            var first = BuildSync(info);
            Assert.Equal(4, Mine(first).Length);
            Assert.All(Mine(first), m => Assert.Equal(SyncOrgMemberAction.Add, m.SyncAction));
            RunSync(info, first);

            // The names come from the givenName and sn mappings, and ExternalId is expected to be
            // set from the directory.
            var ann = Member(Mail("ann"));
            Assert.Equal("Ann", (string)ann["FirstName"]);
            Assert.Equal("Lee", (string)ann["LastName"]);
            Assert.True((bool)ann["IsActive"]);
            Assert.False(string.IsNullOrEmpty((string)ann["ExternalId"]));
            // The disabled user never became a member.
            Assert.DoesNotContain(_fx.State()["Members"], m => (string)m["Email"] == Mail("ed"));
            // Takes the counts from the latest AD users import result that the service reported to
            // the cloud.
            var usersResult = _fx.State()["SyncProcessResults"].Last(r => r["ADUsersImport"] != null)["ADUsersImport"];
            Assert.Equal(4, (int)usersResult["Statistics"]["AddedCount"]);
            Assert.Equal(0, (int)usersResult["Statistics"]["WithErrorsCount"]);

            // Second run: one renamed, one deleted, one disabled, one unchanged.
            Replace(UserDn("Ann Lee"), "sn", "Lee-Smith");
            // LdapTool ignores ldapdelete failures, so this removal is checked only by the Block
            // expected below.
            LdapTool("ldapdelete", $"\"{carl}\"", "");
            Replace(dina, "userAccountControl", "514");
            var second = BuildSync(info);
            // The expected actions are sorted by name: Block for the deleted user and for the
            // disabled one, and Change for the renamed one. The unchanged user gives no entry.
            Assert.Equal(new[] { SyncOrgMemberAction.Block, SyncOrgMemberAction.Block, SyncOrgMemberAction.Change }, Mine(second).Select(m => m.SyncAction).OrderBy(a => a.ToString()).ToArray());
            RunSync(info, second);

            Assert.Equal("Lee-Smith", (string)Member(Mail("ann"))["LastName"]);
            // The rename updated the same member, so its Id is unchanged.
            Assert.Equal((int)ann["Id"], (int)Member(Mail("ann"))["Id"]);
            // Blocked members stay in the state with IsActive false; they are not removed.
            Assert.False((bool)Member(Mail("carl"))["IsActive"]);
            Assert.False((bool)Member(Mail("dina"))["IsActive"]);
            Assert.True((bool)Member(Mail("bob"))["IsActive"]);

            // Nothing changed since: nothing to send.
            Assert.Empty(Mine(BuildSync(info)));
        }

        [Fact]
        public void Roles_follow_their_directory_groups_with_members_added_removed_and_missing_groups_blocked()
        {
            var ann = AddUser("Ann Lee", Mail("ann"), "Lee");
            var bob = AddUser("Bob Ray", Mail("bob"), "Ray");
            // The group names carry Tag, so roles left by other runs in the shared organization
            // cannot match them.
            var staff = AddGroup("Staff " + Tag, ann);
            var audit = AddGroup("Audit " + Tag, ann, bob);
            var info = StoreSettings(staff, audit);

            // First run: both users and both roles are new; the roles take the members created in the same run.
            RunSync(info, BuildSync(info));
            // Looks roles up by name prefix and Tag. SingleOrDefault gives null when the role is
            // absent and throws when several match.
            JObject Role(string name) => _fx.State()["Roles"].OfType<JObject>().SingleOrDefault(r => ((string)r["name"]).StartsWith(name + " " + Tag));
            int annId = (int)Member(Mail("ann"))["Id"], bobId = (int)Member(Mail("bob"))["Id"];
            Assert.Equal(new[] { annId }, Role("Staff")["member_ids"].Select(m => (int)m));
            Assert.Equal(new[] { annId, bobId }.OrderBy(i => i), Role("Audit")["member_ids"].Select(m => (int)m));

            // Bob moves from Audit to Staff.
            Ldif($"dn: {staff}\nchangetype: modify\nadd: member\nmember: {bob}\n");
            Ldif($"dn: {audit}\nchangetype: modify\ndelete: member\nmember: {bob}\n");
            var second = BuildSync(info);
            // Only group membership changed, so no member entries are sent, and both roles carry a
            // diff.
            Assert.Empty(second.SyncMembers);
            Assert.Equal(2, second.SyncRoles.Length);
            RunSync(info, second);
            Assert.Equal(new[] { annId, bobId }.OrderBy(i => i), Role("Staff")["member_ids"].Select(m => (int)m));
            Assert.Equal(new[] { annId }, Role("Audit")["member_ids"].Select(m => (int)m));

            // Audit leaves the directory: its role is banned.
            LdapTool("ldapdelete", $"\"{audit}\"", "");
            // The settings are stored again with only the remaining group. The role whose group is
            // gone is then expected as the single role entry, with Block; the Staff role has no
            // change and gives none.
            var third = BuildSync(StoreSettings(staff));
            var blocked = Assert.Single(third.SyncRoles);
            Assert.Equal(SyncOrgRoleAction.Block, blocked.SyncAction);
            RunSync(info, third);
            // A blocked role stays in the cloud state with banned set.
            Assert.True((bool)Role("Audit")["banned"]);
        }

        [Fact]
        public void Roles_only_import_creates_roles_and_adds_members_through_the_role_manager()
        {
            var roles = _fx.Wcf.GetOrgRolesAsync();
            // The service must list roles without error before anything is queued.
            Assert.Null(roles.ErrorMessage);
            var tag = Tag;
            // Uses any existing member. First throws when the organization has none.
            var member = _fx.Wcf.GetOrgMembersAsync().Members.First();
            var rolesInfo = new ADRolesIntegrationInfo { LdapPath = $"{Ldap}/{_ou}" };
            // A roles-only run carries one Add with a single member id; the role is found later by
            // its external id.
            var start = new SyncOrgRolesParam
            {
                SyncRoles = new[] { new SyncOrgRoleInfo { SyncAction = SyncOrgRoleAction.Add, Role = new OrgRole { Name = "Ops " + tag, ExternalId = "ops-" + tag }, AddMembers = new[] { member.Id } } }
            };
            Assert.True(_fx.Wcf.StartADRolesIntegration(rolesInfo, start).ADRolesIntegrationInfo.InProgress);
            var until = DateTime.UtcNow.AddSeconds(30);
            OrgRole created;
            // Polls every 200 ms, for up to 30 s, until a role with this external id appears.
            while ((created = _fx.Wcf.GetOrgRolesAsync().Roles?.FirstOrDefault(r => r.ExternalId == "ops-" + tag)) == null)
            {
                Assert.True(DateTime.UtcNow < until, "role was not created");
                Thread.Sleep(200);
            }
            // The member given on creation is the role's only member.
            Assert.Equal(new[] { member.Id }, created.Members);

            // An update of an existing role (found by external id) renames it.
            _fx.Wcf.StartADRolesIntegration(null, new SyncOrgRolesParam
            {
                SyncRoles = new[] { new SyncOrgRoleInfo { SyncAction = SyncOrgRoleAction.Change, Role = new OrgRole { Name = "Operations " + tag, ExternalId = "ops-" + tag } } }
            });
            until = DateTime.UtcNow.AddSeconds(30);
            // Waits until the role with the same external id carries the new name.
            while (_fx.Wcf.GetOrgRolesAsync().Roles.Single(r => r.ExternalId == "ops-" + tag).Name != "Operations " + tag)
            {
                Assert.True(DateTime.UtcNow < until, "role was not renamed");
                Thread.Sleep(200);
            }

            // Cancel empties the queues and ends the run.
            var cancelled = _fx.Wcf.StartADRolesIntegration(null, new SyncOrgRolesParam
            {
                SyncRoles = Enumerable.Range(0, 40).Select(i => new SyncOrgRoleInfo { SyncAction = SyncOrgRoleAction.Change, Role = new OrgRole { Name = $"x{i}", ExternalId = $"x{i}-{tag}" } }).ToArray()
            });
            // Forty queued changes give the cancel something to empty. The cancel's reply must
            // already report the run as not in progress.
            Assert.False(_fx.Wcf.CancelADRolesIntegration().ADRolesIntegrationInfo.InProgress);

            // Each call echoes the value that was set, and the switch ends at false.
            Assert.True(_fx.Wcf.SetADRoleSynchronizationState(true).ADRoleSyncEnabled);
            Assert.False(_fx.Wcf.SetADRoleSynchronizationState(false).ADRoleSyncEnabled);
        }

        [Fact]
        public void A_queued_role_change_finds_its_role_past_the_first_page_of_roles()
        {
            var tag = Tag;
            var api = new ZenleMex.Api.ApiCommunicator(null, new Settings { Server = _fx.Cloud.BaseUrl, Login = "sync@lorlerex.test", SecretKey = "key" });
            // Creates 101 roles, page0 to page100, in one request, so the role renamed below is
            // the last one created.
            Assert.True(api.CreateOrgRolesAsync(Enumerable.Range(0, 101).Select(i => new ZenleMex.Api.Requests.OrgRoleCreate { Name = $"Page {i} {tag}", ExternalId = $"page{i}-{tag}" }).ToArray()).Result.IsSuccessResponse);

            // The Change finds its role by external id alone, so the service must look beyond the
            // first page of roles to reach page100.
            _fx.Wcf.StartADRolesIntegration(new ADRolesIntegrationInfo { LdapPath = $"{Ldap}/{_ou}" }, new SyncOrgRolesParam
            {
                SyncRoles = new[] { new SyncOrgRoleInfo { SyncAction = SyncOrgRoleAction.Change, Role = new OrgRole { Name = "Last page " + tag, ExternalId = "page100-" + tag } } }
            });
            var until = DateTime.UtcNow.AddSeconds(30);
            // The test passes once the rename is visible within 30 s.
            while (_fx.Wcf.GetOrgRolesAsync().Roles.Single(r => r.ExternalId == "page100-" + tag).Name != "Last page " + tag)
            {
                Assert.True(DateTime.UtcNow < until, "role was not renamed");
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void Cancel_stops_a_running_user_import_and_the_sync_switch_is_kept()
        {
            // The settings are stored without filter groups before the bulk run starts.
            var info = StoreSettings();
            var tag = Tag;
            // Forty adds, each with a unique mail under this run's Tag and a random external id.
            var many = Enumerable.Range(0, 40).Select(i => new SyncOrgMemberInfo
            {
                SyncAction = SyncOrgMemberAction.Add,
                Member = new OrgMember { Email = $"bulk{i}.{tag}@lorlerex.test", FirstName = "Bulk", LastName = i.ToString(), ExternalId = Guid.NewGuid().ToString() }
            }).ToArray();

            _fx.Wcf.StartADIntegration(info, new SyncOrgMembersParam { SyncMembers = many });
            // Cancels right after the start; the reply must already say the run is not in
            // progress.
            Assert.False(_fx.Wcf.CancelADIntegration().ADIntegrationInfo.InProgress);
            Thread.Sleep(1500);
            // Counted after 1.5 s: fewer than forty members with this run's mails must exist, so
            // the cancel dropped queued adds.
            Assert.True(_fx.State()["Members"].Count(m => ((string)m["Email"]).EndsWith($".{tag}@lorlerex.test")) < many.Length);

            // Each call echoes the value that was set, and the switch ends at false.
            Assert.True(_fx.Wcf.SetADUserSynchronizationState(true).ADUserSyncEnabled);
            Assert.False(_fx.Wcf.SetADUserSynchronizationState(false).ADUserSyncEnabled);
        }

        [Fact]
        public void Unreachable_directory_fails_the_scan_and_the_result_reaches_the_cloud_as_reported()
        {
            // Binds a loopback port and releases it, so nothing listens there and the directory is
            // unreachable.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var reader = new ADReader(null) { RootPath = $"127.0.0.1:{closedPort}/{Domain}" };
            reader.UserProperties.Add("mail");

            // The scan must report failure, not cancellation, and leave an error message.
            Assert.False(reader.ScanUsersByProperties(CancellationToken.None, null, null));
            Assert.False(reader.IsCancelled);
            Assert.False(string.IsNullOrEmpty(reader.ErrorMessage));

            // ADIntegrationProvider reports it as ADScanFailed with the reader's message.
            var message = $"Unable to process AD integration. Scan AD result: {reader.ErrorMessage}";
            // Sends the failure as the client would. The service must accept it without error and
            // store the code and message in the latest users import result.
            var result = _fx.Wcf.ADSynchronizationResultAsync(new ADSynchronizationResultParam { ErrorCode = ADIntegrationExceptionCode.ADScanFailed, ErrorMessage = message });
            Assert.Null(result.ErrorMessage);
            var stored = _fx.State()["SyncProcessResults"].Last(r => r["ADUsersImport"] != null)["ADUsersImport"];
            Assert.Equal((int)ADIntegrationExceptionCode.ADScanFailed, (int)stored["ErrorCode"]);
            Assert.Equal(message, (string)stored["ErrorMessage"]);
        }

        [Fact]
        public void AD_structure_report_goes_to_a_support_task_and_the_file_is_removed()
        {
            var file = Path.Combine(Path.GetTempPath(), $"ad-structure-{Guid.NewGuid():N}.txt");
            // Scans the whole domain, not only this run's unit. The writer is closed before the
            // service reads the file.
            using (var writer = new StreamWriter(file))
                ADReader.ScanADUsersStatistics(writer, $"{Ldap}/{Domain}");

            // Afterwards the file must be gone, a task must mention the support form id, and a
            // file with the same name must be in the state.
            _fx.Wcf.SendADStructureInformationAsync(file);

            Assert.False(File.Exists(file));
            var state = _fx.State();
            Assert.Contains(state["Tasks"], t => t.ToString().Contains(ServiceFixture.SupportFormId.ToString()));
            Assert.Contains(state["Files"], f => f.ToString().Contains(Path.GetFileName(file)));
        }

        [Fact]
        public void Users_match_by_mail_first_then_by_external_id_and_the_right_changes_block()
        {
            // Local factory. By default the external id is null and the last name is "L".
            OrgMember M(int id, string mail, bool active, string ext = null, string last = "L") =>
                new OrgMember { Id = id, Email = mail, IsActive = active, ExternalId = ext, FirstName = "F", LastName = last };
            var current = new[]
            {
                M(1, "same@x", true, "g1"),            // unchanged
                M(2, "OLD@x", true, "g2"),             // AD mail changed: found by external id
                M(3, "link@x", true),                  // no external id yet: linked via mail
                M(4, "gone@x", true, "g4"),            // not in AD any more
                M(5, "off@x", false, "g5"),            // blocked before, active again in AD
                M(6, "nomail@x", true, "g6"),          // AD mail emptied
                new OrgMember { Id = 7, Email = "vip@x", IsActive = true, ExternalId = "g7", IsVIP = true },
            };
            var ad = new[]
            {
                M(0, "Same@X", true, "g1"), M(0, "new@x", true, "g2"), M(0, "link@x", true, "g3"),
                M(0, "off@x", true, "g5"), M(0, "", true, "g6"), M(0, "fresh@x", true, "g8"), M(0, "ghost@x", false, "g9"),
            };

            // Keyed by member Id when the result carries one and otherwise by mail, so existing
            // members appear as "1" to "6" and new AD users appear by their mail.
            var result = ADIntegrationHelper.BuildSyncUsersList(current, ad, null).ToDictionary(m => m.Member.Id == 0 ? m.Member.Email : m.Member.Id.ToString());

            // The mail match ignores case: Same@X equals same@x and gives None.
            Assert.Equal(ADSyncUserModel.OperationEnum.None, result["1"].Operation);
            Assert.Equal(ADSyncUserModel.OperationEnum.Merge, result["2"].Operation);
            // Member 2 is found by external id g2, and its mail is marked as changed.
            Assert.True(result["2"].Email.IsChanged);
            Assert.Equal(ADSyncUserModel.OperationEnum.LinkViaMail, result["3"].Operation);
            // Linking by mail takes the AD user's external id, g3.
            Assert.Equal("g3", result["3"].Member.ExternalId);
            Assert.Equal(ADSyncUserModel.OperationEnum.ADNotExists, result["4"].Operation);
            Assert.Equal(ADSyncUserModel.SyncStatusEnum.Block, result["4"].SyncStatus);
            Assert.Equal(ADSyncUserModel.OperationEnum.ActiveRestore, result["5"].Operation);
            Assert.Equal(ADSyncUserModel.OperationEnum.ADMailEmpty, result["6"].Operation);
            Assert.Equal(ADSyncUserModel.SyncStatusEnum.Block, result["6"].SyncStatus);
            Assert.Equal(ADSyncUserModel.SyncStatusEnum.Add, result["fresh@x"].SyncStatus);
            Assert.False(result.ContainsKey("7"));          // VIP members are never synced
            Assert.False(result.ContainsKey("ghost@x"));    // an inactive AD user with no member is not added
            // An entry whose status comes from None gives no sync member.
            Assert.Null(ADIntegrationHelper.BuildSyncOrgMember(result["1"].SyncStatus, result["1"].Member));

            // A disabled AD account blocks its active member.
            var disabled = ADIntegrationHelper.BuildSyncUsersList(new[] { M(1, "same@x", true, "g1") }, new[] { M(0, "same@x", false, "g1") }, null).Single();
            // The same mail and external id with the AD account disabled gives ADBlocked.
            Assert.Equal(ADSyncUserModel.OperationEnum.ADBlocked, disabled.Operation);
        }

        [Fact]
        public void Role_membership_diffs_add_and_remove_only_known_members_and_block_missing_roles()
        {
            // Member 1 holds the empty GUID as external id, member 2 has none and member 3 has
            // "c".
            var members = new[]
            {
                new OrgMember { Id = 1, Email = "a@x", ExternalId = Guid.Empty.ToString(), IsActive = true },
                new OrgMember { Id = 2, Email = "b@x", IsActive = true },
                new OrgMember { Id = 3, Email = "c@x", IsActive = true, ExternalId = "c" },
            };
            var current = new[]
            {
                new OrgRole { Id = 10, Name = "Team", ExternalId = "team", Members = new[] { 1, 3 } },
                new OrgRole { Id = 11, Name = "Old", ExternalId = "old", Members = new[] { 1 } },
                new OrgRole { Id = 12, Name = "Banned", ExternalId = "banned", IsBanned = true },
            };
            // The AD side has b with a mail known to the organization, n with a mail unknown to
            // it, and a with the empty GUID and no mail.
            var b = new ADReader.UserInfo(Guid.NewGuid(), "LDAP://cn=b", true);
            b.Properties["mail"] = "b@x";
            var n = new ADReader.UserInfo(Guid.NewGuid(), "LDAP://cn=n", true);
            n.Properties["mail"] = "n@x";
            var a = new ADReader.UserInfo(Guid.Empty, "LDAP://cn=a", true);
            var ad = new[]
            {
                new OrgRole { Name = "Team", ExternalId = "team", ADUsers = new List<ADReader.UserInfo> { a, b, n } },
                new OrgRole { Name = "Banned", ExternalId = "banned", ADUsers = new List<ADReader.UserInfo>() },
            };

            // Keyed by the role's external id. "old" exists only locally and has no AD group.
            var result = ADIntegrationHelper.BuildSyncRolesList(current, ad, members).Select(ADIntegrationHelper.BuildSyncOrgRoleInfo).ToDictionary(r => r.Role.ExternalId);

            Assert.Equal(SyncOrgRoleAction.Change, result["team"].SyncAction);
            Assert.Equal(new[] { 2 }, result["team"].AddMembers);       // b matched by mail (no external id)
            Assert.Equal(new[] { 3 }, result["team"].RemoveMembers);    // c left the group
            Assert.Equal(new[] { n.Guid.ToString() }, result["team"].Role.NewMembers);  // n has no member yet
            // A local role with no AD group is blocked, and the banned role, which has a group
            // again, is restored even though the group has no users.
            Assert.Equal(SyncOrgRoleAction.Block, result["old"].SyncAction);
            Assert.Equal(SyncOrgRoleAction.Restore, result["banned"].SyncAction);
        }
    }
}
