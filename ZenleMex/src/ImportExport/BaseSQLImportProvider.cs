/*
 * Imports the rows returned by an ODBC query into Lorlerex form tasks. Subclasses supply the
 * driver, the connection string and the form's SQL import settings. DoImportAsync builds a
 * column-to-field rule from the field mapping and preloads existing tasks into the search
 * strategy. It then reads rows one at a time, matches each row to a task and hands the computed
 * changes to the changes processor. After the last row it closes tasks when the settings ask for
 * it, waits for queued changes and fills the line and task counters used in the summary.
 */
using Connector.Client;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Odbc;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
    abstract class BaseSQLImportProvider : BaseImportProvider
    {
        /// <summary>
        /// A fixed one-minute pause, applied once per run after queued changes are awaited and
        /// before the final summary.
        /// </summary>
        readonly TimeSpan _importFinishDelay = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Subclasses supply this together with FormImportSettings and BuildConnectionString, and
        /// DoImportAsync reads all three when it creates the reader.
        /// </summary>
        protected abstract OdbcDriver ConnectionOdbcDriver { get; }
        protected abstract FormSQLImportSettings FormImportSettings { get; }
        protected abstract string BuildConnectionString();

        public BaseSQLImportProvider(int formId, System.Collections.Generic.List<FieldMetaData> formFields, ImportSettings settings, IApiCommunicator api, SyncItemsContainerV2 container, TaskNotificationProcessor notifier, ExceptionProcessor logger)
            : base(formId, formFields, settings, api, container, notifier, logger)
        {
        }

        public override async Task DoImportAsync()
        {
            // A null mapping is treated as empty, so the Select below never runs on null.
            var mapping = FormImportSettings.FieldMapping ?? Array.Empty<ExternalSourceMapping>();

            // Each mapping entry becomes a column map keyed by its table column. Its type comes
            // from the form field with the same LocalId, and First throws if a mapped field id is
            // not in FormFields.
            var rule = new ImportRule()
            {
                Map = mapping.Select(m => new ColumnMap()
                {
                    CsvColumnName = m.TableField,
                    LorlerexFieldId = m.FieldId,
                    Type = FormFields.First(f => f.LocalId == m.FieldId).FieldType.ToColumnType()
                }).ToArray()
            };
            // Only the first configured PK field picks the key column. With no PK fields, or none
            // matching a mapped column, pkMap stays null and every row's key is an empty string.
            ColumnMap pkMap = Settings.PkFields?.Any() == true ? rule.Map.FirstOrDefault(m => m.CsvColumnName == Settings.PkFields.First()) : null;

            // Any bitness other than x64 falls back to x86.
            var platform = FormImportSettings.PratformBitness == PlatformBitness.x64 ? "x64" : "x86";
            var reader = new OdbcDataReader(ConnectionOdbcDriver, BuildConnectionString(), FormImportSettings.TableSource.QueryText, platform);

            // Catalogs are loaded before the search strategy is built, because they are passed
            // into it.
            Catalogs = await GetCatalogsAsync(FormFields);

            SearchProcessor = new RegisterStrategyV4(Api, Logger, FormId, Settings, FormFields, Catalogs, pkMap);
            ChangesProcessor = new ChangesProcessor(Api, Settings, FormFields, Logger, Container.User.Id.Value);

            Logger.Log(SyncText.StartDownloadingTasksFromLorlerex);
            // Existing tasks are loaded before the reader is opened, so they are already available
            // when the first row is matched.
            await SearchProcessor.LoadTasks();

            Logger.Log(SyncText.ImportStartParsingFile);
            await reader.OpenAsync();

            while (true)
            {
                try
                {
                    // At the end of input, ProcessAsync is called once, and only if at least one
                    // row was read.
                    if (!await reader.NextLineAsync())
                    {
                        if (LineWasReadCount > 0)
                            await ChangesProcessor.ProcessAsync();
                        break;
                    }

                    // This is counted before the blank check, so skipped rows still count as read.
                    // The no-data abort after the loop therefore fires only when the query
                    // returned no rows at all.
                    LineWasReadCount++;
                    Logger.SetCurrentLine(reader.CurrentLine);
                    Logger.SetCurrentRule(rule);

                    var rowValues = await ReadCsvRowAsync(rule, reader);
                    if (rowValues.AreBlank)
                    {
                        //in case of untied source values there are csv rows with empty values
                        SkippedLineCount++;
                        continue;
                    }

                    // When there is a PK column, its cell value becomes the row's key, and a null
                    // cell gives a null key.
                    var pk = pkMap == null ? string.Empty : rowValues[pkMap]?.ToString();
                    await Logger.SetCurrentPrimaryKeyAsync(pk);

                    var task = await SearchProcessor
                        .FindTaskAsync(rule, rowValues);
                    await Logger
                        .SetCurrentTaskAsync(task?.Task);

                    var createOrUpdate = true;

                    var changes = await GetTaskChangesAsync(rule, FormFields, task, rowValues, new SyncResult(), reader.CurrentLine.LineNo);

                    // A matched task with a close date is flagged for reopening, so it is sent on
                    // even when no field value changed.
                    changes.NeedToReopen = task?.Task?.CloseDate.HasValue == true;

                    if (changes.Changes.Any() || changes.NeedToReopen)
                    {
                        await ChangesProcessor
                            .ProcessTaskAsync(task, pk, changes);
                    }
                    else
                    {
                        // Rows with neither changes nor a reopen are not sent, and the log below
                        // then reports a skipped update.
                        createOrUpdate = false;
                    }

                    SomethingChanged = ChangesProcessor.RequestsOk > 0;

                    var total = reader.GetProcessed();
                    // A processed value of 42 prints as "( 42%) ", and null progress prints
                    // nothing.
                    var totalText = total.HasValue ? $"( {total.Value}%) " : "";

                    // There are three cases: an existing task, a task found by the strategy that
                    // is not a line-create task, and a line-create task. A null task logs nothing.
                    if (task?.Task != null)
                    {
                        //update existing task
                        var text = createOrUpdate ? SyncText.ImportUpdateTask : SyncText.ImportSkipUpdateTask;
                        Logger.Log($"{text} PK: {pk}", totalText, reader.CurrentLine.LineNo, task.Task.Id);
                    }
                    else if (task != null && !task.IsLineCreateTask)
                    {
                        //update new task
                        Logger.Log($"{SyncText.ImportUpdateNewTask} PK: {pk}", totalText, reader.CurrentLine.LineNo);
                    }
                    else if (task != null)
                    {
                        Logger.Log($"{SyncText.ImportCreateNewTask} PK: {pk}", totalText, reader.CurrentLine.LineNo);
                    }
                }
                catch (JobAbortException)
                {
                    // don't go further, this is the end
                    throw;
                }
                catch (Exception ex)
                {
                    // don't go further, if stop catching exceptions is allowed also
                    if ((await Logger.HandleAsync(ex)).Item1 == false)
                    {
                        ExceptionDispatchInfo.Capture(ex).Throw();
                    }
                }
            }

            // When unmatched tasks are set to have their status changed, a query with no rows
            // aborts the job before any task is closed.
            if (LineWasReadCount == 0 && FormImportSettings.UnmatchedTaskAction == TaskAction.ChangeStatus)
                throw new JobAbortException(SyncText.NoSourceData);

            Logger.Log(SyncText.ImportParsingFinished);

            var closedTasksCount = 0;
            if (FormImportSettings.UnmatchedTaskAction == TaskAction.ChangeStatus)
            {
                // The cast relies on SearchProcessor being the RegisterStrategyV4 created above.
                closedTasksCount += await CloseTasksAsync(((RegisterStrategyV4)SearchProcessor).GetUnprocessedTasks());
            }

            // Duplicated tasks are closed whatever UnmatchedTaskAction is.
            closedTasksCount += await CloseTasksAsync(((RegisterStrategyV4)SearchProcessor).GetDuplicatedTasks());

            // Waits up to 30 minutes for queued task changes. On timeout the callback only logs,
            // and the import carries on.
            await RunHelper
                .RunWithTimeoutAsync(ChangesProcessor.WaitForRunningTasksAsync, TimeSpan.FromMinutes(30),
                    () =>
                    {
                        Logger.Log($"Task changes did not completed within 30 minutes.");
                        return Task.CompletedTask;
                    });

            Logger.Log("Syncing tasks with Lorlerex.");
            await Task.Delay(_importFinishDelay);

            Logger.Log(SyncText.ImportTaskChangesProcessed);

            // Read again after the wait, so requests that finished after the last row are
            // included.
            SomethingChanged = ChangesProcessor?.RequestsOk > 0;
            await Notifyer.NotifyCoordinatorFlushAsync();

            LineSuccess = ChangesProcessor.LinesOk;
            // Lines and tasks the logger counted as aborted are added to the error totals.
            LineError = ChangesProcessor.LineErr + Logger.LinesAborted;
            TaskSuccess = ChangesProcessor.RequestsOk;
            TaskError = ChangesProcessor.RequestsErr + Logger.TaskAborted;

            Logger.Log(SyncText.ImportSummaryTasks,
                ChangesProcessor.CreatedTaskTotal, ChangesProcessor.UpdatedTaskTotal, ChangesProcessor.RequestsErr);

            // Any line error or skipped row makes the summary line go out as an error.
            if (LineError > 0 || SkippedLineCount > 0)
                await Logger.LogErrorAsync(SyncText.ImportSummaryLines, LineSuccess, LineError, SkippedLineCount);
            else
                Logger.Log(SyncText.ImportSummaryLines, LineSuccess, LineError, SkippedLineCount);

            if (FormImportSettings.UnmatchedTaskAction == TaskAction.ChangeStatus)
                Logger.Log(SyncText.ImportSummaryClosedTasks, closedTasksCount);

            Logger.Log($"Log events time {Logger.ElapsedTime}");
        }

        /// <summary>
        /// Closes each task through the API, one at a time, and returns how many calls succeeded.
        /// Retry and cancellation exceptions propagate and stop the loop, while any other failure
        /// is swallowed and that task is simply not counted.
        /// </summary>
        async Task<int> CloseTasksAsync(System.Collections.Generic.IEnumerable<RegisterStrategyV4.RegisterTask> tasksToClose)
        {
            var closedCount = 0;
            foreach (var task in tasksToClose)
            {
                Logger.Log(SyncText.ImportCloseTask, task.StrategyTask.Task.Id);

                try
                {
                    await Api.CloseTaskAsync(task.StrategyTask.Task.Id);
                    closedCount++;
                }
                catch (Exception ex) when (ex is JobRetryException || ex is OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    //do not count
                }
            }

            return closedCount;
        }

        protected override Task MakeTaskChangesForRowValuesAsync(
            System.Collections.Generic.List<FieldMetaData> formFields, StrategyTask task, CsvRowValues rowValues, ColumnMap map, FieldMetaData parent, int? rowId,
            System.Collections.Generic.List<System.Tuple<int, FormFieldValue>> changes, int? dueDateFieldId, object value)
        {
            // The field is resolved from the map before the Unsupported check, and it supplies the
            // LocalId compared with dueDateFieldId below.
            var field = map.GetFieldForThisMap(formFields);
            // no changes if this is a dependant of an unsupported field
            if (map.Type == ColumnType.Unsupported)
                return Task.CompletedTask;

            //for `parent` field skip PK
            if (!(Settings.PkFields.Contains(map.CsvColumnName)))
            {
                // The change is keyed by the parent's LocalId, or -1 when there is no parent. The
                // last argument is true only when this field is the due-date field.
                changes.Add(Tuple.Create(parent?.LocalId ?? -1, Change(map, rowValues[map], field, rowId, field.LocalId == dueDateFieldId)));
            }

            return Task.CompletedTask;
        }
    }
}
