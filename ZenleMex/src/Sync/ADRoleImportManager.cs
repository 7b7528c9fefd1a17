/*
 * Imports Active Directory roles one step per DoWorkAsync call. A step runs only while the
 * integration is in progress and a user is set. It first creates a batch of queued roles, at most
 * MaxRolesInBulkRequest, in one bulk request. It then updates at most one queued role after
 * finding that role's id by paging through the existing roles. Counts and error texts build up in
 * fields, are sent as statistics after the step, and are then reset.
 */
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.DataContract;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Utils;
using Serilog.Context;

namespace ZenleMex.Sync
{
	internal class ADRoleImportManager : TimeManager
	{
		private readonly ApiCommunicator _api;
		private readonly SyncItemsContainerManager _container;

		private int _addedCount;
		private int _changedCount;
		private int _blockedCount;
		private int _withErrorCount;
		/// <summary>
		/// Error texts gathered here are cleared together with the counters, and only when sending
		/// the statistics does not throw.
		/// </summary>
		private List<string> _syncErrors;

		public ADRoleImportManager(ApiCommunicator api, SyncItemsContainerManager container) : base(200)
		{
			_api = api;
			_container = container;
			_syncErrors = new List<string>();
		}

		protected override async Task<int?> DoWorkAsync()
		{
			var integrationInfo = _container.Container.ADRolesIntegrationInfo;

			// Returns 500 and skips the step when the integration is not running or no user is
			// set. After a step the method returns null.
			if (integrationInfo?.InProgress != true  || _container.Container.User == null)
				return 500;

			var timer = new Stopwatch();
			timer.Start();

			using (LogContext.PushProperty("CorrelationId", "_AD_Role", false))
			{
				await SyncRolesBatch(integrationInfo);
			}

			timer.Stop();
			// Truncated to whole seconds, so 2.9 s is stored as 2.
			integrationInfo.SecondsElapsed = (int)timer.Elapsed.TotalSeconds;

			return null;
		}

		public async Task SyncRolesBatch(ADRolesIntegrationInfo info)
		{
			try
			{
				var importRoles = ADHelper.GetRolesToSync(info.CreateQueue, ADHelper.MaxRolesInBulkRequest);
				if (importRoles.Any())
				{
					var createRolesResp = await _api.CreateOrgRolesAsync(importRoles.Select(m => new OrgRoleCreate
					{
						Name = m.Role.Name,
						ExternalId = m.Role.ExternalId,
						AddMember = m.AddMembers,
					}).ToArray());
					if (createRolesResp.IsSuccessResponse)
					{
						_addedCount += createRolesResp.CreatedRoles.Count();
					}
					else
					{
						// A failed bulk create counts every role in the batch as an error, so a
						// batch of five adds five.
						ProcessRolesResponseError(new Exception(createRolesResp.ErrorV3), "Create role error", importRoles.Count);
					}
				}

				if (info.UpdateQueue.TryDequeue(out var item))
				{
					// Roles are searched page by page, 100 at a time, until a match or a short
					// page. A match is by external id or by name.
					ZenleMex.Api.Requests.OrgRole role = null;
					for (int page = 1, count = 100; role == null && count == 100; page++)
					{
						// With 250 roles and no match, pages 1 and 2 return 100 each and page 3
						// returns 50, which ends the loop.
						var orgRoles = await _api.GetOrgRolesAsync(page, 100);
						role = orgRoles.Roles.FirstOrDefault(m => m.ExternalId == item.Role.ExternalId || m.Name == item.Role.Name);
						count = orgRoles.Roles.Length;
					}
					// If no role matches, the dequeued item is dropped without being counted
					// anywhere.
					if (role != null)
					{
						var updateRoleResp = await _api.UpdateOrgRoleAsync(new OrgRoleUpdate
						{
							RoleId = role.Id,
							Name = item.Role.Name,
							AddMember = item.AddMembers,
							ExternalId = item.Role.ExternalId
						});

						if (updateRoleResp.IsSuccessResponse)
						{
							_changedCount++;
						}
						else
						{
							// An error text containing this fixed phrase is also counted as
							// blocked and sets BlockedRoles, on top of the error count.
							if (updateRoleResp.ErrorV3.Contains("Редактирование ролей не разрешено. Подключите свободный тариф"))
							{
								_blockedCount++;
								info.BlockedRoles = true;
							}
							ProcessRolesResponseError(new Exception(updateRoleResp.ErrorV3), "Update role error");
						}
					}
				}

				// Statistics are sent even when the step did nothing, so all-zero counts can be
				// reported.
				await SendADRolesImportStatistics();
			}
			catch (TimeoutException e)
			{
				// An exception ends the step here without sending statistics, and the counts so
				// far carry into the next step.
				TalraVan.Logging.Logger.Error(e, "Request execution timeout" + (e.InnerException != null ? " Details " + e.InnerException.Message : ""), 10002);
			}
			catch (Exception e)
			{
				TalraVan.Logging.Logger.Error(e, "Error while import active directory groups", Util.ADRoleIntegrationEventId);
			}
		}

		private string ProcessRolesResponseError(Exception ex, string title = null, int count = 1)
		{
			_withErrorCount += count;

			string errorStr = title != null ? title + ": " + ex.Message : ex.Message;
			Logger.Error(errorStr, Util.ADRoleIntegrationEventId);
			_syncErrors.Add(errorStr);

			return errorStr;
		}

		private async Task SendADRolesImportStatistics()
		{
			try
			{
				var response = await _api.SendADRoleSyncResultAsync(_addedCount, _changedCount, _blockedCount, _withErrorCount, _syncErrors);

				if (!response.IsSuccessResponse && !string.IsNullOrEmpty(response.Error))
				{
					Logger.Error(response.Error, 10002);
				}

				// The counters reset whether or not the response reports success. If the call
				// throws, they are kept for the next send.
				_addedCount = 0;
				_changedCount = 0;
				_blockedCount = 0;
				_withErrorCount = 0;
				_syncErrors.Clear();
			}
			catch (TimeoutException e)
			{
				TalraVan.Logging.Logger.Error(e, "Request execution timeout" + (e.InnerException != null ? " Details " + e.InnerException.Message : ""), 10002);
			}
			catch (Exception exc)
			{
				Logger.Error(exc, "Error with sending synchronization statistics.", 10002);
			}
		}
	}
}
