/*
 * Find-and-replace rule read from JSON and converted into FieldValueTransformRule objects.
 */
using System.Linq;
using Newtonsoft.Json;

namespace TalraVan.Models.Import
{
	public class JsonFieldValueTransformRule
	{
		[JsonProperty(Order = 1)]
		public string Find { get; set; }

		[JsonProperty(Order = 4)]
		public string ReplaceWith { get; set; }

		public static FieldValueTransformRule[] ConvertFieldValueTransformRules(JsonFieldValueTransformRule[] transformRules)
		{
			// Null input returns null, not an empty array; rules without Find are dropped and a
			// null ReplaceWith becomes an empty string.
			return transformRules?
				.Where(m => m.Find != null)
				.Select(m => new FieldValueTransformRule
				{
					Find = m.Find,
					ReplaceWith = m.ReplaceWith ?? string.Empty
				})
				.ToArray();
		}
	}
}
