/*
 * Models for sync outcomes: a response with a success flag and error list, and parameters that
 * carry per-import results for AD users and roles. Each result holds an error code, a message and
 * statistics of added, changed, blocked and failed items.
 */
using TalraVan.Models;


namespace ZenleMex.Api.Requests
{
    public class SyncProcessResultResponse : ApiResponseBase
    {
        public bool IsSuccess { get; set; }

        public string[] Errors { get; set; }
    }

    public class SyncProcessResultParams
    {
        public SyncADResult ADUsersImport { get; set; }

        public SyncADResult ADRolesImport { get; set; }
    }

    public class SyncADResult
    {
        /// <summary>
        /// A plain int, so a result always carries a code, defaulting to zero when unset.
        /// </summary>
        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public SyncADResultStatistics Statistics { get; set; }
    }

    public class SyncADResultStatistics
    {
        public int AddedCount { get; set; }

        public int ChangedCount { get; set; }

        public int BlockedCount { get; set; }

        public int WithErrorsCount { get; set; }

        public string[] Errors { get; set; }
    }
}
