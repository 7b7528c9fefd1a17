/*
 * Runs one export job at a time on a dedicated thread, pulling tasks for a form and handing them
 * to an export provider. RunExport checks and clears the ready flag under a lock, stores the form
 * id, settings, realtime flag and throttle in fields, and starts Run, which reads those fields;
 * Run sets the flag back in its finally block. Run resolves the form, validates the settings,
 * fills in field ids and Auto column types, then fetches the filtered task register and exports
 * it. The outcome goes to the throttle, the alert sender, an optional result notification and the
 * container's in-progress export job, which is either completed or scheduled for retry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TalraVan.Exceptions;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using ZenleMex.Api;
using ZenleMex.Sync;
using Logger = TalraVan.Logging.Logger;
using SyncText = TalraVan.Resources.SyncText;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Instances are reused across jobs. Per-job state lives in mutable fields that RunExport
    /// overwrites, so a new job is refused until the running one has restored the ready flag.
    /// </summary>
    public class ExportWorker
    {
        private readonly ApiCommunicator _api;
        private readonly Sync.SyncItemsContainerManager _containerManager;
        private readonly WorkerLogger _workerLogger;
        private readonly ZenleMex.AppSettings.Settings _appSettings;
        private readonly SyncAlertSender _alertSender;
        private Thread _exportThread;
        /// <summary>
        /// Guards _isReadyForAJob, which is read and written both from the caller's thread and from
        /// the worker.
        /// </summary>
        private readonly object _lockObj = new object();
        private int _formId;
        private ExportSettings _settings;
        private bool _isRealtime;
        private TalraVan.Utils.IThrottle _throttle;

        /// <summary>
        /// True while idle. RunExport clears it, and it is set back in Run's finally block or when
        /// starting the thread fails.
        /// </summary>
        private bool _isReadyForAJob = true;

        public ExportWorker(ApiCommunicator api, Sync.SyncItemsContainerManager containerManager, ZenleMex.AppSettings.Settings appSettings, ZenleMex.Storage.LocalState.ILocalState localState)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _containerManager = containerManager ?? throw new ArgumentNullException(nameof(containerManager));
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _workerLogger = new WorkerLogger();
            // One alert sender per worker, used for failure alerts and for OnSyncSuccess after a
            // clean run.
            _alertSender = new SyncAlertSender(_api, localState, new SystemTime(), Logger.LoggerInstance);
        }

        /// <summary>
        /// Read under the lock so a poller on another thread sees the value written by the worker.
        /// </summary>
        public bool IsReadyForAJob
        {
            get
            {
                lock (_lockObj)
                    return _isReadyForAJob;
            }
        }

        /// <summary>
        /// Returns as soon as the thread is started. A busy worker only logs and returns, so the
        /// caller gets no signal that the job was skipped.
        /// </summary>
        public void RunExport(int formId, ExportSettings settings, TalraVan.Utils.IThrottle throttle)
        {
            lock (_lockObj)
            {
                // The check and the clearing of the flag happen inside one lock, so two concurrent
                // callers cannot both start a job.
                if (!_isReadyForAJob)
                {
                    Logger.Info($"ExportWorker:RunExport is not ready for a job. '{settings?.Name}'");
                    return;
                }

                _isReadyForAJob = false;

                try
                {
                    _formId = formId;
                    _workerLogger.SetFormInfo(formId, settings?.Name);
                    _settings = settings;
                    // A null ScheduledRealtime counts as not realtime. A null settings throws
                    // here, which the catch below handles by restoring the flag and rethrowing.
                    _isRealtime = settings.ScheduledRealtime == true;
                    _throttle = throttle;

                    // Each outcome of Run's inner try block later reports a matching finish call
                    // to the same throttle.
                    _throttle?.SyncStarted();

                    Logger.Info($"ExportWorker:RunExport starting worker. '{settings?.Name}'");

                    // Run is async void, so this thread runs it only up to its first incomplete
                    // await; the rest continues wherever the awaits resume, and only the flag
                    // reset in Run's finally marks the job as done.
                    _exportThread = new Thread(Run);
                    _exportThread.Start();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"ExportWorker:RunExport exception. '{settings?.Name}'");

                    // Without this reset, a failed start would leave the worker permanently busy.
                    _isReadyForAJob = true;

                    throw;
                }
            }
        }

        /// <summary>
        /// As an async void method its exceptions cannot reach a caller, so the whole body is
        /// wrapped in an outer try, catch and finally.
        /// </summary>
        private async void Run()
        {
            try
            {
                // Created outside the inner try, so a failure here reaches only the outer catch
                // and leaves the container's job entry untouched.
                var notifyer = new TaskNotificationProcessor(_api, _appSettings.SupportFormId, _formId, _settings);
                // Captures the logger's event count before this run logs anything; it is later
                // passed to GetEventList for the result notification.
                var eventId = _workerLogger.GetEventCount();
                var shouldRetry = false;
                // Stays null when the job fails before the provider is built, which is why the
                // notification below falls back to zero counts.
                ExportProvider exportProvider = null;

                var sync = new FormSync(_settings.SyncId, _formId, _settings.IntegrationType, _settings.Name,
                _settings.SyncManagers);

                try
                {
                    Log("");
                    Log(SyncText.ExportStarted);

                    // The form comes from the container, which is given the API forms call as a
                    // delegate. If no form is returned, the job aborts.
                    var formInformation = await _containerManager.Container.FindFormAsync(_formId, () => _api.GetFormsAsync());
                    if (formInformation == null)
                        throw new JobAbortException(SyncText.ImportFormAccessError, _formId);

                    // The order matters: validation rewrites LorlerexFieldId on spreadsheet maps
                    // before UpdateAutoTypes looks fields up by that id, and the provider receives
                    // the updated settings.
                    ValidateExportSettings(_settings, formInformation.Fields);
                    UpdateAutoTypes(_settings, formInformation.Fields);

                    exportProvider = ExportProvider.Create(_formId, formInformation.Fields, _settings, _api, _containerManager, _workerLogger, _isRealtime);

                    Log(SyncText.StartDownloadingTasksFromLorlerex);
                    // The from and to texts become dates through TryGetDateFromRegex, and each is
                    // null when empty or unparseable. The last flag is true when finished tasks
                    // are excluded.
                    var taskList =
                        await _api.GetFilteredRegisterV4Async(_formId,
                            RegisterHelper.CreateFormFilter(_settings, formInformation.Fields),
                            TryGetDateFromRegex(_settings.FromDate),
                            TryGetDateFromRegex(_settings.ToDate), !_settings.IncludeFinishedTasks, _workerLogger);
                    // A null list counts as a transient failure, so the job is marked for retry
                    // rather than aborted.
                    if (taskList == null)
                        throw new JobRetryException(SyncText.ExportTaskFetchError);

                    // The enumerator is advanced once to detect an empty list, so the provider
                    // receives it already positioned on the first task.
                    var enumerator = taskList.GetEnumerator();
                    if (!enumerator.MoveNext())
                        throw new JobAbortNoTaskException(SyncText.ExportNoTasks);

                    await exportProvider.DoExportAsync(enumerator);

                    // The throttle hears success=true only if at least one task succeeded or
                    // failed, that is, if any task was actually processed.
                    if (exportProvider.Success > 0 || exportProvider.Errors > 0)
                    {
                        Log(SyncText.ExportFinished);
                        _throttle?.SyncFinishedWithSuccess(true);
                    }
                    else
                    {
                        _throttle?.SyncFinishedWithSuccess(false);
                    }

                    // Any failed task raises an alert; otherwise the sync's alert state is cleared
                    // through OnSyncSuccess.
                    if (exportProvider.Errors > 0)
                    {
                        await _alertSender.SendAlert(sync, $"{exportProvider.Errors} task(s) failed during export.");
                    }
                    else
                    {
                        _alertSender.OnSyncSuccess(_settings.SyncId);
                    }
                }
                catch (JobRetryException e)
                {
                    // Retry path: the reason and stack trace are logged, and shouldRetry lets the
                    // job bookkeeping below schedule another attempt.
                    await LogErrorAsync(SyncText.ExportRetry, e.Reason);
                    await LogErrorAsync(e.StackTrace);

                    _throttle?.SyncFinishedWithFailure();
                    shouldRetry = true;

                    await _alertSender.SendAlert(sync, e.Reason);
                }
                catch (JobAbortNoTaskException)
                {
                    // An empty register is not an error. No alert is sent, and the message is
                    // written only for non-realtime jobs.
                    _throttle?.SyncFinishedWithSuccess(false);

                    if (!_isRealtime)
                        Log(SyncText.ExportFinishedNoTasks);
                }
                catch (JobAbortException e)
                {
                    // Abort path: the error log is skipped in realtime mode, but the alert is sent
                    // either way.
                    _throttle?.SyncFinishedWithFailure();

                    if (!_isRealtime)
                        await LogErrorAsync(SyncText.ExportAborted, e.Reason);

                    await _alertSender.SendAlert(sync, e.Reason);
                }
                catch (Exception e)
                {
                    // Any other exception is logged with its stack trace, counted as a failure and
                    // alerted; it is not retried.
                    await LogErrorAsync(SyncText.ImportUnhandledException, e.Message, e.StackTrace);

                    _throttle?.SyncFinishedWithFailure();

                    await _alertSender.SendAlert(sync, e.Message);
                }


                // The notification runs only when a result user is configured. Its failures are
                // logged and swallowed so the job bookkeeping below still runs.
                if (_settings.ResultUser != null)
                {
                    try
                    {
                        await notifyer.NotifyExportResultByTaskAsync(_workerLogger.GetEventList(eventId), exportProvider?.Success ?? 0,
                            exportProvider?.Errors ?? 0);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"ExportWorker:Run result notification exception. '{_settings?.Name}'");
                    }
                }

                // The job is not passed in; it is found as the first export job marked InProgress
                // in the container.
                var currnetJob = _containerManager.Container.ImportExportInfo.ExportJobs.FirstOrDefault(x => x.InProgress);
                if (currnetJob != null)
                {
                    currnetJob.InProgress = false;
                    // Example: a retry with RetryCount 2 sets the next attempt to now plus 300
                    // seconds (five minutes) and keeps the job open. With RetryCount 0, or on any
                    // non-retry outcome, the job is completed. RetryCount is not changed here.
                    if (shouldRetry && currnetJob.RetryCount > 0)
                    {
                        currnetJob.NextRetryTime = DateTime.UtcNow.AddSeconds(300);
                        currnetJob.Completed = false;
                    }
                    else
                        currnetJob.Completed = true;
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner try, such as building the notifier or the
                // FormSync, and only logs them.
                Logger.Error(ex, $"ExportWorker:Run exception. '{_settings?.Name}'");
            }
            finally
            {
                lock (_lockObj)
                {
                    // Runs on every path, so the worker always becomes available again after Run
                    // ends.
                    _isReadyForAJob = true;
                }
            }
        }

        /// <summary>
        /// Replaces each Auto column type with the type derived from the form field whose LocalId
        /// matches the map. First throws if no field matches.
        /// </summary>
        public static void UpdateAutoTypes(ExportSettings settings, List<FieldMetaData> form)
        {
            foreach (var rule in settings.Rules)
            {
                foreach (var map in rule.Map)
                {
                    if (map.Type == ColumnType.Auto)
                        map.Type = form.First(x => x.LocalId == map.LorlerexFieldId).FieldType.ToColumnType();
                }
            }
        }

        /// <summary>
        /// Example: "{Today}[-3]" fails DateTime.TryParse, matches the pattern with group "[-3]",
        /// which is trimmed to "-3", giving today's local date minus three days. "{Today}[]" gives
        /// today. Text that DateTime.TryParse accepts under the current culture is returned
        /// unchanged, and anything else gives null.
        /// </summary>
        public static DateTime? TryGetDateFromRegex(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            if (DateTime.TryParse(text, out var date))
                return date;

            // The pattern can match anywhere in the text, and the bracketed part may hold an
            // optional minus sign and any number of digits.
            var regex = new Regex(@"{Today}(\[-?\d*\])");
            var match = regex.Match(text);

            if (match.Success)
            {
                // Local date at midnight, not UTC.
                date = DateTime.Now.Date;
                if (match.Groups.Count < 1)
                    return date;

                // Drops the closing bracket and then the opening one; an empty number fails to
                // parse and leaves the date at today.
                if (int.TryParse(match.Groups[1].Value.Remove(match.Groups[1].Value.Length - 1).Substring(1), out var numDays))
                    return date.AddDays(numDays);

                return date;
            }

            return null;
        }

        /// <summary>
        /// Проверяет корректность настроек
        /// </summary>
        public static void ValidateExportSettings(ExportSettings settings, List<FieldMetaData> form)
        {
            // Only rules of type ExportRule are checked. A missing field or an ambiguous field
            // name aborts the job through GetFieldIdWithValidation.
            foreach (var rule in settings.Rules.OfType<ExportRule>())
            {
                ValidateCondition(rule.Condition, form);

                // The stored id is negative for names ending in [RowIndex].
                foreach (var map in rule.Map.Where(map => map.Type == ColumnType.Spreadsheet))
                    map.LorlerexFieldId = GetFieldIdWithValidation(map.LorlerexColumnName, map.LorlerexFieldId, form);
            }
        }

        private static void ValidateCondition(ExportRuleCondition condition, List<FieldMetaData> form)
        {
            // Condition types not listed here, including null, pass without any check.
            switch (condition)
            {
                // A header condition only has to name a single existing field; its id is not
                // stored.
                case ExportHeaderCondition header:
                    if (!string.IsNullOrWhiteSpace(header.HeaderName))
                        GetFieldIdWithValidation(header.HeaderName, null, form);
                    break;
                // A form value condition gets its resolved field id written back.
                case ExportFormValueConition pyCondition:
                    if (!string.IsNullOrWhiteSpace(pyCondition.LorlerexFieldName))
                        pyCondition.LorlerexFieldId = GetFieldIdWithValidation(pyCondition.LorlerexFieldName, pyCondition.LorlerexFieldId, form);
                    break;
                // Compound conditions are validated by recursing into both branches.
                case ExportConditionAnd and:
                    {
                        ValidateCondition(and.ConditionOne, form);
                        ValidateCondition(and.ConditionTwo, form);
                        break;
                    }
                // Same recursion as the And case.
                case ExportConditionOr or:
                    ValidateCondition(or.ConditionOne, form);
                    ValidateCondition(or.ConditionTwo, form);
                    break;
            }
        }

        /// <summary>
        /// Example: "Amount[RowIndex]" is looked up as "Amount"; if exactly one field has that name
        /// (and the given id, when one is given) with LocalId 12, the result is -12. No match
        /// aborts with a not-found error, and several matches abort with the count.
        /// </summary>
        private static int GetFieldIdWithValidation(string name, int? fieldId, List<FieldMetaData> form)
        {
            //if it is [RowIndex] field for spreadsheets new line export, remove [RowIndex] part for searching the field
            var searchName = name.EndsWith("[RowIndex]") ? name.Remove(name.IndexOf("[RowIndex]")) : name;
            //find all fields in form with name
            var forms = form.Where(x => x.Name == searchName && (!fieldId.HasValue || fieldId == x.LocalId)).ToList();
            // Zero or several matches abort the job; only a single match yields an id.
            switch (forms.Count)
            {
                case 0:
                    throw new JobAbortException(SyncText.ImportSettingsFieldNotFound, name);
                case > 1:
                    throw new JobAbortException(SyncText.ImportSettingsMultipleFields, forms.Count, name);
                default:
                    //if searched by [RowIndex] then return negative id to indicate row id
                    return name.EndsWith("[RowIndex]") ? -forms.First().LocalId : forms.First().LocalId;
            }
        }

        /// <summary>
        /// Progress messages are suppressed for realtime jobs, while error logging below is not.
        /// </summary>
        public void Log(string message)
        {
            if (!_isRealtime)
                _workerLogger.Log(message);
        }

        /// <summary>
        /// Errors are logged whatever the realtime setting.
        /// </summary>
        public Task LogErrorAsync(string message)
        {
            return _workerLogger.LogErrorAsync(message);
        }

        /// <summary>
        /// Format overload, passed straight to the worker logger.
        /// </summary>
        public Task LogErrorAsync(string format, params object[] obj)
        {
            return _workerLogger.LogErrorAsync(format, obj);
        }
    }
}
