/*
 * Describes one column mapping as read from JSON and turns an array of them into ColumnMap objects
 * for the import. ConvertMap skips empty entries, rejects entries that name both a field and a
 * field code, fills the CSV and target names from each other, and then ApplyCustomFormat picks the
 * column type from CustomFormat. The Order values fix where each property appears when the object
 * is written back to JSON, and properties marked DefaultValueHandling.Ignore are left out while
 * they hold their default.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace TalraVan.Models.Import
{
	public class JsonColumnMap
	{
		[JsonProperty(Order = 20000)]
		public string CsvColumn { get; set; }

		[JsonProperty(Order = 20001)]
		public string LorlerexField { get; set; }

		[JsonProperty(Order = 20001)]
		public string LorlerexFieldCode { get; set; }

		[JsonProperty(Order = 20001, DefaultValueHandling = DefaultValueHandling.Ignore)]
		public int? LorlerexFieldId { get; set; }

		[JsonProperty(Order = 20002)]
		public string CustomFormat { get; set; }

		[JsonProperty(Order = 20002)]
		public string ExcelType { get; set; }

		[JsonProperty(Order = 20005, DefaultValueHandling = DefaultValueHandling.Ignore)]
		public uint? GetCatalogItemCount { get; set; }
        [JsonProperty(Order = 20006, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public uint SkipCatalogItemCount { get; set; }
		
		[JsonProperty(Order = 20008, DefaultValueHandling = DefaultValueHandling.Ignore)]
		public int? CatalogColumIndex { get; set; }
		[JsonProperty(Order = 20008, DefaultValueHandling = DefaultValueHandling.Ignore)]
		public int? CatalogColumnIndex { get; set; }
		[JsonProperty(Order = 20009, DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string DefaultValue { get; set; }

        [JsonProperty(Order = 20011, DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool FileNameOnly { get; set; }

		[JsonProperty(Order = 23000)]
		public string[] CheckmarkTrueValues { get; set; }

		[JsonProperty(Order = 25000, DefaultValueHandling = DefaultValueHandling.Ignore)]
		public JsonFieldValueTransformRule[] Transforms { get; set; }
		[JsonProperty(Order = 26000, DefaultValueHandling = DefaultValueHandling.Ignore)]        
		public bool UseOriginalFileName  { get; set; }
		/// <summary>
		/// A null array gives an empty one; an entry with only an id, a default value or other
		/// options, but no CSV column, field or code, is dropped.
		/// </summary>
		public static ColumnMap[] ConvertMap(JsonColumnMap[] columnMap)
		{
			if (columnMap == null)
				return new ColumnMap[0];

			var result = new List<ColumnMap>();

			for (var i = 0; i < columnMap.Length; i++)
			{
				// UseDefault becomes true only when CsvColumn is blank and DefaultValue is not;
				// ExcelType is stored lowercased.
				var item = columnMap[i];

				// Example: an entry with only CsvColumn "Total" gets "Total" as both CSV and
				// target name, while one with only a field code "AMT" gets CSV column "AMT", a
				// null target name and code "AMT".
				if (item.CsvColumn == null && item.LorlerexField == null && item.LorlerexFieldCode == null)
					continue;

				// One such entry stops the whole conversion, not only that entry.
				if (item.LorlerexField != null && item.LorlerexFieldCode != null)
					throw new InvalidConfigException(
						$"You cannot provide both field name and code in mapping ('{item.LorlerexField}', '{item.LorlerexFieldCode}').");

				// Captured before CsvColumnName is filled from the Lorlerex field or code below,
				// because ApplyCustomFormat needs the original state.
				var csvColumnNotSpecified = item.CsvColumn == null;
				// Without a CSV column, the field name or code also serves as the CSV column name.
				// The Lorlerex name falls back to the CSV column only when neither a code nor an
				// id is given.
				var map = new ColumnMap
				{
					CsvColumnName = item.CsvColumn ?? item.LorlerexField ?? item.LorlerexFieldCode,
					LorlerexColumnName = item.LorlerexField ?? ((item.LorlerexFieldCode != null || item.LorlerexFieldId.HasValue) ? null : item.CsvColumn),
					LorlerexFieldCode = item.LorlerexFieldCode,
					LorlerexFieldId = item.LorlerexFieldId,
					Type = ColumnType.Auto,
					GetCatalogItemCount = item.GetCatalogItemCount,
                    SkipCatalogItemCount = item.SkipCatalogItemCount,
					CatalogColumIndex = item.CatalogColumIndex,
					CatalogColumnIndex = item.CatalogColumnIndex,
					DefaultValue = item.DefaultValue,
					UseDefault = string.IsNullOrWhiteSpace(item.CsvColumn) && !string.IsNullOrWhiteSpace(item.DefaultValue),
					ExcelType = item.ExcelType?.ToLower(),
					CheckmarkTrueValues = item.CheckmarkTrueValues,
					Transforms = JsonFieldValueTransformRule.ConvertFieldValueTransformRules(item.Transforms),
					UseOriginalFileName = item.UseOriginalFileName,
					FileNameOnly = item.FileNameOnly
				};

				ApplyCustomFormat(item.CustomFormat, map, csvColumnNotSpecified);
				result.Add(map);
			}

			return result.ToArray();
		}

		/// <summary>
		/// A null format leaves the type Auto. Matching is exact and case-sensitive, so "date" does
		/// not select Date but falls into the constant-template branch.
		/// </summary>
		private static void ApplyCustomFormat(string customFormat, ColumnMap item, bool csvColumnNotSpecified)
		{
			if (customFormat == null)
				return;

			switch (customFormat)
			{
				case "TaskId":
					item.Type = ColumnType.TaskId;
					break;
				case "DateTimeNow":
					item.Type = ColumnType.DateTimeNow;
					break;
				case "DateTimeToday":
					item.Type = ColumnType.DateTimeToday;
					break;
				case "Date":
					item.Type = ColumnType.Date;
					break;
				case "DateYMD":
					item.Type = ColumnType.DateYMD;
					break;
				case "DateMMDDYY":
					item.Type = ColumnType.DateMMDDYY;
					break;
				case "DateMMDDYYYY":
					item.Type = ColumnType.DateMMDDYYYY;
					break;
				case "DateNumber":
					item.Type = ColumnType.DateNumber;
					break;
				case "DatePart":
					item.Type = ColumnType.DatePart;
					break;
				case "FileNameOnly":
					item.Type = ColumnType.File;
					// The FileNameOnly format also sets the flag, whatever the FileNameOnly
					// property held.
					item.FileNameOnly = true;
					break;
				case "OrdinalNumber":
					item.Type = ColumnType.OrdinalNumber;
					break;
                case "ReplaceZeroWithBlankForCatalog":
					item.Type = ColumnType.ReplaceZeroWithBlankForCatalog;
					break;
				// Keeps the Auto type set by ConvertMap.
				case "Default":
					break;
				default:
					// Any unrecognised format is a constant template: "{" becomes "${", so
					// "INV-{No}" turns into "INV-${No}". It replaces the CSV column name when no
					// column was given, and the Lorlerex name otherwise.
					var format = customFormat.Replace("{", "${");
					
					// csvColumnNotSpecified is true when CsvColumnName was copied from the field
					// name or code; the template overwrites that copy and never a CSV column given
					// in JSON.
					if (csvColumnNotSpecified)
						item.CsvColumnName = format;
					else
						item.LorlerexColumnName = format;
					
					item.Type = ColumnType.Const;
					break;
			}
		}
	}
}
