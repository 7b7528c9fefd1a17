// Stand-in for the Lorlerex cloud API client library (v4 task/form/field models), for builds and tests here.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorlerexApiClient
{
    /// <summary>One field of a form or a task; the subclasses carry the typed value ("value" in JSON).</summary>
    [JsonConverter(typeof(FormFieldConverter))]
    public class FormField
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public int? Id { get; set; }
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)] public FormFieldType? Type { get; set; }
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string Name { get; set; }
        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)] public string Code { get; set; }
        [JsonProperty("parent_id", NullValueHandling = NullValueHandling.Ignore)] public int? ParentId { get; set; }
        [JsonProperty("row_id", NullValueHandling = NullValueHandling.Ignore)] public int? RowId { get; set; }
        [JsonProperty("info", NullValueHandling = NullValueHandling.Ignore)] public FormFieldInfo Info { get; set; }

        /// <summary>
        /// Fields in order; a table is followed by its cells (with RowId and ParentId of the table),
        /// and with <paramref name="withMetadata"/> by the columns and child fields its Info lists.
        /// </summary>
        internal static IEnumerable<FormField> Flatten(IEnumerable<FormField> fields, bool withMetadata = false)
        {
            if (fields == null) yield break;
            foreach (var field in fields)
            {
                if (field == null) continue;
                yield return field;
                if (field is FormFieldTable table && table.Value != null)
                    foreach (var row in table.Value)
                        foreach (var cell in row?.Cells ?? new List<FormField>())
                        {
                            cell.RowId = row.RowId;
                            cell.ParentId = cell.ParentId ?? table.Id;
                            yield return cell;
                        }
                if (withMetadata && field.Info != null)
                {
                    foreach (var child in Flatten(field.Info.Columns, true))
                    {
                        child.ParentId = child.ParentId ?? field.Id;
                        yield return child;
                    }
                    foreach (var child in Flatten(field.Info.Fields, true))
                    {
                        child.ParentId = child.ParentId ?? field.Id;
                        yield return child;
                    }
                }
            }
        }
    }

    public class FormFieldText : FormField { [JsonProperty("value")] public string Value { get; set; } }
    public class FormFieldEmail : FormField { [JsonProperty("value")] public string Value { get; set; } }
    public class FormFieldPhone : FormField { [JsonProperty("value")] public string Value { get; set; } }
    public class FormFieldNote : FormField { [JsonProperty("value")] public string Value { get; set; } }
    public class FormFieldTime : FormField { [JsonProperty("value")] public string Value { get; set; } }
    public class FormFieldNumber : FormField { [JsonProperty("value")] public decimal? Value { get; set; } }
    public class FormFieldMoney : FormField { [JsonProperty("value")] public decimal? Value { get; set; } }
    public class FormFieldDate : FormField { [JsonProperty("value")] public DateTime? Value { get; set; } }
    public class FormFieldDueDate : FormField { [JsonProperty("value")] public DateTime? Value { get; set; } }
    public class FormFieldDueDateTime : FormField { [JsonProperty("value")] public DateTime? Value { get; set; } }
    public class FormFieldCreateDate : FormField { [JsonProperty("value")] public DateTime? Value { get; set; } }
    public class FormFieldCheckmark : FormField { [JsonProperty("value")] public Checkmark? Value { get; set; } }
    public class FormFieldStep : FormField { [JsonProperty("value")] public int? Value { get; set; } }
    public class FormFieldStatus : FormField { [JsonProperty("value")] public Status? Value { get; set; } }
    public class FormFieldCatalog : FormField { [JsonProperty("value")] public Catalog Value { get; set; } }
    public class FormFieldMultipleChoice : FormField { [JsonProperty("value")] public MultipleChoice Value { get; set; } }
    public class FormFieldPerson : FormField { [JsonProperty("value")] public Person Value { get; set; } }
    public class FormFieldAuthor : FormField { [JsonProperty("value")] public Person Value { get; set; } }
    public class FormFieldFile : FormField { [JsonProperty("value")] public List<File> Value { get; set; } }
    public class FormFieldFormLink : FormField { [JsonProperty("value")] public FormLink Value { get; set; } }
    public class FormFieldTable : FormField { [JsonProperty("value")] public List<TableRow> Value { get; set; } }

    /// <summary>A file field value to write: files uploaded before, by guid.</summary>
    public class FormFieldNewFile : FormField
    {
        public FormFieldNewFile() { Type = FormFieldType.File; }
        [JsonProperty("value")] public List<NewFile> Value { get; set; }
    }

    /// <summary>Reads a field into the subclass its "type" names; writes fields as they are.</summary>
    public class FormFieldConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(FormField);
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            var jo = JObject.Load(reader);
            var field = Create(jo["type"]?.ToObject<FormFieldType?>(serializer));
            serializer.Populate(jo.CreateReader(), field);
            return field;
        }

        public static FormField Create(FormFieldType? type)
        {
            switch (type)
            {
                case FormFieldType.Text: return new FormFieldText();
                case FormFieldType.Email: return new FormFieldEmail();
                case FormFieldType.Phone: return new FormFieldPhone();
                case FormFieldType.Note: return new FormFieldNote();
                case FormFieldType.Time: return new FormFieldTime();
                case FormFieldType.Number: return new FormFieldNumber();
                case FormFieldType.Money: return new FormFieldMoney();
                case FormFieldType.Date: return new FormFieldDate();
                case FormFieldType.DueDate: return new FormFieldDueDate();
                case FormFieldType.DueDateTime: return new FormFieldDueDateTime();
                case FormFieldType.CreationDate: return new FormFieldCreateDate();
                case FormFieldType.Checkmark: return new FormFieldCheckmark();
                case FormFieldType.Step: return new FormFieldStep();
                case FormFieldType.Status: return new FormFieldStatus();
                case FormFieldType.Catalog: return new FormFieldCatalog();
                case FormFieldType.MultipleChoice: return new FormFieldMultipleChoice();
                case FormFieldType.Person: return new FormFieldPerson();
                case FormFieldType.Author: return new FormFieldAuthor();
                case FormFieldType.File: return new FormFieldFile();
                case FormFieldType.FormLink: return new FormFieldFormLink();
                case FormFieldType.Table: return new FormFieldTable();
                default: return new FormField();
            }
        }
    }
}
