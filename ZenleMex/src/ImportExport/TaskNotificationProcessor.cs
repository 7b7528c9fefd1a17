/*
 * Buffers import messages for one primary key at a time and turns each batch into a task assigned
 * to the import coordinator. That task can be a subtask of the current parent task, and the import
 * config and log files are attached to it. The class also posts import or export result tasks with
 * uploaded event logs, and sends log files to a support form. NotifyCoordinatorAsync,
 * SetCurrentAsync and NotifyCoordinatorFlushAsync share _lastPk, _currentTaskId and _messages. A
 * pending batch is emitted only when the key or task changes or on an explicit flush, so callers
 * must flush at the end to send the last batch. API failures inside the reporting methods are
 * caught and logged, not thrown.
 */
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Api.Builders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Logging;

namespace ZenleMex.ImportExport
{
    public class TaskNotificationProcessor
    {
        public TaskNotificationProcessor(IApiCommunicator api, int? supportFormId)
        {
            _api = api;
            _supportFormId = supportFormId;
        }
        /// <summary>
        /// Import mode: _importSettings is set, so coordinator notifications and import result
        /// reports become active, while _exportSettings stays null.
        /// </summary>
        public TaskNotificationProcessor(IApiCommunicator api, int? supportFormId, int formId, string formName, ImportSettings importSettings) : this(api, supportFormId)
        {
            _formId = formId;
            _formName = formName;
            _importSettings = importSettings;
        }
        /// <summary>
        /// Export mode: _importSettings stays null, so the coordinator methods return early and
        /// only the export result report can run.
        /// </summary>
        public TaskNotificationProcessor(IApiCommunicator api, int? supportFormId, int formId, ExportSettings exportSettings) : this(api, supportFormId)
        {
            _formId = formId;
            _exportSettings = exportSettings;
        }

        readonly IApiCommunicator _api;
        readonly int? _supportFormId;
        /// <summary>
        /// Primary key of the batch now held in _messages; it is reset to null by each flush.
        /// </summary>
        string _lastPk;
        readonly List<string> _messages = new List<string>();
        readonly ExportSettings _exportSettings;
        readonly ImportSettings _importSettings;
        /// <summary>
        /// Parent task for the next coordinator task; a flush clears it, and SetCurrentAsync or
        /// NotifyCoordinatorAsync then sets or restores it.
        /// </summary>
        int? _currentTaskId;
        int? _formId;
        string _formName;

        /// <summary>
        /// A change of task id, including to or from null, first flushes pending messages so they
        /// go out under the old parent; the same id changes nothing.
        /// </summary>
        public async Task SetCurrentAsync(TaskWithNotes task)
        {
            if (_currentTaskId != task?.Id)
                await NotifyCoordinatorFlushAsync();
            _currentTaskId = task?.Id;
        }

        public async Task NotifyCoordinatorAsync(string pk, string message)
        {
            // Without import settings or a coordinator id, messages are dropped, so nothing ever
            // gets buffered.
            if (_importSettings == null) return;
            if (!_importSettings.CoordinatorId.HasValue) return;
            // A new key closes the previous batch. The flush clears _currentTaskId, so it is saved
            // and restored to keep the new batch under the same parent. Example: A and B for key
            // "1", then C for key "2", gives one task for "1" with "A\nB", and C is buffered under
            // "2".
            if (pk != _lastPk)
            {
                var currentTaskId = _currentTaskId;
                await NotifyCoordinatorFlushAsync();
                _currentTaskId = currentTaskId;
                _lastPk = pk;
            }
            _messages.Add(message);
        }

        /// <summary>
        /// Создать напоминание координатору по текущей пачке сообщений
        /// </summary>
        public async Task NotifyCoordinatorFlushAsync()
        {
            // An empty buffer returns at once and leaves _lastPk and _currentTaskId untouched.
            if (_messages == null || _messages.Count == 0)
                return;
            await CreateCoordinatorTaskAsync();
            // The reset must follow CreateCoordinatorTaskAsync, which reads _lastPk,
            // _currentTaskId and _messages. It also runs when task creation fails, because that
            // method catches its own errors.
            _lastPk = null;
            _currentTaskId = null;
            _messages.Clear();
        }

