/*
 * Tracks the lifecycle of a single import: ready, in progress, waiting for a retry, or completed.
 * All state checks and changes take a per-instance lock. A retry is pending whenever NextRetryTime
 * has a value. FinishWithRetry schedules the next attempt while retries remain, TryStartForRetry
 * spends one of them, and IsReadyToRetry reports when the scheduled time has passed.
 */
using System;
using System.Runtime.Serialization;

namespace TalraVan.Models.Import
{
    [DataContract]
    public class ImportJob : ICloneable
    {
        private object _syncObject;

        [DataMember(EmitDefaultValue = false)]
        public int FormId { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public bool InProgress { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public bool Completed { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ImportSettings Settings { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public bool IsScheduled { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int RetryCount { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public DateTime? NextRetryTime { get; set; }

        public bool ShouldRetry
        {
            get => NextRetryTime.HasValue;
        }

        /// <summary>
        /// The shallow copy shares _syncObject, so the clone and the original lock on the same
        /// object.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public ImportJob()
        {
            _syncObject = new object();
        }

        /// <summary>
        /// DataContract deserialization does not run the constructor, so without this the lock
        /// object would be null and every locked method would throw.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            _syncObject = new object();
        }

        public bool IsReadyToStart()
        {
            lock (_syncObject)
            {
                return !InProgress && !Completed && !ShouldRetry;
            }
        }

        public bool IsReadyToRetry(DateTime utcNow)
        {
            lock (_syncObject)
            {
                return !InProgress &&
                       !Completed &&
                       ShouldRetry &&
                       (utcNow > NextRetryTime.Value);
            }
        }

        public void FinishWithRetry()
        {
            lock (_syncObject)
            {
                // Example: with RetryCount 2, the job is released and scheduled 900 seconds from
                // now; with 0 it is marked completed instead.
                if (RetryCount > 0)
                {
                    InProgress = false;
                    NextRetryTime = DateTime.UtcNow.AddSeconds(15 * 60);
                    Completed = false;
                }
                else
                    FinishWithComplete();
            }
        }

        public void FinishWithComplete()
        {
            lock (_syncObject)
            {
                InProgress = false;
                Completed = true;
            }
        }

        public void SetProgress()
        {
            lock (_syncObject)
            {
                InProgress = true;
            }
        }

        /// <summary>
        /// Example: with RetryCount 1 the count drops to 0 and the call returns true; a further
        /// call clears NextRetryTime and returns false, so ShouldRetry becomes false.
        /// </summary>
        public bool TryStartForRetry()
        {
            lock (_syncObject)
            {
                if (RetryCount > 0)
                {
                    RetryCount--;
                    return true;
                }

                NextRetryTime = null;
                return false;
            }
        }
    }
}
