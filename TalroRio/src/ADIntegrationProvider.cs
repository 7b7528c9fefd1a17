/*
 * Runs one Active Directory sync pass. It fetches sync settings from the service client, checks a
 * chain of preconditions, and scans directory users (plus groups when a group filter is
 * configured). It then compares them with the organization's current members and roles and submits
 * the resulting changes so the server starts the sync. Every failure, expected or not, and a run
 * that finds nothing to change are reported through WriteADSynchronizationResultAsync; a started
 * sync is only logged here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Connector.Server;
using TalroRio.Models;
using TalroRio.ViewModel;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Utils;
using OrgMember = TalraVan.DataContract.OrgMember;

namespace TalroRio
{
	public static class ADIntegrationProvider
	{
		/// <summary>
		/// title prefixes every message from the local helpers. shouldLog turns on a detailed build
		/// log that is written as a single Info entry once the change lists are built.
		/// </summary>
		public static async Task DoSynchronizationAsync(string title, bool shouldLog)
		{
			void MyLogInfo(string message)
			{
				Logger.Info(MyMakeMessage(message));
			}

			string MyMakeMessage(string message)
			{
				return title + ": " + message;
			}

			try
			{
				MyLogInfo("start AD synchronization");

				SyncItems syncItems = null;
				// Any failure of the settings call is rethrown as ConnectionError, so the outer
				// handler reports that code rather than UnexpectedError.
				try
				{
					syncItems = AsyncServiceClient.GetItemsSync();
				}
				catch (Exception ex)
				{
					throw new ADIntegrationException(ADIntegrationExceptionCode.ConnectionError, $"Unable to connect or get settings from ZenleMex", ex);
				}

				// The checks run in this order and stop at the first failure; each throws an
				// ADIntegrationException whose Code becomes the reported result.
				if (syncItems == null || !syncItems.Connected)
					throw new ADIntegrationException(ADIntegrationExceptionCode.NotConnected, $"Unable to start AD integration because ZenleMex is not connected to Lorlerex");

				// Comparing with true makes a missing user object count the same as a user without
				// sync rights.
				if (syncItems.User?.CanSyncUsers != true)
					throw new ADIntegrationException(ADIntegrationExceptionCode.NoRights, $"Unable to start AD integration because current user does not have rights for user synchronization");

				if (syncItems.ADIntegrationInfo == null)
					throw new ADIntegrationException(ADIntegrationExceptionCode.NotConfigured, $"Unable to start AD integration because AD integration is not configured");

				if (!ADIntegrationHelper.CheckMappingIsSet(syncItems.ADIntegrationInfo))
					throw new ADIntegrationException(ADIntegrationExceptionCode.MappingIsNotSet, $"Unable to start AD integration because mapping is not set");

				if (syncItems.ADIntegrationInfo.InProgress)
					throw new ADIntegrationException(ADIntegrationExceptionCode.InProgress, $"Unable to start AD integration because it is already in progress");

				if (!ADIntegrationHelper.IsActiveDirectoryAvailable())
					throw new ADIntegrationException(ADIntegrationExceptionCode.NotActiveDirectory, $"Unable to start AD integration because your machine has to be in the Active Directory domain");

				if (!ADIntegrationHelper.IsActiveDirectoryUser())
					throw new ADIntegrationException(ADIntegrationExceptionCode.NotActiveDirectoryDomain, $"Unable to start AD integration because your account domain is different from Acrive Directory domain");

				// A missing LDAP path is handed to both readers as an empty string rather than
				// null.
				string adRootPath = syncItems.ADIntegrationInfo.LdapPath ?? "";

				var organizationCatalogId = syncItems.User?.OrganizationCatalogId;
				// The catalog is looked up only when both the user's catalog id and the catalog
				// list exist; otherwise CalcDepartmentColumns receives null.
				var organizationCatalog = organizationCatalogId != null && syncItems.Catalogs != null ? syncItems.Catalogs.FirstOrDefault(m => m.Id == organizationCatalogId.Value) : null;
				string[] organizationCatalogColumns = ADIntegrationHelper.CalcDepartmentColumns(organizationCatalog);

				GetOrgMembersResult membersResult = await AsyncServiceClient.GetOrgMembersAsync();
				OrgMember[] orgMembers = membersResult.Members;
				if (orgMembers == null)
					throw new ADIntegrationException(ADIntegrationExceptionCode.GetOrgMembersFailed, $"Unable to start AD integration: failed to load organization members");

				// properties
				var adUserPropsSet = new HashSet<string>(ADIntegrationHelper.GetMappedProperties(syncItems.ADIntegrationInfo), StringComparer.InvariantCultureIgnoreCase);

				// Exception rules can read properties that are not in the mapping, so their
				// property names join the scan set. Because the set ignores case, "mail" and
				// "Mail" are requested once.
				var mailSourceProps = ADIntegrationHelper.BuildExceptionRules(syncItems.ADIntegrationInfo.ExceptionRules, syncItems.ADIntegrationInfo.ExceptionEmails, syncItems.ADIntegrationInfo.MailMapping.PropertyName);
				if (mailSourceProps != null)
					adUserPropsSet.UnionWith(mailSourceProps.Select(m => m.PropName).Distinct());

				// scan AD
				var adReader = new ADReader(null);
				adReader.RootPath = adRootPath;
				adReader.UserProperties.AddRange(adUserPropsSet);
				var sw = Stopwatch.StartNew();

				// The scan runs synchronously and cannot be cancelled; on failure the reader's
				// error, root and property list go into the exception text.
				var scanSucceeded = adReader.ScanUsersByProperties(System.Threading.CancellationToken.None, null, null);

				if (!scanSucceeded)
					throw new ADIntegrationException(ADIntegrationExceptionCode.ADScanFailed, $"Unable to process AD integration. Scan AD result: {adReader.ErrorMessage} (Root: '{adReader.RootPath}', Props: '{string.Join(",", adReader.UserProperties)}')");
				MyLogInfo($"AD users scan finished; root: {adReader.RootPath}, properties: '{string.Join(",", adReader.UserProperties)}', found {adReader.Users.Count} users, elapsed {sw.Elapsed}.");

				// the list of AD group paths selected in AD sync settings (filter)
				var filterAdGroupsPaths = syncItems.ADIntegrationInfo.FilterGroups;
				// A null or empty filter list means every scanned user is considered and no role
				// changes are built (syncRoles stays null).
				bool useAdGroupsFilter = filterAdGroupsPaths?.Any() == true;
				IEnumerable<ADSyncUserModel> syncUsersAllExceptions = null;
				SyncOrgRoleInfo[] syncRoles = null;
				var logBld = shouldLog ? new StringBuilder() : null;

				logBld?.AppendLine("=== BUILD AD SYNC USER LIST (COMMAND) ===");

				if (useAdGroupsFilter)
				{
					// scan AD groups
					var adReaderGroups = new ADReader(null);
					adReaderGroups.RootPath = adRootPath;
					adReaderGroups.GroupProperties.AddRange(ADReader.GetADGroupsPropertyNames());
					var sw2 = Stopwatch.StartNew();
					var scanGroupsSucceeded = adReaderGroups.ScanGroupsByProperties(System.Threading.CancellationToken.None, null, null);

					if (!scanGroupsSucceeded)
						throw new ADIntegrationException(ADIntegrationExceptionCode.ADScanFailed, $"Unable to process AD integration. Scan AD groups result: {adReaderGroups.ErrorMessage} (Root: '{adReaderGroups.RootPath}', Props: '{string.Join(",", adReaderGroups.GroupProperties)}')");
					MyLogInfo($"AD groups scan finished; root: {adReaderGroups.RootPath}, found {adReaderGroups.Groups.Count} groups, elapsed {sw2.Elapsed}.");

					// This set compares paths case-sensitively, unlike the property set above.
					var rolesPathSet = new HashSet<string>(filterAdGroupsPaths);

					// get mapped selected groups
					var roleGroups = adReaderGroups.Groups.Where(m => rolesPathSet.Contains(m.Path)).ToArray();
					// Three selected paths with only two matching groups throws here. Duplicate
					// paths in the selection also fail, since the set holds fewer entries than the
					// array.
					if (roleGroups.Length != filterAdGroupsPaths.Length)
						throw new ADIntegrationException(ADIntegrationExceptionCode.SomeOfSelectedGroupsNotFound, $"Some of selected sync groups not found in AD. Check and save settings again.");

					// filter AD users by roles (groups)
					var filteredAdUsersList = ADIntegrationHelper.FilterADUsersByRoles(adReader.Users, roleGroups, logBld, syncItems.ADIntegrationInfo);

					// build AD members list
					OrgMember[] adMembers = ADIntegrationHelper.BuildADMembersList(filteredAdUsersList, syncItems.ADIntegrationInfo, organizationCatalogColumns);

					// find adds / updates / deletes
					syncUsersAllExceptions = ADIntegrationHelper.BuildSyncUsersList(orgMembers, adMembers, organizationCatalogColumns, logBld).OrderBy(m => m.Member?.Email).ToArray();

					// find roles syncs
					var adRolesWithMembers = ADIntegrationHelper.BuildGroupsWithADMembers(adReaderGroups, g => rolesPathSet.Contains(g.Path));
					GetOrgRolesResult roles = await AsyncServiceClient.GetOrgRolesAsync();
					var syncRolesList = ADIntegrationHelper.BuildSyncRolesList(roles.Roles ?? new OrgRole[0], ADIntegrationHelper.BuildOrgRolesList(adRolesWithMembers), orgMembers);
					// Wrapping each role in a one-element array lets ShouldSyncRoles act as a
					// per-role filter, dropping roles with no effective change.
					syncRoles = syncRolesList.Select(m => ADIntegrationHelper.BuildSyncOrgRoleInfo(m)).Where(m => ShouldSyncRoles(new[] { m })).ToArray();
				}
				else
				{
					OrgMember[] adMembers = ADIntegrationHelper.BuildADMembersList(adReader.Users, syncItems.ADIntegrationInfo, organizationCatalogColumns);
					// Without a group filter, every scanned user is compared and roles are left
					// untouched.
					syncUsersAllExceptions = ADIntegrationHelper.BuildSyncUsersList(orgMembers, adMembers, organizationCatalogColumns, logBld).OrderBy(m => m.Member?.Email).ToArray();
				}

				// log
				if (logBld != null)
					Logger.Info(logBld.ToString());
				
				var syncUsersParam = new SyncOrgMembersParam();
				
				// Entries with no email value are dropped before the exception rules are applied.
				var syncUsersList = syncUsersAllExceptions.Where(m => !string.IsNullOrEmpty(m?.Email?.Value)).ToList();
				// Members matched by exception rules are removed. The rest are ordered by email
				// and converted, and any entry BuildSyncOrgMember turns into null is discarded.
				syncUsersParam.SyncMembers = ADIntegrationHelper.BuildNonExceptionSyncUsers(syncUsersList, mailSourceProps, out var syncUsersAllExceptionsLog).OrderBy(m => m.Email.Value).Select(m => ADIntegrationHelper.BuildSyncOrgMember(m.SyncStatus, m.Member)).Where(m => m != null).ToArray();
				syncUsersParam.SyncRoles = syncRoles;

				// A sync starts when at least one member or one role change remains. For example,
				// zero members plus one role marked Create still starts it.
				if (syncUsersParam.SyncMembers.Length > 0 || ShouldSyncRoles(syncUsersParam.SyncRoles))
				{
					// Success is judged only by the returned info reporting InProgress; neither
					// branch writes a result record, unlike the no-changes path.
					var result = AsyncServiceClient.StartADIntegrationSync(syncItems.ADIntegrationInfo, syncUsersParam);
					if (result?.ADIntegrationInfo?.InProgress == true)
						MyLogInfo($"AD users synchronization started: going {syncUsersParam.SyncMembers.Length} users to sync");
					else Logger.Error(MyMakeMessage("AD users synchronization is not started"));
				}
				else
				{
					MyLogInfo("AD integration process finished: no users to sync found.");

					// A run with nothing to change is recorded as NoError with no message.
					await WriteADSynchronizationResultAsync(ADIntegrationExceptionCode.NoError, null);
				}
			}
			catch (ADIntegrationException ex)
			{
				// Expected failures keep the specific code chosen at the throw site.
				Logger.Error(ex, MyMakeMessage(ex.Message));
				await WriteADSynchronizationResultAsync(ex.Code, ex.Message);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, MyMakeMessage(ex.Message));

				// Any other exception is reported as UnexpectedError, carrying its message.
				await WriteADSynchronizationResultAsync(ADIntegrationExceptionCode.UnexpectedError, ex.Message);
			}
		}

		/// <summary>
		/// Null or empty input gives false. Create and DeleteLocal always count; UpdateLocal counts
		/// only with new role members; Update counts only with members to add or remove.
		/// </summary>
		private static bool ShouldSyncRoles(SyncOrgRoleInfo[] syncRoles)
		{
			if (syncRoles == null || !syncRoles.Any())
				return false;
			return syncRoles
				.Any(m => m.SyncAction.In(SyncOrgRoleAction.Create, SyncOrgRoleAction.DeleteLocal) ||
				          (m.SyncAction.In(SyncOrgRoleAction.UpdateLocal) && m.Role.NewMembers?.Any() == true) ||
				          (m.SyncAction.In(SyncOrgRoleAction.Update) &&
				           (m.AddMembers?.Any() == true || m.RemoveMembers?.Any() == true)));
		}

		/// <summary>
		/// Reports the run's outcome to the service. Its own failures are only logged, so it never
		/// throws into the catch blocks that call it.
		/// </summary>
		private static async Task WriteADSynchronizationResultAsync(ADIntegrationExceptionCode code, string message)
		{
			try
			{
				var param = new ADSynchronizationResultParam()
				{
					ErrorCode = code,
					ErrorMessage = message
				};
				var result = await AsyncServiceClient.ADSynchronizationResultAsync(param);
				// A null response or any non-null ErrorMessage counts as a failed write;
				// "<unspecified>" stands in when the response itself is null.
				if (result == null || result.ErrorMessage != null)
					Logger.Error($"Cannot write AD synchronization result: {result?.ErrorMessage ?? "<unspecified>"}.");
			}
			catch (Exception ex)
			{
				Logger.Error(ex, $"Cannot write AD synchronization result: {ex.Message}.");
			}
		}
	}
}
