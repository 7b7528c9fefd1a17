/*
 * API response with a task list wrapper and a flag for further results.
 */
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;


namespace ZenleMex.Api.Requests
{
    public class SearchTaskResponse : ApiResponseBase
    {
        public TaskList TaskList { get; set; }

        public bool HasMore { get; set; }
    }

    public class TaskList
    {
        public TaskWithNotes[] Tasks { get; set; }
    }
}
