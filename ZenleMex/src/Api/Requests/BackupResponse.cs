/*
 * API response with a batch of tasks, a flag for further batches, a total count and an optional
 * batch size.
 */
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;


namespace ZenleMex.Api.Requests
{
    public class BackupResponse : ApiResponseBase
    {
        public TaskWithNotes[] TasksWithNotes { get; set; }

        public bool HasMore { get; set; }

        public int TotalCount { get; set; }

        public int? BatchSize { get; set; }
    }
}
