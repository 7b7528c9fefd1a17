/*
 * Picks the next batch of queued role sync items to send in one request.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TalraVan.DataContract;

namespace ZenleMex.Sync
{
	internal static class ADHelper
	{
		public const int MaxRolesInBulkRequest = 5;

		public static List<SyncOrgRoleInfo> GetRolesToSync(ConcurrentQueue<SyncOrgRoleInfo> queueRoles, int maxRoles)
		{
			var processRoles = new List<SyncOrgRoleInfo>();

			if (queueRoles.TryDequeue(out var item))
			{
				processRoles.Add(item);

				// Batching goes on only while every taken item and the next one are
				// InSPStorageRole, up to maxRoles. With max 5, the queue S,S,X yields S,S and X,S
				// yields just X.
				while (processRoles.All(m => m.SyncAction == SyncOrgRoleAction.InSPStorageRole)
					&& processRoles.Count < maxRoles
					&& queueRoles.TryPeek(out item)
					&& item.SyncAction == SyncOrgRoleAction.InSPStorageRole)
				{
					if (queueRoles.TryDequeue(out item))
						processRoles.Add(item);
					else
						break;
				}
			}


			return processRoles;
		}
	}
}
