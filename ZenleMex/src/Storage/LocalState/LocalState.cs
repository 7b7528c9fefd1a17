/*
 * Stores which alert task belongs to each sync in a JSON file on disk. Each public method goes
 * through Read or Update, and both hold one semaphore, so within an instance a read never overlaps
 * a read-modify-write. Update loads the whole file, applies the change in memory, writes a
 * temporary file and then swaps it into place. A missing, null or unreadable file counts as an
 * empty state.
 */
using JsonSerializer = System.Text.Json.JsonSerializer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using JsonException = System.Text.Json.JsonException;
using JsonRoot = ZenleMex.Storage.LocalState.Json.Root;
using JsonSyncAlert = ZenleMex.Storage.LocalState.Json.SyncAlert;
using TalraVan.Logging;
using TalraVan.Models;

namespace ZenleMex.Storage.LocalState
{
    internal class LocalState : ILocalState
    {
        private readonly ILogger _logger;
        private readonly string _filePath;
        /// <summary>
        /// A count of 1 makes this a lock that can be held across awaits. It guards only this
        /// instance, not other processes using the same file.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _semaphore = new System.Threading.SemaphoreSlim(1, 1);

        public LocalState(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _filePath = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ?
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lorlerex", "TalroRio", "state.json") :
                "/var/lib/talrorio/state.json";
        }

        public Task SetSyncAlertTaskId(SyncId syncId, int taskId)
        {
            return Update(state =>
            {
	            // Either level may be null in a new or partial file, so both are created before
	            // the lookup.
	            state.Alerts = state.Alerts ?? new Json.Alerts();
	            state.Alerts.Syncs = state.Alerts.Syncs ?? new List<JsonSyncAlert>();

	            // An existing entry is updated in place instead of being duplicated, and if
	            // duplicates exist only the first match changes.
	            if (TryGetSyncAlert(state, syncId, out var sync))
	            {
		            sync.AlertTaskId = taskId;
	            }
	            else
	            {
		            state.Alerts.Syncs.Add(new JsonSyncAlert
		            {
			            SyncId = syncId.Value,
			            AlertTaskId = taskId
		            });
	            }
            });
        }

        public async Task<int?> FindSyncAlertTaskId(SyncId syncId)
        {
            var state = await Read().ConfigureAwait(false);
            TryGetSyncAlert(state, syncId, out var alert);
            // Returns null when no entry matches, including when the file does not exist.
            return alert?.AlertTaskId;
        }

        private bool TryGetSyncAlert(JsonRoot state, SyncId syncId, out JsonSyncAlert alert)
        {
			alert = state.Alerts?.Syncs?.FirstOrDefault(e => e.SyncId == syncId.Value);
			return alert != null;
		}

        private async Task<JsonRoot> Read()
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                return await ReadInternal().ConfigureAwait(false);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private async Task Update(Action<JsonRoot> update)
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                var root = await ReadInternal().ConfigureAwait(false);
                update(root);

	            // Writing state.json.tmp first means a failed serialization leaves the previous
	            // state.json untouched.
	            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
				var bufferFilePath = _filePath + ".tmp";
	            using (var fileStream = new FileStream(bufferFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
	            {
		            await JsonSerializer.SerializeAsync(fileStream, root).ConfigureAwait(false);
	            }

	            // File.Replace needs an existing destination, so the first write uses File.Move
	            // instead, and no backup is kept.
	            if (File.Exists(_filePath))
		            File.Replace(bufferFilePath, _filePath, null);
	            else
		            File.Move(bufferFilePath, _filePath);

			}
			finally
            {
                _semaphore.Release();
            }
        }

        private async Task<JsonRoot> ReadInternal()
        {
            if (!File.Exists(_filePath))
                return new JsonRoot();

            try
            {
                using (var fileStream = new FileStream(_filePath, FileMode.Open, FileAccess.Read))
	                return await JsonSerializer.DeserializeAsync<JsonRoot>(fileStream).ConfigureAwait(false) ?? new JsonRoot();
            }
            catch (Exception e) when (e is IOException || e is JsonException)
            {
				// Only IO and JSON errors are caught. Callers get an empty root and carry on, and
				// a later Update then writes a state built from that empty root.
				_logger.Error(e, "Failed to read local state.");
				return new JsonRoot();
            }
        }
    }
}
