using System;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Logging;
using TalraVan.Models;
using ZenleMex.Api;

namespace ZenleMex.Sync
{
    /// <summary>
    /// Every ten minutes sends the service's event-log entries written since the last sent batch
    /// to the cloud log (writelog), at most MaxLines per batch; nothing is sent while no user is
    /// logged in or nothing new was written.
    /// </summary>
    internal class LogManager : TimeManager
    {
        private const int Interval = 10 * 60 * 1000;
        internal const int MaxLines = 500;

        private readonly ApiCommunicator _api;
        private readonly SyncItemsContainerV2 _container;
        private DateTime _sentUntil = DateTime.Now;

        public LogManager(ApiCommunicator api, SyncItemsContainerV2 container)
            : base(Interval)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        protected override async Task<int?> DoWorkAsync()
        {
            if (_container.User == null)
                return null;

            var until = DateTime.Now;
            var lines = Logger.GetRecentLogs(_sentUntil).Take(MaxLines).ToArray();
            if (lines.Length > 0)
                await _api.WriteLogAsync(lines);
            // Moved on only after a successful send, so a failed batch is sent again next time.
            _sentUntil = until;
            return null;
        }
    }
}
