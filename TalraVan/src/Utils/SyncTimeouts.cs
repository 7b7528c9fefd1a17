/*
 * Shared sync interval settings. The fields are public and writable, so a change made anywhere
 * applies to every reader.
 */
using System;

namespace TalraVan.Utils
{
	public static class SyncTimeouts
	{
		public static TimeSpan CatalogSyncPeriod = TimeSpan.FromSeconds(10);
		public static TimeSpan CatalogIdleSyncPeriod = TimeSpan.FromHours(1);
		public static TimeSpan QuickBooksCatalogSyncPeriod = TimeSpan.FromMinutes(30);
		public static TimeSpan OneSCatalogSyncPeriod = TimeSpan.FromMinutes(10);
	}
}
