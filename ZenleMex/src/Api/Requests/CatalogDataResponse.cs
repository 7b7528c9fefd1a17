/*
 * API response wrapping a single CatalogData value.
 */
using TalraVan.Models;


namespace ZenleMex.Api.Requests
{
    public class CatalogDataResponse : ApiResponseBase
    {
        public CatalogData  CatalogData { get; set; }
    }
}
