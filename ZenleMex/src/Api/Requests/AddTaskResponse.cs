/*
 * API response holding one task with its notes and an array of task action results.
 */
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;


namespace ZenleMex.Api.Requests
{
    public class AddTaskResponse : ApiResponseBase
    {
        public TaskWithNotes TaskWithNotes { get; set; }
        public TaskActionResult[] ActionResults { get; set; }
    }
}
