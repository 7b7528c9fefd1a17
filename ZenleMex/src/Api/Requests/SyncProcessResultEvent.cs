/*
 * Describes one sync outcome: optional form and task ids, a name, an error flag and a status text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;

namespace ZenleMex.Api.Requests
{
    public class SyncProcessResultEvent
    {
        public int? FormId { get; set; }

        public string Name { get; set; }

        public int? TaskId { get; set; }

        public bool IsError { get; set; }

        public string Status { get; set; }
    }
}
