/*
 * Tracks (form id, task id) pairs being worked on, under one lock, so a caller can claim a task
 * only if nobody else holds it. An entry stays pending until PendingTimeout has passed since its
 * start. Once removed, it stays pending for a fixed five minutes more and is then purged. Purging
 * happens only inside AddIfNotPending and the Remove overloads, so IsPending never changes the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraVan.Models
{
    public class PendingTaskContainer
    {
        /// <summary>
        /// Shared by all instances, unlike PendingTimeout, which each container sets in its
        /// constructor.
        /// </summary>
        private static TimeSpan RemoveTimeout = TimeSpan.FromMinutes(5);
        private readonly object _pendingTasksSync;
        private readonly List<PendingTask> _pendingTasks;

        public TimeSpan PendingTimeout { get; private set; }

        public PendingTaskContainer(TimeSpan pendingTimeout)
        {
            PendingTimeout = pendingTimeout;
            _pendingTasksSync = new object();
            _pendingTasks = new List<PendingTask>();
        }

        /// <summary>
        /// The check and the insert happen under one lock, so of two concurrent callers for the
        /// same pair only one gets true.
        /// </summary>
        public bool AddIfNotPending(int formId, int taskId)
        {
            lock (_pendingTasksSync)
            {
                if (IsPendingInternal(formId, taskId))
                    return false;

                // Очищаем здесь, чтобы уменьшить количество элементов в контейнере.
                ClearFinishedTasksInternal();
                _pendingTasks.Add(new PendingTask(formId, taskId, DateTime.UtcNow));
                return true;
            }
        }

        /// <summary>
        /// Marks the entry instead of deleting it, so the pair stays pending for RemoveTimeout
        /// after this call. Example: a task added at t with a 30-minute PendingTimeout and removed
        /// at t+2 min is pending through t+7 min and is purged by the next Add or Remove after
        /// that. Calling Remove again restarts the five minutes.
        /// </summary>
        public void Remove(int formId, int taskId)
        {
            lock (_pendingTasksSync)
            {
                _pendingTasks
                    .Where(m => m.FormId == formId && m.TaskId == taskId)
                    .ToList()
                    .ForEach(m => m.RemoveTime = DateTime.UtcNow);

                ClearFinishedTasksInternal();
            }
        }

        /// <summary>
        /// Throws before taking the lock when taskIds is null, and an empty array only runs the
        /// purge. All marks share one purge at the end.
        /// </summary>
        public void Remove(int formId, int[] taskIds)
        {
            if (taskIds == null)
                throw new ArgumentNullException(nameof(taskIds));

            lock (_pendingTasksSync)
            {
                foreach (var taskId in taskIds)
                {
                    _pendingTasks
                        .Where(m => m.FormId == formId && m.TaskId == taskId)
                        .ToList()
                        .ForEach(m => m.RemoveTime = DateTime.UtcNow);
                }

                ClearFinishedTasksInternal();
            }
        }

        public bool IsPending(int formId, int taskId)
        {
            lock (_pendingTasksSync)
            {
                return IsPendingInternal(formId, taskId);
            }
        }

        /// <summary>
        /// Once RemoveTime is set, StartTime no longer matters and only the removal window is
        /// checked. Both bounds are inclusive.
        /// </summary>
        private bool IsPendingInternal(int formId, int taskId)
        {
            var removeTimeLimit = DateTime.UtcNow.Add(-RemoveTimeout);
            var pendingTimeLimit = DateTime.UtcNow.Add(-PendingTimeout);
            return _pendingTasks.Any(m => m.FormId == formId && m.TaskId == taskId &&
                // Удалена вручную, но таймаут удаления ещё не истёк
                ((m.RemoveTime != null && removeTimeLimit <= m.RemoveTime.Value) ||
                // либо таймаут задачи не истёк и она не была удалена
                (m.RemoveTime == null && pendingTimeLimit <= m.StartTime)));
        }

        /// <summary>
        /// Its conditions are the negation of IsPendingInternal's, so each entry is either still
        /// pending or dropped here.
        /// </summary>
        private void ClearFinishedTasksInternal()
        {
            var removeTimeLimit = DateTime.UtcNow.Add(-RemoveTimeout);
            var pendingTimeLimit = DateTime.UtcNow.Add(-PendingTimeout);
            _pendingTasks.RemoveAll(m => (m.RemoveTime != null && removeTimeLimit > m.RemoveTime.Value) ||
                // Таймаут обработки истёк - задача удалится, хотя у неё нет RemoveTime.
                (m.RemoveTime == null && pendingTimeLimit > m.StartTime));
        }

        private class PendingTask
        {
            public int FormId { get; set; }
            public int TaskId { get; set; }
            public DateTime StartTime { get; set; }
            /// <summary>
            /// Stays null until a Remove overload stamps it; after that only this value decides
            /// whether the entry is pending.
            /// </summary>
            public DateTime? RemoveTime { get; set; }

            public PendingTask(int formId, int taskId, DateTime startTime)
            {
                FormId = formId;
                TaskId = taskId;
                StartTime = startTime;
            }
        }        
    }
}
