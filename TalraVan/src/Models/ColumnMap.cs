/*
 * Ties one source column to one form field and carries that column's options: default value,
 * catalog paging, which checkmark values count as true, and find/replace transforms. LorlerexField
 * picks how the target field is identified, and Match, GetFieldForThisMap and FindFieldForThisMap
 * all go through it to find the field metadata or value this map points at.
 * FieldValueTransformRule rewrites a single value. ColumnTypeExt turns a form field type id into
 * the column type used for the mapping, and for date fields the result depends on the current
 * culture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Utils;

namespace TalraVan.Models
{
    [Serializable]
    [DataContract]
    public class ColumnMap : ICloneable
    {
        public ColumnMap()
        {
        }

        public ColumnMap(string csvColumnName, string lorlerexColumnName, ColumnType type)
        {
            CsvColumnName = csvColumnName;
            LorlerexColumnName = lorlerexColumnName;
            Type = type;
        }

        [DataMember(EmitDefaultValue = false)]
        public string CsvColumnName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string LorlerexColumnName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string LorlerexFieldCode { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? LorlerexFieldId { get; set; }
        
        [DataMember(EmitDefaultValue = false)]
        public bool FileNameOnly { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public ColumnType Type { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public uint? GetCatalogItemCount { get; set; }

        /// <summary>
        /// Number of first items would be skipped in catalog request query
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public uint SkipCatalogItemCount { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? CatalogColumIndex { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? CatalogColumnIndex { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DefaultValue { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool UseDefault { get; set; }
        
        [DataMember(EmitDefaultValue = false)]
        public string ExcelType { get; set; }

        /// <summary>
        /// Per checkmark mapping, any value that matches one in this list would be considered true
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string[] CheckmarkTrueValues { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public FieldValueTransformRule[] Transforms { get; set; }

        /// <summary>
        /// Use original file name from Lorlerex during export, works only for File type
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool UseOriginalFileName { get; set; }

        /// <summary>
        /// Order of preference is code, then id, then name. A null or empty code falls through to
        /// the id, and only when the id is also unset is the column name used. For example, a null
        /// code with id 5 gives FromId(5), whatever the name is.
        /// </summary>
        public FormFieldIdentity LorlerexField => !string.IsNullOrEmpty(LorlerexFieldCode)
            ? FormFieldIdentity.FromCode(LorlerexFieldCode)
            : LorlerexFieldId.HasValue
                ? FormFieldIdentity.FromId(LorlerexFieldId.Value)
                : FormFieldIdentity.FromName(LorlerexColumnName);

        /// <summary>
        /// A null field throws, and a field matches when its metadata has this map's resolved
        /// identity.
        /// </summary>
        public bool Match(FieldMetaData field)
        {
            if (field == null)
                throw new ArgumentNullException(nameof(field));
            return field.Has(LorlerexField);
        }

        /// <summary>
        /// A form value is matched through its Field metadata, so the row does not affect the
        /// result here.
        /// </summary>
        public bool Match(FormValue field)
        {
            if (field == null)
                throw new ArgumentNullException(nameof(field));
            return field.Field.Has(LorlerexField);
        }

        /// <summary>
        /// Uses First, so a form with no matching field throws InvalidOperationException instead of
        /// returning null.
        /// </summary>
        public FieldMetaData GetFieldForThisMap(IEnumerable<FieldMetaData> form)
        {
            if (form == null)
                throw new ArgumentNullException(nameof(form));

            return form.First(f => Match(f));
        }

        /// <summary>
        /// A null form gives null instead of throwing. A value must match both the field and the
        /// given row id, and the first such value is returned.
        /// </summary>
        public FormValue FindFieldForThisMap(IEnumerable<FormValue> form, int? rowId)
        {
            return form?.FirstOrDefault(f => Match(f) && f.RowId == rowId);
        }

        /// <summary>
        /// The clone is shallow, so the CheckmarkTrueValues and Transforms arrays are shared with
        /// the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public override string ToString()
        {
            // Pads Type to 6 characters and CsvColumnName to 8, both left-aligned, so the maps
            // line up when listed.
            return string.Format("({0,-6}) {1,-8} <-> {2}", Type, CsvColumnName, LorlerexField);
        }
    }

    [DataContract]
    public class FieldValueTransformRule
    {
        [DataMember(EmitDefaultValue = false)]
        public string Find { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string ReplaceWith { get; set; }

        public string TransformFieldValue(string value)
        {
            // With a non-empty Find, every occurrence is replaced regardless of case, and a null
            // ReplaceWith removes the match. A null value stays null.
            if (!string.IsNullOrEmpty(Find))
                value = value?.Replace(Find, ReplaceWith ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            else
            {
                // Find is null or empty here, so this only matches a null or empty value, which is
                // then replaced whole. For example, with ReplaceWith "N/A", a null input becomes
                // "N/A" and "abc" is left unchanged.
                if (string.Equals(value ?? string.Empty, Find ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase))
                    value = ReplaceWith ?? string.Empty;
            }

            return value;
        }
    }

    public static class ColumnTypeExt
    {
        public static ColumnType ToColumnType(this FieldTypeId id)
        {
            switch (id)
            {
                // Any type id not listed below maps to UnSupported.
                case FieldTypeId.String:
                case FieldTypeId.Email:
                    return ColumnType.String;
                case FieldTypeId.Number:
                case FieldTypeId.TaskStep:
                case FieldTypeId.RowNumber:
                    return ColumnType.Number;
                case FieldTypeId.Money:
                    return ColumnType.Money;
                case FieldTypeId.ProjectId:
                    return ColumnType.Project;
                case FieldTypeId.DateTime:
                case FieldTypeId.Date:
                case FieldTypeId.CreateTaskDate:
                    // Reads the culture at call time, so the same field maps to month-first dates
                    // under en-US and to DateTime under any other culture.
                    return CultureInfo.CurrentCulture.Name == "en-US" ? ColumnType.DueDateMonthFirst : ColumnType.DateTime;
                case FieldTypeId.ApproveTaskDate:
                    // Approval dates follow the same culture rule but choose between the two
                    // approval-date column types.
                    return CultureInfo.CurrentCulture.Name == "en-US" ? ColumnType.ApprDateMonthFirst : ColumnType.ApprDateDateFirst;
                case FieldTypeId.ApproveTaskUser:
                    return ColumnType.ApprPerson;
                case FieldTypeId.TaskDueDate:
                    return ColumnType.DueDate;
                case FieldTypeId.Files:
                    return ColumnType.File;
                case FieldTypeId.Catalog:
                    return ColumnType.Catalog;
                case FieldTypeId.Checkmark:
                    return ColumnType.YesNo;
                case FieldTypeId.Flag:
                    return ColumnType.Flag;
                case FieldTypeId.Title:
                    return ColumnType.HeaderName;
                case FieldTypeId.RadioButton:
                    return ColumnType.RadioButton;
                case FieldTypeId.UserId:
                    return ColumnType.UserId;
                case FieldTypeId.FormLink:
                    return ColumnType.FormLink;
                case FieldTypeId.Time:
                    return ColumnType.Time;
                case FieldTypeId.Phone:
                    return ColumnType.Phone;
                default:
                    return ColumnType.UnSupported;
            }
        }
    }
}
