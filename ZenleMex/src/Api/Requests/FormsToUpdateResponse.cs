/*
 * Response listing forms to update; each entry names a form and a field and gives an int-to-string
 * parameter map.
 */
using System.Collections.Generic;
using TalraVan.Models;

namespace ZenleMex.Api.Requests
{
	public class FormsToUpdateResponse : ApiResponseBase
	{
		public List<FormNeedUpdateParams> FormsUpdate { get; set; }
	}

	public class FormNeedUpdateParams
	{
		public int FormId { get; set; }

		public int FieldId { get; set; }

		public Dictionary<int,string> UpdateParameters { get; set; }
	}
}
