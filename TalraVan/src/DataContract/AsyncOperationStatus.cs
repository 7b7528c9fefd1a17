using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    /// <summary>
    /// State of a long-running operation that is polled by id until it leaves InProgress.
    /// </summary>
    [DataContract]
    public enum AsyncOperationStatus
    {
        [EnumMember]
        InProgress,
        [EnumMember]
        Completed,
        /// <summary>
        /// Reported when polling gives up before the operation finishes.
        /// </summary>
        [EnumMember]
        TimeoutExceeded,
        // Other names callers use for the same values. An operation given up before it finished reads as cancelled.
        Started = InProgress,
        Success = Completed,
        Canceled = TimeoutExceeded,
        Cancelled = TimeoutExceeded,
    }
}
