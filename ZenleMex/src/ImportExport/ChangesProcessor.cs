/*
 * Batches import lines per target task and turns each batch into one create or update request
 * against the task API, run on background tasks. Callers feed lines through ProcessTaskAsync.
 * Consecutive lines for the same task are collected in _changes, and when a line for a different
 * task arrives the collected batch is flushed through ProcessAsync. A flush merges field changes,
 * renumbers added table rows, checks for conflicting edits of the same field and row, and queues
 * the request. The last batch is only sent when ProcessAsync is called directly, after which
 * WaitForRunningTasksAsync awaits the queued requests; counters and task id sets are shared with
 * that background work under _lockObject.
 */
using LorlerexApiClient;
using TalraVan.Exceptions;
using TalraVan.Extensions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Api.Exceptions;
using ZenleMex.Api.Requests;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Changes processor.
    /// </summary>
    public class ChangesProcessor
    {
        /// <summary>
        /// Upper bound of create or update requests running at once; it sizes _queueSemaphore.
        /// </summary>
        private const int ConcurrentUpdateTaskCount = 10;

        private readonly IApiCommunicator _api;
        private readonly ImportSettings _settings;
        private readonly List<FieldMetaData> _form;
        private readonly ExceptionProcessor _logger;
        /// <summary>
        /// Task whose lines are being collected; null before the first line and after each flush.
        /// </summary>
        private StrategyTask _currentTask;
        /// <summary>
        /// Lines collected for _currentTask; after each flush it is replaced with a new list rather
        /// than cleared.
        /// </summary>
        private List<ChangesInTask> _changes = new List<ChangesInTask>();
        /// <summary>
        /// Guards the counters and id sets, which background request tasks update while callers may
        /// read the public properties.
        /// </summary>
        private readonly object _lockObject = new object();
        private int _lineErr;
        private int _linesOk;
        private int _requestsErr;
        private int _requestsOk;
        private readonly int _userId;
        /// <summary>
        /// Counts free request slots: a slot is taken before a request task starts and released
        /// when it ends, so at most ConcurrentUpdateTaskCount requests run together.
        /// </summary>
        private readonly Semaphore _queueSemaphore = new Semaphore(ConcurrentUpdateTaskCount, ConcurrentUpdateTaskCount);
        /// <summary>
        /// Request tasks still running, keyed by a fresh Guid so each can remove itself on
        /// completion; WaitForRunningTasksAsync awaits a snapshot of them.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Task> _runningTasks = new ConcurrentDictionary<Guid, Task>();
        /// <summary>
        /// Sets, so a task reached by several batches is counted once in CreatedTaskTotal or
        /// UpdatedTaskTotal.
        /// </summary>
        private readonly HashSet<int> _createdTaskIds = new HashSet<int>();
        private readonly HashSet<int> _updatedTaskIds = new HashSet<int>();

        /// <summary>
        /// Changes processor.
        /// </summary>
        public ChangesProcessor(IApiCommunicator api, ImportSettings settings, List<FieldMetaData> form, ExceptionProcessor logger, int userId)
        {
            _api = api;
            _settings = settings;
            _form = form;
            _logger = logger;
            _userId = userId;
        }

        /// <summary>
        /// Ok requests count.
        /// </summary>
        public int RequestsOk
        {
            get
            {
                lock (_lockObject)
                {
                    return _requestsOk;
                }
            }
        }

        /// <summary>
        /// Requests with errors count.
        /// </summary>
        public int RequestsErr
        {
            get
            {
                lock (_lockObject)
                {
                    return _requestsErr;
                }
            }
        }

        /// <summary>
        /// Count of lines without errors.
        /// </summary>
        public int LinesOk
        {
            get
            {
                lock (_lockObject)
                {
                    return _linesOk;
                }
            }
        }

        /// <summary>
        /// Count of lines with errors.
        /// </summary>
        public int LineErr
        {
            get
            {
                lock (_lockObject)
                {
                    return _lineErr;
                }
            }
        }

        /// <summary>
        /// Count of created tasks.
        /// </summary>
        public int CreatedTaskTotal
        {
            get
            {
                lock (_lockObject)
                {
                    return _createdTaskIds.Count;
                }
            }
        }

        /// <summary>
        /// Count of updated tasks.
        /// </summary>
        public int UpdatedTaskTotal
        {
            get
            {
                lock (_lockObject)
                {
                    return _updatedTaskIds.Count;
                }
            }
        }

        /// <summary>
        /// Process task.
        /// </summary>
        public async Task ProcessTaskAsync(StrategyTask task, string primaryKey, ChangesInTask changes)
        {
            _logger.LogDebug($"ProcessTaskAsync: task={task?.Task?.Id}, newRows={changes?.AddedNewRow.Count ?? 0}, " +
                $"fieldChanges={changes?.Changes.Length ?? 0}");

            // The first line of a run starts a new batch with its task.
            if (_currentTask == null)
                _currentTask = task;

            // A line for another task ends the current batch: it is sent first, then collection
            // restarts with the new task. Lines are grouped only while consecutive, so the same
            // task appearing again later forms a separate batch and request.
            if (!IsSameTask(task, _currentTask))
            {
                await ProcessAsync();
                _currentTask = task;
            }

            // Added after any flush, so the line belongs to the new batch.
            _changes.Add(changes);
        }

        /// <summary>
        /// Existing tasks match by Id; tasks still to be created match when their key field
        /// sequences are equal; any other pairing, such as one existing and one new task or a null,
        /// counts as different.
        /// </summary>
        private static bool IsSameTask(StrategyTask firstTask, StrategyTask secondTask)
        {
            // for existing task
            if (firstTask?.Task != null && secondTask?.Task != null)
                return firstTask.Task.Id == secondTask.Task.Id;

            // for new task
            if (firstTask?.KeyFormFields != null && secondTask?.KeyFormFields != null)
                return FormFieldValue.SequencesEqual(firstTask.KeyFormFields, secondTask.KeyFormFields);
            return false;
        }

        /// <summary>
        /// Process.
        /// </summary>
        public async Task ProcessAsync()
        {
            // Nothing is sent when no task is collected, since the callee returns early on a null
            // task.
            await ExtractChangesAndCreateOrUpdateLorlerexTaskAsync(_currentTask, _changes);

            // Resetting here makes the next ProcessTaskAsync call start a fresh batch.
            _currentTask = null;
            _changes = new List<ChangesInTask>();
        }

        private async Task ExtractChangesAndCreateOrUpdateLorlerexTaskAsync(StrategyTask task,
            List<ChangesInTask> changesInTask)
        {
            if (task == null)
                return;

            try
            {
                _logger.LogDebug($"ExtractChangesAndCreateOrUpdateLorlerexTaskAsync: task={task.Task?.Id}, " +
                    $"changesInTask count={changesInTask?.Count ?? 0}");

                // A new task has no Id yet, so 0 is passed; the id is used only in duplicate
                // messages.
                var changes = await ExtractChangesAsync(task.Task?.Id ?? 0, changesInTask);
                changes = FilterChanges(task, changes);

                _logger.LogDebug($"ExtractChangesAndCreateOrUpdateLorlerexTaskAsync: extracted {changes?.Count ?? 0} field changes");

                // One line asking for reopening is enough for the whole merged request to reopen
                // the task.
                bool needToReopen = changesInTask.Any(x => x.NeedToReopen);
                string lineNumbers = string.Join(",", changesInTask.Select(x => x.LineNo).Distinct());

                var fileIndex = changesInTask.FirstOrDefault()?.SyncResult?.FileIndex;
                if (fileIndex.HasValue)
                    lineNumbers += " " + string.Format(SyncText.ImportLineFromFile, fileIndex.Value);

                await QueueToCreateOrUpdateLorlerexTaskAsync(task, changes, changesInTask.Count, needToReopen, lineNumbers);
            }
            catch (Exception e)
            {
                // Any failure here, including TaskChangeAbortException from the duplicate check,
                // counts every line of the batch as an error and sets each distinct SyncResult to
                // Error; nothing is queued.
                await _logger.LogErrorAsync($"Error processing task {task?.Task?.Id}: {e.Message}");

                UpdateStatistics(null, changesInTask.Count, false);
                foreach (var res in changesInTask.Select(x => x.SyncResult).Distinct())
                    res.SetStatus(SyncResultStatus.Error);
            }
        }

        /// <summary>
        /// A null task means the request failed or was not made, so all lines count as errors;
        /// otherwise the lines count as OK and the task id goes to the created or updated set.
        /// </summary>
        private void UpdateStatistics(TaskWithNotes task, int linesCount, bool isNewlyCreatedTask)
        {
            if (task == null)
            {
                lock (_lockObject)
                {
                    _lineErr += linesCount;
                }
            }
            else
            {
                lock (_lockObject)
                {
                    _linesOk += linesCount;
                }
                if (isNewlyCreatedTask)
                    AddTaskToCreatedList(task.Id);
                else
                    AddTaskToUpdatedList(task.Id);
            }
        }

        /// <summary>
        /// Starts the request for one merged batch on the thread pool and returns without awaiting
        /// it; failures inside are only logged, never rethrown to the caller.
        /// </summary>
        private async Task QueueToCreateOrUpdateLorlerexTaskAsync(StrategyTask task,
            List<FormFieldValue> changes, int lineCount, bool needToReopen, string lineNumbers)
        {
            // Blocks the calling thread until a slot is free; the slot is released in the finally
            // of the started task, or in the catch below when starting fails.
            _queueSemaphore.WaitOne();
            var taskGuid = Guid.NewGuid();
            try
            {
                var updateTask = Task.Run(async () =>
                {
                    try
                    {
                        var closeTask = _settings.CloseAfterImport;
                        ApprovalChoice? approvalChoice;
                        if (_settings.ApproveAfterImport)
                        {
                            // Approval works only for an existing task; for a new one this
                            // exception is caught below and only logged.
                            if (task.Task == null)
                                throw new Exception($"'{nameof(_settings.ApproveAfterImport)}' setting is not supported when creating new tasks.");

                            TaskResponse currentTask = null;

                            // The step stored on the import task is preferred; the API is asked
                            // only when it is missing, and a client error there leaves the step
                            // unknown.
                            if (!task.CurrentStep.HasValue)
                            {
                                try
                                {
                                    currentTask = await _api.GetTaskV4Async(task.Task.Id);
                                }
                                catch (LorlerexClientException) { }
                            }

                            var currentStep = task.CurrentStep ?? currentTask?.Task?.CurrentStep;
                            // A task on another step, or with an unknown step, counts as a failed
                            // request and gets no update call, so the batch's field changes are
                            // not sent either.
                            if (currentStep != _settings.StepFieldValue)
                            {
                                lock (_lockObject)
                                    _requestsErr++;
                                await _logger.LogErrorAsync(SyncText.ImportUpdateTaskError, task.Task.Id,
                                    $"task is on step {currentStep}, expected step {_settings.StepFieldValue} for approval");
                                return;
                            }

                            approvalChoice = ApprovalChoice.Approved;
                        }
                        else
                            approvalChoice = null;

                        await CreateOrUpdateLorlerexTaskAsync(task, changes, lineCount, needToReopen, approvalChoice, closeTask, lineNumbers);
                    }
                    catch (Exception e)
                    {
                        // Errors from the request are logged only; the counters are not touched
                        // here.
                        await _logger.LogErrorAsync($"Error creating/updating a Lorlerex task {task?.Task?.Id}: {e.Message}.");
                    }
                    finally
                    {
                        // Runs whether the request succeeded, failed or was skipped, so the slot
                        // always returns to the semaphore.
                        _queueSemaphore.Release();
                        if (!_runningTasks.TryRemove(taskGuid, out _))
                            await _logger.LogErrorAsync("Task is not found among running tasks.");
                    }
                });
                // Registered so WaitForRunningTasksAsync can find the request while it runs.
                _runningTasks.TryAdd(taskGuid, updateTask);
            }
            catch (Exception e)
            {
                await _logger.LogErrorAsync($"Error to start a .Net task for creating/updating a Lorlerex task {task?.Task?.Id}: {e.Message}.");

                // Starting failed, so the slot taken above is returned here instead.
                _queueSemaphore.Release();
                _runningTasks.TryRemove(taskGuid, out _);
            }
        }

        /// <summary>
        /// Waits for all running update tasks to complete.
        /// </summary>
        public Task WaitForRunningTasksAsync()
        {
            // Snapshot of the tasks running now; requests queued after this call are not part of
            // the returned task.
            var tasks = _runningTasks.Values.ToArray();
            _logger.Log($"There are {tasks.Length} running tasks left to complete.");
            return Task.WhenAll(tasks);
        }

        private List<FormFieldValue> FilterChanges(StrategyTask task, List<FormFieldValue> changes)
        {
            return changes;
        }

        /// <summary>
        /// Existing tasks are updated; new tasks are created only when a form id is known,
        /// otherwise the result is null and no counters change.
        /// </summary>
        private Task<TaskWithNotes> CreateOrUpdateLorlerexTaskAsync(StrategyTask task,
            List<FormFieldValue> changes, int lineCount, bool needToReopen, ApprovalChoice? approvalChoice, bool closeTask, string lineNumbers)
        {
            if (task.Task != null)
                return UpdateLorlerexTaskAsync(task, changes, lineCount, needToReopen, approvalChoice, closeTask, lineNumbers);

            return task.FormId.HasValue ?
                CreateLorlerexTaskAsync(task, changes, lineCount, closeTask, lineNumbers) :
                Task.FromResult<TaskWithNotes>(null);
        }

        private async Task<TaskWithNotes> CreateLorlerexTaskAsync(StrategyTask task,
            List<FormFieldValue> changes, int lineCount, bool closeTask, string lineNumbers)
        {
            // Key field values come first, followed by the merged changes, to form the full value
            // set of the new task.
            var values = new List<FormFieldValue>(task.KeyFormFields);
            values.AddRange(changes);
            
            var createdTask = await CreateLorlerexTaskAsync(task.FormId.Value, values.ToArray(), lineNumbers);
            UpdateStatistics(createdTask, lineCount, true);

            // Closing is a second update call with no field values and the close flag set; its
            // failure is ignored and does not affect the counters.
            if (createdTask != null && closeTask)
            {
                try
                {
                    await _api.UpdateFormTaskAsync(createdTask.Id, Array.Empty<FormFieldValue>(), false, null, true);
                }
                catch (Exception) { }
            }

            return createdTask;
        }

        private async Task<TaskWithNotes> CreateLorlerexTaskAsync(int formId, FormFieldValue[] values, string lineNumbers)
        {
            CreateFormResponse response = null;
            try
            {
                // Any exception is swallowed; a missing response or task then counts as one failed
                // request.
                response = await _api.CreateFormTaskAsync(formId, values, null);
            }
            catch (Exception) { }

            if (response?.TaskWithNotes != null)
            {
                lock (_lockObject)
                    _requestsOk++;
                _logger.Log(SyncText.ImportCreateTaskResponse, response.TaskWithNotes.Id, lineNumbers, SyncText.ImportOkResponse);
                return response.TaskWithNotes;
            }

            lock (_lockObject)
                _requestsErr++;   
            await _logger.LogErrorAsync(SyncText.ImportCreateTaskError, SyncText.ImportUnknownErrorResponse);

            return null;
        }

        private async Task<TaskWithNotes> UpdateLorlerexTaskAsync(StrategyTask task,
            List<FormFieldValue> changes, int lineCount, bool needToReopen, ApprovalChoice? approvalChoice, bool closeTask, string lineNumbers)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            if (task.Task == null) throw new ArgumentException(nameof(task.Task));
            if (task.Task.Id <= 0) throw new ArgumentException(nameof(task.Task.Id));

            // A batch with nothing to send makes no request: its lines count as OK, but the task
            // is not added to the updated set and the result is null.
            if ((changes == null || changes.Count == 0) && !needToReopen && !closeTask && !approvalChoice.HasValue)
            {
                _logger.Log(SyncText.ImportUpdateTaskResponse, task.Task.Id, lineNumbers, SyncText.ImportNoChanges);
                lock (_lockObject)
                    _linesOk += lineCount;
                return null;
            }

            var updatedTask = await UpdateLorlerexTaskAsync(task.Task.Id, changes.ToArray(), lineCount, needToReopen, approvalChoice, closeTask, lineNumbers);
            // A null result counts all lines of the batch as errors.
            UpdateStatistics(updatedTask, lineCount, false);

            return updatedTask;
        }

        private async Task<TaskWithNotes> UpdateLorlerexTaskAsync(int taskId, FormFieldValue[] changes, int lineCount, bool needToReopen, ApprovalChoice? approvalChoice, bool closeTask, string lineNumbers)
        {
            AddTaskResponse response = null;
            try
            {
                // Field changes, reopen, approval and close go in one call; exceptions are
                // swallowed, so a failure shows up as a null response.
                response = await _api.UpdateFormTaskAsync(taskId, changes.ToArray(), needToReopen, approvalChoice, closeTask);
            }
            catch (Exception) { }

            if (response?.TaskWithNotes != null)
            {
                // When approval was requested, TaskHelper.IsApprovedOnStep must confirm it on the
                // returned task for the configured step and _userId; otherwise the call counts as
                // a failed request despite the response.
                if (approvalChoice == ApprovalChoice.Approved && !TaskHelper.IsApprovedOnStep(response.TaskWithNotes, _settings.StepFieldValue, _userId))
                {
                    lock (_lockObject)
                        _requestsErr++;
                    await _logger.LogErrorAsync(SyncText.ImportUpdateTaskError, taskId, "approval was not applied by API");
                    return null;
                }

                lock (_lockObject)
                    _requestsOk++;
                _logger.Log(SyncText.ImportUpdateTaskResponse, taskId, lineNumbers, SyncText.ImportOkResponse);
                return response.TaskWithNotes;
            }

            lock (_lockObject)
                _requestsErr++;   
            await _logger.LogErrorAsync(SyncText.ImportUpdateTaskError, taskId, SyncText.ImportUnknownErrorResponse);

            return null;
        }

        private async Task<List<FormFieldValue>> ExtractChangesAsync(int taskId, List<ChangesInTask> changesInTask)
        {
            // Each entry keeps the source line number and SyncResult beside the value so conflict
            // messages can point back to the input.
            var changes = new List<Tuple<int, FormFieldValue, SyncResult>>();
            // Running row count per table id across all lines of the batch.
            var rowCountByTable = new Dictionary<int, int>();
            foreach (var lineChanges in changesInTask)
            {
                foreach (var added in lineChanges.AddedNewRow)
                {
                    var tableId = added.Key;
                    // The first line adding to a table sets the count from its value; each later
                    // line adding to that table adds one row. For example values 3 then 5 for
                    // table 7 give counts 3 and 4, so row ids 2 and 3.
                    if (rowCountByTable.ContainsKey(tableId))
                        rowCountByTable[tableId]++;
                    else
                        rowCountByTable[tableId] = added.Value;

                    var rowId = rowCountByTable[tableId] - 1;
                    // Each change of this line that belongs to the table and already has a row id
                    // is moved to the new row's id, so all cells of one input line land in the
                    // same row.
                    foreach (var change in lineChanges.Changes.Where(x => x.Item1 == tableId && x.Item2.RowId.HasValue))
                    {
                        change.Item2.RowId = rowId;
                    }
                }
                // Changes with no value are dropped.
                changes.AddRange(lineChanges.Changes.Where(x => x.Item2 != null).Select(x => Tuple.Create(lineChanges.LineNo, x.Item2, lineChanges.SyncResult)));
            }

            // One entry per touched table lists rows 0 to count-1, e.g. a count of 4 gives row ids
            // 0, 1, 2 and 3; line -1 and a null result mark it as generated.
            foreach (var tableRowCount in rowCountByTable)
            {
                var rows = new RowInfo[tableRowCount.Value];
                for (int i = 0; i < tableRowCount.Value; i++)
                    rows[i] = new RowInfo { Id = i };
                changes.Add(new Tuple<int, FormFieldValue, SyncResult>(-1, new FormFieldValue { FieldId = tableRowCount.Key, Rows = rows }, null));
            }

            // check pk violations
            var toRemove = new HashSet<int>();
            var duplicates = new HashSet<int>();
            // Every pair is compared once, so the cost grows with the square of the change count.
            for (int i = 0; i < changes.Count; i++)
            {
                for (int j = i + 1; j < changes.Count; j++)
                {
                    if (changes[i].Item2.FieldId == changes[j].Item2.FieldId && changes[i].Item2.RowId == changes[j].Item2.RowId)
                    {
                        // Two entries for the same field and row that compare equal with == are
                        // not a conflict; only the later one is dropped.
                        if (changes[i].Item2 == changes[j].Item2)
                        {
                            toRemove.Add(j);
                            continue;
                        }

                        // Differing values for the same field and row mark both entries as
                        // conflicting.
                        duplicates.Add(i);
                        duplicates.Add(j);
                    }
                }
            }

            // Each conflicting entry is reported with its line, the field name from _form, its row
            // and the source of its result, from the highest index down.
            if (duplicates.Count > 0)
            {
                foreach (var index in duplicates.OrderByDescending(x => x))
                {
                    await _logger.MultipleFiledChangesLineAsync(string.Format(SyncText.ImportMultipleFieldChanges,
                        changes[index].Item1, _form.FirstOrDefault(x => x.LocalId == changes[index].Item2.FieldId)?.Name, changes[index].Item2.RowId.HasValue
                        ? $"[{changes[index].Item2.RowId.Value}]" : "", taskId, changes[index].Item3.Source));
                }

                var msg = string.Format(SyncText.ImportTablePkViolation, taskId);
                await _logger.MultipleFieldChangesAsync(taskId, msg);

                // Without SkipDuplications the whole batch is aborted: the conflicting lines'
                // results get the message and the Error status, and the caller catches the
                // exception and counts all lines of the batch as errors.
                if (!_settings.SkipDuplications)
                {
                    foreach (var res in duplicates.Select(i => changes[i].Item3).Distinct())
                    {
                        res.Errors.Add(msg);
                        res.SetStatus(SyncResultStatus.Error);
                    }
                    throw new TaskChangeAbortException(msg);
                }
                else
                {
                    // Pairs of field id and row id already kept.
                    var skipped = new HashSet<Tuple<int, int?>>();
                    // When duplicates are skipped, only the lowest-index change for each FieldId
                    // and RowId is kept.
                    foreach (var id in duplicates.OrderBy(x => x))
                    {
                        // An entry whose pair was already seen is removed; e.g. conflicting
                        // indexes 2, 5 and 9 for one field and row keep 2 and drop 5 and 9.
                        if (!skipped.Add(Tuple.Create(changes[id].Item2.FieldId, changes[id].Item2.RowId)))
                            toRemove.Add(id);
                    }
                }
            }

            if (toRemove.Count > 0)
            {
                // Removal runs from the highest index down so earlier removals do not shift
                // indexes still waiting to be removed.
                foreach(var index in toRemove.OrderByDescending(x => x))
                    changes.RemoveAt(index);
            }

            // Only the values are returned; line numbers and results were needed only for the
            // checks above.
            return changes.Select(x => x.Item2).ToList();
        }

        /// <summary>
        /// Add task to changes list.
        /// </summary>
        public void AddTaskToCreatedList(int taskId)
        {
            lock (_lockObject)
            {
                _createdTaskIds.Add(taskId);
            }
        }

        /// <summary>
        /// Add task to changes list.
        /// </summary>
        public void AddTaskToUpdatedList(int taskId)
        {
            lock (_lockObject)
            {
                _updatedTaskIds.Add(taskId);
            }
        }
    }
}
