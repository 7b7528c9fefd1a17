/*
 * Models a task response whose fields are polymorphic. FieldJsonConverter reads each field object,
 * takes its type string and matches it against the EnumMember text on FieldType to build a
 * CatalogField or a Table. Table rows hold Field cells, so nested fields go through the same
 * choice when the serializer carries this converter.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraVan.Utils;

namespace ZenleMex.Api.Requests.GetTask
{
	[JsonConverter(typeof(SafeEnumConverter))]
	public enum FieldType
	{
		[EnumMember(Value = "catalog")]
		Catalog,

		[EnumMember(Value = "table")]
		Table
	}

	public class FieldJsonConverter : JsonConverter
	{
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
			JsonSerializer serializer)
		{
			var jObject = JObject.Load(reader);

			if (jObject == null)
			{
				return null;
			}

			// Reads the key from the JsonProperty attribute on Field.Type, which is "type", rather
			// than writing it out here.
			var jProperty = jObject[GetPropertyAttribute<JsonPropertyAttribute>(typeof(Field), "Type").PropertyName].ToString();

			if (jProperty == GetAttribute<EnumMemberAttribute>(FieldType.Catalog).Value)
			{
				return jObject.ToObject<CatalogField>();
			}
			if (jProperty == GetAttribute<EnumMemberAttribute>(FieldType.Table).Value)
			{
				// Passing the serializer keeps its converters for nested rows; CatalogField holds
				// no nested Field to convert.
				return jObject.ToObject<Table>(serializer);
			}

			return null;
		}

		internal static T GetAttribute<T>(object member)
		{
			// Looks up the enum member by its name; for example, FieldType.Table gives the member
			// "Table", whose EnumMember value is "table".
			var info = member.GetType().GetMember(member.ToString());
			if (info.Any())
			{
				var objs = info[0].GetCustomAttributes(typeof(T), false);
				if (objs != null && objs.Any())
				{
					return (T)objs[0];
				}
			}
			return default(T);
		}

		private static T GetPropertyAttribute<T>(Type type, string propertyName)
		{
			var attribs = type.GetProperty(propertyName)?.GetCustomAttributes(typeof(T), false);
			return attribs == null || !attribs.Any() ? default(T) : (T)attribs[0];
		}

		public override bool CanConvert(Type objectType)
		{
			// Matches Field only, so ToObject for the CatalogField and Table subtypes does not
			// re-enter this converter.
			return objectType == typeof(Field);
		}

		public override bool CanWrite => false;
	}

	public class TableRow
	{
		[JsonProperty("row_id")]
		public int? Id { get; set; }

		[JsonProperty("cells")]
		public Field[] Cells { get; set; }
	}

	public class GetTaskResponse : ApiV4ResponseBase
	{
		[JsonProperty("task")]
		public Task Task { get; set; }
	}

	public class Field
	{
		[JsonProperty("id")]
		public int? Id { get; set; }

		[JsonProperty("type")]
		public FieldType? Type { get; set; } 

		[JsonProperty("name")]
		public string Name { get; set; }
	}

	public class Task
	{
		[JsonProperty("fields")]
		public Field[] Fields { get; set; }
	}
}
