/*
 * Starts queued export jobs from the shared ImportExportInfo, at most one per tick and only when
 * the ExportWorker reports it is ready. Fresh jobs come before retries, and a retry job is picked
 * once its NextRetryTime has passed. Starting a job runs the worker on a clone of the job's
 * settings, with a throttle from ImportExportInfo, and marks the job in progress.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Models.Import;
using ZenleMex.ImportExport;
using Serilog.Context;
using TalraVan.Models;

namespace ZenleMex.Sync
{
    class ExportDataManager : TimeManager
    {
        private readonly Api.ApiCommunicator _api;
        private readonly SyncItemsContainerManager _containerManager;
        private readonly ExportWorker _worker;

        public ExportDataManager(Api.ApiCommunicator api, SyncItemsContainerManager containerManager,
            AppSettings.Settings settings, Storage.LocalState.ILocalState localState)
            : base(1000)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _containerManager = containerManager ?? throw new ArgumentNullException(nameof(containerManager));
            _worker = new ExportWorker(_api, _containerManager, settings, localState);
        }

        protected override Task<int?> DoWorkAsync()
        {
            var importExportInfo = _containerManager.Container.ImportExportInfo;

            // A busy worker means no job is chosen this tick.
            if (!_worker.IsReadyForAJob)
                return Task.FromResult<int?>(null);

            var job = importExportInfo.ExportJobs.FirstOrDefault(x => !x.InProgress && !x.Completed && !x.ShouldRetry);
            if (job != null)
            {
                ProcessJob(job);
                return Task.FromResult<int?>(null);
            }

            job = importExportInfo.ExportJobs.FirstOrDefault(x =>
                !x.InProgress && !x.Completed && x.ShouldRetry && DateTime.UtcNow > x.NextRetryTime.Value);
            if (job != null)
            {
                // Each retry uses one from RetryCount before running; at zero, NextRetryTime is
                // cleared instead of starting the job.
                if (job.RetryCount > 0)
                {
                    job.RetryCount -= 1;
                    ProcessJob(job);
                }
                else
                {
                    job.NextRetryTime = null;
                }
            }

            return Task.FromResult<int?>(null);
        }

        private void ProcessJob(ExportJob job)
        {
            // The settings Id becomes the correlation id, so the run's log lines can be tied to
            // this job.
            using (LogContext.PushProperty("CorrelationId", job.Settings.Id))
            {
                var settingsClone = (ExportSettings)job.Settings.Clone();

                var throttle = _containerManager.Container.ImportExportInfo.GetThrottle(settingsClone);

                _worker.RunExport(job.FormId, settingsClone, throttle);
                // Set after RunExport returns, which keeps both queries above from choosing this
                // job again.
                job.InProgress = true;
            }
        }
    }
}
