/*
 * Holds catalogs, forms keyed by int (names, info and field metadata lists), a profile and
 * organizations.
 */
using System.Collections.Generic;
using TalraVan.Models;

namespace ZenleMex.Api.Requests
{
	public class SyncInfoResponse : ApiResponseBase
	{
		public Catalog[] Catalogs { get; set; }
		public Dictionary<int, string> Forms { get; set; }
		public Dictionary<int, FormInfo> FormsInfo { get; set; }
		public Dictionary<int, List<FieldMetaData>> Fields { get; set; }
		public RawProfile Profile { get; set; }
		public Organization[] Organizations { get; set; }
	}
}
