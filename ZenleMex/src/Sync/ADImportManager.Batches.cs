/*
 * Synchronises directory users and roles with the organisation, one small step per call.
 * SyncUsersBatchAsync drains two queues kept in the shared container: all queued users go first,
 * in batches, and roles follow only once the user queue is empty. Each batch or role updates
 * counters kept in fields that the user and role paths share. SendADImportStatisticsAsync adds
 * these counters together, reports them and resets them. Keeping users ahead of roles lets a role
 * update take members created earlier in the same run, which RememberAddedMember records and which
 * is cleared when the run ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.DataContract;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Utils;
using ZenleMex.Api.Requests;
using OrgMember = ZenleMex.Api.Requests.OrgMember;

namespace ZenleMex.Sync
{
    internal partial class ADImportManager
    {
        /// <summary>
        /// One pass: up to maxUsersInRequest queued users go in one changeorgmembers request; once
        /// no user is queued, one queued role is created or updated; with both queues empty the run
        /// ends and its statistics are sent.
        /// </summary>
        private async Task SyncUsersBatchAsync(ADIntegrationInfo info)
        {
            // Both queues are taken from the container on every pass, so items queued between
            // passes are picked up by the same run.
            var usersQueue = _container.Container.ADIntegrationSyncUsers;
            var rolesQueue = _container.Container.ADIntegrationSyncUsersRoles;
            try
            {
                // The flag is reset after the container cancels, so the next pass does not cancel
                // again; statistics are sent for the work done up to this point.
                if (info.CancelRequest)
                {
                    _container.Container.CancelADIntegrationProcess();
                    info.CancelRequest = false;
                    await SendADImportStatisticsAsync(info);
                    return;
                }

                var users = new List<SyncOrgMemberInfo>();
                // The count is checked before TryDequeue, so a user is never dequeued once the
                // batch is already full.
                while (users.Count < maxUsersInRequest && usersQueue.TryDequeue(out var user))
                    users.Add(user);

                if (users.Any())
                {
                    await SyncUsersAsync(users);
                    // Every user of the batch is counted as completed, including those that
                    // SyncUsersAsync tallied as errors.
                    info.Completed += users.Count;
                }
                else if (rolesQueue.TryDequeue(out var role))
                {
                    await SyncRoleAsync(role);
                    info.Completed++;
                }
                else
                {
                    // Both queues are empty, so the run ends here; clearing _addedUsers keeps
                    // members remembered in this run out of the next one.
                    await SendADImportStatisticsAsync(info);
                    info.InProgress = false;
                    _addedUsers.Clear();
                    return;
                }
                // The total is recomputed after each step, so it grows when more items arrive.
                // Example: 100 completed, 50 users and 3 roles still queued gives 153.
                info.Total = info.Completed + usersQueue.Count + rolesQueue.Count;
            }
            catch (TimeoutException e)
            {
                // The pass ends here, and the next pass goes on with whatever is left in the
                // queues.
                Logger.Error(e, "Request execution timeout" + (e.InnerException != null ? " Details " + e.InnerException.Message : ""), 10002);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error while import active directory users", Util.ADUserIntegrationEventId);
            }
        }

        private async Task SyncUsersAsync(List<SyncOrgMemberInfo> users)
        {
            // This builds the members of one action, and an empty list becomes null in the
            // request.
            OrgMember[] Members(SyncOrgMemberAction action) =>
                NullIfEmpty(users.Where(u => u.SyncAction == action).Select(u => BuildOrgMember(u.Member)).ToArray());

            var request = new ChangeOrgMembersParams
            {
                AddedMembers = Members(SyncOrgMemberAction.Add),
                ChangedMembers = Members(SyncOrgMemberAction.Change),
                BlockedMembers = Members(SyncOrgMemberAction.Block),
            };
            var response = await _api.ChangeOrgMembersAsync(request);
            // A failed or missing response counts the whole batch as errors but adds only one
            // message.
            if (response == null || response.ApiError != null)
            {
                var message = "Change members error: " + (response?.ApiError?.Message ?? "no response");
                _withErrorCount += users.Count;
                _syncErrors.Add(message);
                Logger.Error(message, Util.ADUserIntegrationEventId);
                return;
            }

            foreach (var user in users)
            {
                // A user is matched by external id first, then by email; a user matched by neither
                // is counted as an error and gets no action count.
                var found = FindMemberInResult(user.Member.ExternalId, response.Members);
                if (found == null && !IsMemberInResult(user.Member.Email, response.Members))
                {
                    _withErrorCount++;
                    continue;
                }

                switch (user.SyncAction)
                {
                    case SyncOrgMemberAction.Add:
                        // Remembered so that roles queued in the same run can take the new member.
                        if (found != null)
                            RememberAddedMember(found);
                        _addedCount++;
                        break;
                    case SyncOrgMemberAction.Change:
                        _changedCount++;
                        break;
                    case SyncOrgMemberAction.Block:
                        _blockedCount++;
                        break;
                }
            }
            // Errors the server reports are kept in addition to the per-user counts.
            if (response.Errors != null)
                _syncErrors.AddRange(response.Errors);
        }

        /// <summary>
        /// Both null and empty arrays become null.
        /// </summary>
        private OrgMember[] NullIfEmpty(OrgMember[] data) => data != null && data.Length != 0 ? data : null;

        private async Task SyncRoleAsync(SyncOrgRoleInfo role)
        {
            try
            {
                // Only Add creates a role, sent as a one-element array; every other action updates
                // the existing role.
                if (role.SyncAction == SyncOrgRoleAction.Add)
                {
                    var created = await _api.CreateOrgRolesAsync(new[] { CreateOrgRoleCreateRequest(role) });
                    if (created.IsSuccessResponse)
                        _rolesAddedCount++;
                    else
                        ProcessRolesResponseError(new Exception(created.ErrorV3), "Create role error");
                    return;
                }

                // AddMember is the result of AppendCreatedMembers for this role. IsBanned is true
                // for Block, false for ChangeUnblock and null for any other action.
                var updated = await _api.UpdateOrgRoleAsync(new OrgRoleUpdate
                {
                    RoleId = role.Role.Id,
                    Name = role.Role.Name,
                    ExternalId = role.Role.ExternalId,
                    AddMember = NullIfEmpty(AppendCreatedMembers(role.AddMembers, role)),
                    RemoveMember = NullIfEmpty(role.RemoveMembers),
                    IsBanned = role.SyncAction == SyncOrgRoleAction.Block ? true
                        : role.SyncAction == SyncOrgRoleAction.ChangeUnblock ? false : (bool?)null,
                });
                // A successful Block counts as blocked, and any other successful update counts as
                // changed.
                if (!updated.IsSuccessResponse)
                    ProcessRolesResponseError(new Exception(updated.ErrorV3), "Update role error");
                else if (role.SyncAction == SyncOrgRoleAction.Block)
                    _rolesBlockedCount++;
                else
                    _rolesChangedCount++;
            }
            catch (Exception e) when (!(e is TimeoutException))
            {
                // The filter lets timeouts reach the timeout handler in SyncUsersBatchAsync; any
                // other failure is recorded under the role's name.
                ProcessRolesResponseError(e, "Role '" + role.Role?.Name + "'");
            }
        }

        /// <summary>
        /// Counters are cleared only after the result was sent, so a failed send keeps them for
        /// the next attempt.
        /// </summary>
        private async Task SendADImportStatisticsAsync(ADIntegrationInfo info)
        {
            // User and role counts are added per category, so 5 users and 2 roles added are sent
            // as 7. The two error lists are joined.
            var response = await _api.SendADSyncResultAsync(_addedCount + _rolesAddedCount, _changedCount + _rolesChangedCount,
                _blockedCount + _rolesBlockedCount, _withErrorCount + _rolesWithErrorCount, _syncErrors.Concat(_rolesSyncErrors).ToList());
            // The error is logged only when the send failed and carries an error text.
            if (!response.IsSuccessResponse && !string.IsNullOrEmpty(response.Error))
                Logger.Error(response.Error, 10002);

            // The local message keeps user and role counts apart, unlike the totals that were
            // sent.
            info.Message = $"Added {_addedCount}, changed {_changedCount}, blocked {_blockedCount}, errors {_withErrorCount}; roles added {_rolesAddedCount}, changed {_rolesChangedCount}, blocked {_rolesBlockedCount}, errors {_rolesWithErrorCount}.";
            Logger.Info("ADImportManager: " + info.Message, Util.ADUserIntegrationEventId);
            _addedCount = _changedCount = _blockedCount = _withErrorCount = 0;
            _rolesAddedCount = _rolesChangedCount = _rolesBlockedCount = _rolesWithErrorCount = 0;
            _syncErrors.Clear();
            _rolesSyncErrors.Clear();
        }
    }
}
