/*
 * Builds the set of timed background managers for synchronization and switches all of them on or
 * off together. The managers share the same API communicator and sync container. One LocalState
 * instance is passed to both the import and export data managers.
 */
using TalraVan.Logging;
using ZenleMex.AppSettings;
using ZenleMex.Storage;
using ZenleMex.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using ZenleMex.Storage.LocalState;

namespace ZenleMex
{
    internal class SynchronizationWorker : IDisposable
    {
        /// <summary>
        /// The container manager is itself a TimeManager and is the first one started and stopped.
        /// </summary>
        private readonly List<TimeManager> _managers;
        private bool _run;
        private bool _disposed;

        public SynchronizationWorker(SyncWcfService syncService, Api.ApiCommunicator api,
            SyncItemsContainerManager containerManager, Settings settings)
        {
            var local = new LocalState(Logger.LoggerInstance);
            _managers = new List<TimeManager>()
            {
                containerManager,
                new CatalogManager(syncService, api, containerManager),
                new BackUpManager(api, containerManager),
                new LogManager(api, containerManager.Container),
                new Sync.ImportScheduler(containerManager),
                new Sync.ImportDataManager(api, containerManager.Container, settings, local),
                new ExportDataManager(api, containerManager, settings, local),
                new UpdateManager(api, containerManager.Container),
                new ADImportManager(api, containerManager),
                new ADRoleImportManager(api, containerManager),
                new OneSHRMSynchronizationManager(api, containerManager.Container),
                new ConnectorsHangupManager()
            };
        }

        /// <summary>
        /// Stopping is not guarded by _run, so it calls Start(false) on every manager even if they
        /// were never started.
        /// </summary>
        public void Stop()
        {
            _run = false;
            _managers.ForEach((m) => m.Start(false));
        }

        /// <summary>
        /// A second Start while running, or any Start after Dispose, is ignored. Managers are
        /// started in list order.
        /// </summary>
        public void Start()
        {
            if (_run || _disposed)
                return;

            _run = true;
            _managers.ForEach((m) => m.Start(true));
            Logger.Info($"Started {_managers.Count} managers: {string.Join(", ", _managers.Select(m => m.GetType().Name))}.");
        }

        /// <summary>
        /// Stops all managers before the flag is set, so any later Start is refused. A repeated
        /// Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            Stop();

            _disposed = true;
        }
    }
}
