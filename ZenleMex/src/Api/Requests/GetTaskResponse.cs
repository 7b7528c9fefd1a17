/*
 * API response wrapping one task with its notes.
 */
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;


namespace ZenleMex.Api.Requests
{
    public class GetTaskResponse : ApiResponseBase
    {
        public TaskWithNotes TaskWithNotes { get; set; }
    }
}
