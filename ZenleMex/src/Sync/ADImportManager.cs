/*
 * Runs batched user and role synchronization for an AD integration on a timer. Each tick reads the
 * integration info from the shared container. Only while that info is in progress and a user is
 * present does it await one SyncUsersBatchAsync call and store the call's duration on the info.
 * Ids of members created during sync are remembered by external id, so later role-creation
 * requests can add them as members. Role errors accumulate in a shared count and message list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using Serilog.Context;
using OrgMember = ZenleMex.Api.Requests.OrgMember;

namespace ZenleMex.Sync
{
    internal partial class ADImportManager : TimeManager
    {
        private const int maxUsersInRequest = 5;

        private readonly ApiCommunicator _api;
        private readonly SyncItemsContainerManager _container;
        private int _addedCount;
        private int _changedCount;
        private int _blockedCount;
        private int _withErrorCount;
        private int _rolesAddedCount;
        private int _rolesChangedCount;
        private int _rolesBlockedCount;
        private int _rolesWithErrorCount;
        /// <summary>
        /// Messages collected for failed user and role operations; _rolesSyncErrors is appended to
        /// by ProcessRolesResponseError.
        /// </summary>
        private List<string> _syncErrors;
        private List<string> _rolesSyncErrors;
        /// <summary>
        /// Maps an ExternalId to the id of a member created through the API; written by
        /// RememberAddedMember and read by AppendCreatedMembers.
        /// </summary>
        private Dictionary<string, int> _addedUsers;

        /// <summary>
        /// Last InProgress value seen, starting as null, so the log line below is written only when
        /// the value changes rather than on every tick.
        /// </summary>
        private bool? _lastIntegrationInfoInProgress = null;

        public ADImportManager(ApiCommunicator api, SyncItemsContainerManager container)
            : base(200)
        {
            _api = api;
            _container = container;
            _syncErrors = new List<string>();
            _rolesSyncErrors = new List<string>();
            _addedUsers = new Dictionary<string, int>();
        }

        protected override async Task<int?> DoWorkAsync()
        {
            var integrationInfo = _container.Container.ADIntegrationInfo;
            bool? inProgress = integrationInfo?.InProgress;
            // The comparison includes null, so info disappearing turns a previous true or false
            // into null and logs once.
            if (_lastIntegrationInfoInProgress != inProgress)
            {
                Logger.Info($"ADImportManager: AD Integration InProgress chnaged: {inProgress}.");
                _lastIntegrationInfoInProgress = inProgress;
            }

            // Idle ticks return 500 instead of null; no batch runs and SecondsElapsed is left
            // untouched.
            if (integrationInfo == null || !integrationInfo.InProgress || _container.Container.User == null)
                return 500;

            var timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            using (LogContext.PushProperty("CorrelationId", "_AD_User"))
            {
                await SyncUsersBatchAsync(integrationInfo);
            }
            timer.Stop();
            // Overwritten each batch with that batch's duration truncated to whole seconds, e.g.
            // 2.9 s becomes 2.
            integrationInfo.SecondsElapsed = (int)timer.Elapsed.TotalSeconds;
            return null;
        }

        private int[] NullIfEmpty(int[] data)
        {
            // Both null and a zero-length array come back as null, so a request never carries an
            // empty member list.
            if (data != null && data.Length != 0)
                return data;
            else
                return null;
        }

        // include user ids of all added members into the request
        private int[] AppendCreatedMembers(int[] addMembers, TalraVan.DataContract.SyncOrgRoleInfo syncRoleInfo)
        {
            // Returns addMembers unchanged when there is no role info or its NewMembers is null or
            // empty.
            bool skip = syncRoleInfo == null || !(syncRoleInfo.Role?.NewMembers?.Any() == true);
            if (skip) return addMembers;

            var usersInAdd = new HashSet<int>();
            foreach (var email in syncRoleInfo.Role.NewMembers)
            {
                // Each NewMembers entry is used as a key into _addedUsers, which
                // RememberAddedMember fills by ExternalId; entries with no match are ignored.
                if (_addedUsers.TryGetValue(email, out int uid))
                    usersInAdd.Add(uid);
            }

            // Union removes duplicates: NewMembers ["a","b"] with _addedUsers {"a":7} and
            // addMembers [3,7] gives [7,3]. A null addMembers counts as empty, and with no matches
            // the original array, possibly null, is returned.
            return usersInAdd.Any()
                ? usersInAdd.Union(addMembers ?? Enumerable.Empty<int>()).ToArray()
                : addMembers;
        }


        // Common catch handler -- report and add the error record
        private string ProcessRolesResponseError(Exception ex, string title = null, int count = 1)
        {
            // count lets one failure covering several roles add one per role.
            _rolesWithErrorCount += count;
            // A title "Create role" with message "Timeout" gives "Create role: Timeout"; the same
            // string is logged, stored and returned to the caller.
            string message = (title == null) ? ex.Message : (title + ": " + ex.Message);
            Logger.Error(message, Util.ADUserIntegrationEventId);
            _rolesSyncErrors.Add(message);
            return message;
        }

        // Robust to missing response results
        private OrgMember FindMemberInResult(string externalId, OrgMember[] members)
        {
            // An empty id returns null early, because a null id would otherwise match a null entry
            // or one with a null ExternalId through the null-propagating comparison.
            if (string.IsNullOrEmpty(externalId))
                return null;
            return members?.FirstOrDefault(m => m?.ExternalId == externalId);
        }

        private bool IsMemberInResult(string email, OrgMember[] members)
        {
            // Same guard for email: a null email would otherwise match entries whose Email is
            // null.
            if (email == null || members == null) return false;
            return members?.FirstOrDefault(m => m?.Email == email) != null;
        }

        /// <summary>
        /// Copies the listed profile fields from the data-contract member into the API request
        /// type; any other request fields keep their defaults.
        /// </summary>
        private OrgMember BuildOrgMember(TalraVan.DataContract.OrgMember user)
        {
            var result = new OrgMember()
            {
                Id = user.Id,
                Email = user.Email,
                FirstName = user.FirstName,
                LastName = user.LastName,
                NativeFirstName = user.NativeFirstName,
                NativeLastName = user.NativeLastName,
                Position = user.Position,
                Departments = user.Departments,
                ExternalId = user.ExternalId,
            };
            return result;
        }

        /// <summary>
        /// A repeated ExternalId overwrites the earlier id; a null ExternalId makes the dictionary
        /// throw ArgumentNullException.
        /// </summary>
        private void RememberAddedMember(OrgMember m) => _addedUsers[m.ExternalId] = m.Id;

        /// <summary>
        /// AddMember merges the role's explicit AddMembers with ids of newly created users named in
        /// NewMembers, and is sent as null when the merge is empty.
        /// </summary>
        private OrgRoleCreate CreateOrgRoleCreateRequest(TalraVan.DataContract.SyncOrgRoleInfo m) => new OrgRoleCreate()
        {
            Name = m.Role.Name,
            ExternalId = m.Role.ExternalId,
            AddMember = NullIfEmpty(AppendCreatedMembers(m.AddMembers, m)),
        };
    }
}
