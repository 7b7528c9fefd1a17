/*
 * Reads enums from JSON as StringEnumConverter does, but returns null wherever the base converter
 * throws JsonSerializationException, such as for an unknown name. It writes every enum as its
 * integer value, not its name.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TalraVan.Utils
{
	public class SafeEnumConverter : StringEnumConverter
	{
		public override object ReadJson(
			JsonReader reader,
			Type objectType,
			object existingValue,
			JsonSerializer serializer
		)
		{
			try
			{
				return base.ReadJson(reader, objectType, existingValue, serializer);
			}
			catch (JsonSerializationException)
			{
				return null;
			}
		}

		public override void WriteJson(
			JsonWriter writer,
			object value,
			JsonSerializer serializer
		)
		{
			writer.WriteValue((int)value);
		}
	}
}
