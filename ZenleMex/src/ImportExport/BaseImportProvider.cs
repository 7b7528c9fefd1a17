/*
 * Base for import providers that turn rows of an import source into changes to tasks of one form.
 * DoImportAsync is left to the subclass. ReadCsvRowAsync parses every mapped column by its
 * ColumnType and resolves author names through a contact list fetched once and cached.
 * GetTaskChangesAsync compares a parsed row with a task, finds the target table row by the table
 * key columns and passes each differing value to the subclass's MakeTaskChangesForRowValuesAsync,
 * with Change available to build the FormFieldValue. Catalogs must be set, for example from
 * GetCatalogsAsync, before Change meets a catalog column.
 */
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using TalraVan;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Import.Interfaces;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Person = TalraVan.Models.Person;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Implements the import, result-reporting and disposal contracts. The import itself is
    /// abstract; everything else here is shared logic for parsing rows, matching table rows and
    /// building field values.
    /// </summary>
    internal abstract class BaseImportProvider : IImportProvider, IDisposable, IReportingImportProvider
    {
        protected readonly int FormId;
        protected readonly List<FieldMetaData> FormFields;
        protected readonly ImportSettings Settings;
        protected readonly IApiCommunicator Api;
        protected readonly SyncItemsContainerV2 Container;
        protected readonly TaskNotificationProcessor Notifyer;
        protected readonly ExceptionProcessor Logger;
        protected readonly List<SyncResult> SyncResults = new List<SyncResult>();
        /// <summary>
        /// Success and error counts per line and per task. Nothing in this class changes them;
        /// NotifyImportResultAsync passes them to the notifier as they stand.
        /// </summary>
        protected int LineSuccess;
        protected int LineError;
        protected int TaskSuccess;
        protected int TaskError;
        protected int SkippedLineCount;
        /// <summary>
        /// Dispose releases this strategy when it implements IDisposable.
        /// </summary>
        protected SearchStrategy SearchProcessor;
        protected ChangesProcessor ChangesProcessor;
        /// <summary>
        /// Catalog items keyed by form field identity. Change reads this for Catalog columns, so it
        /// must be assigned before the first catalog value is converted. GetCatalogsAsync builds a
        /// dictionary of this shape.
        /// </summary>
        protected Dictionary<FormFieldIdentity, CatalogItem[]> Catalogs;
        /// <summary>
        /// Exposed as HasModifiedTasks. Nothing in this class sets it.
        /// </summary>
        protected bool SomethingChanged;
        /// <summary>
        /// Lazily filled contact cache for author lookup. It stays null when the contacts response
        /// has no organization list, so the next lookup fetches again.
        /// </summary>
        private List<Person> _contacts;

        protected BaseImportProvider(
            int formId,
            List<FieldMetaData> formFields,
            ImportSettings settings,
            IApiCommunicator api,
            SyncItemsContainerV2 container,
            TaskNotificationProcessor notifier,
            ExceptionProcessor logProcessor)
        {
            FormId = formId;
            // Every dependency except the form id is required, so a null one fails construction at
            // once rather than at first use.
            FormFields = formFields ?? throw new ArgumentNullException(nameof(formFields));
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            Api = api ?? throw new ArgumentNullException(nameof(api));
            Container = container ?? throw new ArgumentNullException(nameof(container));
            Notifyer = notifier ?? throw new ArgumentNullException(nameof(notifier));
            Logger = logProcessor ?? throw new ArgumentNullException(nameof(logProcessor));
        }

        public abstract Task DoImportAsync();

        public bool HasModifiedTasks => SomethingChanged;

        public int LineWasReadCount { get; protected set; }

        /// <summary>
        /// Sends the logged events and the four counters in one call, using their values at the
        /// moment of the call.
        /// </summary>
        public Task NotifyImportResultAsync()
            => Notifyer.NotifyImportResultByTaskAsync(Logger.Events, LineSuccess, LineError, TaskSuccess, TaskError);

        /// <summary>
        /// Only the search strategy is released, and only when it implements IDisposable. The
        /// injected collaborators are not disposed here.
        /// </summary>
        public void Dispose()
        {
            (SearchProcessor as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Compares one parsed row with a task. Key columns are left out, and each other column
        /// with a value is compared with the task's current value, in the matching row for table
        /// columns. Only differing values go to MakeTaskChangesForRowValuesAsync. The result
        /// carries the new row counts per table and the key values written into newly appended
        /// rows.
        /// </summary>
        protected async Task<ChangesInTask> GetTaskChangesAsync(
            ImportRule rule,
            List<FieldMetaData> formFields,
            StrategyTask task,
            CsvRowValues rowValues,
            SyncResult syncResult,
            int line)
        {
            Logger.LogDebug($"GetTaskChangesAsync: task={task?.Task?.Id}, isNew={task?.IsNewlyCreatedTask}, line={line}");

            // LocalId of the first field of type Table. It is passed on as dueDateFieldId and
            // compared with field ids to set the isDueDate flag for key values of new rows.
            var rowIdField = formFields?.FirstOrDefault(f => f.FieldType == FieldTypeId.Table)?.LocalId;

            // resultedValues caches the chosen row per table LocalId, so key matching runs once
            // per table per CSV row even when several columns of that table are mapped.
            // rowsAmounts records the new row count for each table that gets a row appended.
            var resultedValues = new Dictionary<int, int?>();
            var rowsAmounts = new Dictionary<int, int>();
            var tableFieldChanges = new List<Tuple<int, FormFieldValue>>();

            // Columns named in PkFields identify the task itself and are never written back.
            var fieldsToProcess = rule.Map.Where(x => Settings.PkFields?.Contains(x.CsvColumnName) != true);
            foreach (var map in fieldsToProcess)
            {
                // Table key columns only choose the row. They are written once, further down, when
                // a new row is appended.
                if (Settings.TablePkFields != null && Settings.TablePkFields.Contains(map.CsvColumnName))
                    continue;

                // A column absent from the row, or one with a null value, leaves the task field
                // untouched, so an empty cell never clears data.
                if (!rowValues.Contains(map.LorlerexField) || rowValues[map] == null)
                    continue;

                // Stays null for fields outside tables, which targets the task-level value.
                int? rowId = null;
                var parent = GetParentField(formFields, map);

                if (parent != null && parent.IsTable)
                {
                    if (resultedValues.ContainsKey(parent.LocalId))
                    {
                        rowId = resultedValues[parent.LocalId];
                    }
                    else
                    {
                        // Table columns are the form fields whose ParentId is this table. The key
                        // maps are the mapped columns among them that are listed in TablePkFields,
                        // kept in map order, and that order sets the order of comparison.
                        var tableColumns = formFields.Where(f => f.ParentId == parent.LocalId).ToArray();

                        var tablePkMap = rule.Map.Where(m => tableColumns.Any(f => m.Match(f)))
                            .Where(m => Settings.TablePkFields != null && Settings.TablePkFields.Contains(m.CsvColumnName))
                            .ToArray();
                        var tablePkMapLength = tablePkMap.Length;
                        var existingRows = task.Task?.Form
                            .Where(fv => tableColumns.Select(f => f.LocalId).Contains(fv.Field.Id))
                            .Select(fv => fv.RowId)
                            .ToArray();

                        // Row ids are zero-based, so the count is the highest row id plus one. Ids
                        // 0, 1 and 3 give 4, because gaps count. An empty list makes Max return
                        // null, and -1 + 1 gives 0, as does a missing task.
                        var existingRowsAmount = existingRows == null ? 0 : existingRows.Max().GetValueOrDefault(-1) + 1;

                        var columnsFound = 0;
                        var rowAlreadyFoundAtIndex = -1;
                        var tableValues = task.Task?.Form.Where(fv => tablePkMap.Any(m => m.Match(fv))).ToArray();
                        // Widens the key one column at a time: pass k counts existing rows whose
                        // first k+1 key columns all equal the row's values, and
                        // rowAlreadyFoundAtIndex keeps the last such row. With keys A and B, if
                        // rows 0 and 2 match on A, the pass on A and B may leave only row 2,
                        // giving columnsFound 1 at row 2. With no key maps the loop never runs and
                        // columnsFound stays 0.
                        for (var columnToCompareIndex = 0; columnToCompareIndex < tablePkMapLength; columnToCompareIndex++)
                        {
                            columnsFound = 0;
                            for (var existingRowIndex = 0; existingRowIndex < existingRowsAmount; existingRowIndex++)
                            {
                                var allColumnsFound = true;
                                for (int i = 0; i <= columnToCompareIndex; i++)
                                {
                                    if (!FieldValueExt.IsEqualFieldValue(
                                        tablePkMap[i],
                                        GetValue(tablePkMap[i], rowValues),
                                        tableValues,
                                        existingRowIndex,
                                        1M))
                                    {
                                        allColumnsFound = false;
                                        break;
                                    }
                                }

                                if (allColumnsFound)
                                {
                                    rowAlreadyFoundAtIndex = existingRowIndex;
                                    columnsFound++;
                                }
                            }

                            if (columnsFound <= 1) // Если нашли 1, то дальше смотреть не имеет смысла.
                                break;
                        }

                        // Key values are checked only after matching. A key column without a value
                        // aborts the whole line, and the error names that column.
                        var tableFieldWithNotSetPk = tablePkMap.FirstOrDefault(m => rowValues[m] == null);
                        if (tableFieldWithNotSetPk != null)
                            throw new LineAbortException(SyncText.ImportTablePkNoSet, tableFieldWithNotSetPk.CsvColumnName);

                        // When nothing matched, the row is appended at index existingRowsAmount.
                        // For example, 3 existing rows give row id 3 and a recorded count of 4,
                        // and the key values become changes in that new row so later imports can
                        // find it.
                        if (columnsFound == 0)
                        {
                            if (rowsAmounts.ContainsKey(parent.LocalId))
                            {
                                rowId = rowsAmounts[parent.LocalId] - 1;
                            }
                            else
                            {
                                rowId = existingRowsAmount;
                                rowsAmounts[parent.LocalId] = existingRowsAmount + 1;
                                foreach (var tableMap in tablePkMap)
                                {
                                    // Each key column's field is looked up among the table
                                    // columns. The isDueDate flag is true only when the field id
                                    // equals rowIdField.
                                    var field = tableMap.GetFieldForThisMap(tableColumns);
                                    tableFieldChanges.Add(Tuple.Create(
                                        parent.LocalId,
                                        Change(tableMap, rowValues[tableMap], field, rowId, field.LocalId == rowIdField)));
                                }
                            }
                        }
                        else if (columnsFound == 1)
                        {
                            // Exactly one existing row matched every compared key column, so the
                            // value goes into that row.
                            rowId = rowAlreadyFoundAtIndex;
                        }
                        else if (columnsFound > 1)
                        {
                            // Several rows still match after all key columns. The collision is
                            // logged with the table name, and rowId stays null; that null is also
                            // cached for the table.
                            var pyrusFieldNames = tablePkMap.Select(x => x.LorlerexField.ToString()).ToArray();
                            var csvColumnNames = tablePkMap.Select(x => rowValues[x].ToString()).ToArray();
                            await Logger.TablePkCollisionAsync(parent.Name, pyrusFieldNames, csvColumnNames);
                        }

                        resultedValues[parent.LocalId] = rowId;
                    }
                }

                // File values pass through the settings' attachment path transform first, so the
                // comparison sees the same value that is handed on for writing.
                var mapValue = GetValue(map, rowValues);
                // notUpdated is true when the task already holds an equal value in the chosen row,
                // or at task level when rowId is null. Only then is the column skipped.
                var notUpdated = FieldValueExt.IsEqualFieldValue(map, mapValue, task.Task?.Form, rowId, 0.01M);

                Logger.LogDebug($"Field '{map.LorlerexField}': CSV='{mapValue}', equals={notUpdated}");

                if (!notUpdated)
                    await MakeTaskChangesForRowValuesAsync(formFields, task, rowValues, map, parent, rowId, tableFieldChanges, rowIdField, mapValue);
            }

            // Drops the null entries that Change yields for ambiguous catalog matches.
            return new ChangesInTask(syncResult, line, rowsAmounts, tableFieldChanges.Where(x => x != null).ToArray());
        }

        /// <summary>
        /// Receives each differing value with its table parent and row, plus the shared list of
        /// table changes. The rowIdField value arrives as dueDateFieldId.
        /// </summary>
        protected abstract Task MakeTaskChangesForRowValuesAsync(List<FieldMetaData> formFields, StrategyTask task, CsvRowValues rowValues, ColumnMap map, FieldMetaData parent, int? rowId, List<Tuple<int, FormFieldValue>> changes, int? dueDateFieldId, object value);

        /// <summary>
        /// Returns the field's parent table, or null for a top-level field. First throws if
        /// ParentId points to no field in the list.
        /// </summary>
        private FieldMetaData GetParentField(List<FieldMetaData> formFields, ColumnMap map)
        {
            var field = map.GetFieldForThisMap(formFields);
            if (!field.ParentId.HasValue)
                return null;

            return formFields.First(f => f.LocalId == field.ParentId);
        }

        /// <summary>
        /// Fetches contacts once per provider. Any exception or null response becomes
        /// JobRetryException, so a contacts outage retries the job instead of importing rows with
        /// unresolved authors. Persons of every organization that has a person list are flattened
        /// into one list.
        /// </summary>
        private async Task<List<Person>> GetContactsAsync()
        {
            if (_contacts == null)
            {
                ContactsResponse contacts = null;
                try
                {
                    contacts = await Api.GetContactsAsync();
                }
                catch (Exception)
                {
                    // NOP
                }

                if (contacts == null)
                {
                    throw new JobRetryException("Failed to load contacts from Lorlerex.", (Exception)null);
                }

                _contacts = contacts.Organizations?.Where(o => o.Persons != null).SelectMany(o => o.Persons).ToList();
            }

            return _contacts ?? new List<Person>();
        }

        /// <summary>
        /// Reads one value per map from the reader's current record. Mapping the same Lorlerex
        /// field twice is a configuration error, and the read fails before any later column is
        /// parsed.
        /// </summary>
        protected async Task<CsvRowValues> ReadCsvRowAsync(ImportRule rule, IImportDataReader reader)
        {
            var row = new CsvRowValues();
            var inputMap = rule.Map;
            foreach (var map in inputMap)
            {
                if (row.Contains(map.LorlerexField))
                    throw new Exception($"Lorlerex field '{map.LorlerexField}' is specified multiple times in the configuration.");

                row.AddValue(map, await ReadCsvValueAsync(reader, map));
            }

            Logger.LogDebug($"Row parsed: {rule.Map.Length} fields");
            return row;
        }

        /// <summary>
        /// Parses the raw text according to the map's type. The helpers receive the cell text or
        /// its default, except Date, which rereads the cell itself, and ReadOnly, which ignores the
        /// cell.
        /// </summary>
        private async Task<object> ReadCsvValueAsync(IImportDataReader reader, ColumnMap map)
        {
            var value = ReadStringOrDefault(reader, map);

            object result;
            switch (map.Type)
            {
                // Text, role, approval mark and task reference values are trimmed, while file,
                // catalog and location values keep their spacing.
                case ColumnType.Text:
                    result = value?.Trim();
                    break;
                case ColumnType.Number:
                    result = GetNumber(value);
                    break;
                case ColumnType.DateNumber:
                    result = GetDateTimeNumber(value);
                    break;
                case ColumnType.Date:
                    result = ReadDateOrDefault(reader, map);
                    break;
                case ColumnType.DateTimeYMD:
                    result = GetDateTimeYMD(value);
                    break;
                // DueDateTime, DateTimeMDY and DueDate share the month-day-year parser. Change
                // later decides whether the result lands in Date or DueDate.
                case ColumnType.DueDateTime:
                case ColumnType.DateTimeMDY:
                    result = GetDateMMDDYY(value);
                    break;
                case ColumnType.DueDate:
                    result = GetDateMMDDYY(value);
                    break;
                case ColumnType.File:
                    result = value;
                    break;
                case ColumnType.Money:
                    result = GetMoney(value);
                    break;
                case ColumnType.Catalog:
                    result = value;
                    break;
                // A template of the form "${Region}" reads the column named by Substring(2, 9 -
                // 3), which is "Region". Any other template is used literally as a constant.
                case ColumnType.ReadOnly:
                    string template = map.LorlerexColumnName;
                    if (template != null && template.StartsWith("${") && template.EndsWith("}"))
                        result = GetString(reader, template.Substring(2, template.Length - 3));
                    else
                        result = template;
                    break;
                case ColumnType.CommunicationEvent:
                    result = GetNumber(value);
                    break;
                // Author text is resolved to a contact id. An unknown name gives null rather than
                // an error.
                case ColumnType.Author:
                    result = await GetContactIdAsync(value);
                    break;
                case ColumnType.Role:
                case ColumnType.ApprovalMark:
                case ColumnType.LorlerexTaskReference:
                    result = value?.Trim();
                    break;
                case ColumnType.Location:
                    result = value;
                    break;
                default:
                    // An unhandled column type fails the read of the whole row.
                    throw new Exception($"Could not get value. Unsupported field type '{map.Type}' for import.");
            }

            Logger.LogDebug($"CSV '{map.CsvColumnName}' (type {map.Type}) raw='{value}' → parsed={result}");
            return result;
        }

        /// <summary>
        /// UseDefault forces the configured default whatever the cell holds. Otherwise a missing,
        /// empty or whitespace cell falls back to the default, which may itself be null.
        /// </summary>
        private static string ReadStringOrDefault(IImportDataReader reader, ColumnMap map)
        {
            if (map.UseDefault)
                return map.DefaultValue;

            var value = GetString(reader, map.CsvColumnName);

            return string.IsNullOrWhiteSpace(value) ? map.DefaultValue : value;
        }

        /// <summary>
        /// Unlike ReadStringOrDefault, a blank cell does not fall back to the default here. A
        /// midnight suffix " 00:00:00" or " 0:00:00" is removed before ConvertHelper.GetDate parses
        /// the value.
        /// </summary>
        private static DateTime? ReadDateOrDefault(IImportDataReader reader, ColumnMap map)
        {
            var value = map.UseDefault ? map.DefaultValue :
                GetString(reader, map.CsvColumnName)?.Replace(" 00:00:00", "").Replace(" 0:00:00", "");

            return ConvertHelper.GetDate(value);
        }

        /// <summary>
        /// Number and money differ only in NumberStyles. Currency also allows a currency symbol and
        /// parentheses for negative values.
        /// </summary>
        private static decimal? GetNumber(string value) => ConvertHelper.GetNumber(value, NumberStyles.Number);

        private static decimal? GetMoney(string value) => ConvertHelper.GetNumber(value, NumberStyles.Currency);

        /// <summary>
        /// DateNumber text is parsed as a number first, and that number is then converted to a
        /// date.
        /// </summary>
        private static DateTime? GetDateTimeNumber(string value) => ConvertHelper.GetDateNumber(GetNumber(value));

        private static DateTime? GetDateTimeYMD(string value) => ConvertHelper.GetDateTimeYMD(value);

        private static DateTime? GetDateMMDDYY(string value) => ConvertHelper.GetDateMMDDYY(value);

        /// <summary>
        /// Empty input returns null without loading contacts. Names are compared as first name,
        /// space and last name, trimmed and ignoring case. The email is tried only when no name
        /// matches, and the first match wins when several contacts qualify.
        /// </summary>
        private async Task<int?> GetContactIdAsync(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            var contact = (await GetContactsAsync()).FirstOrDefault(m =>
                string.Equals((m.FirstName + " " + m.LastName).Trim(), value, StringComparison.InvariantCultureIgnoreCase));

            if (contact == null)
            {
                contact = (await GetContactsAsync()).FirstOrDefault(m =>
                    string.Equals(m.Email, value, StringComparison.InvariantCultureIgnoreCase));
            }

            return contact?.Id;
        }

        private object GetValue(ColumnMap map, CsvRowValues fieldValues)
        {
            var value = fieldValues[map];
            if (map.Type == ColumnType.File)
                value = Settings.TryTransformAttachmentPath((string)value);

            return value;
        }

        /// <summary>
        /// Builds a FormFieldValue for one field and row, choosing the value slot by column type.
        /// The value must have the shape ReadCsvValueAsync produced for that type. Communication
        /// events and ambiguous catalog matches return null.
        /// </summary>
        protected FormFieldValue Change(ColumnMap map, object value, FieldMetaData field, int? rowId, bool isDueDate)
        {
            Logger.LogDebug($"Change: {map.LorlerexField} ({map.Type}) → FieldId={field.LocalId}, value={value}");

            switch (map.Type)
            {
                case ColumnType.Text:
                    return new FormFieldValue { FieldId = field.LocalId, RowId = rowId, Text = ((string)value ?? "").Trim() };
                case ColumnType.Number:
                    return new FormFieldValue { FieldId = field.LocalId, RowId = rowId, Number = (decimal)value };
                case ColumnType.DateNumber:
                // All date-like types share one shape: isDueDate routes the value into DueDate
                // instead of Date, never into both.
                case ColumnType.Date:
                case ColumnType.DateTimeYMD:
                case ColumnType.DueDateTime:
                case ColumnType.DateTimeMDY:
                    return new FormFieldValue
                    {
                        FieldId = field.LocalId,
                        RowId = rowId,
                        Date = isDueDate ? null : (DateTime?)value,
                        DueDate = isDueDate ? (DateTime?)value : null,
                    };
                case ColumnType.Money:
                    return new FormFieldValue { FieldId = field.LocalId, RowId = rowId, Amount = (decimal)value };
                case ColumnType.DueDate:
                    return new FormFieldValue { FieldId = field.LocalId, RowId = rowId, DueDate = (DateTime)value };
                case ColumnType.File:
                    // Это разовая акция, который может появиться только при первой загрузке
                    // В любом случае, на такие поля изменений формировать не нужно.
                    throw new NotImplementedException("Column with type File cannot be part of PrimaryKey");
                case ColumnType.ReadOnly:
                    return new FormFieldValue { FieldId = field.LocalId, RowId = rowId, Text = (string)value };
                // With CatalogColumnIndex set, the lookup must find exactly one item or
                // GetCatalogValue throws. The index goes straight into each item's Values array.
                case ColumnType.Catalog when map.CatalogColumnIndex.HasValue:
                    var fieldCatalog = GetCatalogForField(Catalogs, map.LorlerexField);
                    return new FormFieldValue { FieldId = field.LocalId, RowId = rowId, CatalogItem = GetCatalogValue(fieldCatalog, map.CatalogColumnIndex.Value, (string)value) };
                // A missing catalog aborts the line. A column index of 1 or less, or none, matches
                // the item key. A larger index n matches Values[n-1] and skips items with too few
                // values. No match keeps the text as a plain text change, and more than one match
                // returns null.
                case ColumnType.Catalog:
                    {
                        if (!Catalogs.ContainsKey(map.LorlerexField))
                            throw new LineAbortException(string.Format(SyncText.ImportCatalogNotFound, map.LorlerexField));

                        var catalog = Catalogs[map.LorlerexField];
                        var index = map.CatalogColumIndex ?? 1;

                        var filteredCatalog = index <= 1
                            ? catalog.Where(x => string.Equals(x.Key.Trim(), ((string)value).Trim(), StringComparison.CurrentCultureIgnoreCase)).ToList()
                            : catalog.Where(x => index <= x.Values?.Length && string.Equals(x.Values[index - 1].Trim(), ((string)value).Trim(), StringComparison.CurrentCultureIgnoreCase)).ToList();

                        if (filteredCatalog.Count == 0)
                            return new FormFieldValue { FieldId = field.LocalId, RowId = rowId, Text = ((string)value).Trim() };
                        if (filteredCatalog.Count > 1)
                            return null;
                        return new FormFieldValue { FieldId = field.LocalId, RowId = rowId, CatalogItem = filteredCatalog[0].Id };
                    }
                case ColumnType.CommunicationEvent:
                    return null;
                case ColumnType.Author:
                    // PersonId is null when the author text matched no contact.
                    return new FormFieldValue { FieldId = field.LocalId, RowId = rowId, PersonId = (int?)value };
                case ColumnType.LorlerexTaskReference:
                    // The task reference text is turned into an array of task ids by
                    // FieldValueExt.ParseToIntArray.
                    return new FormFieldValue { FieldId = field.LocalId, RowId = rowId, TaskIds = FieldValueExt.ParseToIntArray((string)value) };
                case ColumnType.Role:
                    return new FormFieldValue { FieldId = field.LocalId, RowId = rowId, Text = (value as string)?.Trim() ?? "" };
                case ColumnType.ApprovalMark:
                    return new FormFieldValue { FieldId = field.LocalId, RowId = rowId, CheckMark = FieldValueExt.GetCheckmarkValue(map, value) };
                case ColumnType.Location:
                    return new FormFieldValue { FieldId = field.LocalId, RowId = rowId, Phone = FieldValueExt.GetPhoneValue(map, value) };
                default:
                    throw new ArgumentException($"Unsupported field type '{map.Type}' for import.");
            }
        }

        /// <summary>
        /// Strict lookup: a field without a loaded catalog throws instead of returning an empty
        /// array.
        /// </summary>
        public static CatalogItem[] GetCatalogForField(Dictionary<FormFieldIdentity, CatalogItem[]> catalogs, FormFieldIdentity field)
        {
            if (catalogs.TryGetValue(field, out CatalogItem[] result))
                return result;

            throw new Exception($"No catalog found for field '{field}'.");
        }

        /// <summary>
        /// Trims both sides and compares them ignoring case under the invariant culture. Zero or
        /// several matches throw, so the caller gets a single item id or an exception.
        /// </summary>
        public static long GetCatalogValue(CatalogItem[] catalog, int columnIndex, string valueToSearch)
        {
            string valueToSearchTrimmed = valueToSearch?.Trim();
            var result = catalog
                .Where(i => string.Equals(GetCatalogColumnValue(i, columnIndex)?.Trim(), valueToSearchTrimmed, StringComparison.InvariantCultureIgnoreCase))
                .ToArray();

            if (result.Length == 0)
                throw new Exception($"No catalog items with value '{valueToSearchTrimmed}' in column with index {columnIndex} were found.");
            if (result.Length > 1)
                throw new Exception($"Multiple catalog items with value '{valueToSearchTrimmed}' in column with index {columnIndex} were found.");

            return result[0].Id;
        }

        /// <summary>
        /// columnIndex is zero-based into Values. An index outside any one item's Values throws and
        /// ends the whole search.
        /// </summary>
        private static string GetCatalogColumnValue(CatalogItem item, int columnIndex)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            if (columnIndex < 0 || columnIndex >= item.Values.Length)
                throw new Exception($"Failed to get column with index {columnIndex} from catalog with {item.Values.Length} columns.");

            return item.Values[columnIndex];
        }

        /// <summary>
        /// Loads catalog data for form fields that have a catalog, once per field identity. When
        /// several fields share an identity, the first one's catalog id is used. Any failed load
        /// throws, so the caller never receives a partial set.
        /// </summary>
        protected async Task<Dictionary<FormFieldIdentity, CatalogItem[]>> GetCatalogsAsync(List<FieldMetaData> formFields)
        {
            var result = new Dictionary<FormFieldIdentity, CatalogItem[]>();
            var catalogFields = formFields
                .Where(f => f.CatalogId.HasValue)
                .SelectMany(f => f.Identities.Select(i => new { Field = i, CatalogId = f.CatalogId.Value }))
                .GroupBy(i => i.Field);

            foreach (var catalogField in catalogFields)
            {
                CatalogDataResponse catalogResponse = null;
                try
                {
                    catalogResponse = await Api.GetCatalogDataAsync(catalogField.First().CatalogId, null, 3);
                }
                catch (Exception)
                {
                    // NOP
                }

                // A failed catalog load, like a failed contacts load, becomes a retry of the whole
                // job rather than an empty catalog.
                if (catalogResponse == null)
                {
                    throw new JobRetryException($"Failed to load catalog {catalogField.First().CatalogId} from Lorlerex.", (Exception)null);
                }

                // A response without data becomes an empty catalog, so later lookups find nothing
                // instead of failing on null.
                var catalogItems = catalogResponse?.CatalogData?.Data ?? Array.Empty<CatalogItem>();

                result.Add(catalogField.Key, catalogItems);
            }

            return result;
        }

        /// <summary>
        /// Whitespace-only cells count as missing and return defaultValue, which is null unless one
        /// is given.
        /// </summary>
        private static string GetString(IImportDataReader reader, string name, string defaultValue = null)
        {
            string value = reader.GetField(name);
            if (!string.IsNullOrWhiteSpace(value))
                return value;

            return defaultValue;
        }
    }
}
