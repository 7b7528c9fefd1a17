/*
 * Tracks errors for one sync and decides whether another alert may go out now. Callers record each
 * error, ask ShouldThrottle, and record a send after alerting, while Reset clears everything when
 * the sync succeeds. The allowed gap between sends grows with how long errors have persisted since
 * the first one.
 */
using System;

namespace ZenleMex.ImportExport
{
    internal class AlertThrottle
    {
        private readonly ITime _time;
        /// <summary>
        /// Set by the first error after construction or Reset and kept across sends, so the backoff
        /// keeps growing until Reset.
        /// </summary>
        private DateTime? _firstErrorTime;
        private DateTime? _lastSendTime;

        public int ErrorCount { get; private set; }

        public AlertThrottle(ITime time)
        {
            _time = time ?? throw new ArgumentNullException(nameof(time));
        }

        public void RecordError()
        {
            if (_firstErrorTime is null)
                _firstErrorTime = _time.NowUtc;
            ErrorCount++;
        }

        public void RecordAlertSend()
        {
            _lastSendTime = _time.NowUtc;
            // Only the count is cleared here, so the next report counts errors since this send.
            ErrorCount = 0;
        }

        public void Reset()
        {
            _firstErrorTime = null;
            _lastSendTime = null;
            ErrorCount = 0;
        }

        public bool ShouldThrottle()
        {
            if (_firstErrorTime is null)
                return false;

            // With no send recorded yet, the first alert is never throttled.
            if (_lastSendTime is null)
                return false;

            var now = _time.NowUtc;
            var elapsedSinceFirstError = now - _firstErrorTime.Value;

            // After 30 days of continuing errors, alerts stop until Reset.
            if (elapsedSinceFirstError >= TimeSpan.FromDays(30))
                return true;

            var throttleInterval = GetThrottleInterval(elapsedSinceFirstError);
            return (now - _lastSendTime.Value) < throttleInterval;
        }

        private static TimeSpan GetThrottleInterval(TimeSpan elapsedSinceFirstError)
        {
            // Example: errors began 2 hours ago and the last send was 40 minutes ago, so the
            // interval is one hour and 40 minutes is under it, which throttles.
            if (elapsedSinceFirstError >= TimeSpan.FromDays(7))
                return TimeSpan.FromDays(1);
            if (elapsedSinceFirstError >= TimeSpan.FromHours(1))
                return TimeSpan.FromHours(1);
            return TimeSpan.FromMinutes(15);
        }
    }
}
