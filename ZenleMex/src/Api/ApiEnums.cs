namespace ZenleMex.Api
{
    /// <summary>
    /// Decision of task approval
    /// </summary>
    public enum ApprovalChoice
    {
        /// <summary>
        /// Waiting
        /// </summary>
        Waiting,

        /// <summary>
        /// Approved
        /// </summary>
        Approved,

        /// <summary>
        /// Rejected
        /// </summary>
        Rejected,

        /// <summary>
        /// Revoked
        /// </summary>
        Revoked,

        /// <summary>
        /// Acknowledged
        /// </summary>
        Acknowledged
    }

    /// <summary>
    /// Make action with task.
    /// </summary>
    public enum ActivityAction
    {
        /// <summary>
        /// Default value meaning no action is taken on the task.
        /// </summary>
        None,
        /// <summary>
        /// Complete
        /// </summary>
        Complete,

        /// <summary>
        /// Mark as duplicate
        /// </summary>
        MarkAsDuplicate,

        /// <summary>
        /// Mark as irrelevant
        /// </summary>
        MarkAsIrrelevant,

        /// <summary>
        /// Reopen
        /// </summary>
        Reopen,
    }
}