        private async Task CreateCoordinatorTaskAsync()
        {
            if (_importSettings == null) return;
            try
            {
                var url = await _api.GetEndpoints();
                // Only the first PkFields entry names the key. Example: PkFields ["Code"] and
                // _lastPk "42" give "Code=" followed by "42", with the messages joined by
                // newlines.
                var taskText = string.Format(
                    SyncText.ImportCoordinatorReport,
                    Versions.CurrentVersion,
                    _importSettings.Name,
                    url.Base.WebAppUrl,
                    _formId,
                    _formName,
                    _importSettings.PkFields?.Length > 0 ? _importSettings.PkFields[0] + "=" : "",
                    _lastPk,
                    string.Join("\n", _messages));
                // The task goes to the coordinator as a subtask of _currentTaskId, which may be
                // null, with the uploaded config and log attached.
                await BuildersExt.NewTask(taskText)
                    .AssignTo(_importSettings.CoordinatorId)
                    .SubTaskOf(_currentTaskId)
                    .AttachFiles(await UploadSettingsAsync(_importSettings))
                    .ProcessAsync(_api);
            }
            catch (Exception ex)
            {
                Log(SyncText.ImportUnableToCreateAutomaticReport + ex.Message);
            }
        }

        public async Task SendFilesToSupportAsync(int? userId, int? organizationId, string textLogZip, string[] osLogFiles = null)
        {
            // Without a support form id, nothing is uploaded and only a log line records why.
            if (!_supportFormId.HasValue)
            {
                Log(string.Format(SyncText.UnableToSendRequestedReport, "SupportFormId is not set in the service configuration."));
                return;
            }

            try
            {
                var uploadedTextLogs = new List<string>();
                if (textLogZip != null)
                {
                    Log("Uploading file: " + Path.GetFileName(textLogZip));
                    var result = await UploadAsync(textLogZip);
                    // Uploads that return null, such as a missing or invalid path, are skipped
                    // instead of being added as empty file entries.
                    if (result != null)
                        uploadedTextLogs.Add(result);
                }
                var uploadedOsLogs = new List<string>();
                // A null osLogFiles is treated as an empty list.
                foreach (var file in osLogFiles ?? new string[0])
                {
                    Log("Uploading file: " + Path.GetFileName(file));
                    var result = await UploadAsync(file);
                    if (result != null)
                        uploadedOsLogs.Add(result);
                }

                // Unlike the coordinator tasks, this one is created on the support form and sent
                // through ProcessV4Async.
                await BuildersExt.NewTask().WithForm(_supportFormId.Value, f => f
                    .AddNumberField("UserId", userId)
                    .AddNumberField("OrganizationId", organizationId)
                    .AddTextField("TalroRioVersion", Versions.CurrentVersion)
                    .AddFileField("TextLogs", uploadedTextLogs)
                    .AddFileField("OSLog", uploadedOsLogs)
                ).ProcessV4Async(_api);
                Log(SyncText.SuccessfullySentRequestedReport);
            }
            catch (Exception ex)
            {
                var errorMsg = string.Format(SyncText.UnableToSendRequestedReport, ex.UnwrapIfAggregate().Message);
                Log(errorMsg);
            }
        }

        async Task<string[]> UploadSettingsAsync(ImportSettings settings)
        {
            // Always returns two entries, config then log, and either can be null when its path is
            // blank or missing.
            var config = await UploadAsync(settings?.ConfigPath);
            var log = await UploadAsync(settings?.Path);
            return new[] { config, log };
        }

        Task<string> UploadAsync(string path)
        {
            try
            {
                // Returns a completed null result for a blank path, a path with no file, or a path
                // that throws on checking. Exceptions from the real upload are not caught here and
                // reach the caller's try block.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return Task.FromResult((string)null);
            }
            catch
            {
                //can't process path because it contains invalid chars
                return Task.FromResult((string)null);
            }

            return _api.UploadFileAsync(path);
        }


