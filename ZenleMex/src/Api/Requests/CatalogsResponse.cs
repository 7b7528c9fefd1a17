/*
 * API response that carries an array of Catalog objects.
 */
using TalraVan.Models;

namespace ZenleMex.Api.Requests
{
	public class CatalogsResponse : ApiResponseBase
	{
		public Catalog[] Catalogs { get; set; }
	}
}
