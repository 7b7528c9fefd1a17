/*
 * Collects, counts and reports errors raised while importing CSV lines. Callers first record the
 * current task, primary key, CSV line and import rule through the setters, and the error handlers
 * then build their messages from that context. LogErrorAsync(string) writes to the wrapped worker
 * logger and then notifies the coordinator under the current primary key. The primary-key
 * collision and task lookup methods log and then throw a marker exception, which HandleAsync later
 * turns into a (handled, message) pair and counts as an aborted line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalraVan.Exceptions;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;

namespace ZenleMex.ImportExport
{
    public class ExceptionProcessor : IExceptionProcessor, IWorkerLogger
    {
        private readonly TaskNotificationProcessor _notifyer;
        private readonly ImportSettings _settings;
        private readonly IWorkerLogger _workerLogger;
        /// <summary>
        /// Context for messages, replaced by the Set methods as the import moves on; the handlers
        /// read the line and rule fields without a null check, so SetCurrentLine (and
        /// SetCurrentRule for the primary-key name) must run first.
        /// </summary>
        private TaskWithNotes _currentTask;
        private string _currentPrimaryKey;
        private CsvLine _currentCsvLine;
        private ImportRule _currentRule;
        private readonly Stopwatch _logStopWatch = new Stopwatch();
        /// <summary>
        /// Accumulates results passed to AddSyncResultToSummary until LogSummary writes its text.
        /// </summary>
        private readonly SyncSummary _summary = new SyncSummary();

        public ExceptionProcessor(ImportSettings settings, TaskNotificationProcessor notifyer, IWorkerLogger workerLogger)
        {
            _notifyer = notifyer;
            _workerLogger = workerLogger;
            _settings = settings;
            this.LinesAborted = 0;
            this.TaskAborted = 0;
        }

        public int LinesAborted { get; private set; }
        public int TaskAborted { get; private set; }

        /// <summary>
        /// Counts both an aborted line and an aborted task, unlike LogExceptionAsync, which counts
        /// only the line.
        /// </summary>
        public async Task HandleForceAsync(Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException(nameof(ex));
            var line = _currentCsvLine.LineNo;
            await LogErrorAsync(
                string.Format(SyncText.ImportLineError,
                    line, ex.Message + Environment.NewLine + ex.StackTrace));
            LinesAborted++;
            TaskAborted++;
        }

        internal async Task LogExceptionAsync(Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException(nameof(ex));
            var line = _currentCsvLine.LineNo;
            await LogErrorAsync(
                string.Format(SyncText.ImportUnknownError,
                    line, ex.Message + Environment.NewLine + ex.StackTrace));
            LinesAborted++;
        }

        /// <summary>
        /// Returns true when the exception is a known per-line failure and the line was counted as
        /// aborted, or false for anything else, which is logged but not counted.
        /// </summary>
        public async Task<(bool, string)> HandleAsync(Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException(nameof(ex));
            var line = _currentCsvLine.LineNo;
            switch (ex)
            {
                // Nothing is logged here for the first two cases because TablePkCollisionAsync and
                // the task lookup methods have already logged before throwing these exceptions.
                case TablePkCollisionException _:
                    LinesAborted++;
                    return (true, $"Line {line}: collision in primary key.");

                case TaskSearchException _:
                    LinesAborted++;
                    return (true, $"Line {line}: problem with finding a task.");

                case LineAbortException lineAbortException:
                    var msg = string.Format(SyncText.ImportLineError,
                        line, lineAbortException.Reason);
                    await LogErrorAsync(msg);
                    LinesAborted++;
                    return (true, $"Line {line}: {msg}");

                default:
                    var unknownErrMsg = string.Format(SyncText.ImportUnknownError,
                        line, ex.GetFullMessage());
                    await LogErrorAsync(unknownErrMsg);
                    return (false, $"Line {line}: {unknownErrMsg}");
            }
        }

        public Task SetCurrentTaskAsync(TaskWithNotes task)
        {
            _currentTask = task;
            return _notifyer.SetCurrentAsync(task);
        }

        /// <summary>
        /// A change of key clears the task on the notifier by passing null, so messages for the new
        /// key are not tied to the previous task; repeating the same key leaves it in place.
        /// </summary>
        public async Task SetCurrentPrimaryKeyAsync(string primaryKey)
        {
            if (_currentPrimaryKey != primaryKey)
                await _notifyer.SetCurrentAsync(null);
            _currentPrimaryKey = primaryKey;
        }

        public void SetCurrentLine(CsvLine currentLine)
        {
            _currentCsvLine = currentLine ?? throw new ArgumentNullException(nameof(currentLine));
        }

        public void SetCurrentRule(ImportRule currentRule)
        {
            _currentRule = currentRule ?? throw new ArgumentNullException(nameof(currentRule));
        }

        /// <summary>
        /// Starting from id 0 returns the whole event list held by the worker logger.
        /// </summary>
        public List<SyncEvent> Events => _workerLogger.GetEventList(0);

        public void Log(string message)
        {
            _workerLogger.Log(message);
        }

        public void Log(string format, params object[] obj)
        {
            _workerLogger.Log(format, obj);
        }

        /// <summary>
        /// Logs the exception as a warning only: it is neither counted as an aborted line nor
        /// sent as an error.
        /// </summary>
        public void ProcessExceptionAsWarning(Exception ex)
        {
            Log("Warning: " + ex.GetFullMessage());
        }

        public void LogDebug(string message)
        {
            _workerLogger.LogDebug(message);
        }

        public int GetEventCount()
        {
            return _workerLogger.GetEventCount();
        }

        public List<SyncEvent> GetEventList(int fromId)
        {
            return _workerLogger.GetEventList(fromId);
        }

        public Task LogErrorAsync(Exception exception)
        {
            return _workerLogger.LogErrorAsync(exception);
        }

        /// <summary>
        /// This overload alone also notifies the coordinator, keyed by the current primary key,
        /// after the message has been logged.
        /// </summary>
        public async Task LogErrorAsync(string message)
        {
            await _workerLogger.LogErrorAsync(message);
            await _notifyer.NotifyCoordinatorAsync(_currentPrimaryKey, message);
        }

        public Task LogErrorAsync(string message, Exception exception)
        {
            return _workerLogger.LogErrorAsync(message, exception);
        }

        public Task LogErrorAsync(string format, params object[] obj)
        {
            return _workerLogger.LogErrorAsync(format, obj);
        }

        public void AddSyncResultToSummary(SyncResult result)
        {
            if (result == null)
                throw new ArgumentNullException(nameof(result));
            _summary.AddResult(result);
        }

        public void LogSummary()
        {
            _workerLogger.Log(_summary.GetSummaryText());
        }

        /// <summary>
        /// Aborts and retries are logged with the same text resource, differing only in the reason
        /// passed in.
        /// </summary>
        public Task JobAbortedAsync(JobAbortException ex)
        {
            if (ex == null)
                throw new ArgumentNullException(nameof(ex));

            return LogErrorAsync(SyncText.ImportAbortedError, ex.Reason);
        }

        public Task JobRetryAsync(JobRetryException ex)
        {
            if (ex == null)
                throw new ArgumentNullException(nameof(ex));

            return LogErrorAsync(SyncText.ImportAbortedError, ex.Reason);
        }

        public async Task UnknownExceptionAsync(Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException(nameof(ex));
            // The message and the stack trace fill the first two placeholders of the unhandled
            // exception text.
            await LogErrorAsync(SyncText.ImportUnhandledException, ex.GetFullMessage(), ex.StackTrace);
        }

        public async Task TablePkCollisionAsync(string tableName, string[] pkHeaders, string[] pkValues)
        {
            // With no current task the task id is written as 0.
            var tableErr = string.Format(SyncText.ImportTablePKCollision, _currentTask?.Id ?? 0, _currentPrimaryKey, tableName, GetTablePkText(pkHeaders, pkValues));
            var message = string.Format(SyncText.ImportLineError, _currentCsvLine.LineNo, tableErr);
            // The bool argument resolves to the params overload, so the message goes to the worker
            // logger as a format with one argument and does not reach the coordinator from here.
            await LogErrorAsync(message, true);
            // Logging first and then throwing lets the caller's catch block send the exception to
            // HandleAsync, which counts the line without logging it again.
            throw new TablePkCollisionException();
        }

        public async Task TaskNotFoundByIdAsync(int taskId)
        {
            var message = string.Format(SyncText.ImportTaskNotFoundById, taskId);
            await LogErrorAsync(message, true);
            throw new TaskSearchException();
        }

        public async Task TaskNotFoundAsync(string pkValue)
        {
            var pkName = GetPkName();
            var message = string.Format(SyncText.ImportTaskNotFoundByPk,
                pkName, pkValue);
            await LogErrorAsync(message, true);
            throw new TaskSearchException();
        }

        public async Task MultipleTaskFoundAsync(int count, string pkValue)
        {
            var pkName = GetPkName();
            var message = string.Format(SyncText.ImportMultipleTaskFoundByPk, count,
                pkName, pkValue);
            await LogErrorAsync(message, true);
            throw new TaskSearchException();
        }

        private string GetPkName()
        {
            // The primary-key name is the rule's primary-key fields joined with ", ", for example
            // "Id, Code".
            return string.Join(", ", _settings.GetLorlerexFieldsOfPkColumns(_currentRule));
        }


        private string GetTablePkText(string[] pkHeaders, string[] pkValues)
        {
            // Any null, empty or mismatched array yields an empty string, so the collision message
            // still formats.
            if (pkHeaders != null && pkValues != null && pkHeaders.Length > 0 && pkValues.Length > 0
                && pkHeaders.Length == pkValues.Length)
            {
                var sb = new StringBuilder();
                for (var i = 0; i < pkHeaders.Length; i++)
                {
                    sb.Append(pkHeaders[i]).Append(": '").Append(pkValues[i]).Append("', ");
                }
                // Trims the trailing ", " of the last pair; at least one pair was appended, so the
                // length never goes below zero. For headers ["A","B"] and values ["1","2"] the
                // result is "A: '1', B: '2'".
                sb.Length -= 2;
                return sb.ToString();
            }
            return "";
        }

        public async Task MultipleFieldChangesAsync(int taskId, string msg)
        {
            // With SkipDuplications on, a generic message naming the task is logged in place of
            // msg; in either branch the coordinator is then sent msg.
            if (_settings.SkipDuplications)
                await LogErrorAsync("Save first change in task #{0}, but there is data conflict in the CSV file.", taskId);
            else
                await LogErrorAsync(msg);
            await _notifyer.NotifyCoordinatorAsync(_currentPrimaryKey, msg);
        }

        public async Task MultipleFiledChangesLineAsync(string text)
        {
            await LogErrorAsync(text);
            await _notifyer.NotifyCoordinatorAsync(_currentPrimaryKey, text);
        }

        public void LogStartValidatingSource(string source, int fileIndex)
        {
            // Without a source name the generic validation message is logged and the file index is
            // not used.
            if(source != null)
                Log(SyncText.ImportValidateFile, fileIndex, source);
            else
                Log(SyncText.ImportValidateSourceFile);
        }

        public void UnableToCreateTask(string[] pkFields, List<TalraVan.Models.FormFieldValue> valueList)
        {
            if (pkFields == null) throw new ArgumentNullException(nameof(pkFields));
            if (valueList == null) throw new ArgumentNullException(nameof(valueList));

            // Both arrays are serialized to JSON so the whole key and value list appear on one log
            // line; this goes through Log, not the error path, yet still counts the line and the
            // task as aborted.
            Log("Unable to create task with pk:'{0}' and valueList: '{1}'",
                JsonConvert.SerializeObject(pkFields), JsonConvert.SerializeObject(valueList));
            LinesAborted++;
            TaskAborted ++;
        }

        public TimeSpan ElapsedTime => _logStopWatch.Elapsed;
    }
}
