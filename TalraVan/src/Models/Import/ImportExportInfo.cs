/*
 * Keeps the in-memory lists of import and export jobs, plus one throttle per sync configuration.
 * Each job list has its own lock, and readers always get a copied snapshot, so callers can
 * enumerate it while other threads add jobs. Adding a job first drops the jobs already marked
 * completed, so the lists hold only pending or running work. Throttles are created on first
 * request and kept for the lifetime of the instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using TalraVan.Utils;

namespace TalraVan.Models.Import
{
    [DataContract]
    public class ImportExportInfo
    {
        private readonly object _importJobLock = new object();
        private readonly object _exportJobLock = new object();

        private readonly List<ImportJob> _importJobs;
        private readonly List<ExportJob> _exportJobs;
        private readonly ConcurrentDictionary<SyncId, IThrottle> _throttles;

        public ImportExportInfo()
        {
            _importJobs = new List<ImportJob>();
            _exportJobs = new List<ExportJob>();
            _throttles = new ConcurrentDictionary<SyncId, IThrottle>();
        }

        /// <summary>
        /// Copies only the job lists, through the snapshot properties, and starts with an empty
        /// throttle table, so throttle state is not carried over.
        /// </summary>
        public ImportExportInfo(ImportExportInfo importExportInfo)
        {
            if (importExportInfo == null)
                throw new ArgumentNullException(nameof(importExportInfo));

            _importJobs = importExportInfo.ImportJobs.ToList();
            _exportJobs = importExportInfo.ExportJobs.ToList();
            _throttles = new ConcurrentDictionary<SyncId, IThrottle>();
        }

        public IEnumerable<ImportJob> ImportJobs
        {
            get
            {
                lock (_importJobLock)
                {
                    // Returns a copy made under the lock, so later adds and removals do not affect
                    // what the caller holds.
                    return _importJobs.ToList();
                }
            }
        }

        public IEnumerable<ExportJob> ExportJobs
        {
            get
            {
                lock (_exportJobLock)
                {
                    return _exportJobs.ToList();
                }
            }
        }

        public void AddImportJob(ImportJob job)
        {
            lock (_importJobLock)
            {
                // Walks backwards so that RemoveAt does not shift entries that have not been
                // checked yet.
                for (int i = _importJobs.Count - 1; i >= 0; i--)
                {
                    if (_importJobs[i].Completed)
                        _importJobs.RemoveAt(i);
                }

                _importJobs.Add(job);
            }
        }

        public void AddExportJob(ExportJob job)
        {
            lock (_exportJobLock)
            {
                for (int i = _exportJobs.Count - 1; i >= 0; i--)
                {
                    if (_exportJobs[i].Completed)
                        _exportJobs.RemoveAt(i);
                }

                _exportJobs.Add(job);
            }
        }

        public IThrottle GetThrottle(BaseSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            return GetThrottle(settings.SyncId);
        }

        /// <summary>
        /// A missing entry gets a new Throttle with a five-second TimeSpan, which is then stored
        /// and returned for later calls with the same SyncId.
        /// </summary>
        public IThrottle GetThrottle(SyncId settingsId)
        {
            if (_throttles.TryGetValue(settingsId, out IThrottle throttle))
                return throttle;

            return _throttles[settingsId] = new Throttle(TimeSpan.FromSeconds(5));
        }
    }
}
