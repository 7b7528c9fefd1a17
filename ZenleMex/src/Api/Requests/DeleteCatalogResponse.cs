/*
 * API response reporting catalog deletion through a Success flag.
 */
using TalraVan.Models;

namespace ZenleMex.Api.Requests
{
	public class DeleteCatalogResponse : ApiResponseBase
	{
		public bool Success { get; set; }
	}
}
