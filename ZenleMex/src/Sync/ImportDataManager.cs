using System;
using System.Linq;
using System.Threading.Tasks;
using Serilog.Context;
using TalraVan.Models;
using TalraVan.Models.Import;
using ZenleMex.ImportExport;

namespace ZenleMex.Sync
{
    /// <summary>
    /// Runs queued ImportJobs one at a time through ImportWorker: new jobs first, then jobs whose
    /// retry time has come.
    /// </summary>
    class ImportDataManager : TimeManager
    {
        private readonly SyncItemsContainerV2 _container;
        private readonly ImportWorker _worker;

        public ImportDataManager(Api.ApiCommunicator api, SyncItemsContainerV2 container,
            AppSettings.Settings settings, Storage.LocalState.ILocalState localState)
            : base(1000)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
            _worker = new ImportWorker(api ?? throw new ArgumentNullException(nameof(api)), _container, settings, localState);
        }

        protected override Task<int?> DoWorkAsync()
        {
            // Only one import runs at a time; the manager waits while the worker is busy.
            if (!_worker.IsReadyForAJob)
                return Task.FromResult<int?>(null);

            var job = NextJob(_container.ImportExportInfo, DateTime.UtcNow);
            if (job != null)
                ProcessJob(job);

            return Task.FromResult<int?>(null);
        }

        /// <summary>
        /// A job due for a retry uses up one retry; once none remain it is not picked here.
        /// </summary>
        internal static ImportJob NextJob(ImportExportInfo info, DateTime utcNow)
        {
            var jobs = info.ImportJobs.ToList();
            return jobs.FirstOrDefault(x => x.IsReadyToStart())
                ?? jobs.FirstOrDefault(x => x.IsReadyToRetry(utcNow) && x.TryStartForRetry());
        }

        private void ProcessJob(ImportJob job)
        {
            using (LogContext.PushProperty("CorrelationId", job.Settings.Id))
            {
                // The worker gets a clone, so its changes do not touch the stored job settings.
                var settingsClone = (ImportSettings)job.Settings.Clone();
                var throttle = _container.ImportExportInfo.GetThrottle(settingsClone);
                _worker.RunImport(job, job.FormId, settingsClone, throttle);
            }
        }
    }
}
