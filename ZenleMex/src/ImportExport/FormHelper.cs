/*
 * Reads a task's filled form values into lookup dictionaries and converts them to plain values for
 * import and export. GetTableDic maps each field to the table that holds it. The value-gathering
 * methods take that map plus a table id and row id, and return either the top-level values or the
 * values of one table row. The remaining helpers turn raw values into dates, numbers and booleans,
 * read catalog columns by name or index, and resolve field metadata by code or by external
 * mapping, throwing JobAbortException when no match exists.
 */
using TalraVan.Exceptions;
using TalraVan.Extensions;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using static TalraVan.Models.LorlerexApi.FormFieldType;

namespace ZenleMex.ImportExport
{
    public static class FormHelper
    {
        /// <summary>
        /// A top-level field maps to itself if it is a table and to null otherwise. A child field
        /// maps to its parent only when that parent is a table. For example, table T (LocalId 5)
        /// with column C (ParentId 5) and plain field F (LocalId 3) give {5:T, 7:T, 3:null}. Only
        /// the direct parent is checked, so a field nested under a non-table field maps to null.
        /// </summary>
        public static Dictionary<int, FieldMetaData> GetTableDic(IReadOnlyCollection<FieldMetaData> form)
        {
            var parentDic = new Dictionary<int, FieldMetaData>();
            foreach (var metaData in form)
            {
                // The first metadata entry for a LocalId wins, and later duplicates are ignored.
                if (!parentDic.ContainsKey(metaData.LocalId))
                {
                    if (!metaData.ParentId.HasValue)
                    {
                        parentDic[metaData.LocalId] = metaData.IsTable ? metaData : null;
                        continue;
                    }

                    var parentField = form.FirstOrDefault(x => x.LocalId == metaData.ParentId);
                    if (parentField == null)
                        parentDic[metaData.LocalId] = null;
                    else if (parentField.IsTable)
                        parentDic[metaData.LocalId] = parentField;
                    else
                        parentDic[metaData.LocalId] = null;
                }
            }
            return parentDic;
        }

        /// <summary>
        /// Values whose field is missing from parentDic are skipped, and the first value per field
        /// id wins. Values outside any table are always kept. The table field itself is kept when
        /// tableId names it, and a column value is kept when tableId names its table and its RowId
        /// equals rowId. File fields inside tables are kept only when no tableId is given.
        /// </summary>
        public static Dictionary<int, FormValue> GetFormValue(Dictionary<int, FieldMetaData> parentDic, TaskWithNotes task,
            int? tableId, int rowId = -1, int? rowIndx = null)
        {
            var filledValues = new Dictionary<int, FormValue>();
            foreach (var value in task.Form)
            {
                if (!parentDic.ContainsKey(value.Field.Id))
                    continue;

                var table = parentDic[value.Field.Id];
                if (filledValues.ContainsKey(value.Field.Id))
                    continue;

                // With tableId null, comparing table.LocalId to it is false, so the only
                // table-column values that pass are File fields.
                if (table == null)
                    filledValues.Add(value.Field.Id, value);
                else if (table.LocalId == value.Field.Id && table.LocalId == tableId)
                    filledValues.Add(value.Field.Id, value);
                else if (tableId == table.LocalId &&
                         value.RowId == rowId)
                    filledValues.Add(value.Field.Id, value);
                else if (value.Field.Type == FormFieldType.File && !tableId.HasValue)
                    filledValues.Add(value.Field.Id, value);
            }

            // When a row is selected, a synthetic Number value holding rowIndx as text is added
            // under the negated table id. For example, table 5 gives key -5. A null rowIndx yields
            // empty text.
            if (tableId.HasValue && rowId >= 0)
                filledValues.Add(-tableId.Value, new FormValue() { Text = rowIndx.ToString(), Field = new FormField { Type = FormFieldType.Number } });
            return filledValues;
        }

        /// <summary>
        /// Returns null when the dictionary is null, the id is null, or the id is not present.
        /// </summary>
        public static FormValue GetFormValue(this Dictionary<int, FormValue> values, int? fieldId)
        {
            if (values == null || !fieldId.HasValue)
                return null;
            return values.ContainsKey(fieldId.Value) ? values[fieldId.Value] : null;
        }

