/*
 * Declares a sync scheduler: whether to sync now, the next, last-success and first-failure times,
 * and calls marking a sync's start, its status send, and success or failure.
 */
using System;

namespace TalraVan.Utils
{
	public interface IThrottle
	{
		void Reset();
		bool ShouldSync { get; }
		DateTime? NextSyncTime { get; }
		DateTime? LastSuccessStatusSentTime { get; }

		DateTime? FirstFailureSyncTime { get; }
		bool CheckStartSync();

		void SyncStarted();

		void SyncSuccessStatusSent();

		void SyncFinishedWithSuccess(bool isDataUpdated);

		void SyncFinishedWithFailure();

		TimeSpan GetSyncInterval();
	}
}
