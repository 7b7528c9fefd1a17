using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Utils;

namespace ZenleMex.Sync
{
    /// <summary>
    /// Every few seconds queues a scheduled ImportJob (or ExportJob) for each switched-on sync
    /// whose schedule is due; ImportDataManager and ExportDataManager then run the queued jobs.
    /// </summary>
    internal class ImportScheduler : TimeManager
    {
        /// <summary>
        /// A scheduled job that ends asking for a retry is run again up to this many times, 15
        /// minutes apart (ImportJob.FinishWithRetry).
        /// </summary>
        internal const int ScheduledJobRetryCount = 3;

        private readonly SyncItemsContainerManager _containerManager;

        /// <summary>
        /// DataSyncConfigs is parsed anew on every read, which would lose the NextRun that
        /// ShouldRun keeps; the parsed configs are kept here until their text changes.
        /// </summary>
        private readonly Dictionary<SyncId, SyncConfig> _configs = new Dictionary<SyncId, SyncConfig>();

        public ImportScheduler(SyncItemsContainerManager containerManager)
            : base(Util.SchedulerPeriodInSeconds * 1000)
        {
            _containerManager = containerManager;
        }

        protected override Task<int?> DoWorkAsync()
        {
            var container = _containerManager?.Container;
            if (container?.User != null)
                QueueDueJobs(container, DateTime.Now);
            return Task.FromResult<int?>(null);
        }

        /// <summary>
        /// Returns how many jobs were queued. Switched-off syncs are skipped; a realtime sync is
        /// also skipped while its throttle holds it back.
        /// </summary>
        internal int QueueDueJobs(SyncItemsContainerV2 container, DateTime now)
        {
            var current = container.DataSyncConfigs.ToList();
            foreach (var gone in _configs.Keys.Except(current.Select(c => c.SyncId)).ToList())
                _configs.Remove(gone);

            var queued = 0;
            foreach (var fresh in current)
            {
                if (!_configs.TryGetValue(fresh.SyncId, out var config) || config.Config != fresh.Config)
                    _configs[fresh.SyncId] = config = fresh;
                if (!fresh.IsSyncEnabled)
                    continue;

                var settings = config.GetSettings();
                JsonBaseSettings schedule = (JsonBaseSettings)settings?.ImportSettings ?? settings?.ExportSettings;
                if (schedule == null || !schedule.ShouldRun(now))
                    continue;
                if (schedule.ScheduledRealtime == true && !container.ImportExportInfo.GetThrottle(config.SyncId).ShouldSync)
                    continue;

                var started = settings.ImportSettings != null
                    ? container.StartImport(new ImportJob { FormId = config.FormId, Settings = settings.GetImportSettings(), IsScheduled = true, RetryCount = ScheduledJobRetryCount })
                    : container.StartExport(new ExportJob { FormId = config.FormId, Settings = settings.GetExportSettings(), RetryCount = ScheduledJobRetryCount });
                if (started)
                    queued++;
            }
            return queued;
        }
    }
}