        /// <summary>
        /// Keys values by the field's Code taken from form metadata, and skips values whose field
        /// has no metadata or no code. The row selection matches GetFormValues, but without the
        /// File exception, so table file columns are left out when tableId is null.
        /// </summary>
        public static Dictionary<string, FormValue> GetFormValueCodes(Dictionary<int, FieldMetaData> parentDic, IReadOnlyCollection<FieldMetaData> form,
            TaskWithNotes task, int? tableId = null, int rowId = -1)
        {
            var filledValues = new Dictionary<string, FormValue>();
            foreach (var value in task.Form)
            {
                if (!parentDic.ContainsKey(value.Field.Id))
                    continue;

                var table = parentDic[value.Field.Id];
                var code = form.FirstOrDefault(f => f.LocalId == value.Field.Id)?.Code;
                if (code == null)
                    continue;
                // The first value seen for a code wins, so a repeated code is skipped rather than
                // making Add throw ArgumentException.
                if (filledValues.ContainsKey(code))
                    continue;

                if (table == null)
                    filledValues.Add(code, value);
                else if (table.LocalId == value.Field.Id && table.LocalId == tableId)
                    filledValues.Add(code, value);
                else if (tableId == table.LocalId &&
                         value.RowId == rowId)
                    filledValues.Add(code, value);
            }
            return filledValues;
        }

        /// <summary>
        /// Uses the same selection as the row-aware GetFormValue, without the synthetic row-index
        /// entry. With the defaults, it returns top-level values plus File values from tables.
        /// </summary>
        public static Dictionary<int, FormValue> GetFormValues(Dictionary<int, FieldMetaData> parentDic, TaskWithNotes task, int? tableId = null, int rowId = -1)
        {
            var filledValues = new Dictionary<int, FormValue>();
            foreach (var value in task.Form)
            {
                if (!parentDic.ContainsKey(value.Field.Id))
                    continue;

                var table = parentDic[value.Field.Id];
                if (filledValues.ContainsKey(value.Field.Id))
                    continue;

                if (table == null)
                    filledValues.Add(value.Field.Id, value);
                else if (table.LocalId == value.Field.Id && table.LocalId == tableId)
                    filledValues.Add(value.Field.Id, value);
                else if (tableId == table.LocalId &&
                         value.RowId == rowId)
                    filledValues.Add(value.Field.Id, value);
                else if (value.Field.Type == FormFieldType.File && !tableId.HasValue)
                    filledValues.Add(value.Field.Id, value);
            }
            return filledValues;
        }

        /// <summary>
        /// Null gives null. Any other input goes through Convert.ToDateTime, which throws when the
        /// value cannot be converted.
        /// </summary>
        public static DateTime? ConvertToDate(this object value)
        {
            return value == null ? (DateTime?)null : Convert.ToDateTime(value);
        }
        /// <summary>
        /// A catalog value gives the given column of its item; any other field its typed value.
        /// </summary>
        public static object GetObject(this FormValue value, int column) =>
            value.Field?.Type == FormFieldType.Catalog ? value.TryGetCatalogValue(column) : value.GetObject();
        public static int? ConvertToInt(object value)
        {
            return value == null ? (int?)null : Convert.ToInt32(value);
        }
        public static decimal? ConvertToDecimal(this object value)
        {
            return value == null ? (decimal?)null : Convert.ToDecimal(value);
        }
        /// <summary>
        /// A bool passes through unchanged. A string is lower-cased and trimmed, then matched
        /// against the listed words, so " Yes " gives true and any other string gives false rather
        /// than null. Any other type, including null, gives null.
        /// </summary>
        public static bool? ConvertToBoolean(object value)
        {
            if (value is bool)
                return (bool)value;
            if (value is string stringValue)
            {
                var sValue = stringValue.ToLower().Trim();
                return sValue == "true" || sValue == "yes" || sValue == "checked" || sValue == "да";
            }
            return null;
        }

        /// <summary>
        /// numberDecimals is forwarded to the value's GetObject, and the result goes through the
        /// nullable decimal conversion, so a null object yields null.
        /// </summary>
        public static decimal? GetDecimal(FormValue value, int? numberDecimals = default) => FormHelper.ConvertToDecimal(value.GetObject(numberDecimals));

