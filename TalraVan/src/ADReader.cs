/*
 * Reads enabled user accounts and all groups from an LDAP directory through
 * System.DirectoryServices and keeps the results in lists that the caller reads after a scan. Each
 * public scan method clears its collections, resets ErrorMessage and IsCancelled, and runs paged
 * searches. It turns COM, cancellation and other exceptions into a false return, so callers check
 * the bool before reading Users, Groups or GroupUsers. A group scan runs two passes in order:
 * groups with their member and memberOf lists, then enabled persons keyed by path. Static helpers
 * read the current domain and schema, and ScanADUsersStatistics writes a timing trace of a user
 * search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Threading;
using TalraVan.Logging;

using Domain = System.DirectoryServices.ActiveDirectory.Domain;

namespace TalraVan
{
    public class ADReader
    {
        /// <summary>
        /// Progress snapshot handed to the group-scan callback; the group pass sets only
        /// GroupsCount and the user pass only UsersCount, leaving the other null.
        /// </summary>
        public class ScanGroupState
        {
            public int? GroupsCount { get; set; }
            public int? UsersCount { get; set; }
        }

        /// <summary>
        /// Placeholder written in the statistics trace for null values and by ValueToString for
        /// null array items.
        /// </summary>
        private const string NullString = "<null>";

        /// <summary>
        /// May be null, in which case Log writes nothing.
        /// </summary>
        private TextWriter LogWriter;

        public string RootPath { get; set; }

        /// <summary>
        /// When empty, every binding made through CreateDirectoryEntryForPath uses the process's
        /// own credentials; when set, a null Password is sent as an empty string.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Attribute names requested by the user scan in addition to objectGUID; duplicates are
        /// removed when the search is built.
        /// </summary>
        public List<string> UserProperties { get; }
        /// <summary>
        /// Cleared at the start of each user scan and filled in result order; after a failed or
        /// cancelled scan it still holds the entries read before the exception.
        /// </summary>
        public List<UserInfo> Users { get; }
        public List<string> GroupProperties { get; }
        public List<GroupInfo> Groups { get; }
        /// <summary>
        /// Filled by the second group-scan pass; a later user whose key matches an earlier one
        /// replaces it.
        /// </summary>
        public Dictionary<string, UserInfo> GroupUsers { get; }

        /// <summary>
        /// Null after a successful scan; otherwise holds the exception message or the cancellation
        /// text.
        /// </summary>
        public string ErrorMessage { get; private set; }
        public bool IsCancelled { get; private set; }

        public ADReader(TextWriter logWriter)
        {
            UserProperties = new List<string>();
            Users = new List<UserInfo>();
            GroupProperties = new List<string>();
            Groups = new List<GroupInfo>();
            // Case-insensitive so path keys differing only in letter case map to one user.
            GroupUsers = new Dictionary<string, UserInfo>(StringComparer.InvariantCultureIgnoreCase);
            LogWriter = logWriter;
        }

        /// <summary>
        /// The action receives Users.Count and listAction a copy of Users, each at most once per
        /// its own interval and only when a result has just been processed. This class only passes
        /// false as listAction's second argument.
        /// </summary>
        public bool ScanUsersByProperties(CancellationToken cancellationToken, TimeSpan? timeout, Action<int> action,
            TimeSpan? listTimeout = null, Action<List<UserInfo>, bool> listAction = null)
        {
            try
            {
                Log("Prepare scan all users");

                Users.Clear();

                // Reset before scanning so a failure message from an earlier scan is not reported
                // after this one.
                ErrorMessage = null;
                IsCancelled = false;

                Log("Reading from root");
                Log($"UserName: '{UserName}'");
                ScanUsersByPropertiesInternal(cancellationToken, timeout, action, listTimeout, listAction);

                Log("Scan finished");
                return true;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Log("COM_EXCEPTION: " + ex.ToString());

                ErrorMessage = ex.Message;
                return false;
            }
            catch (OperationCanceledException)
            {
                ErrorMessage = "Users scanning cancelled by request";
                IsCancelled = true;
                return false;
            }
            catch (Exception ex)
            {
                Log("EXCEPTION: " + ex.ToString());

                ErrorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Both collections are emptied together because the second pass reads users independently
        /// of the groups, and stale entries from an earlier scan would otherwise mix in.
        /// </summary>
        public bool ScanGroupsByProperties(CancellationToken cancellationToken, TimeSpan? timeout, Action<ScanGroupState> action)
        {
            try
            {
                Log("Prepare groups scan");

                Groups.Clear();
                GroupUsers.Clear();

                ErrorMessage = null;
                IsCancelled = false;

                Log($"UserName: '{UserName}'");

                // Groups are read first, including completion of ranged member lists; only then
                // are users collected into GroupUsers. An exception in the first pass skips the
                // second.
                ScanGroupsByPropertiesInternal(cancellationToken, timeout, action);
                ScanGroupUsersInternal(cancellationToken, timeout, action);

                Log("Groups scan finished");
                return true;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Log("COM_EXCEPTION: " + ex.ToString());

                ErrorMessage = ex.Message;
                return false;
            }
            catch (OperationCanceledException)
            {
                ErrorMessage = "Groups scanning cancelled by request";
                IsCancelled = true;
                return false;
            }
            catch (Exception ex)
            {
                Log("EXCEPTION: " + ex.ToString());

                ErrorMessage = ex.Message;
                return false;
            }
        }

        private void ScanUsersByPropertiesInternal(CancellationToken cancellationToken, TimeSpan? timeout, Action<int> action,
            TimeSpan? listTimeout = null, Action<List<UserInfo>, bool> listAction = null)
        {
            string rootPath = !string.IsNullOrEmpty(RootPath) ? $"LDAP://{RootPath}" : "";
            // Disposing the entry and the searcher releases the directory connection once the
            // results are consumed.
            using (var de = CreateDirectoryEntryForPath(rootPath))
            {
                using (var ds = new DirectorySearcher())
                {
                    ds.SearchRoot = de;
                    // Matches person objects of class user and excludes those whose
                    // userAccountControl has bit 2 set, using the bitwise-AND matching rule, so
                    // disabled accounts never reach the loop and each UserInfo is created as
                    // active.
                    ds.Filter = "(&(objectCategory=person)(objectClass=user)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";
                    ds.SearchScope = SearchScope.Subtree;
                    // A nonzero page size makes the searcher fetch results in pages of 1000, so
                    // searches larger than the server's per-query limit still return every match.
                    ds.PageSize = 1000;

                    // Requested explicitly because the loop reads its first value unconditionally
                    // to build the Guid.
                    ds.PropertiesToLoad.Add("objectGUID");
                    ds.PropertiesToLoad.AddRange(UserProperties.Distinct().ToArray());

                    // Two independent stopwatches give the count callback and the list callback
                    // their own intervals.
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    Stopwatch stopwatchList = Stopwatch.StartNew();

                    using (SearchResultCollection results = ds.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            // Cancellation is checked once per result, so it takes effect between
                            // entries rather than during a page fetch.
                            cancellationToken.ThrowIfCancellationRequested();

                            Guid guid = ToGuid(result.Properties["objectGUID"][0]);
                            UserInfo userInfo = new UserInfo(guid, result.Path, isActive: true);
                            if (IsUserOrgatinzationUnit(userInfo.Path))
                            {
                                foreach (string propName in result.Properties.PropertyNames)
                                {
                                    var oneValue = result.Properties[propName];
                                    // Only the first value of a multi-valued attribute is kept.
                                    object value = oneValue.Count >= 1 ? oneValue[0] : null;

                                    // Values of other types, such as byte arrays, are skipped and
                                    // never appear in Properties.
                                    if (value != null && IsSupportedType(value))
                                        userInfo.Properties[propName] = ValueToString(value);
                                }

                                Users.Add(userInfo);
                            }

                            // With a two-second timeout, the callback fires on the first result
                            // processed after two seconds have passed and the stopwatch restarts.
                            // A search returning no results never triggers it.
                            if (timeout != null && action != null && stopwatch.Elapsed > timeout.Value)
                            {
                                action(Users.Count);
                                stopwatch.Restart();
                            }

                            if (listTimeout != null && listAction != null && stopwatchList.Elapsed > listTimeout.Value)
                            {
                                // ToList hands over a snapshot, so later additions to Users do not
                                // change the list the callback holds.
                                listAction(Users.ToList(), false);
                                stopwatchList.Restart();
                            }
                        }
                    }
                }
            }
        }

        private void ScanGroupsByPropertiesInternal(CancellationToken cancellationToken, TimeSpan? timeout, Action<ScanGroupState> action)
        {
            // Groups whose member attribute came back in a ranged form; they are completed after
            // the main search is disposed.
            List<GroupInfo> groupsWithRangedMembers = new List<GroupInfo>();

            string rootPath = !string.IsNullOrEmpty(RootPath) ? $"LDAP://{RootPath}" : "";
            using (var de = CreateDirectoryEntryForPath(rootPath))
            {
                using (var ds = new DirectorySearcher())
                {
                    ds.SearchRoot = de;
                    // Matches every object of category group, whatever its type or scope.
                    ds.Filter = "(&(objectCategory=group))";
                    ds.SearchScope = SearchScope.Subtree;
                    ds.PageSize = 1000;

                    ds.PropertiesToLoad.Add("objectGUID");
                    // member and memberOf are loaded explicitly because the loop collects all of
                    // their values rather than only the first.
                    ds.PropertiesToLoad.Add("member");
                    ds.PropertiesToLoad.Add("memberOf");
                    ds.PropertiesToLoad.AddRange(GroupProperties.Distinct().ToArray());

                    Stopwatch stopwatch = Stopwatch.StartNew();

                    using (SearchResultCollection results = ds.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            Guid guid = ToGuid(result.Properties["objectGUID"][0]);
                            GroupInfo group = new GroupInfo(guid, result.Path);

                            foreach (string propName in result.Properties.PropertyNames)
                            {
                                var oneValue = result.Properties[propName];
                                // Small groups return the plain member attribute with all values
                                // in one piece.
                                if (string.Equals(propName, "member", StringComparison.OrdinalIgnoreCase))
                                {
                                    ProcessPropertyValuesAsString(oneValue, memberPath => group.Members.Add(memberPath));
                                }
                                else if (propName.StartsWith("member;range", StringComparison.OrdinalIgnoreCase))
                                {
                                    ProcessPropertyValuesAsString(oneValue, memberPath => group.Members.Add(memberPath));
                                    groupsWithRangedMembers.Add(group);
                                }
                                else if (string.Equals(propName, "memberOf", StringComparison.OrdinalIgnoreCase))
                                {
                                    ProcessPropertyValuesAsString(oneValue, groupPath => group.MemberOf.Add(groupPath));
                                }
                                else
                                {
                                    // Any other attribute keeps only its first value, and only
                                    // when it has a supported type.
                                    object value = oneValue.Count >= 1 ? oneValue[0] : null;
                                    if (value != null && IsSupportedType(value))
                                        group.Properties[propName] = ValueToString(value);
                                }
                            }

                            // Written after the attribute loop, so it overrides any attribute
                            // literally named guid.
                            group.Properties["guid"] = group.Guid.ToString();

                            // Added even when its ranged members are incomplete; the same
                            // GroupInfo instance is later extended in place.
                            Groups.Add(group);

                            if (timeout != null && action != null && stopwatch.Elapsed > timeout.Value)
                            {
                                action(new ScanGroupState {GroupsCount = Groups.Count});
                                stopwatch.Restart();
                            }
                        }
                    }
                }
            }

            // Each LoadGroupMembers call resumes at Members.Count. After a 0-1499 chunk gives 1500
            // members, the next request is "member;range=1500-*", and the loop repeats while the
            // server reports more.
            foreach (var groupWithRangedMembers in groupsWithRangedMembers)
            {
                Stopwatch sw = Stopwatch.StartNew();
                while (LoadGroupMembers(groupWithRangedMembers, groupWithRangedMembers.Members.Count))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The limit is per group and checked only after each chunk returns; exceeding
                    // it throws, and the public scan method turns that into a false return.
                    if (sw.Elapsed > TimeSpan.FromMinutes(5))
                        throw new Exception($"Failed to load group members: {groupWithRangedMembers.Path}");
                }
            }
        }

        /// <summary>
        /// Searches from the group's own path, so the subtree search finds the group itself, and
        /// adds the next chunk of members starting at startRange to group.Members. Returns whether
        /// the server signalled that more values remain.
        /// </summary>
        private bool LoadGroupMembers(GroupInfo group, int startRange)
        {
            bool hasMore = false;
            SearchResult result = null;
            using (var de = CreateDirectoryEntryForPath(group.Path))
            {
                using (var ds = new DirectorySearcher())
                {
                    ds.SearchRoot = de;
                    ds.Filter = "(&(objectCategory=group))";
                    ds.SearchScope = SearchScope.Subtree;
                    ds.PageSize = 1000;
                    // An open upper bound of "*" asks for as many values from startRange on as the
                    // server will return in one reply.
                    ds.PropertiesToLoad.Add($"member;range={startRange}-*");

                    result = ds.FindOne();
                    if (result != null)
                    {
                        foreach (string propName in result.Properties.PropertyNames)
                        {
                            if (propName.StartsWith("member;range=", StringComparison.OrdinalIgnoreCase))
                            {
                                var oneValue = result.Properties[propName];
                                ProcessPropertyValuesAsString(oneValue, memberPath => group.Members.Add(memberPath));

                                // For "member;range=1500-2999" the part after the last '=' is
                                // "1500-2999", which splits into "1500" and "2999". A final chunk
                                // such as "3000-*" ends in "*", so hasMore becomes false.
                                var rangeValueParams = propName.Split('=').Last().Split('-');
                                if (rangeValueParams.Length != 2)
                                    throw new Exception("invalid member range params: "+ propName);
                                // If FindOne returns nothing or no ranged attribute comes back,
                                // hasMore stays false and the caller's loop ends.
                                hasMore = rangeValueParams[1] != "*";
                            }
                        }
                    }
                }
            }

            return hasMore;
        }

        /// <summary>
        /// All bindings in the scan methods go through here so UserName and Password apply
        /// uniformly; ScanADUsersStatistics binds directly and always uses the process's
        /// credentials.
        /// </summary>
        private DirectoryEntry CreateDirectoryEntryForPath(string path)
        {
            return !string.IsNullOrEmpty(UserName)
                ? new DirectoryEntry(path, UserName, Password ?? "")
                : new DirectoryEntry(path);
        }

        /// <summary>
        /// Each value is converted with ToString; null values and empty strings are skipped, so the
        /// action sees only non-empty text.
        /// </summary>
        private static void ProcessPropertyValuesAsString(ResultPropertyValueCollection values, Action<string> action)
        {
            int count = values.Count;
            for (int i = 0; i < count; ++i)
            {
                string s = values[i]?.ToString();
                if (!string.IsNullOrEmpty(s))
                    action(s);
            }
        }

        /// <summary>
        /// Second group-scan pass: reads enabled users with a fixed attribute set and stores them
        /// in GroupUsers under a key built from each result's path. Progress reports
        /// GroupUsers.Count, which stays below the number of results when keys repeat.
        /// </summary>
        private void ScanGroupUsersInternal(CancellationToken cancellationToken, TimeSpan? timeout, Action<ScanGroupState> action)
        {
            string rootPath = "";
            using (var de = CreateDirectoryEntryForPath(rootPath))
            {
                using (var ds = new DirectorySearcher())
                {
                    ds.SearchRoot = de;
                    ds.Filter = "(&(objectCategory=person)(objectClass=user)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";
                    ds.SearchScope = SearchScope.Subtree;
                    ds.PageSize = 1000;

                    ds.PropertiesToLoad.Add("objectGUID");
                    ds.PropertiesToLoad.Add("mail");
                    ds.PropertiesToLoad.Add("userPrincipalName");
                    ds.PropertiesToLoad.Add("givenName");

                    Stopwatch stopwatch = Stopwatch.StartNew();

                    using (SearchResultCollection results = ds.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            Guid guid = ToGuid(result.Properties["objectGUID"][0]);

                            // Returns false only when a loaded userAccountControl value carries
                            // the disable bit; otherwise true.
                            bool isActive = IsActive(result.Properties);
                            UserInfo userInfo = new UserInfo(guid, result.Path, isActive);
                            foreach (string propName in result.Properties.PropertyNames)
                            {
                                var oneValue = result.Properties[propName];
                                object value = oneValue.Count >= 1 ? oneValue[0] : null;

                                if (value != null && IsSupportedType(value))
                                {
                                    userInfo.Properties[propName] = ValueToString(value);
                                }
                            }

                            // Results with a blank path produce no key and are not stored.
                            if (BuildGroupUserKey(result.Path, out string key))
                                GroupUsers[key] = userInfo;

                            if (timeout != null && action != null && stopwatch.Elapsed > timeout.Value)
                            {
                                action(new ScanGroupState {UsersCount = GroupUsers.Count});
                                stopwatch.Restart();
                            }
                        }
                    }
                }
            }
        }

        private static bool BuildGroupUserKey(string path, out string key)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                key = null;
                return false;
            }

            string prefix = "LDAP://";
            if (path.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                key = LdapPathTools.PathWithoutLdap(path);
            else
                key = path;

            return true;
        }

        /// <summary>
        /// objectGUID comes as 16 bytes; Mono's System.DirectoryServices hands every value over as a string
        /// (binary ones UTF-8 decoded). Its bytes are the GUID when they decode losslessly, else their MD5 is
        /// used: stable for the entry, but not the directory's own GUID.
        /// </summary>
        private static Guid ToGuid(object value)
        {
            // Guid's byte-array constructor requires exactly 16 bytes and throws otherwise.
            if (value is byte[] raw)
                return new Guid(raw);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes((string)value);
            return new Guid(bytes.Length == 16 ? bytes : System.Security.Cryptography.MD5.Create().ComputeHash(bytes));
        }

        private static bool IsUserOrgatinzationUnit(string path)
        {
            return true;
        }

        private static bool IsActive(DirectoryEntry de)
        {
            // if the entry's GUID is empty, this user is not active in the directory
            if (de.NativeGuid == null)
                return false;

            // check if the user account is disabled
            // see http://msdn.microsoft.com/library/en-us/adschem/adschem/a_useraccountcontrol.asp
            int userFlags = (int) de.Properties["userAccountControl"].Value;

            // 0x0002 -- ADS_UF_ACCOUNTDISABLE
            return !Convert.ToBoolean(userFlags & 0x0002);
        }

        /// <summary>
        /// A missing attribute or an empty value collection counts as active. Otherwise the first
        /// value is tested: 514 has bit 2 set, giving false, while 512 does not, giving true.
        /// </summary>
        private bool IsActive(ResultPropertyCollection properties)
        {
            if (!properties.Contains("userAccountControl"))
                return true;

            var uacProperties = properties["userAccountControl"];
            if (uacProperties != null && uacProperties.Count > 0)
            {
                // check if the user account is disabled
                // see http://msdn.microsoft.com/library/en-us/adschem/adschem/a_useraccountcontrol.asp
                int userFlags = Convert.ToInt32(uacProperties[0]);

                // 0x0002 -- ADS_UF_ACCOUNTDISABLE
                return !Convert.ToBoolean(userFlags & 0x0002);
            }

            return true;
        }

        /// <summary>
        /// Only these four types are stored as property values; arrays, byte arrays and other
        /// objects are dropped by every caller.
        /// </summary>
        private static bool IsSupportedType(object value)
        {
            return value is int ||
                   value is long ||
                   value is string ||
                   value is DateTime;
        }

        /// <summary>
        /// Each line is prefixed with the local time in the current culture's default format.
        /// </summary>
        private void Log(string text)
        {
            if (LogWriter != null)
                LogWriter.WriteLine(DateTime.Now + ": " + text);
        }

        /// <summary>
        /// Converts the current domain name into a distinguished name: "corp.example.com" becomes
        /// "DC=corp,DC=example,DC=com", and empty segments from doubled dots are dropped. Any
        /// failure yields an empty string.
        /// </summary>
        public static string GetDomain()
        {
            string domainName;
            string ldapRootPath;
            try
            {
                domainName = Domain.GetCurrentDomain().Name ?? string.Empty;
                ldapRootPath = string.Join(",", domainName.Split('.').Where(m => !string.IsNullOrEmpty(m)).Select(m => "DC=" + m));
            }
            catch (Exception)
            {
                ldapRootPath = string.Empty;
            }

            return ldapRootPath;
        }

        /// <summary>
        /// Uses the computer's domain, whereas IsActiveDirectoryUser uses the current user's domain
        /// context; both turn any exception into false.
        /// </summary>
        public static bool IsActiveDirectoryAvailable()
        {
            try
            {
                Domain domain = Domain.GetComputerDomain();
                return domain != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The fixed list is used when the schema cannot be read or yields no matching property.
        /// </summary>
        public static string[] GetADUsersPropertyNames()
        {
            return GetADPropertyNamesForClass("user") ?? new[]
            {
                "mail",
                "userPrincipalName",
                "givenName",
                "sn",
                "title",
                "department",
            };
        }

        public static string[] GetADGroupsPropertyNames()
        {
            return GetADPropertyNamesForClass("group") ?? new[]
            {
                "name",
                "displayName",
            };
        }

        /// <summary>
        /// Lists schema attributes of the class that are not defunct, are single-valued and have a
        /// string, integer or generalized-time syntax. Each schema property object is disposed
        /// after it is inspected. Returns null both on error and on an empty result so callers can
        /// fall back to their defaults.
        /// </summary>
        private static string[] GetADPropertyNamesForClass(string className)
        {
            try
            {
                var list = new List<string>();
                using (ActiveDirectorySchema schema = ActiveDirectorySchema.GetCurrentSchema())
                {
                    using (ActiveDirectorySchemaClass activeDirectorySchemaClass = schema.FindClass(className))
                    {
                        ReadOnlyActiveDirectorySchemaPropertyCollection properties =
                            activeDirectorySchemaClass.GetAllProperties();
                        foreach (ActiveDirectorySchemaProperty schemaProperty in properties)
                        {
                            if (!schemaProperty.IsDefunct && schemaProperty.IsSingleValued &&
                                IsSupportedSyntax(schemaProperty.Syntax))
                                list.Add(schemaProperty.Name);
                            schemaProperty.Dispose();
                        }
                    }
                }

                return list.Any() ? list.ToArray() : null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Cannot get AD properties for class '{className}': " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// These three syntaxes are the ones accepted here when picking attribute names.
        /// </summary>
        private static bool IsSupportedSyntax(ActiveDirectorySyntax s)
        {
            return s == ActiveDirectorySyntax.DirectoryString ||
                   s == ActiveDirectorySyntax.Int ||
                   s == ActiveDirectorySyntax.GeneralizedTime;
        }

        public static bool IsActiveDirectoryUser()
        {
            try
            {
                Domain domain = Domain.GetCurrentDomain();
                return domain != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// One user entry; Properties holds the strings produced by ValueToString under
        /// case-insensitive attribute names.
        /// </summary>
        public class UserInfo
        {
            public Guid Guid { get; }
            public string Path { get; }
            public Dictionary<string, object> Properties { get; }
            /// <summary>
            /// Set by the caller: the user scan always passes true, while the group-users pass
            /// derives it from userAccountControl.
            /// </summary>
            public bool IsActive { get; }

            public UserInfo(Guid guid, string path, bool isActive)
            {
                Guid = guid;
                Path = path;
                Properties = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                IsActive = isActive;
            }

            public string PathWithoutLdap => LdapPathTools.PathWithoutLdap(Path);
        }

        /// <summary>
        /// One group entry; Members and MemberOf hold the distinguished names exactly as the
        /// directory returned them, with Members possibly extended over several ranged requests.
        /// </summary>
        public class GroupInfo
        {
            public Guid Guid { get; }
            public string Path { get; }
            public Dictionary<string, object> Properties { get; }
            public List<string> Members { get; }
            public List<string> MemberOf { get; }

            public GroupInfo(Guid guid, string path)
            {
                Guid = guid;
                Path = path;
                Properties = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                Members = new List<string>();
                MemberOf = new List<string>();
            }

            public string PathWithoutLdap => LdapPathTools.PathWithoutLdap(Path);
        }

        /// <summary>
        /// Writes a diagnostic trace of an enabled-user search to writer. For every result it opens
        /// the full DirectoryEntry and lists each supported property, printing values in full only
        /// for the names in logPropNames and masking the rest. Each stopwatch is started and
        /// stopped around one step and accumulates across all entries, and totals are printed at
        /// the end.
        /// </summary>
        public static void ScanADUsersStatistics(TextWriter writer, string rootPath)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            // Names are lowercased here and looked up with ToLowerInvariant, so the match ignores
            // letter case.
            var logPropNames = new HashSet<string>(new [] {"sn", "cn", "userPrincipalName", "givenName", "title", "department"}.Select(m => m.ToLowerInvariant()));

            Stopwatch swTotal = new Stopwatch();
            Stopwatch swDirectoryEntry = new Stopwatch();
            Stopwatch swDirectorySearcher = new Stopwatch();
            Stopwatch swDirectorySearcherFindAll = new Stopwatch();
            Stopwatch swDirectorySearcherResult = new Stopwatch();
            Stopwatch swResultPath = new Stopwatch();
            Stopwatch swGetDirectoryEntry = new Stopwatch();
            Stopwatch swChildProps = new Stopwatch();
            Stopwatch swIsOU = new Stopwatch();
            Stopwatch swPropertyNames = new Stopwatch();
            Stopwatch swPropertyValues = new Stopwatch();

            int totalUsers = 0;
            int ouUsers = 0;
            int totalProps = 0;
            int totalSupportedProps = 0;
            try
            {
                writer.WriteLine("P-START  : {0}", DateTime.UtcNow);
                swTotal.Start();
                try
                {
                    string domainName = Domain.GetCurrentDomain().Name;
                    writer.WriteLine("DOMAIN   : '{0}'", domainName ?? NullString);
                }
                catch (Exception exc)
                {
                    writer.WriteLine("DOMAIN-ERROR: {0}", exc.Message);
                }

                string ldapRootPath = !string.IsNullOrEmpty(rootPath) ? $"LDAP://{rootPath}" : "";
                writer.WriteLine("ROOT_PATH: '{0}'", ldapRootPath);
                swDirectoryEntry.Start();
                using (var root = new DirectoryEntry(ldapRootPath))
                {
                    swDirectoryEntry.Stop();
                    swDirectorySearcher.Start();
                    using (var searcher = new DirectorySearcher())
                    {
                        swDirectorySearcher.Stop();
                        searcher.SearchRoot = root;
                        searcher.Filter = "(&(objectCategory=person)(objectClass=user)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";
                        searcher.SearchScope = SearchScope.Subtree;
                        searcher.PageSize = 1000;
                        // Only cn is requested because each entry's full property set is read
                        // later through GetDirectoryEntry.
                        searcher.PropertiesToLoad.Add("cn");

                        swDirectorySearcherFindAll.Start();
                        using (var results = searcher.FindAll())
                        {
                            swDirectorySearcherFindAll.Stop();
                            // This stopwatch runs only while the enumerator fetches the next
                            // result. It is stopped at the top of the loop body and restarted at
                            // its end, so it measures paging time alone.
                            swDirectorySearcherResult.Start();
                            foreach (SearchResult searchResult in results)
                            {
                                swDirectorySearcherResult.Stop();
                                ++totalUsers;

                                string path = "<unknown>";
                                try
                                {
                                    swResultPath.Start();
                                    // Stays "<unknown>" if reading Path throws, so the exception
                                    // message below still names something.
                                    path = searchResult?.Path;
                                }
                                catch {}
                                finally
                                {
                                    swResultPath.Stop();
                                }

                                try
                                {
                                    // Counters are copied before the entry is processed, so the
                                    // TIME line can print this entry's share as a difference.
                                    int warmTotalProps = totalProps;
                                    int warmTotalPropsSupported = totalSupportedProps;
                                    var warmSw = Stopwatch.StartNew();

                                    swGetDirectoryEntry.Start();
                                    DirectoryEntry userData = searchResult.GetDirectoryEntry();
                                    swGetDirectoryEntry.Stop();

                                    swChildProps.Start();
                                    Guid guid = userData.Guid;
                                    string name = userData.Name;
                                    string userPath = userData.Path;
                                    swChildProps.Stop();

                                    writer.WriteLine("ENTRY : {0}, '{1}', {2}", guid, name ?? NullString, userPath ?? NullString);

                                    swIsOU.Start();
                                    bool isOU = IsUserOrgatinzationUnit(userPath);
                                    swIsOU.Stop();
                                    if (isOU)
                                        ++ouUsers;

                                    writer.WriteLine("ISUSER: {0}", isOU);

                                    // Timed the same way as the results loop: the stopwatch covers
                                    // only the enumerator's MoveNext, not the body.
                                    swPropertyNames.Start();
                                    foreach (string propName in userData.Properties.PropertyNames)
                                    {
                                        swPropertyNames.Stop();
                                        ++totalProps;

                                        swPropertyValues.Start();
                                        var oneValue = userData.Properties[propName];
                                        object value = oneValue.Count >= 1 ? oneValue[0] : null;
                                        swPropertyValues.Stop();

                                        if (value != null && IsSupportedType(value))
                                        {
                                            ++totalSupportedProps;

                                            // Values of names outside logPropNames are replaced by
                                            // asterisks of equal length before being written.
                                            string s = logPropNames.Contains(propName?.ToLowerInvariant())
                                                ? ValueToString(value)
                                                : Obfuscate(ValueToString(value));
                                            writer.WriteLine("PROP  : {0}, TYPE: {1,-10} [{2}] '{3}'", guid, value.GetType().Name, propName, s ?? NullString);
                                        }

                                        swPropertyNames.Start();
                                    }
                                    swPropertyNames.Stop();

                                    warmSw.Stop();
                                    writer.WriteLine("TIME  : {0}, {1}, PROPS: {2}, SUPPORTED: {3}", guid, warmSw.Elapsed, totalProps - warmTotalProps, totalSupportedProps - warmTotalPropsSupported);
                                }
                                catch (Exception exc)
                                {
                                    writer.WriteLine("EXCEPTION: PATH: '{0}', {1}", path, exc.Message);
                                    writer.WriteLine("EXCEPTION-DETAILS: {0}", exc.ToString());
                                }

                                swDirectorySearcherResult.Start();
                            }
                            swDirectorySearcherResult.Stop();
                        }
                    }
                }

                swTotal.Stop();
                writer.WriteLine("P-STOP   : {0}", DateTime.UtcNow);
                writer.WriteLine("P-USER-COUNT                         : {0}", totalUsers);
                writer.WriteLine("P-USER-OU-COUNT                      : {0}", ouUsers);
                writer.WriteLine("P-USER-PROPS                         : {0}", totalProps);
                writer.WriteLine("P-USER-SUPPORTED-PROPS               : {0}", totalSupportedProps);
                writer.WriteLine("P-ELAPSED-TOTAL                      : {0}", swTotal.Elapsed);
                writer.WriteLine("P-ELAPSED-DIRECTORY-ENTRY            : {0}", swDirectoryEntry.Elapsed);
                writer.WriteLine("P-ELAPSED-DIRECTORY-SEARCHER         : {0}", swDirectorySearcher.Elapsed);
                writer.WriteLine("P-ELAPSED-DIRECTORY-SEARCHER-FINDALL : {0}", swDirectorySearcherFindAll.Elapsed);
                writer.WriteLine("P-ELAPSED-DIRECTORY-SEARCHER-RESULT  : {0}", swDirectorySearcherResult.Elapsed);
                writer.WriteLine("P-ELAPSED-RESULT-PATH                : {0}", swResultPath.Elapsed);
                writer.WriteLine("P-ELAPSED-GET-DIRECTORY-ENTRY        : {0}", swGetDirectoryEntry.Elapsed);
                writer.WriteLine("P-ELAPSED-CHILD-PROPS                : {0}", swChildProps.Elapsed);
                writer.WriteLine("P-ELAPSED-IS-USER-OU                 : {0}", swIsOU.Elapsed);
                writer.WriteLine("P-ELAPSED-CHILD-PROPERTY-NAMES       : {0}", swPropertyNames.Elapsed);
                writer.WriteLine("P-ELAPSED-CHILD-PROPERTY-VALUES      : {0}", swPropertyValues.Elapsed);
            }
            catch (Exception exc)
            {
                writer.WriteLine("G-TIME: {0}", DateTime.UtcNow);
                writer.WriteLine("G-EXCEPTION: {0}", exc.ToString());
            }
        }

        /// <summary>
        /// Replaces every character with an asterisk, so "Sales" becomes "*****"; null, empty and
        /// whitespace-only values are returned unchanged.
        /// </summary>
        private static string Obfuscate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;
            return new string('*', value.Length);
        }

        /// <summary>
        /// Arrays are rendered recursively with quoted items, so new object[] {"a", null, 3} gives
        /// "['a', &lt;null&gt;, '3']". Carriage-return line-feed pairs are replaced so a value
        /// stays on one output line; a lone line feed is kept.
        /// </summary>
        private static string ValueToString(object value)
        {
            if (value == null)
                return null;

            object[] values = value as object[];
            if (values != null)
                return "[" + string.Join(", ", values.Select(m => m != null ? "'" + ValueToString(m) + "'" : NullString)) + "]";

            return value.ToString().Replace("\r\n", "<NEWLINE>");
        }

        private static bool ScanAllIsSupportedType(object value)
        {
            return value is int ||
                   value is long ||
                   value is string ||
                   value is DateTime ||
                   value is object[];
        }
    }
}
