/*
 * Imports rows from every reader of the configured data source into form tasks, and keeps line and
 * task counts per file and for the whole run. On the first reader it loads catalogs, builds the
 * search strategy and the changes processor, and all later readers reuse them. Each row is matched
 * to a rule, turned into values, matched or created as a task, and, except under the just-import
 * strategy, turned into field changes. Uploaded files are cached by path, and after each file the
 * source and its attachments are moved to the success or error folder according to the file's
 * result status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Import.Interfaces;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using Serilog;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Import provider that also uploads file-column values and moves processed source files and
    /// attachments.
    /// </summary>
    internal class DataSourceImportProvider : BaseImportProvider
    {
        /// <summary>
        /// Maps a local file path to the GUID returned by the upload, for the provider's lifetime,
        /// so a file named by several rows or files is uploaded once.
        /// </summary>
        private readonly Dictionary<string, string> _pathToGuid;
        /// <summary>
        /// Attachment paths collected by GetFilePath for the current reader; replaced with a new
        /// list at the start of each reader and moved with that reader's source.
        /// </summary>
        private List<string> _attachmentPaths;
        /// <summary>
        /// Running total of rows handled by the just-import strategy across all readers; it has no
        /// counter of its own in the changes processor.
        /// </summary>
        private int _justImportSuccessCount;

        public DataSourceImportProvider(int formId, List<FieldMetaData> formFields, ImportSettings settings,
            ZenleMex.Api.IApiCommunicator api, SyncItemsContainerV2 container, TaskNotificationProcessor notifyer, ExceptionProcessor logProcessor)
            : base(formId, formFields, settings, api, container, notifyer, logProcessor)
        {
            _pathToGuid = new Dictionary<string, string>();
            _attachmentPaths = new List<string>();
        }

        public override async Task DoImportAsync()
        {
            Logger.LogDebug($"DoImportAsync: formFields={FormFields.Count}, rules={Settings.Rules.Count()}");
            // Set on the first reader only, so catalogs, search and changes processors are created
            // once; if the source yields no readers they are never created and the final summary
            // is skipped.
            bool isInitialized = false;
            var importStopWatch = Stopwatch.StartNew();
            // Up-front settings validation runs only for CSV sources.
            if (Settings.DataSource is CsvDataSource)
            {
                Logger.LogDebug("DoImportAsync: validating settings");
                ValidateImportSettings(Settings, FormFields);
            }

            // Resolved before any reader is opened; for an ODBC source whose DBQ file is missing
            // this throws and nothing is imported.
            var excelFilePath = TryGetExcelSourcePath();
            // Auto column types must be resolved before rows are read, since GetFilePath and
            // MakeTaskChangesForRowValuesAsync branch on map.Type.
            UpdateAutoTypes(Settings, FormFields);
            var fileIndex = 0;
            foreach (var reader in await Settings.DataSource.GetReadersAsync(Settings, Logger))
            {
                fileIndex++;
                string sourceName = null;
                // CSV readers report their own source and ODBC readers the DBQ path; any other
                // reader leaves Source null, and MoveFileToFolder then returns without moving
                // anything.
                if (reader is CsvFileReader) sourceName = reader.Source;
				else if (reader is OdbcDataReader) sourceName = excelFilePath;
                var importResult = new SyncResult
                {
                    SyncName = "Import from " + Path.GetFileName(reader.Source),
                    Source = sourceName,
                    FileIndex = fileIndex,
                    Errors = new List<string>()
                };
                SyncResults.Add(importResult);

                _attachmentPaths = new List<string>();

                if (!isInitialized)
                {
                    isInitialized = true;
                    Catalogs = await GetCatalogsAsync(FormFields);
                    Logger.Log(SyncText.StartDownloadingTasksFromLorlerex);
                    SearchProcessor = SearchTaskProcessor.CreateSearchTaskProcessor(Api, Logger, FormId, Settings, FormFields, Catalogs);

                    Logger.LogDebug($"Search strategy: {SearchProcessor.GetType()}");

                    // Both settings checks run after the strategy is built, so a bad combination
                    // stops the job before any task is loaded.
                    if (SearchProcessor is JustImportStrategy && Settings.ApproveAfterImport)
                        throw new Exception("'ApproveAfterImport' is not supported for JustImport strategy.");
                    if (Settings.ApproveAfterImport && !Settings.StepFieldValue.HasValue)
                        throw new Exception("'ApproveAfterImport' requires 'StepFieldValue' to be specified.");

                    await SearchProcessor.LoadTasks();
                    ChangesProcessor = new ChangesProcessor(Api, Settings, FormFields, Logger, Container.User.Id.Value);
                    Logger.Log(SyncText.ImportStartParsingFile);
                }

                var isJustImportStrategy = SearchProcessor is JustImportStrategy;
                // Snapshots of the cumulative counters; per-file figures are later taken as
                // differences from these.
                var fileLinesOkBefore = ChangesProcessor.LinesOk;
                var fileLinesErrBefore = ChangesProcessor.LineErr;
                var fileLinesAbortedBefore = Logger.LinesAborted;
                var fileSkippedBefore = SkippedLineCount;
                var fileJustImportOkBefore = _justImportSuccessCount;
                while (true)
                {
                    try
                    {
                        // At the end of a reader the queued changes are flushed. LineWasReadCount
                        // is cumulative, so once any earlier file had rows, this flush also runs
                        // for later empty files.
                        if (!await reader.NextLineAsync())
                        {
                            if (LineWasReadCount > 0)
                            {
                                await ChangesProcessor.ProcessAsync();
                                importResult.SetStatus(SyncResultStatus.Ok);
                            }

                            break;
                        }

                        LineWasReadCount++;
                        Logger.SetCurrentLine(reader.CurrentLine);
                        var rule = Settings.FindRule(reader);
                        // A row whose matched rule maps no columns is counted as skipped, not as
                        // an error.
                        if (rule.Map == null || rule.Map.Length == 0)
                        {
                            Logger.Log(SyncText.ImportRowSkippedNoMapping, fileIndex, reader.CurrentLine.LineNo);
                            SkippedLineCount++;
                            continue;
                        }

                        Logger.SetCurrentRule(rule);
                        var values = await ReadCsvRowAsync(rule, reader);
                        if (values.AreBlank)
                        {
                            Logger.Log(SyncText.ImportRowSkippedBlank, fileIndex, reader.CurrentLine.LineNo);
                            SkippedLineCount++;
                            continue;
                        }

                        // Every configured primary-key column must appear in the row's rule; if
                        // not, the whole job aborts, because without those columns no task can be
                        // matched.
                        var missedPkFields = Settings.PkFields?.Where(m => !rule.HasCsvColumnWithName(m)).ToArray();
                        if (missedPkFields?.Any() == true)
                            throw new JobAbortException(missedPkFields.Length > 1 ? SyncText.ImportKpFieldsNotDeclared : SyncText.ImportKpFieldNotDeclared, string.Join(",", missedPkFields));

                        // Key values are joined with single spaces, e.g. key values "A" and "7"
                        // give "A 7"; with no PkFields the key is an empty string.
                        var primaryKey = string.Join(" ", Settings.PkFields == null ? new List<string>() : Settings.GetPkColumnsValues(rule, values));

                        await Logger.SetCurrentPrimaryKeyAsync(primaryKey);

                        var task = await SearchProcessor.FindTaskAsync(rule, values);

                        await Logger.SetCurrentTaskAsync(task?.Task);

                        // Newly created tasks are registered with the changes processor,
                        // separately from the change processing below.
                        if (task.IsNewlyCreatedTask)
                            ChangesProcessor.AddTaskToCreatedList(task.Task.Id);
                        // Under the just-import strategy the task found or created by
                        // FindTaskAsync is the whole result, so no field changes are built or
                        // sent.
                        var needToProcessTask = !isJustImportStrategy;
                        if (needToProcessTask)
                        {
                            var changes = await GetTaskChangesAsync(rule, FormFields, task, values, importResult, reader.CurrentLine.LineNo);
                            await ChangesProcessor.ProcessTaskAsync(task, primaryKey, changes);
                            SomethingChanged = ChangesProcessor.RequestsOk > 0;
                        }

                        var processed = reader.GetProcessed();
                        // Reader progress as a text prefix, e.g. 42 gives "( 42%) "; it is empty
                        // when the reader cannot report progress.
                        var processedPct = processed.HasValue ? $"( {processed.Value}%) " : "";
                        if (isJustImportStrategy)
                        {
                            Logger.Log(SyncText.ImportCreateTaskWithFile, processedPct, fileIndex, reader.CurrentLine.LineNo, task?.Task?.Id ?? 0);
                            _justImportSuccessCount++;
                        }
                        else if (task?.Task != null)
                            Logger.Log(needToProcessTask ? SyncText.ImportUpdateTaskWithFile : SyncText.ImportSkipUpdateTaskWithFile,
                                processedPct, fileIndex, reader.CurrentLine.LineNo, task.Task.Id);
                        else if (task != null)
                            Logger.Log(task.IsLineCreateTask ? SyncText.ImportCreateNewTaskWithFile : SyncText.ImportUpdateNewTaskWithFile,
                                processedPct, fileIndex, reader.CurrentLine.LineNo);

                        // Folder readers treat each row as one file, which is moved as soon as its
                        // row is processed; a missing file or a failed move only notifies the
                        // coordinator and does not fail the row.
                        if (reader is FolderDataReader)
                        {
                            var file = reader.CurrentLine.GetValue("Files");
                            try
                            {
                                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                                    await MoveFileAsync(file);
                                else await Notifyer.NotifyCoordinatorAsync("!", "'" + file + "' does not exist");
                            }
                            catch (Exception ex)
                            {
                                await Notifyer.NotifyCoordinatorAsync("!", ex.Message + Environment.NewLine + ex.StackTrace);
                            }
                        }
                    }
                    catch (JobAbortException)
                    {
                        importResult.SetStatus(SyncResultStatus.Error);
                        Logger.AddSyncResultToSummary(importResult);
                        throw;
                    }
                    catch (Exception e)
                    {
                        var (wasHandled, exceptionDescription) = await Logger.HandleAsync(e);
                        if (wasHandled)
                        {
                            importResult.Errors.Add(exceptionDescription);
                        }
                        else
                        {
                            if (SearchProcessor is JustImportStrategy)
                            {
                                await Logger.HandleForceAsync(e);
                                importResult.Errors.Add("Unhandled error: " + e.Message);
                            }
                            else
                            {
                                importResult.SetStatus(SyncResultStatus.Error);
                                Logger.AddSyncResultToSummary(importResult);
                                throw;
                            }
                        }
                        // Reached only after the error was recorded; a file with any recovered row
                        // error ends with Warning status, which sends it to ErrorPath.
                        importResult.SetStatus(SyncResultStatus.Warning);
                    }
                }

                // Attachments the search strategy gathered while finding tasks are moved together
                // with those collected from file columns.
                _attachmentPaths.AddRange(SearchProcessor.Attachments);
                // Running requests must finish before the per-file counts are computed, or they
                // would be undercounted.
                await ChangesProcessor.WaitForRunningTasksAsync();
                // Example: LinesOk goes from 10 to 25 and the just-import count stays at 0, so
                // this file reports 15 successful lines.
                int fileLineSuccess = ChangesProcessor.LinesOk + _justImportSuccessCount - (fileLinesOkBefore + fileJustImportOkBefore);
                int fileLineError = ChangesProcessor.LineErr + Logger.LinesAborted - (fileLinesErrBefore + fileLinesAbortedBefore);
                var fileSkipped = SkippedLineCount - fileSkippedBefore;
                // The per-file summary is logged as an error whenever any line failed or was
                // skipped.
                if (fileLineError > 0 || fileSkipped > 0)
                    await Logger.LogErrorAsync(SyncText.ImportSummaryLinesPerFile, fileIndex, fileLineSuccess, fileLineError, fileSkipped);
                else
                    Logger.Log(SyncText.ImportSummaryLinesPerFile, fileIndex, fileLineSuccess, fileLineError, fileSkipped);
                var partitionReader = reader as PartitionOdbcDataReader;
                if (partitionReader != null)
                    Logger.Log($"ODBC Reader time {partitionReader.StopWatch.Elapsed}");

                // Folder sources already moved each file row by row, so only other sources move
                // the whole source file here.
                if (!(Settings.DataSource is FolderDataSource))
                {
                    await TryMoveFileAsync(importResult.Source, _attachmentPaths, importResult.Status);
                }

                Logger.AddSyncResultToSummary(importResult);
            }

            // The final totals are cumulative counters, so they cover every reader processed.
            if (isInitialized)
            {
                importStopWatch.Stop();
                await ChangesProcessor.WaitForRunningTasksAsync();
                SomethingChanged = ChangesProcessor.RequestsOk > 0;
                await Notifyer.NotifyCoordinatorFlushAsync();
                LineSuccess = ChangesProcessor.LinesOk + _justImportSuccessCount;
                LineError = ChangesProcessor.LineErr + Logger.LinesAborted;
                if (LineError > 0 || SkippedLineCount > 0)
                    await Logger.LogErrorAsync(SyncText.ImportSummaryLines, LineSuccess, LineError, SkippedLineCount);
                else
                    Logger.Log(SyncText.ImportSummaryLines, LineSuccess, LineError, SkippedLineCount);
                Logger.Log(SyncText.ImportSummaryTasks, ChangesProcessor.CreatedTaskTotal, ChangesProcessor.UpdatedTaskTotal, ChangesProcessor.RequestsErr);
                Logger.Log($"Total import time {importStopWatch.Elapsed}.");
            }
        }

        /// <summary>
        /// Builds field changes for one mapped value: file columns are uploaded and attached,
        /// primary-key columns are left unchanged, and all other columns go through Change. A
        /// parent of null is recorded as -1.
        /// </summary>
        protected override async Task MakeTaskChangesForRowValuesAsync(List<FieldMetaData> formFields, StrategyTask task, CsvRowValues rowValues, ColumnMap map, FieldMetaData parent, int? rowId, List<Tuple<int, FormFieldValue>> changes, int? dueDateFieldId, object value)
        {
            var fieldForThisMap = map.GetFieldForThisMap(formFields);
            if (map.Type == ColumnType.File)
            {
                var filePath = GetFilePath(map, value);
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    var fieldValue = map.FindFieldForThisMap(task.Task?.Form, rowId);
                    // The task's attachment with the lowest Id is passed as ExistingId, so the
                    // uploaded file is tied to that entry rather than only added as a new one.
                    var attachment = fieldValue?.Files?.OrderBy(x => x.Id).FirstOrDefault();
                    string fileGuid;
                    try
                    {
                        // A path seen before reuses its GUID; only a first upload that succeeds is
                        // cached, because Add runs after UploadFileAsync returns.
                        if (_pathToGuid.TryGetValue(filePath, out var guid))
                        {
                            fileGuid = guid;
                        }
                        else
                        {
                            fileGuid = await Api.UploadFileAsync(filePath, OnUploadErrorAsync);
                            _pathToGuid.Add(filePath, fileGuid);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any upload failure is rethrown as a line-level abort that carries the
                        // path, the full message and the stack trace.
                        throw new LineAbortException(SyncText.ImportUploadFileError, filePath, ex.GetFullMessage(), ex.StackTrace);
                    }

                    changes.Add(Tuple.Create(parent?.LocalId ?? -1, new FormFieldValue
                    {
                        FieldId = fieldForThisMap.LocalId,
                        RowId = rowId,
                        Files = new[] {new FileFormField {Guid = fileGuid, ExistingId = attachment?.ExistingId ?? attachment?.Id} }
                    }));
                }
            }
            else if (Settings.PkFields?.Contains(map.CsvColumnName) == true) { }
            else
            {
                changes.Add(Tuple.Create(parent?.LocalId ?? -1, Change(map, rowValues[map], fieldForThisMap, rowId, fieldForThisMap.LocalId == dueDateFieldId)));
            }
        }

        /// <summary>
        /// Pulls the file path from the DBQ part of an ODBC connection string; for example
        /// "Driver=x;DBQ= C:\in\data.xlsx ;" yields "C:\in\data.xlsx".
        /// </summary>
        private string TryGetExcelSourcePath()
        {
            var odbcDataSource = Settings.DataSource as OdbcDataSource;
            if (odbcDataSource != null)
            {
                const string groupname = "filePath";
                // The lazy group stops at the first semicolon and the trailing \s* trims spaces,
                // so a DBQ entry with no closing semicolon does not match.
                var files = Regex.Matches(odbcDataSource.ConnectionString, "DBQ\\s*=\\s*(?'" + groupname + "'.*?)\\s*;");
                // Exactly one DBQ entry with a file extension is needed; otherwise null is
                // returned and ODBC results get no source to move.
                if (files.Count == 1)
                {
                    var filename = files[0].Groups[groupname].Value;
                    if (Path.HasExtension(filename))
                    {
                        // A named but missing file aborts the job before any reader is opened.
                        if (!File.Exists(filename))
                            throw new JobAbortNoSourceFileException(SyncText.ImportNoSourceFile);
                        return filename;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Records each file-column value for the later move as well as returning it; the value
        /// must be a string or null, since it is cast directly.
        /// </summary>
        private string GetFilePath(ColumnMap map, object value)
        {
            if (map.Type != ColumnType.File) return null;
            var filePath = (string)value;
            _attachmentPaths.Add(filePath);
            return filePath;
        }

        /// <summary>
        /// Fails early: a missing source file raises a retryable error, a missing FilesPath folder
        /// aborts, and each non-attachment column must match exactly one form field.
        /// </summary>
        private void ValidateImportSettings(ImportSettings settings, List<FieldMetaData> formFields)
        {
            if (!Util.SourceExists(settings.Path)) throw new JobRetryException(SyncText.ImportFileAccessError, settings.Path);
            if (settings.FilesPath != null && !Directory.Exists(settings.FilesPath)) throw new JobAbortException(SyncText.ImportDirectoryNotExists, settings.FilesPath);

            foreach (var rule in settings.Rules)
            {
                foreach (var columnMap in rule.Map)
                {
                    Logger.LogDebug($"ValidateImportSettings: checking '{columnMap.LorlerexField}' (type={columnMap.Type})");

                    if (columnMap.Type == ColumnType.Attachment)
                    {
                        continue;
                    }

                    // Zero matches means the configured field is missing; more than one means the
                    // mapping is ambiguous. Both abort the job.
                    var defs = formFields.Count(x => columnMap.Match(x));
                    Logger.LogDebug($"ValidateImportSettings: '{columnMap.LorlerexField}' matched {defs} form fields");
                    if (defs == 0)
                    {
                        throw new JobAbortException(SyncText.ImportSettingsFieldNotFound, columnMap.LorlerexField);
                    }

                    if (defs > 1)
                        throw new JobAbortException(SyncText.ImportSettingsMultipleFields, defs, columnMap.LorlerexField);
                }
            }
        }

        /// <summary>
        /// Ok files go to MovePath and Warning files to ErrorPath; for any other status nothing is
        /// moved.
        /// </summary>
        private async Task TryMoveFileAsync(string file, List<string> attachmentFiles, SyncResultStatus status)
        {
            if (status == SyncResultStatus.Ok)
                await TryMoveFileInternalAsync(file, attachmentFiles, Settings.MovePath);
            else if (status == SyncResultStatus.Warning)
                await TryMoveFileInternalAsync(file, attachmentFiles, Settings.ErrorPath);
        }

        private async Task TryMoveFileInternalAsync(string file, List<string> attachmentFiles, string destinationFolder)
        {
            // An empty destination turns off moving both the source file and its attachments.
            if (string.IsNullOrWhiteSpace(destinationFolder)) return;
            try
            {
                // A failed source move is logged and does not stop the attachments from being
                // moved.
                MoveFileToFolder(file, destinationFolder);
            }
            catch (Exception ex)
            {
                await Logger.LogErrorAsync(SyncText.ImportMoveError, ex.Message);
            }
            if (Settings.MoveAttaches) await MoveAttachmentsAsync(attachmentFiles, destinationFolder);
        }

        private void MoveFileToFolder(string file, string destinationFolder)
        {
            if (string.IsNullOrWhiteSpace(file)) return;
            Logger.Log(SyncText.ImportMoveMessage, destinationFolder);
            // A timestamp prefix down to milliseconds keeps repeated imports of the same file name
            // from colliding in the target folder.
            var newPath = Path.Combine(destinationFolder, $"{DateTime.Now.ToString(@"yyyyMMdd_HHmmssfff")}_" + Path.GetFileName(file));
            File.Move(file, newPath);
        }

        private async Task MoveFileAsync(string file)
        {
            // Folder sources need MovePath, and this exception lands in the caller's catch, which
            // only notifies the coordinator.
            if (string.IsNullOrWhiteSpace(Settings.MovePath)) throw new Exception("Settings.MovePath is null or whitespace");

            MoveFileToFolder(file, Settings.MovePath);
            // Moves the attachment paths collected so far for the current reader into MovePath,
            // when MoveAttaches is on.
            if (Settings.MoveAttaches) await MoveAttachmentsAsync(_attachmentPaths, Settings.MovePath);
        }

        private async Task MoveAttachmentsAsync(List<string> files, string destinationFolder)
        {
            // Duplicates are dropped so a file named by several rows is moved once; each failure
            // is logged and the loop goes on.
            foreach (var path in files.Distinct())
            {
                try
                {
                    // Attachments keep their file name with no timestamp, so an existing file of
                    // that name in the target makes File.Move throw, and that error is logged.
                    var newName = Path.Combine(destinationFolder, Path.GetFileName(path) ?? "");
                    File.Move(path, newName);
                }
                catch (Exception e)
                {
                    await Logger.LogErrorAsync(SyncText.ImportMoveError, e.Message);
                }
            }
        }

        /// <summary>
        /// Replaces each Auto column type with the type of the form field it maps to; the rule maps
        /// in the settings are changed in place.
        /// </summary>
        private static void UpdateAutoTypes(ImportSettings settings, List<FieldMetaData> formFields)
        {
            foreach (var rule in settings.Rules)
            {
                foreach (var map in rule.Map)
                {
                    if (map.Type == ColumnType.Auto)
                        map.Type = map.GetFieldForThisMap(formFields).FieldType.ToColumnType();
                }
            }
        }

        /// <summary>
        /// Callback given to UploadFileAsync so upload errors are written to the import log.
        /// </summary>
        private async Task OnUploadErrorAsync(Exception ex)
        {
            await Logger.LogErrorAsync(SyncText.ImportUploadException, ex.GetFullMessage());
        }
    }
}
