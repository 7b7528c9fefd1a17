/*
 * Runs one scheduled import job at a time on its own thread for the form and settings passed to
 * RunImport. RunImport checks and clears the ready flag under a lock, stores the job, form id,
 * settings, realtime flag and throttle, marks the job in progress and starts RunWorker, which
 * awaits Run and restores the flag afterward. Run finds the form, builds a provider through
 * ImportProviderFactory and runs the import, then waits ten seconds before reporting to the
 * throttle and the alert sender. It then writes a summary, has the provider send its result
 * notification, and finishes the job as complete or for retry. ProcessQBImportResult hands an
 * asynchronous result directly to the factory.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalraVan.Exceptions;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using ZenleMex.Api;
using ZenleMex.Api.Exceptions;
using ZenleMex.Sync;
using Logger = TalraVan.Logging.Logger;
using SyncText = TalraVan.Resources.SyncText;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Фасад запуска работы отдельной задачи синхронизации по расписанию
    /// </summary>
    public class ImportWorker
    {
        private readonly ApiCommunicator _api;
        private readonly SyncItemsContainerV2 _container;
        private readonly ZenleMex.AppSettings.Settings _appSettings;
        private readonly SyncAlertSender _alertSender;

        /// <summary>
        /// Ten seconds, waited only when DoImportAsync returns without throwing.
        /// </summary>
        private const int DelayAfterImportMs = 10000;

        private Thread _importThread;
        private readonly object _lockObj = new object();
        private int _formId;
        private ImportSettings _settings;
        private bool _isRealtime;
        /// <summary>
        /// True while idle; cleared by RunImport and restored in RunWorker's finally block or when
        /// starting fails.
        /// </summary>
        private bool _isReadyForAJob = true;
        private TalraVan.Utils.IThrottle _throttle;
        private TaskNotificationProcessor _notifyer;
        /// <summary>
        /// Finished in Run's finally block, or in RunWorker's catch block if that finally block
        /// throws.
        /// </summary>
        private ImportJob _currentJob;
        /// <summary>
        /// Replaced on every run; its LinesAborted count decides between an alert and
        /// OnSyncSuccess.
        /// </summary>
        private ExceptionProcessor _logger;

        public ImportWorker(ApiCommunicator api, SyncItemsContainerV2 container, ZenleMex.AppSettings.Settings appSettings, ZenleMex.Storage.LocalState.ILocalState localState)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _container = container ?? throw new ArgumentNullException(nameof(container));
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _alertSender = new SyncAlertSender(_api, localState, new SystemTime(), Logger.LoggerInstance);
        }

        /// <summary>
        /// The private setter also takes the lock, because RunWorker resets the flag from the
        /// worker thread.
        /// </summary>
        public bool IsReadyForAJob
        {
            get
            {
                lock (_lockObj)
                    return _isReadyForAJob;
            }
            private set
            {
                lock (_lockObj)
                    _isReadyForAJob = value;
            }
        }

        /// <summary>
        /// Returns false when busy and true once the thread is started. A null job throws before
        /// the lock is taken, and other start failures restore the flag and rethrow.
        /// </summary>
        public bool RunImport(ImportJob job, int formId, ImportSettings settings, TalraVan.Utils.IThrottle throttle)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));

            lock (_lockObj)
            {
                if (!_isReadyForAJob)
                {
                    Logger.Info($"ImportWorker:RunImport is not ready for a job. '{settings?.Name}'");
                    return false;
                }

                _isReadyForAJob = false;
                try
                {
                    _currentJob = job;
                    _formId = formId;
                    _settings = settings;
                    // A null ScheduledRealtime counts as not realtime.
                    _isRealtime = settings.ScheduledRealtime == true;
                    _throttle = throttle;

                    _throttle?.SyncStarted();

                    Logger.Info($"ImportWorker:RunImport: starting worker. '{settings?.Name}'");
                    _importThread = new Thread(RunWorker);

                    // Set before Start, so the job is already in progress when Run begins.
                    _currentJob.InProgress = true;
                    _importThread.Start();

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"ImportWorker:RunImport exception. '{settings?.Name}'");

                    _isReadyForAJob = true;

                    throw;
                }
            }
        }

        /// <summary>
        /// Run catches everything thrown in its try block, so exceptions reach this catch only from
        /// Run's own catch or finally blocks; the job is then finished for retry.
        /// </summary>
        private async void RunWorker()
        {
            try
            {
                Logger.Info($"ImportWorker:RunWorker started. '{_settings?.Name}'");

                await Run();

                Logger.Info($"ImportWorker:RunWorker finished. '{_settings?.Name}'");
            }
            catch (Exception e)
            {
                Logger.Error(e, $"ImportWorker:RunWorker exception. '{_settings?.Name}'");

                _currentJob?.FinishWithRetry();
            }
            finally
            {
                // Restores availability whether Run succeeded or threw.
                IsReadyForAJob = true;
            }
        }

        private async Task Run()
        {
            var shouldRetry = false;
            IImportProvider importProvider = null;

            try
            {
                //adding some related information for easier exception investigations
                var formName = _container.Forms.FirstOrDefault(x => x.Id == _formId)?.Name;
                // The form name is taken from the container's cached form list and is null if the
                // form is not listed there.
                _notifyer = new TaskNotificationProcessor(_api, _appSettings.SupportFormId, _formId, formName, _settings);
                var workerLogger = new WorkerLogger();
                workerLogger.SetFormInfo(_formId, _settings.Name);
                // Retry, abort and unknown errors are routed through this processor, which logs
                // them and keeps the aborted-line count used below.
                _logger = new ExceptionProcessor(_settings, _notifyer, workerLogger);
                var sync = new FormSync(_settings.SyncId, _formId, _settings.IntegrationType, _settings.Name,
                _settings.SyncManagers);

                try
                {
                    // Writes the settings id and name, followed by a line of 80 dashes.
                    _logger.Log($"{SyncText.ImportStarted} {_settings?.Id} {_settings?.Name}{Environment.NewLine}{new string('-', 80)}");

                    // If the form is not found, the job aborts with the form id.
                    var formInformation = await _container.FindFormAsync(_formId, () => _api.GetFormsAsync());
                    if (formInformation == null)
                        throw new JobAbortException(SyncText.ImportFormAccessError, _formId);

                    importProvider = ImportProviderFactory.CreateImportProvider(
                        _formId, formInformation.Fields, _settings, _api,
                        _container, _notifyer, _logger, _isRealtime);

                    // Вызываем обмен данными
                    await importProvider.DoImportAsync();
                    var reported = importProvider as IReportingImportProvider;
                    // Providers that implement IReportingImportProvider report success=true only
                    // if at least one line was read, so an import that read no lines reports
                    // false. Other providers always report true.
                    _throttle?.SyncFinishedWithSuccess(reported != null ? reported.LineWasReadCount > 0 : true);
                    
                    _logger.Log(SyncText.ImportWaitingForLorlerex);
                    await Task.Delay(DelayAfterImportMs); // Делаем задержку, чтобы Пайрус успевал сохранять присоединения файлов
                    _logger.Log(SyncText.ImportFinished);

                    // Send alert after successful import if there were issues
                    if (_logger.LinesAborted > 0)
                    {
                        // Lines aborted inside an otherwise finished import still raise an alert.
                        await _alertSender.SendAlert(sync, $"{_logger.LinesAborted} line(s) aborted during import.");
                    }
                    else
                    {
                        _alertSender.OnSyncSuccess(_settings.SyncId);
                    }
                }
                catch (JobRetryException e)
                {
                    // Retry path: shouldRetry asks the finally block to finish the job for retry.
                    _throttle?.SyncFinishedWithFailure();
                    await _logger.JobRetryAsync(e);
                    shouldRetry = true;

                    await _alertSender.SendAlert(sync, e.Reason);
                }
                catch (JobAbortNoSourceFileException)
                {
                    // No source file is not an error: no alert is sent and the job completes.
                    _throttle?.SyncFinishedWithSuccess(false);
                    _logger.Log(SyncText.ImportFinishedNoFiles);
                }
                catch (JobAbortException e)
                {
                    // Abort path: logged and alerted, and the job completes without retry.
                    _throttle?.SyncFinishedWithFailure();
                    await _logger.JobAbortedAsync(e);

                    await _alertSender.SendAlert(sync, e.Reason);
                }
                catch (TokenRequiredException e)
                {
                    // A missing token is wrapped as a JobRetryException, so it is logged and
                    // retried like one.
                    _throttle?.SyncFinishedWithFailure();
                    await _logger.JobRetryAsync(new JobRetryException(e.Message, e));
                    shouldRetry = true;
                    await _alertSender.SendAlert(sync, e.Message);
                }
                catch (Exception e)
                {
                    // Any other exception is logged, alerted and completes the job without retry.
                    _throttle?.SyncFinishedWithFailure();
                    await _logger.UnknownExceptionAsync(e);

                    await _alertSender.SendAlert(sync, e.Message);
                }

                // Runs after every inner outcome. The provider notification is skipped when the
                // failure came before the provider was created.
                _logger.LogSummary();
                if (importProvider != null)
                    await importProvider.NotifyImportResultAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Import worker exception");
            }
            finally
            {
                // A retry is turned into completion once the provider reports modified tasks.
                // Example: a JobRetryException after some tasks were changed gives
                // FinishWithComplete, while the same exception with no provider gives
                // FinishWithRetry.
                if (shouldRetry && !(importProvider?.HasModifiedTasks ?? false))
                    _currentJob?.FinishWithRetry();
                else
                    _currentJob?.FinishWithComplete();

                // Disposed after the job's final state is set.
                importProvider?.Dispose();
            }
        }

        /// <summary>
        /// Дадим возможность обработать результат асинхронного задания,
        /// возможно оно выполняется еще с момента запуска сервиса
        /// </summary>
        /// <param name="api"></param>
        /// <param name="container"></param>
        public static void ProcessQBImportResult(IntegrationType integrationType, ApiCommunicator api, SyncItemsContainerV2 container,
            object importResult, int logFormHash)
        {
            // Forwards the result unchanged, together with the integration type and log form hash.
            ImportProviderFactory.ProcessAsyncResult(integrationType, api, container, importResult, logFormHash);
        }
    }
}
