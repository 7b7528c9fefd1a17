/*
 * Field subtype whose JSON "value" holds a catalog FieldValue.
 */
using Newtonsoft.Json;

namespace ZenleMex.Api.Requests.GetTask
{
	public class CatalogField : Field
	{
		[JsonProperty("value")]
		public FieldValue Value { get; set; }
	}
}
