using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    /// <summary>
    /// What to do when waiting for data times out. The members carry no EnumMember attribute.
    /// </summary>
    [DataContract]
    public enum WaitForDataTimeoutAction
    {
        Approve,
        ReturnToErrorStep,
        // Other names callers use for the same values.
        ReturnOnError = ReturnToErrorStep,
        CancelTask = ReturnToErrorStep,
    }
}
