/*
 * API response wrapping one task with its notes.
 */
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;


namespace ZenleMex.Api.Requests
{
    public class CreateFormResponse : ApiResponseBase
    {
        public TaskWithNotes TaskWithNotes { get; set; }
    }
}
