/*
 * An IThrottle that never holds a sync back: starting is always allowed, no timestamps are kept,
 * and Reset and every start, success and failure callback does nothing, so the only setting it
 * supplies is the catalog sync period.
 */
namespace TalraVan.Utils
{
	using System;
	using System.Diagnostics.CodeAnalysis;

	internal class AlwaysSyncThrottle : IThrottle
	{
		#region Public Methods

		public void Reset()
		{
		}

		public bool ShouldSync => true;

		public DateTime? NextSyncTime => null;

		public DateTime? LastSuccessStatusSentTime => null;

		public DateTime? FirstFailureSyncTime => null;

		public bool CheckStartSync() => true;

		public void SyncStarted()
		{
		}

		public void SyncSuccessStatusSent() { }

		public void SyncFinishedWithSuccess(bool isDataUpdated) { }

		public void SyncFinishedWithFailure()
		{
		}

		public TimeSpan GetSyncInterval() => SyncTimeouts.CatalogSyncPeriod;

		#endregion Public Methods
	}
}
