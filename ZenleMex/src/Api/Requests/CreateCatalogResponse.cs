/*
 * API response wrapping a single Catalog value.
 */
using TalraVan.Models;


namespace ZenleMex.Api.Requests
{
    public class CreateCatalogResponse : ApiResponseBase
    {
        public Catalog Catalog { get; set; }
    }
}
