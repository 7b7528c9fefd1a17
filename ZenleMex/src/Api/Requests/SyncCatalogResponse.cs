/*
 * API response giving a success flag and an optional sync time.
 */
using TalraVan.Models;

using System;

namespace ZenleMex.Api.Requests
{
    public class SyncCatalogResponse : ApiResponseBase
    {
        public bool Success { get; set; }

        public DateTime? SyncTime { get; set; }
    }
}
