/*
 * Decides when the next sync may start. The interval stretches from the base period up to two
 * minutes the longer the data has gone unchanged or syncs have kept failing. Callers mark each
 * sync's start and its outcome, and the interval is computed from these timestamps as of the last
 * start.
 */
using System;

namespace TalraVan.Utils
{
    public class Throttle : IThrottle
    {
        private readonly TimeSpan _baseSyncPeriod;
        private DateTime? _lastSyncStartTime;
        private DateTime? _lastSuccessDataUpdateTime;

        public Throttle(TimeSpan baseSyncPeriod)
        {
            _baseSyncPeriod = baseSyncPeriod;
        }

        public void Reset()
        {
            // After Reset the next ShouldSync is true and the interval returns to the base period.
            _lastSyncStartTime = _lastSuccessDataUpdateTime = LastSuccessStatusSentTime = FirstFailureSyncTime = null;
        }

        public bool ShouldSync => _lastSyncStartTime == null || DateTime.UtcNow - _lastSyncStartTime.Value >= GetSyncInterval();

        public DateTime? NextSyncTime => _lastSyncStartTime?.Add(GetSyncInterval());

        public DateTime? LastSuccessStatusSentTime { get; private set; }

        public DateTime? FirstFailureSyncTime { get; private set; }

        public bool CheckStartSync()
        {
            if (!ShouldSync) return false;

            SyncStarted();
            return true;
        }

        public void SyncStarted()
        {
            _lastSyncStartTime = DateTime.UtcNow;
        }

        public void SyncSuccessStatusSent()
        {
             var  lastSuccessStatusSentTime = DateTime.UtcNow;
            LastSuccessStatusSentTime = lastSuccessStatusSentTime;
        }

        public void SyncFinishedWithSuccess(bool isDataUpdated)
        {
            var currentTime = DateTime.UtcNow;

            // The first success records the time even when the data is unchanged, so the interval
            // has a reference point. Clearing the failure time below makes the backoff depend on
            // data age again.
            if (isDataUpdated || _lastSuccessDataUpdateTime == null)
            {
                _lastSuccessDataUpdateTime = currentTime;
            }

            FirstFailureSyncTime = null;
        }

        public void SyncFinishedWithFailure()
        {
            var currentTime = DateTime.UtcNow;

            // Only the first failure of a streak is kept, so the backoff grows over the whole
            // streak.
            if (FirstFailureSyncTime == null) FirstFailureSyncTime = currentTime;
        }

        public TimeSpan GetSyncInterval()
        {
            var referenceTime = FirstFailureSyncTime ?? _lastSuccessDataUpdateTime;

            if (!referenceTime.HasValue || !_lastSyncStartTime.HasValue) return _baseSyncPeriod;

            // Age is measured at the last sync start, not now. With a 5 s base and a data update
            // 12 minutes before that start, the interval is 20 s; with a 30 s base it stays 30 s.
            var syncInterval = _lastSyncStartTime.Value - referenceTime.Value;

            if (syncInterval >= TimeSpan.FromHours(1)) return MaxOfBase(TimeSpan.FromMinutes(2));
            if (syncInterval >= TimeSpan.FromMinutes(30)) return MaxOfBase(TimeSpan.FromMinutes(1));
            if (syncInterval >= TimeSpan.FromMinutes(20)) return MaxOfBase(TimeSpan.FromSeconds(30));
            if (syncInterval >= TimeSpan.FromMinutes(10)) return MaxOfBase(TimeSpan.FromSeconds(20));
            if (syncInterval >= TimeSpan.FromMinutes(5)) return MaxOfBase(TimeSpan.FromSeconds(10));

            return _baseSyncPeriod;
        }

        private TimeSpan MaxOfBase(TimeSpan timeSpan)
        {
            return timeSpan > _baseSyncPeriod ? timeSpan : _baseSyncPeriod;
        }
    }
}
