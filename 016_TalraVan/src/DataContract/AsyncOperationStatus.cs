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
        TimeoutExceeded
    }
}