        /// <summary>
        /// Уведомление координатора о результате обработки файла
        /// </summary>
        public async Task NotifyImportResultByTaskAsync(List<SyncEvent> events, int lineSuccess, int lineError, int taskSuccess, int taskError)
        {
            // Runs only when a result user is configured.
            if (_importSettings?.ResultUser == null)
                return;

            // events must not be null, since it is read before the try block.
            var hasErrors = events.Any(x => x.Type == ImportEventType.Error);

            try
            {
                // The full log is named "<Name>_yyyyMMdd.log", with one "dd.MM.yyyy HH:mm:ss
                // message" line per event.
                var errorReportFileUrl = await _api.UploadTextAsFileAsync($"{_importSettings.Name}_{DateTime.Now.ToString("yyyyMMdd")}.log",
                    string.Join(Environment.NewLine, events.Select(x => $"{x.DateTime:dd.MM.yyyy HH:mm:ss} {x.Message}")));

                string errorFileUrl = null;
                // A second, errors-only file is uploaded only when at least one error event
                // exists.
                if (hasErrors)
                    errorFileUrl = await _api.UploadTextAsFileAsync($"{_importSettings.Name}_{DateTime.Now.ToString("yyyyMMdd")}.errors.log",
                        string.Join(Environment.NewLine, events.Where(x => x.Type == ImportEventType.Error).Select(x => $"{x.DateTime:dd.MM.yyyy HH:mm:ss} {x.Message}")));

                // The header gets a "⚡" mark when there are errors; its timestamp uses the 12-hour
                // hh format.
                var task = BuildersExt.NewTask(string.Format(SyncText.ImportResultHeader,
                        hasErrors ? "⚡" : "",
                        _importSettings.Name,
                        DateTime.Now.ToString("yyyy.MM.dd hh:mm:ss"),
                        lineSuccess,
                        lineError,
                        taskSuccess,
                        taskError))
                    .AttachFile(errorReportFileUrl);
                if (errorFileUrl != null)
                    task.AttachFile(errorFileUrl);

                await task.AssignTo(_importSettings?.ResultUser).ProcessAsync(_api);
            }
            catch (Exception ex)
            {
                Log(SyncText.ImportUnableToCreateAutomaticReport + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors the import report, but takes counts of successful rows and rows with errors, and
        /// uses the export settings and their result user.
        /// </summary>
        public async Task NotifyExportResultByTaskAsync(List<SyncEvent> events, int success, int withErrors)
        {
            if (_exportSettings?.ResultUser == null)
                return;

            var hasErrors = events.Any(x => x.Type == ImportEventType.Error);

            try
            {
                var errorReportFileUrl = await _api.UploadTextAsFileAsync($"{_exportSettings.Name}_{DateTime.Now.ToString("yyyyMMdd")}.log",
                    string.Join(Environment.NewLine, events.Select(x => $"{x.DateTime:dd.MM.yyyy HH:mm:ss} {x.Message}")));

                string errorFileUrl = null;
                if (hasErrors)
                    errorFileUrl = await _api.UploadTextAsFileAsync($"{_exportSettings.Name}_{DateTime.Now.ToString("yyyyMMdd")}.errors.log",
                        string.Join(Environment.NewLine, events.Where(x => x.Type == ImportEventType.Error).Select(x => $"{x.DateTime:dd.MM.yyyy HH:mm:ss} {x.Message}")));

                var task = BuildersExt.NewTask(string.Format(SyncText.ExportResultHeader,
                        hasErrors ? "⚡" : "",
                        _exportSettings.Name,
                        DateTime.Now.ToString("yyyy.MM.dd hh:mm:ss"),
                        success,
                        withErrors))
                    .AttachFile(errorReportFileUrl);
                if (errorFileUrl != null)
                    task.AttachFile(errorFileUrl);

                await task.AssignTo(_exportSettings?.ResultUser).ProcessAsync(_api);
            }
            catch (Exception ex)
            {
                Log(SyncText.ImportUnableToCreateAutomaticReport + ex.Message);
            }
        }

        /// <summary>
        /// Every message, failures included, is written at Info level.
        /// </summary>
        static void Log(string message) => Logger.Info(message);
    }
}
