/*
 * API response that adds a Success flag to the shared response base.
 */
using TalraVan.Models;

namespace ZenleMex.Api.Requests
{
	public class AddFormDataResponse : ApiResponseBase
	{
		public bool Success { get; set; }
	}
}
