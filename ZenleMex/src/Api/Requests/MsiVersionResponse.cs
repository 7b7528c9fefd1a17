/*
 * API response giving a version string and a URL.
 */
using TalraVan.Models;

using System;

namespace ZenleMex.Api.Requests
{
    public class MsiVersionResponse : ApiResponseBase
    {
        public string Version { get; set; }

        public string Url { get; set; }
    }
}
