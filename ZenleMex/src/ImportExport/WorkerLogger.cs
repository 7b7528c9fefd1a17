/*
 * Records sync messages for one form and configuration: each info or error message goes both to
 * the static Logger, tagged by GetEventId, and into an in-memory SyncEvents store that callers
 * read back through GetEventCount and GetEventList. SetFormInfo should run before logging, or
 * events carry form 0 and a null import name. Debug messages are discarded.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalraVan.Logging;
using TalraVan.Models.Import;
using ZenleMex.Helpers;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Реализация <see cref="IWorkerLogger"/>
    /// </summary>
    public class WorkerLogger : IWorkerLogger
    {
        private readonly SyncEvents _info = new SyncEvents();
        private int _formId;
        private string _configurationName;

        /// <summary>
        /// Later calls overwrite both values, so events logged afterwards get the new name and tag.
        /// </summary>
        public void SetFormInfo(int formId, string configurationName)
        {
            _formId = formId;
            _configurationName = configurationName;
        }

        public void Log(string message) => AddInfoEvent(message);

        public void Log(string format, params object[] obj) => Log(string.Format(format, obj));

        public void LogDebug(string message) { }

        public Task LogErrorAsync(Exception exception)
        {
            if (exception == null)
                throw new ArgumentNullException(nameof(exception));

            return LogErrorAsync(exception.GetFullDescription());
        }

        public Task LogErrorAsync(string message)
        {
            AddErrorEvent(message);
            return Task.CompletedTask;
        }

        public Task LogErrorAsync(string message, Exception exception)
        {
            if (exception == null)
                throw new ArgumentNullException(nameof(exception));

            // The message comes first, then the exception text on a new line.
            return LogErrorAsync(message + Environment.NewLine + exception.GetFullDescription());
        }

        public Task LogErrorAsync(string format, params object[] obj)
        {
            return LogErrorAsync(string.Format(format, obj));
        }

        public int GetEventCount() => _info.GetEventCount();

        public List<SyncEvent> GetEventList(int fromId) => _info.GetEventList(fromId);

        private void AddInfoEvent(string message)
        {
            Logger.Info(message, GetEventId());
            AddEvent(message, ImportEventType.Info);
        }

        private void AddErrorEvent(string message)
        {
            Logger.Error(message, GetEventId());
            AddEvent(message, ImportEventType.Error);
        }

        /// <summary>
        /// A null configuration name is treated as empty so no exception occurs; every event for
        /// one form and configuration gets the same value.
        /// </summary>
        private int GetEventId() => _formId ^ (_configurationName ?? "").GetHashCode();

        private void AddEvent(string message, ImportEventType type)
        {
            // The timestamp is local time, taken when the event is added.
            var newEvent = new SyncEvent
            {
                Type = type,
                ImportName = _configurationName,
                DateTime = DateTime.Now,
                Message = message,
            };

            _info.AddEvent(newEvent);
        }
    }
}
