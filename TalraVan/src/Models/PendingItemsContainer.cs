/*
 * Keeps string ids, each stamped with the UTC time it was added, and counts an id as pending only
 * while its stamp is younger than the timeout given at construction. Every member takes a lock on
 * one private object around the shared list.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace TalraVan.Models
{
    /// <summary>
    /// Класс для управлением уже обрабатываемыми задачами. Предназначен для исключения обработки одной и той же задачи более чем одним потоком. Пример использования: игнорирование обновлений задач, пришедших при обработке процесса
    /// </summary>
    public class PendingItemsContainer
    {
        readonly TimeSpan _pendingTimeout;
        readonly object _pendingItemsSync;
        readonly List<PendingItem> _pendingItems;

        public PendingItemsContainer(TimeSpan pendingTimeout)
        {
            _pendingTimeout = pendingTimeout;

            _pendingItemsSync = new object();
            _pendingItems = new List<PendingItem>();
        }

        /// <summary>
        /// Does not check for an existing id, so adding an id twice keeps two entries; a single
        /// Remove drops both.
        /// </summary>
        public void Add(string id)
        {
            lock (_pendingItemsSync)
            {
                _pendingItems.Add(new PendingItem(id, DateTime.UtcNow));
            }
        }

        public void Remove(string id)
        {
            lock (_pendingItemsSync)
            {
                _pendingItems.RemoveAll(m => m.Id == id);
            }
        }

        public void Clear()
        {
            lock (_pendingItemsSync)
            {
                _pendingItems.Clear();
            }
        }

        /// <summary>
        /// Expired entries are only ignored here, not dropped; they stay until Remove or Clear. The
        /// test is strict: with a 10-minute timeout, an id added at time t is pending at t+9 min
        /// and not at exactly t+10 min.
        /// </summary>
        public bool IsPending(string id)
        {
            var limitDate = DateTime.UtcNow.Add(-_pendingTimeout);
            lock (_pendingItemsSync)
            {
                return _pendingItems.Any(m => m.Id == id && m.StartTime > limitDate);
            }
        }

        private class PendingItem
        {
            public string Id { get; set; }

            public DateTime StartTime { get; set; }

            public PendingItem(string id, DateTime startTime)
            {
                Id = id;
                StartTime = startTime;
            }
        }
    }
}
