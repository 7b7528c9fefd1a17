/*
 * Field subtype whose JSON "value" holds table rows.
 */
using Newtonsoft.Json;

namespace ZenleMex.Api.Requests.GetTask
{
	public class Table : Field
	{
		[JsonProperty("value")]
		public TableRow[] Value { get; set; }
	}
}
