/*
 * Exports form tasks to CSV through a buffered writer that can commit or roll back each task's
 * rows. DoExportAsync opens a file, or a memory stream that is handed to the UI callback at the
 * end. It writes custom header lines and column names, then for each task turns EnumerateTask's
 * value sets into rows with the rules Settings.FindRule picks. When a file-name template is set,
 * each task goes through its own nested provider and file instead, and their counters are summed.
 * The finished file can then be moved to Settings.MovePath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using TalraVan.Exceptions;
using TalraVan.Extensions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Sync;

namespace ZenleMex.ImportExport
{
    public class CsvExportProvider : ExportProvider
    {
        private readonly SyncItemsContainerManager _containerManager;
        private readonly ICsvExportExporterFactory _exporterFactory;

        /// <summary>
        /// Null or empty settings fall back to the defaults through GetValueOfDefault, so an empty
        /// delimiter setting still yields "~" here.
        /// </summary>
        private string CatalogItemsDelimiter => GetValueOfDefault(Settings.CatalogItemsDelimiter, "~");

        private string CatalogItemColumnsDelimiter => GetValueOfDefault(Settings.CatalogItemColumnsDelimiter, " | ");

        private string MultipleChoicesDelimiter => GetValueOfDefault(Settings.MultipleChoicesDelimiter, " | ");

        protected override bool ReadTaskOnExport => false;

        /// <summary>
        /// Starts as Stream.Null so the finally block can tell whether a real stream was ever
        /// opened.
        /// </summary>
        private Stream saveStream = Stream.Null;

        public CsvExportProvider(int formId,
            IReadOnlyCollection<FieldMetaData> form,
            ExportSettings settings,
            ApiCommunicator api,
            SyncItemsContainerManager containerManager,
            IWorkerLogger logger,
            bool isRealTime,
            ICsvExportExporterFactory exporterFactory)
            : base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            _containerManager = containerManager;
            _exporterFactory = exporterFactory;
        }

        /// <summary>
        /// A non-empty SplitTasksIntoSeparateFiles both turns on per-task files and is the template
        /// that GenerateFilename reads.
        /// </summary>
        public override Task DoExportAsync(IEnumerator<TaskWithNotes> tasks)
        {
            if (!Settings.ValidateSettings(out var error))
                throw new JobAbortException(error, (Exception)null);
            return DoExportAsync(
                tasks,
                GetDefaultFilename(),
                !string.IsNullOrEmpty(Settings.SplitTasksIntoSeparateFiles),
                Settings.QuoteAllFields);
        }

        /// <summary>
        /// This override writes nothing; rows are written by the three-argument overload that takes
        /// the writer.
        /// </summary>
        protected override Task<bool> ExportTaskAsync(TaskWithNotes task) => Task.FromResult(true);

        /// <summary>
        /// The do/while reads tasks.Current before calling MoveNext, so callers must have already
        /// moved the enumerator onto the first task, as the split branch does below.
        /// </summary>
        private async Task DoExportAsync(IEnumerator<TaskWithNotes> tasks,
            string filename, bool splitTasksIntoSeparateFiles, bool quoteAllFields)
        {
            try
            {
                var path = System.IO.Path.Combine(Settings.Path, filename);

                // In split mode the outer call always uses a memory stream; it only ever holds
                // header lines and is never saved, because the save step below excludes split
                // mode.
                if (Directory.Exists(Settings.Path) && !splitTasksIntoSeparateFiles)
                {
                    try
                    {
                        // FileMode.Create overwrites an existing file of the same name.
                        saveStream = new FileStream(path, FileMode.Create);
                    }
                    catch (Exception fe)
                    {
                        throw new JobAbortException(
                            string.Format(SyncText.ExportFileError, path, fe.Message),
                            fe);
                    }
                }
                else
                {
                    Logger.Log(SyncText.ExportUseMS);
                    saveStream = new MemoryStream();
                }

                if (!splitTasksIntoSeparateFiles)
                    Logger.Log(
                        SyncText.ExportWriteInto,
                        path);
                // A null Delimiter falls back to the culture's list separator; an empty one,
                // whether set or from the culture, becomes ",".
                var delimiter = Settings.Delimiter ?? CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                var csvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    Delimiter = !string.IsNullOrEmpty(delimiter) ? delimiter : ","
                };
                if (quoteAllFields)
                    csvConfig.ShouldQuote = args => true;
                // Disposing the StreamWriter also closes saveStream, so the file is released
                // before the move step; MemoryStream.ToArray still works after close.
                using (var stremWriter = new StreamWriter(saveStream, Settings.GetEncoding()))
                using (var writer = _exporterFactory.CreateCsvWriter(stremWriter, csvConfig))
                {
                    var headers =
                        CalculateCsvHeaders(Settings.Rules.OfType<ExportRule>()
                            .ToArray());
                    // Header lines are committed before any task, so a task's rollback cannot
                    // remove them.
                    WriteHeader(writer, headers);
                    do
                    {
                        var task = tasks.Current;
                        if (!splitTasksIntoSeparateFiles)
                        {
                            try
                            {
                                await ExportTaskAsync(writer, headers, task);
                                Logger.Log(SyncText.ExportTaskSaved, task.Id);
                                ++Success;
                            }
                            catch (LineAbortException ex)
                            {
                                await Logger.LogErrorAsync(SyncText.ExportTaskAborted, task?.Id.ToString() ?? "",
                                    ex.Reason);
                                // Rolls back the failed task's uncommitted fields so no partial
                                // row is left in the output.
                                writer.RollBack(); // some text is already written to the file(important for CSV)
                                ++Errors;
                            }
                        }
                        else
                        {
                            // The nested provider gets the same settings but a generated file name
                            // and split turned off, so it takes the single-file path with one
                            // task.
                            var exportProvider = new CsvExportProvider(FormId, Form, Settings, Api, _containerManager,
                                Logger,
                                IsRealTime, _exporterFactory);
                            var newTask = new[] {task}.AsEnumerable().GetEnumerator();
                            newTask.MoveNext();
                            await exportProvider.DoExportAsync(newTask, $"{GenerateFilename(task)}.{Settings.GetExtension()}",
                                false, quoteAllFields);
                            Success += exportProvider.Success;
                            Errors += exportProvider.Errors;
                        }
                    } while (tasks.MoveNext());

                    // Writing an empty committed record leaves a trailing line break after the
                    // last row.
                    if (!Settings.RemoveLastEmptyLine)
                    {
                        writer.NextRecord();
                        writer.Commit();
                    }
                }

                // A memory-stream export only reaches disk through the UI callback, which receives
                // the bytes and the intended path; with no callback the job aborts.
                if (saveStream is MemoryStream ms && !splitTasksIntoSeparateFiles)
                {
                    if (SyncWcfService.RequestCallback == null)
                        throw new JobAbortException(SyncText.UIShouldBeOpened, (Exception)null);
                    var data = ms.ToArray();
                    try
                    {
                        SyncWcfService.RequestCallback.SaveFile(data, path);
                    }
                    catch (Exception fe)
                    {
                        throw new JobAbortException(
                            string.Format(SyncText.ExportFileError, path, fe.Message), fe);
                    }
                }

                // Move failures are only logged, so the export itself still counts as done.
                if (!string.IsNullOrWhiteSpace(Settings.MovePath))
                {
                    try
                    {
                        Logger.Log(SyncText.ExportMoveMessage, Settings.MovePath);
                        var newFile = System.IO.Path.Combine(Settings.MovePath, System.IO.Path.GetFileName(path));
                        File.Move(path, newFile);
                    }
                    catch (Exception fe)
                    {
                        await Logger.LogErrorAsync(SyncText.ImportMoveError, fe.Message);
                    }
                }
            }
            finally
            {
                if (saveStream != null && saveStream != Stream.Null)
                    saveStream.Dispose();
            }
        }

        private string GetDefaultFilename() => Settings.GetFileName(DateTime.Now, Container.User.FirstName,
            Container.User.LastName);

        /// <summary>
        /// Replaces each {token} in the template. DEFAULT gives the default file name and NOW gives
        /// the current time, formatted by the part after ':' or by yyyyMMddTHHmmss.fff. TASK_ID
        /// gives the task id, and any other token is looked up as a form field. Example:
        /// "{TASK_ID}_{NOW:yyyyMMdd}" for task 42 gives "42_" followed by the date as yyyyMMdd.
        /// </summary>
        private string GenerateFilename(TaskWithNotes task)
        {
            var template = Settings.SplitTasksIntoSeparateFiles;
            const string fieldIdentity = "fieldIdentity";
            // The lazy .*? keeps "{a}{b}" as two tokens instead of one spanning both.
            var matches = Regex.Matches(template, $"{{(?'{fieldIdentity}'.*?)}}");
            var keyValuePair = new Dictionary<string, object>();
            foreach (Match match in matches)
            {
                var curValue = match.Groups[fieldIdentity].Value;
                // A token repeated in the template is resolved once; the single Replace below
                // covers every occurrence.
                if (keyValuePair.ContainsKey(curValue))
                    continue;
                var tokenParts = curValue.Split(':');
                if (tokenParts.Length < 1)
                    throw new JobAbortException($"Failed to parse '{curValue}' token from the file name template.", (Exception)null);
                var identityName = tokenParts[0];
                var fieldDateTimeFormat = tokenParts.Length > 1 ? tokenParts[1] : null;
                switch (identityName)
                {
                    case "DEFAULT":
                        keyValuePair.Add(curValue, GetDefaultFilename());
                        break;
                    case "NOW":
                        keyValuePair.Add(curValue, DateTime.Now.ToString(fieldDateTimeFormat ?? "yyyyMMddTHHmmss.fff"));
                        break;
                    case "TASK_ID":
                        keyValuePair.Add(curValue, task.Id);
                        break;
                    default:
                        // The whole token, including any ":" part, is passed as the field name,
                        // and a missing field aborts the job.
                        var identity = FormFieldIdentity.FromName(curValue);
                        var field = task.Form?.FirstOrDefault(f => f?.Field?.Has(identity) == true);

                        if (field == null)
                            throw new JobAbortException($"Cannot find field '{identity}'.", (Exception)null);
                        // Only field values are sanitized; DEFAULT, NOW and TASK_ID values are
                        // inserted as they are.
                        keyValuePair.Add(curValue, ToFileNamePart(Convert.ToString(field.GetText())));
                        break;
                }
            }

            var result = template;
            foreach (var kv in keyValuePair)
                result = result.Replace("{" + kv.Key + "}", kv.Value?.ToString());
            return result;
        }

        /// <summary>
        /// Replaces each character invalid in a file name with '_'. A result made only of dots,
        /// such as "..", has its dots turned into underscores ("__") so it cannot name the current
        /// or parent directory.
        /// </summary>
        private static string ToFileNamePart(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            var invalidChars = System.IO.Path.GetInvalidFileNameChars();
            var chars = value.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
                if (Array.IndexOf(invalidChars, chars[i]) >= 0)
                    chars[i] = '_';
            var part = new string(chars);
            return part.Trim('.').Length == 0 ? part.Replace('.', '_') : part;
        }


        /// <summary>
        /// Columns are the union of CsvColumnName over all rules in first-seen order; maps [A,B]
        /// and [B,C] give [A,B,C].
        /// </summary>
        protected List<string> CalculateCsvHeaders(ExportRule[] rules)
        {
            List<string> headers = new List<string>();
            foreach (var rule in rules)
            {
                foreach (var map in rule.Map)
                {
                    if (!headers.Contains(map.CsvColumnName))
                        headers.Add(map.CsvColumnName);
                }
            }

            return headers;
        }

        private void WriteHeader(CsvBuffWriter writer, List<string> headers)
        {
            // Custom header lines come first, with null or empty arrays skipped; column names
            // follow unless SkipColumnNames is set.
            foreach (var customHeader in Settings.CustomHeader
                                         ?.Where(hs => hs != null && hs.Length != 0)
                                     ?? Enumerable.Empty<string[]>()
            )
                WriteStringArray(writer, customHeader);

            if (Settings.SkipColumnNames)
                return;
            WriteStringArray(writer, headers.ToArray());
        }

        private void WriteStringArray(CsvBuffWriter writer, string[] array)
        {
            // A line break is added only before the second and later lines, so the file never
            // starts with an empty line.
            if (writer.HasLinesWritten)
                writer.NextRecord();
            foreach (var value in array)
                writer.WriteField(value);
            writer.Commit();
        }

        /// <summary>
        /// Writes one row with a field for every header column, in header order. The row is not
        /// committed here; ExportTaskAsync commits or rolls back all of a task's rows together.
        /// </summary>
        private async Task WriteValuesAsync(CsvBuffWriter writer,
            int taskId,
            ColumnMap[] map,
            List<string> headers,
            Dictionary<int, FormValue> taskValues)
        {
            // A rule without a map produces no row at all, not an empty one.
            if (map == null || map.Length == 0)
                return;
            if (writer.HasLinesWritten)
                writer.NextRecord();
            foreach (var header in headers)
            {
                var value = await FindValueAsync(taskId, map, header, taskValues);
                writer.WriteField(value);
            }
        }

        /// <summary>
        /// Rows for one task stay uncommitted until ProcessTaskAfterSuccessExportAsync returns
        /// true. LineAbortException goes up to the caller, which counts an error. Any other
        /// exception is logged and rolled back here and does not reach the caller.
        /// </summary>
        private async Task ExportTaskAsync(CsvBuffWriter writer, List<string> headers, TaskWithNotes task)
        {
            Logger.Log(SyncText.ExportProcessTask, task.Id);
            try
            {
                foreach (var taskValues in EnumerateTask(Form, Settings.Rules, task, Settings.SkipEmptyTableFooter,
                             Settings.SkipTaskValuesIfTableExists))
                {
                    // The task-level set has an empty Header, which also sets the second argument
                    // to true; a set can match several rules and yields one row per rule.
                    var rules = Settings.FindRule(taskValues.Header, GetStringValues(taskValues, string.IsNullOrEmpty(taskValues.Header)), taskValues.IsTableFooter);
                    foreach (var rule in rules)
                        await WriteValuesAsync(writer, task.Id, rule.Map, headers, taskValues.Values);
                }

                if (await ProcessTaskAfterSuccessExportAsync(task.Id))
                    writer.Commit();
                else
                    writer.RollBack();
            }
            catch (LineAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                await Logger.LogErrorAsync(e);
                writer.RollBack();
            }
        }

        /// <summary>
        /// Yields the task-level values first, then each row and a footer for every mapped table.
        /// With skipTaskValuesIfTableExists the task-level set is held back and yielded at the end
        /// only if no table row was produced. A footer alone does not clear it.
        /// </summary>
        internal static IEnumerable<ExportTaskValues> EnumerateTask(
            IReadOnlyCollection<FieldMetaData> form,
            RuleBase[] rules,
            TaskWithNotes task,
            bool? skipEmptyTablesFooter,
            bool skipTaskValuesIfTableExists)
        {
            if (task == null)
                throw new LineAbortException("Task is null");
            if (task.Form == null)
                throw new LineAbortException("Task.Form is null");

            var tableDic = FormHelper.GetTableDic(form);
            var taskValues = new ExportTaskValues
            {
                Header = "",
                Values = FormHelper.GetFormValue(tableDic, task, null, -1, null)
            };
            if (!skipTaskValuesIfTableExists)
            {
                yield return taskValues;
                taskValues = null;
            }

            // Only tables that contain a field referenced by LorlerexFieldId in some rule are
            // visited; other tables produce no rows or footers.
            var mappedLorlerexFieldIds = rules.SelectMany(r => r.Map).Where(m => m.LorlerexFieldId.HasValue)
                .Select(m => m.LorlerexFieldId.Value)
                .ToHashSet();
            var mappedParentIds = form.Where(x => x.ParentId.HasValue && mappedLorlerexFieldIds.Contains(x.LocalId))
                .Select(x => x.ParentId.Value).Distinct().ToHashSet();

            using (var tables = form
                       .Where(x => x.IsTable && mappedParentIds.Contains(x.LocalId))
                       .GetEnumerator())
            {
                while (tables.MoveNext())
                {
                    var table = tables.Current;
                    var formValueTable =
                        task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);

                    if (formValueTable?.Rows != null)
                    {
                        // lineNo counts rows from 1 for each table, independent of row ids.
                        var lineNo = 0;
                        foreach (var row in formValueTable.Rows)
                        {
                            taskValues = null;
                            ++lineNo;
                            yield return new ExportTaskValues
                            {
                                Header = table.Name,
                                Values = FormHelper.GetFormValue(tableDic, task, table.LocalId,
                                    row.Id, lineNo)
                            };
                        }
                    }

                    // A null skipEmptyTablesFooter counts as false, so empty tables still get a
                    // footer unless it is explicitly true.
                    if (formValueTable?.Rows?.Length > 0 || skipEmptyTablesFooter != true)
                    {
                        // The footer uses the next id after the largest row id: rows 3 and 7 give
                        // 8, and no rows give -1 + 1 = 0.
                        var maxTableRow = formValueTable?.Rows?.Max(f => (int?) f.Id) ?? -1;
                        yield return new ExportTaskValues
                        {
                            IsTableFooter = true,
                            Header = table.Name,
                            Values = FormHelper.GetFormValue(tableDic, task, table.LocalId,
                                maxTableRow + 1, null)
                        };
                    }
                }
            }

            if (taskValues != null)
                yield return taskValues;
        }

        protected override string GetCatalogValue(ColumnMap columnMap, FormValue formValue)
        {
            // Returns DefaultValue, or "", when there is no catalog value at index
            // SkipCatalogItemCount. Otherwise each item is joined with CatalogItemsDelimiter.
            if (false == formValue.ContainsCatalogValuesIndex((int) columnMap.SkipCatalogItemCount))
                return columnMap.DefaultValue ?? "";
            if (formValue.AllCatalogItemsValues != null)
                return string.Join(CatalogItemsDelimiter, formValue.AllCatalogItemsValues.Select(_Select));
            if (formValue.CatalogItemValues != null)
                return _Select(formValue.CatalogItemValues);
            return string.Empty;

            string _Select(string[] values)
            {
                // Takes GetCatalogItemCount columns starting at SkipCatalogItemCount, or all the
                // remaining ones: ["a","b","c"] with skip 1 and no count gives 2 columns, "b | c".
                return string.Join(CatalogItemColumnsDelimiter, values, (int) columnMap.SkipCatalogItemCount,
                    (int) (columnMap.GetCatalogItemCount ?? (values.Length - columnMap.SkipCatalogItemCount)));
            }
        }

        /// <summary>
        /// Selected choices are joined with MultipleChoicesDelimiter, " | " unless set.
        /// </summary>
        protected override string GetRadioButtonValue(FormValue formValue) =>
            string.Join(MultipleChoicesDelimiter, formValue.GetMultipleChoices());

        private string GetValueOfDefault(string value, string defaultValue) => string.IsNullOrEmpty(value) ? defaultValue : value;
    }
}
