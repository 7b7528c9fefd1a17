using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    /// <summary>
    /// What to do when waiting for data times out. The members carry the EnumMember attribute.
    /// </summary>
    [DataContract]
    public enum WaitForDataTimeoutAction
    {
        [EnumMember]
        Approve,
        [EnumMember]
        ReturnToErrorStep,
        // Other names callers use for the same values.
        ReturnOnError = ReturnToErrorStep,
        CancelTask = ReturnToErrorStep,
    }
}
