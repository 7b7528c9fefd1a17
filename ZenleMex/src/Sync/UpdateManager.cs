/*
 * Runs recurring background work on a one-shot timer that each run re-arms, and uses it to check
 * for a newer installer every 30 minutes. TimeManager fires at once on Start(true), awaits
 * DoWorkAsync, then schedules the next run after the returned delay or the default. UpdateManager
 * compares the server's version with the running one and downloads the installer when the server
 * is newer. It skips the download if an MSI at the default update path is already at least that
 * version.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Deployment.WindowsInstaller;
using TalraVan.Logging;
using TalraVan.Utils;
using Serilog.Context;
using System.IO;
using ZenleMex.Api;

namespace ZenleMex.Sync
{
    public abstract class TimeManager
    {
        /// <summary>
        /// Created with infinite due time and period, so nothing runs until Start; after that, each
        /// run schedules the next one itself.
        /// </summary>
        private readonly Timer _timer;
        private readonly int _delta;
        private bool _started;
        protected int Delta => _delta;

        public void Start(bool start)
        {
            // Start(false) does not disarm the timer; the next callback sees the flag and returns
            // without re-arming.
            _started = start;
            if (_started)
                _timer.Change(0, Timeout.Infinite);
        }

        protected TimeManager(int delta)
        {
            _timer = new Timer(OnTimerAsync, null, Timeout.Infinite, Timeout.Infinite);
            _delta = delta;
        }

        private async void OnTimerAsync(object sender)
        {
            if (!_started)
                return;

            int? newDelta = null;
            try
            {
                newDelta = await DoWorkAsync();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            // A null result or a thrown error falls back to the default delta, so the loop
            // continues after failures.
            _timer.Change(newDelta ?? _delta, Timeout.Infinite);
        }

        protected abstract Task<int?> DoWorkAsync();
    }

    public class UpdateManager : TimeManager
    {
        private readonly ApiCommunicator _api;
        private readonly TalraVan.Models.SyncItemsContainerV2 _container;
        /// <summary>
        /// Thirty minutes in milliseconds.
        /// </summary>
        private const int UPDATE_INTERVAL = 30 * 60 * 1000;

        public UpdateManager(ApiCommunicator api, TalraVan.Models.SyncItemsContainerV2 container): base(UPDATE_INTERVAL)
        {
            _api = api;
            _container = container;
        }

        private async Task CheckUpdateAsync()
        {
            try
            {
                var siteVersion = await _api.GetVersionAsync();
                if (string.IsNullOrWhiteSpace(siteVersion?.Version))
                    return;

                // Stored before the comparison, so the container holds the server version even
                // when no update is needed.
                _container.LastVersion = siteVersion.Version;
                var siteVersionNum = new Version(siteVersion.Version);
                var currentVersionNum = new System.Version(Versions.CurrentVersion);
                var isSiteGreater = siteVersionNum.CompareTo(currentVersionNum) > 0;
                if (!isSiteGreater)
                    return;

                if (File.Exists(TalraVan.Utils.Util.DefaultUpdateFilePath))
                {
                    var fileMsiVersion = new Version(GetVersion(TalraVan.Utils.Util.DefaultUpdateFilePath));
                    // Example: a file at 2.1 with the site at 2.2 is deleted and downloaded again,
                    // while a file at 2.2 or newer ends the check.
                    var isFileOld = fileMsiVersion.CompareTo(siteVersionNum) < 0;
                    if (!isFileOld)
                        return;

                    File.Delete(TalraVan.Utils.Util.DefaultUpdateFilePath);
                }

                // Falls back to the installer URL from the endpoints when the version response has
                // no URL.
                await _api.GetUpdateAsync(siteVersion.Url ?? (await _api.GetEndpoints()).Base.InstallerUrl);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private static string GetVersion(string msi, string name = "ProductVersion")
        {
            using (var database = new Database(msi))
            {
                // The property name is substituted into this query by ExecuteScalar.
                string q = "SELECT `Value` FROM `Property` WHERE `Property` = '{0}'";
                return database.ExecuteScalar(q, name) as string;
            }
        }

        protected override async Task<int?> DoWorkAsync()
        {
            using (LogContext.PushProperty("CorrelationId", "_Update_"))
            {
                await CheckUpdateAsync();
            }
            // Null keeps the 30-minute interval.
            return null;
        }
    }
}
