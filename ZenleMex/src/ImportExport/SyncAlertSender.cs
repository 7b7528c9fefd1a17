/*
 * Reports sync errors as comments on one alert task per sync, reusing that task across reports.
 * SendAlert counts the error on the sync's in-memory throttle and stops if it says to wait.
 * Otherwise it looks up the stored task id in local state, reuses that task if it is still usable
 * or creates and stores a new one, and skips if the task was commented on recently. It then
 * comments with subscribers taken from the configured recipients, or else from the form's business
 * owners. OnSyncSuccess resets the throttle, and failures other than bad arguments or cancellation
 * are logged, not thrown.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorlerexApiClient;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using ZenleMex.Api;
using ZenleMex.Storage.LocalState;
using TaskHeader = LorlerexApiClient.TaskHeader;
using TaskWithComments = LorlerexApiClient.TaskWithComments;
using Person = LorlerexApiClient.Person;
using Task = System.Threading.Tasks.Task;

namespace ZenleMex.ImportExport
{
    public class SyncAlertSender
    {
        private readonly IApiCommunicator _api;
        private readonly ILocalState _localState;
        private readonly ITime _time;
        private readonly ILogger _logger;
        /// <summary>
        /// One throttle per sync id, created on the first alert for that sync and kept for the
        /// sender's lifetime.
        /// </summary>
        private readonly ConcurrentDictionary<SyncId, AlertThrottle> _syncThrottles = new ConcurrentDictionary<SyncId, AlertThrottle>();

        public SyncAlertSender(IApiCommunicator api, ILocalState localState, ITime time, ILogger logger)
        {
            _api = api ?? throw new System.ArgumentNullException(nameof(api));
            _localState = localState ?? throw new System.ArgumentNullException(nameof(localState));
            _time = time ?? throw new System.ArgumentNullException(nameof(time));
            _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
        }

        public async Task SendAlert(FormSync sync, string errorMessage)
        {
            if (sync == null)
                throw new System.ArgumentNullException(nameof(sync));

            if (string.IsNullOrEmpty(errorMessage))
                throw new System.ArgumentException($"'{nameof(errorMessage)}' cannot be null or empty.", nameof(errorMessage));

            try
            {
                // Unsupported integration types neither count errors nor alert.
                if (!SupportsAlerts(sync))
                    return;

                var throttle = _syncThrottles.GetOrAdd(sync.Id, _ => new AlertThrottle(_time));

                // The error is counted before the throttle check, so throttled errors still appear
                // in the next report's error count.
                throttle.RecordError();

                if (throttle.ShouldThrottle())
                    return;

                var existingTaskId = await _localState.FindSyncAlertTaskId(sync.Id).ConfigureAwait(false);
                // A stored id is reused only if that task still exists, is open and has room for
                // comments; otherwise task stays null and a new task is created.
                TaskWithComments task = existingTaskId.HasValue
                    ? await GetAlertTaskIfValid(existingTaskId.Value).ConfigureAwait(false)
                    : null;

                // A freshly created task has no comments, so the comment-based throttle only
                // applies to a reused task.
                if (task is null)
                {
                    task = await CreateAlertTask(sync.Name, sync.FormId).ConfigureAwait(false);
                    // Thrown into the catch below, so the failure is logged and no send is
                    // recorded.
                    if (task is null)
                        throw new System.Exception("Failed to create alert task.");

                    // Stored so later alerts comment on this task instead of creating another one.
                    await _localState.SetSyncAlertTaskId(sync.Id, task.Id).ConfigureAwait(false);
                }
                else if (IsThrottledByComments(task))
                    return;

                (var subscribers, bool subscribersAreExplicit) = await ResolveSubscribers(sync.FormId, sync.Managers).ConfigureAwait(false);
                // ErrorCount includes the current error, so a first report says 1, and a send
                // after three throttled errors says 4.
                await CommentOnAlertTask(task, errorMessage, throttle.ErrorCount, subscribers, subscribersAreExplicit).ConfigureAwait(false);

                // Recorded even when the comment was rejected by the server, because
                // CommentOnAlertTask swallows client exceptions.
                throttle.RecordAlertSend();
            }
            catch (System.Exception ex) when (ex is not System.OperationCanceledException)
            {
                // Any failure other than cancellation ends here without a recorded send, so the
                // throttle still measures from the previous send.
                _logger.Error(ex, $"Failed to send alert for sync '{sync.Name}' ({sync.Id}).");
            }
        }

        public void OnSyncSuccess(SyncId syncId)
        {
            // A sync that never alerted has no throttle to clear. The task id in local state is
            // kept, so the next failure comments on the same task if it is still usable.
            if (_syncThrottles.TryGetValue(syncId, out var throttle))
                throttle.Reset();
        }

        private static bool SupportsAlerts(FormSync sync)
            => sync.IntegrationType is IntegrationType.OneWayLorlerexToWeb or IntegrationType.OneWayWebToLorlerex or IntegrationType.TwoWay;

        /// <summary>
        /// Resolves alert recipients. Returns filtered member ids and a flag indicating whether
        /// they came from the configured recipients vs the form's business owners fallback.
        /// </summary>
        private async Task<(IReadOnlyCollection<int> Ids, bool AreExplicit)> ResolveSubscribers(
            int formId, IReadOnlyCollection<int> alertRecipients)
        {
            // Fetch active members once — used both for explicit recipients and fallback filtering.
            var activeMembersIds = await GetActiveMemberIds().ConfigureAwait(false);

            // Configured recipients are used only if at least one of them is active; if all are
            // inactive, the business owners are used instead.
            if (alertRecipients.Count > 0)
            {
                var active = FilterActive(alertRecipients, activeMembersIds);
                if (active.Count > 0)
                    return (active, AreExplicit: true);
            }

            try
            {
                var form = await _api.GetFormV4Async(formId).ConfigureAwait(false);
                // A form without owners yields an empty list, and the comment then adds no one.
                var owners = form.BusinessOwners ?? System.Array.Empty<int>();
                return (FilterActive(owners, activeMembersIds), AreExplicit: false);
            }
            catch (System.Exception ex) when (ex is not System.OperationCanceledException)
            {
                _logger.Error(ex, $"Failed to get form admins for form {formId}.");
                // On failure nobody is added, but the comment is still posted.
                return (System.Array.Empty<int>(), AreExplicit: false);
            }
        }

        private async Task<HashSet<int>> GetActiveMemberIds()
        {
            try
            {
                var response = await _api.GetOrgMembersAsync().ConfigureAwait(false);
                // Null means the active set is unknown, and FilterActive then keeps every id
                // instead of dropping them all.
                if (response?.Members is null)
                    return null;

                // A member counts as active only if not fired and IsActive is true, so a null
                // IsActive counts as inactive.
                return response.Members.Where(m => !m.IsFired && m.IsActive == true).Select(m => m.Id).ToHashSet();
            }
            catch (System.Exception ex) when (ex is not System.OperationCanceledException)
            {
                _logger.Error(ex, "Failed to get org members.");
                return null;
            }
        }

        private static IReadOnlyCollection<int> FilterActive(IReadOnlyCollection<int> ids, HashSet<int> activeIds)
        {
            // Duplicates are removed in both branches.
            if (activeIds is null)
                return ids.Distinct().ToArray();

            // Example: ids [3, 5, 3] with active set {3} give [3].
            return ids.Where(id => activeIds.Contains(id)).Distinct().ToArray();
        }

        private bool IsThrottledByComments(TaskWithComments task)
        {
            // Throttle if the last comment is less than 15 minutes old.
            var lastComment = task.Comments?.OrderBy(c => c.CreateDate).LastOrDefault();
            if (lastComment is null)
                return false;

            // Comments are ordered by CreateDate, so the newest comment decides regardless of list
            // order.
            var elapsed = _time.NowUtc - lastComment.CreateDate;
            return elapsed < System.TimeSpan.FromMinutes(15);
        }

        private async Task<TaskWithComments> GetAlertTaskIfValid(int taskId)
        {
            TaskResponse result;
            try
            {
                // Only client exceptions mean the task is treated as gone; other exceptions reach
                // SendAlert's catch and abort the alert.
                result = await _api.GetTaskV4Async(taskId).ConfigureAwait(false);
            }
            catch (Api.Exceptions.LorlerexClientException)
            {
                // Task was deleted or inaccessible.
                return null;
            }

            var task = result?.Task;
            if (task is null)
                return null;

            // Closed tasks are not reused, so closing the task makes the next alert create a new
            // one.
            if (task.CloseDate.HasValue)
                return null;

            // A task with 9,000 or more comments is replaced by a new task.
            if (task.Comments is not null && task.Comments.Count >= 9_000)
                return null;

            return task;
        }

        private async Task<TaskWithComments> CreateAlertTask(string syncName, int formId)
        {
            var endpoints = await _api.GetEndpoints().ConfigureAwait(false);

            var machineInfo = $"{System.Environment.MachineName} ({System.Environment.OSVersion})";
            // Link to the form in the web app, placed in the task text.
            var formUrl = $"{endpoints.Base.WebAppUrl}#fc{formId}";
            var subject = $"TalroRio error report: {syncName}";
            var text = $"This task contains the log of TalroRio's automated error reports for \"{syncName}\" for the form {formUrl}." +
                       "<br/><br/>Machine info: " + machineInfo +
                       "<br/><br/>Keep this task open and stay subscribed to receive error reports. You may snooze the task if you want to hide it from your Inbox until the next report comes in." +
                       "<br/><br/>You may freely change the task's subject." +
                       "<br/><br/>Note that TalroRio may employ throttling to prevent error spam. This task serves as an alert channel rather than a full error log. Check TalroRio logs on the machine for the full error list.";

            // A null result makes SendAlert throw and log instead of commenting.
            return await _api.CreateTaskV4Async(new AddTaskParams { Subject = subject, FormattedText = text }).ConfigureAwait(false);
        }

        private async Task CommentOnAlertTask(TaskWithComments task, string errorMessage, int errorsSinceLastReport,
            IReadOnlyCollection<int> subscribers, bool subscribersAreExplicit)
        {
            var commentText = $"An error occurred in TalroRio: \"{errorMessage}\"" +
                              $"<br/><br/>Errors since last report: {errorsSinceLastReport}" +
                              $"<br/><br/>TalroRio version: {TalraVan.Utils.Versions.CurrentVersion}";

            var request = new TaskCommentRequest { FormattedText = commentText };
            // With no subscribers, the comment is posted without changing who is on the task.
            if (subscribers.Count > 0)
                ApplySubscribers(request, task, subscribers, subscribersAreExplicit);

            try
            {
                // Client exceptions are swallowed, so SendAlert still records a send.
                await _api.AddCommentAsync(task.Id, request).ConfigureAwait(false);
            }
            catch (Api.Exceptions.LorlerexClientException)
            {
                // If the comment fails due to throttle or other server-side reason, swallow
                // rather than retrying.
            }
        }

        /// <summary>
        /// Adds the intended subscribers that are not yet on the task (without approval choices).
        /// When recipients are not explicitly configured,
        /// re-requests approval from the last decision-maker (not re-adding all subscribers).
        /// </summary>
        private static void ApplySubscribers(
            TaskCommentRequest request,
            TaskWithComments task,
            IReadOnlyCollection<int> subscribers,
            bool subscribersAreExplicit)
        {
            // A null subscriber list counts as empty, so every resolved id is added.
            var existing = task.Subscribers ?? new List<LorlerexApiClient.Subscriber>();

            // Example: subscribers [1, 2] on a task that already has person 1 add only person 2.
            var newIds = subscribers.Where(id => !existing.Any(s => s.Person?.Id == id)).ToArray();
            if (newIds.Length > 0)
                request.SubscribersAdded = newIds.Select(id => new Person(id)).ToList();

            // Configured recipients already on the task who have made an approval choice are asked
            // again; those still undecided are left alone.
            if (subscribersAreExplicit)
            {
                // Recipients configured: refresh approval requests for existing subscribers too
                var existingIds = subscribers
                    .Where(id => existing.Any(s => s.Person?.Id == id && s.ApprovalChoice.HasValue))
                    .ToArray();
                if (existingIds.Length > 0)
                    request.SubscribersRerequested = existingIds.Select(id => new Person(id)).ToList();
            }
            else
            {
                // Fallback (form business owners): re-request from the last decision-maker.
                if (newIds.Length == 0 && existing.Count > 0 && existing.All(s => s.ApprovalChoice.HasValue))
                {
                    // Reached only when nobody is added and every existing subscriber has already
                    // made a choice.
                    var lastApprover = FindLastApprover(task);
                    if (lastApprover != null)
                        request.SubscribersRerequested = new List<Person> { lastApprover };
                }
            }
        }

        /// <summary>Returns the last person who made an approval decision (Approve/Reject) on the task.</summary>
        private static Person FindLastApprover(TaskWithComments task)
        {
            var subscribers = task.Subscribers ?? new List<LorlerexApiClient.Subscriber>();
            // Ids of current subscribers who have made a choice and have a known id.
            var approverIds = subscribers
                .Where(s => s.ApprovalChoice.HasValue && s.Person?.Id.HasValue == true)
                .Select(s => s.Person.Id.Value)
                .ToHashSet();

            // The author of the newest comment that carries an approval choice from one of those
            // subscribers, or null if there is none.
            return task.Comments?
                .Where(c => c.ApprovalChoice.HasValue && approverIds.Contains(c.Author.Id.Value))
                .OrderBy(c => c.CreateDate)
                .LastOrDefault()?.Author;
        }
    }
}
