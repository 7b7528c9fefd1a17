/*
 * Catalog field value: selected item ids, plus column headers and rows of strings.
 */
using Newtonsoft.Json;

namespace ZenleMex.Api.Requests.GetTask
{
	public class FieldValue
	{
		[JsonProperty("item_ids")]
		public int[] ItemIds { get; set; }

		[JsonProperty("headers")]
		public string[] Headers { get; set; }

		[JsonProperty("rows")]
		public string[][] Rows { get; set; }
	}
}