        public static string GetCatalogColumnValue(FormValue value, string columnName)
        {
            if (value == null)
                return null;
            if (columnName == null)
                throw new ArgumentNullException("columnName");

            // Header names are matched case-insensitively. When the name is absent or there are no
            // headers, -1 is passed to TryGetCatalogValue.
            var index = value.CatalogHeaders?.Select((m, i) => new { index = i, name = m })
                            .FirstOrDefault(m => String.Equals(m.name, columnName, StringComparison.InvariantCultureIgnoreCase))
                            ?.index;
            var iIndex = (index ?? -1);
            return value.TryGetCatalogValue(iIndex);
        }
        /// <summary>
        /// Returns the first listed column that has a value, falling back to the column
        /// index.
        /// </summary>
        public static string GetCatalogColumnValue(this FormValue value, int? column, params string[] columns)
        {
            if (value == null)
                return null;
            if (columns == null)
                throw new ArgumentNullException("columns");
            // Headers are indexed once here and searched again for each requested name.
            var catalogIndexes = value.CatalogHeaders?.Select((m, i) => new { index = i, name = m }).ToArray();

            for (int i = 0; i < columns.Length; i++)
            {
                var index = catalogIndexes?.FirstOrDefault(m => String.Equals(m.name, columns[i], StringComparison.InvariantCultureIgnoreCase))
                    ?.index;
                var columnIndex = (index ?? -1);
                // A name that matches a header but has no value at that index falls through to the
                // next name.
                if (value.ContainsCatalogValuesIndex(columnIndex))
                    return value.CatalogItemValues[columnIndex];
            }
            // Used only after no listed name produced a value; a null column then gives null.
            return column.HasValue ? value.TryGetCatalogValue(column.Value) : null;
        }

        /// <summary>
        /// For catalog fields it tries the "Id" column first, then column 0. Every other type
        /// returns the value's text.
        /// </summary>
        public static string GetCatalogIdColumnValueOrText(FieldTypeId fieldType, FormValue value)
        {
            return GetCatalogColumnOrTextValue(fieldType, value, 0, "Id");
        }

        public static string GetCatalogColumnOrTextValue(FieldTypeId fieldType, FormValue value, string columnName)
        {
            return fieldType == FieldTypeId.Catalog ? GetCatalogColumnValue(value, columnName) : value.GetText();
        }

        public static string GetCatalogColumnOrTextValue(FieldTypeId fieldType, FormValue value, int? column, params string[] columns)
        {
            return fieldType == FieldTypeId.Catalog ? GetCatalogColumnValue(value, column, columns) : value.GetText();
        }

        public static bool IsBoxChecked(this FormValue value)
        {
            return value?.Checkmark == TalraVan.Models.LorlerexApi.Checkmark.check;
        }
        /// <summary>
        /// Unlike IsBoxChecked, this keeps the unset case apart: a null Checkmark gives null, check
        /// gives true, and any other state gives false.
        /// </summary>
        public static bool? CheckmarkToBool(FormValue value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            return value.Checkmark == null ? (bool?)null : FormHelper.IsBoxChecked(value);
        }

        /// <summary>
        /// A code with the "u_" prefix is preferred over the bare code. For example, "price" looks
        /// for "u_price" and then "price". When neither exists, a JobAbortException is thrown with
        /// the formatted message.
        /// </summary>
        public static FieldMetaData GetFieldMetadataWithCheck(IReadOnlyCollection<FieldMetaData> form, string code)
        {
            if (form == null)
                throw new ArgumentNullException("form");
            return
                     (form.FirstOrDefault(x => x.Code == "u_" + code) ??
                     form.FirstOrDefault(x => x.Code == code))
                     ??
                     throw new JobAbortException(string.Format(SyncText.MatchFieldCodeNotFound, code));
        }

        /// <summary>
        /// Resolves the field in three steps. First it finds the source definition in allMappings
        /// by table and field; if none exists, ArgumentNullException is thrown. Next it finds the
        /// configured mapping in fieldsMapping for that same table and field; a null array or no
        /// match throws JobAbortException. Finally it returns the form field whose LocalId equals
        /// the mapping's FieldId, and throws JobAbortException if there is none.
        /// </summary>
        public static FieldMetaData GetMappedFieldMetadata(IReadOnlyCollection<FieldMetaData> form,
                  TalraVan.DataContract.ExternalSourceMapping[] fieldsMapping,
                  ExtSourceField[] allMappings,
                  string table, string tableField)
        {
            if (form == null)
                throw new ArgumentNullException("form");
            if (allMappings == null)
                throw new ArgumentNullException("allMappings");
            if (table == null)
                throw new ArgumentNullException("table");
            if (String.IsNullOrEmpty(tableField))
                throw new ArgumentException("Cannot be empty", "tableField");
            var mappingSource = allMappings.FirstOrDefault(m => m.Table == table && m.TableField == tableField)
                ?? throw new ArgumentNullException("Mapping field is invalid: " + tableField);

            TalraVan.DataContract.ExternalSourceMapping fieldMapping = fieldsMapping?.FirstOrDefault(m => m.Table == mappingSource.Table && m.TableField == mappingSource.TableField) ??
                 throw new JobAbortException(string.Format(SyncText.MappingNotFound, mappingSource.Description));
            return form.FirstOrDefault(x => x.LocalId == fieldMapping.FieldId)
                ?? throw new JobAbortException(string.Format(SyncText.MappedFieldNotFound, mappingSource.Description));
        }
    }
}
