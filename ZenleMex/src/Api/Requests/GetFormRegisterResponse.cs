/*
 * Response returning tasks with notes and a HasMore flag.
 */
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;

namespace ZenleMex.Api.Requests
{
	public class GetFormRegisterResponse : ApiResponseBase
	{
		public TaskWithNotes[] Tasks { get; set; }
		public bool HasMore { get; set; }
	}
}
