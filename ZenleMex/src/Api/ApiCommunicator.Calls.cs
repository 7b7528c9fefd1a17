/*
 * Wraps the calls to the Lorlerex HTTP API, grouped into sync info and settings, org roles,
 * catalogs, v3 tasks and v4 tasks and forms. Most methods first await GetEndpoints for the V3 or
 * V4 address set, build a URL and body, and send it through GetAsync, PostAsync or PutAsync. Some
 * pass the answer through ThrowOnError, ThrowOnV4Error or ThrowOnClientError, and others hand it
 * back unchecked for the caller to inspect. Most v3 task changes (approval, completion, reopening,
 * field changes) are one comment post whose AddCommentParams flags pick the action. Every await
 * uses ConfigureAwait(false), so continuations do not return to a captured context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;
using TalraVan.Models.Settings;
using TalraVan.Utils;
using ZenleMex.Api.Exceptions;
using ZenleMex.Api.Requests;
using ZenleMex.ImportExport;
using ClientTask = LorlerexApiClient.Task;
using FormResponse = LorlerexApiClient.FormResponse;
using FormRegisterResponse = LorlerexApiClient.FormRegisterResponse;
using TaskCommentRequest = LorlerexApiClient.TaskCommentRequest;
using TaskResponse = LorlerexApiClient.TaskResponse;
using TaskWithComments = LorlerexApiClient.TaskWithComments;

namespace ZenleMex.Api
{
    public partial class ApiCommunicator
    {
        #region Sync info and settings

        public async Task<SyncInfoResponse> GetSyncInfoAsync()
        {
            // Endpoints are looked up on every call, as in most methods here, so no address is
            // cached in this file.
            var ep = await GetEndpoints().ConfigureAwait(false);
            // Sync info takes no parameters but is still a POST, so an empty anonymous object is
            // sent as the body.
            return await PostAsync<SyncInfoResponse>(ep.V3.SyncInfoUrl, new { }).ConfigureAwait(false);
        }

        /// <summary>Settings items newer than the given version (-1: all of them).</summary>
        public async Task<GetSyncSettingsV2Response> GetSyncSettingsV2Async(int version)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // Unlike GetFormsAsync and the other plain reads here, this answer goes through
            // ThrowOnError before it is returned.
            return ThrowOnError(await GetAsync<GetSyncSettingsV2Response>(ep.V3.GetSyncSettingsV2Url(version)).ConfigureAwait(false));
        }

        public async Task<SetSyncSettingsV2Response> SetSyncSettingsV2Async(SetSyncSettingsV2Params param)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // The answer is returned as received, so the caller has to check it for an error.
            return await PostAsync<SetSyncSettingsV2Response>(ep.V3.SetSyncSettingsV2Url, param).ConfigureAwait(false);
        }

        public async Task<FormsResponse> GetFormsAsync()
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            return await GetAsync<FormsResponse>(ep.V3.GetFormsUrl).ConfigureAwait(false);
        }

        public async Task<ContactsResponse> GetContactsAsync()
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            return await GetAsync<ContactsResponse>(ep.V3.ContactsUrl).ConfigureAwait(false);
        }

        public async Task<GetOrgMembersResponse> GetOrgMembersAsync()
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            return await GetAsync<GetOrgMembersResponse>(ep.V3.OrgMembersUrl).ConfigureAwait(false);
        }

        public async Task<ChangeOrgMembersResponse> ChangeOrgMembersAsync(ChangeOrgMembersParams param)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            return await PostAsync<ChangeOrgMembersResponse>(ep.V3.ChangeOrgMembersUrl, param).ConfigureAwait(false);
        }

        public async Task<SyncProcessResultResponse> WriteSyncProcessResultOrThrowAsync(SyncProcessResultParams param)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // Posts to the same URL as SendSyncProcessStatisticsAsync, but goes through
            // ThrowOnError instead of folding the error into a string.
            return ThrowOnError(await PostAsync<SyncProcessResultResponse>(ep.V3.SyncProcessResultUrl, param).ConfigureAwait(false));
        }

        /// <summary>
        /// Reports the AD role import counters through the sync process result; the errors the
        /// server lists come back joined in Error.
        /// </summary>
        public Task<ApiV4ResponseBase> SendADRoleSyncResultAsync(int addedCount, int changedCount, int blockedCount, int withErrorsCount, IEnumerable<string> errors) =>
            SendSyncProcessStatisticsAsync(new SyncProcessResultParams { ADRolesImport = BuildADResult(addedCount, changedCount, blockedCount, withErrorsCount, errors) });

        /// <summary>Reports the AD user import counters, like SendADRoleSyncResultAsync.</summary>
        public Task<ApiV4ResponseBase> SendADSyncResultAsync(int addedCount, int changedCount, int blockedCount, int withErrorsCount, IEnumerable<string> errors) =>
            SendSyncProcessStatisticsAsync(new SyncProcessResultParams { ADUsersImport = BuildADResult(addedCount, changedCount, blockedCount, withErrorsCount, errors) });

        /// <summary>
        /// A null errors sequence stays null in Statistics.Errors, and any other sequence is
        /// enumerated once into an array.
        /// </summary>
        private static SyncADResult BuildADResult(int addedCount, int changedCount, int blockedCount, int withErrorsCount, IEnumerable<string> errors) =>
            new SyncADResult
            {
                Statistics = new SyncADResultStatistics
                {
                    AddedCount = addedCount,
                    ChangedCount = changedCount,
                    BlockedCount = blockedCount,
                    WithErrorsCount = withErrorsCount,
                    Errors = errors?.ToArray()
                }
            };

        private async Task<ApiV4ResponseBase> SendSyncProcessStatisticsAsync(SyncProcessResultParams param)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            var response = await PostAsync<SyncProcessResultResponse>(ep.V3.SyncProcessResultUrl, param).ConfigureAwait(false);
            // Picks the first error found: ApiError.Message, then the Errors array joined with ",
            // " (["a","b"] gives "a, b"), then "No answer" when nothing came back. For example, an
            // ApiError with a null Message and an empty Errors array yields null.
            var error = response?.ApiError?.Message
                        ?? (response?.Errors?.Length > 0 ? string.Join(", ", response.Errors) : null)
                        ?? (response == null ? "No answer" : null);
            // A null Error in the result means the server reported no problem.
            return new ApiV4ResponseBase { Error = error };
        }

        public async Task<MsiVersionResponse> GetVersionAsync()
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // Sends the running version, so the server's answer is relative to this build.
            return await GetAsync<MsiVersionResponse>(ep.V3.GetCheckSyncUpdateUrl(Versions.CurrentVersion)).ConfigureAwait(false);
        }

        /// <summary>Downloads the installer to Util.DefaultUpdateFilePath.</summary>
        public Task GetUpdateAsync(string url) => DownloadFileAsync(url, Util.DefaultUpdateFilePath, true);

        public async Task<BackupResponse> GetBackupTasksAsync(int offset)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // offset selects the page of backup tasks to read.
            return await GetAsync<BackupResponse>(ep.V3.GetBackupUrl(offset)).ConfigureAwait(false);
        }

        /// <summary>Sends log lines to the service's log on the server.</summary>
        public async Task WriteLogAsync(string[] lines)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // The answer's content is dropped, so only the error check has an effect; the body is
            // an object with one Lines property.
            ThrowOnError(await PostAsync<SuccessResponse>(ep.V3.WriteLogUrl, new { Lines = lines }).ConfigureAwait(false));
        }

        public async Task<HRMPersonsUpdateResponse> UpdateHRMPersonsAsync(HRMPersonsUpdate update)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // This is a v4 endpoint, so its answer is checked with ThrowOnV4Error, not the v3
            // ThrowOnError.
            return ThrowOnV4Error(await PostAsync<HRMPersonsUpdateResponse>(ep.V4.HRMPersonsUpdateUrl, update).ConfigureAwait(false));
        }

        #endregion

        #region Org roles (v4)

        public async Task<GetOrgRolesResponse> GetOrgRolesAsync(int? page = null, int? limit = null)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // Only the arguments that have a value go into the query, so the server's own defaults
            // apply to the others.
            var query = new Dictionary<string, string>();
            if (page.HasValue) query["page"] = page.ToString();
            if (limit.HasValue) query["limit"] = limit.ToString();
            // With neither argument set, the bare URL is used with no "?". With page 2 and limit
            // 50, both entries are added to the query after a "?".
            var url = query.Count == 0 ? ep.V4.OrgRolesUrl : ep.V4.OrgRolesUrl + "?" + query.ToQueryString();
            return ThrowOnV4Error(await GetAsync<GetOrgRolesResponse>(url).ConfigureAwait(false));
        }

        public async Task<CreateOrgRolesResponse> CreateOrgRolesAsync(OrgRoleCreate[] roles)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // The array is wrapped in an object, so the body carries a single property named
            // roles.
            return await PostAsync<CreateOrgRolesResponse>(ep.V4.OrgRolesBulkUrl, new { roles }).ConfigureAwait(false);
        }

        public async Task<OrgRoleResponse> UpdateOrgRoleAsync(OrgRoleUpdate role)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // role must not be null, because its RoleId goes into the URL before any request is
            // made.
            return await PutAsync<OrgRoleResponse>(ep.V4.GetUpdateOrgRoleUrl(role.RoleId), role).ConfigureAwait(false);
        }

        #endregion

        #region Catalogs

        public async Task<CatalogDataResponse> GetCatalogDataAsync(long catalogId, bool? useSourceHash, int? version)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            var query = new Dictionary<string, string>();
            // The value is written as lowercase "true" or "false", because bool.ToString would
            // give "True" or "False".
            if (useSourceHash.HasValue) query["useSourceHash"] = useSourceHash.Value ? "true" : "false";
            if (version.HasValue) query["version"] = version.ToString();
            // The query suffix, including its "?", is handed to GetCatalogDataUrl. It is an empty
            // string when neither option is set.
            var url = ep.V3.GetCatalogDataUrl(catalogId, query.Count == 0 ? "" : "?" + query.ToQueryString());
            return ThrowOnError(await GetAsync<CatalogDataResponse>(url).ConfigureAwait(false));
        }

        public async Task<CreateCatalogResponse> CreateCatalogAsync(string name, string[] columns, CatalogTypeEnum catalogType, CatalogVendorEnum catalogVendor)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            return ThrowOnError(await PostAsync<CreateCatalogResponse>(ep.V3.CreateCatalogUrl,
                new { Name = name, Columns = columns, CatalogType = catalogType, CatalogVendor = catalogVendor }).ConfigureAwait(false));
        }

        /// <summary>Sends the rows added, changed and removed since the last sync of a catalog.</summary>
        public async Task<SyncCatalogResponse> SyncDataAsync(long catalogId, IEnumerable<SyncCatalogItemAction> added, IEnumerable<SyncCatalogItemAction> changed,
            IEnumerable<SyncCatalogItemAction> removed, IEnumerable<string> headers, int[] skipWorkflowColumns)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // Each sequence is copied to an array for the body, and a null sequence stays null.
            // skipWorkflowColumns is sent as given.
            return ThrowOnError(await PostAsync<SyncCatalogResponse>(ep.V3.CatalogSyncUrl, new
            {
                CatalogId = catalogId,
                Added = added?.ToArray(),
                Changed = changed?.ToArray(),
                Removed = removed?.ToArray(),
                Headers = headers?.ToArray(),
                SkipWorkflowColumns = skipWorkflowColumns
            }).ConfigureAwait(false));
        }

        public async Task UpdateCatalogSyncStatusAsync(int catalogId, bool isSyncedSuccessfully, string errorMessage)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // The status answer only matters for its error, so ThrowOnV4Error is called and its
            // result is dropped.
            ThrowOnV4Error(await PostAsync<ApiV4ResponseBase>(ep.V4.GetUpdateCatalogSyncStatusUrl(catalogId),
                new CatalogSyncStatusUpdate { IsSyncedSuccessfully = isSyncedSuccessfully, SyncErrorMessage = errorMessage }).ConfigureAwait(false));
        }

        #endregion

        #region Tasks (v3)

        public async Task<GetTaskResponse> GetTaskAsync(long taskId, bool throwOnError = false)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            var response = await GetAsync<GetTaskResponse>(ep.V3.GetTaskUrl((int)taskId)).ConfigureAwait(false);
            // The call throws only when the caller asks for it and the answer carries an ApiError.
            // Otherwise the answer, which may be null or hold an error, goes back to the caller.
            if (throwOnError && response?.ApiError != null)
                throw new ApiErrorException(response.ApiError);
            return response;
        }

        public async Task<GetTaskResponse> GetTaskOrThrowAsync(int taskId)
        {
            // Besides ThrowOnError, the call also fails when the answer lacks TaskWithNotes. In
            // that case it raises a LorlerexApiV3Exception naming the task id.
            var response = ThrowOnError(await GetTaskAsync(taskId).ConfigureAwait(false));
            if (response?.TaskWithNotes == null)
                throw new LorlerexApiV3Exception(new LorlerexApiError { Message = $"Task {taskId} is not returned." });
            return response;
        }

        public async Task<AddTaskResponse> CreateTaskAsync(AddTaskParams taskParams)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // The answer is returned unchecked, so an error answer reaches the caller.
            return await PostAsync<AddTaskResponse>(ep.V3.AddTaskUrl, taskParams).ConfigureAwait(false);
        }

        public async Task<CreateFormResponse> CreateFormTaskAsync(int formId, FormFieldValue[] fields, string fileId = null)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // fileId defaults to null, which is how CreateFormAsync calls it.
            return await PostAsync<CreateFormResponse>(ep.V3.AddFormUrl, new { FormId = formId, Fields = fields, FileId = fileId }).ConfigureAwait(false);
        }

        public Task<CreateFormResponse> CreateFormAsync(int formId, FormFieldValue[] fields) => CreateFormTaskAsync(formId, fields);

        public async Task<SearchTaskResponse> SearchTaskAsync(int projectId, string searchString)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // projectId is sent under the FormId property of the search body.
            return await PostAsync<SearchTaskResponse>(ep.V3.SearchTaskUrl, new { FormId = projectId, SearchString = searchString }).ConfigureAwait(false);
        }

        /// <summary>Adds a comment; an error answer is returned, not thrown.</summary>
        private async Task<AddTaskResponse> PostCommentAsync(AddCommentParams parameters)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            return await PostAsync<AddTaskResponse>(ep.V3.AddTaskCommentUrl, parameters).ConfigureAwait(false);
        }

        public async Task<AddTaskResponse> AddCommentOrThrowAsync(AddCommentParams parameters)
        {
            // Most comment-based operations below go through this method. A comment answer without
            // TaskWithNotes counts as a failure, just like an API error.
            var response = ThrowOnError(await PostCommentAsync(parameters).ConfigureAwait(false));
            if (response?.TaskWithNotes == null)
                throw new LorlerexApiV3Exception(new LorlerexApiError { Message = $"Task {parameters.TaskId} is not returned." });
            return response;
        }

        public Task<AddTaskResponse> CommentTaskAsync(AddCommentParams parameters) => AddCommentOrThrowAsync(parameters);

        /// <summary>
        /// Comment with form changes and attachments written after an export; an export that gives
        /// no text of its own (CSV, XML) writes the export's success line, so the comment is never empty.
        /// </summary>
        public async Task<AddTaskResponse> AddCommentExtendedAsync(int taskId, string text, FormFieldValue[] changes, string[] attachmentIds, SyncId exportId)
        {
            try
            {
                // An empty or null text is replaced by the export success line formatted with
                // taskId. CSV and XML exports get this text because they supply none.
                return await AddCommentOrThrowAsync(new AddCommentParams
                {
                    TaskId = taskId,
                    Text = string.IsNullOrEmpty(text) ? string.Format(TalraVan.Resources.SyncText.ExportTaskSuccessful, taskId) : text,
                    FormChanges = changes,
                    AttachmentIds = attachmentIds
                }).ConfigureAwait(false);
            }
            catch (LorlerexApiV3Exception e)
            {
                // Only LorlerexApiV3Exception is caught and logged with the export id. The bare
                // throw rethrows it with its stack intact, and other exceptions pass through
                // unlogged.
                Logger.Info($"Comment of export {exportId} on task {taskId} failed: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Writes field changes to one task, approving it when asked; ActionResults tells whether
        /// the task took them.
        /// </summary>
        public async Task<AddTaskResponse> AddTasksCommentOrThrowAsync(int taskId, bool approve, FormFieldValue[] changes)
        {
            // approve false sends ApprovalChoice.Waiting, not a rejection.
            var response = await AddCommentOrThrowAsync(new AddCommentParams
            {
                TaskId = taskId,
                FormChanges = changes,
                ApprovalChoice = approve ? ApprovalChoice.Approved : ApprovalChoice.Waiting
            }).ConfigureAwait(false);
            // AddCommentOrThrowAsync has already thrown if TaskWithNotes was missing, so any
            // response reaching here is non-null and IsSuccess is true.
            response.ActionResults = new[] { new TaskActionResult { TaskId = taskId, IsSuccess = response.TaskWithNotes != null } };
            return response;
        }

        public Task<AddTaskResponse> UpdateFormTaskAsync(int taskId, FormFieldValue[] changes, bool needToReopen, ApprovalChoice? approvalChoice = null, bool closeTask = false)
        {
            // Goes through PostCommentAsync, so an error answer is returned, not thrown.
            // needToReopen takes precedence over closeTask: with both true, the action is Reopen.
            // Without an approvalChoice, Waiting is sent.
            return PostCommentAsync(new AddCommentParams
            {
                TaskId = taskId,
                FormChanges = changes,
                ApprovalChoice = approvalChoice ?? ApprovalChoice.Waiting,
                ActivityAction = needToReopen ? ActivityAction.Reopen : closeTask ? ActivityAction.Complete : ActivityAction.None
            });
        }

        /// <summary>
        /// Completion is sent as a comment with no text, approval or field changes.
        /// </summary>
        public Task<AddTaskResponse> CloseTaskAsync(int taskId) =>
            AddCommentOrThrowAsync(new AddCommentParams { TaskId = taskId, ActivityAction = ActivityAction.Complete });

        /// <summary>Approves the task; a failure is only logged.</summary>
        public async Task ApproveTaskSkipErrorsAsync(int taskId, bool forceWorkflow)
        {
            // The catch skips OperationCanceledException, so cancellation still propagates. Any
            // other failure, including an error thrown by AddCommentOrThrowAsync, ends in the log
            // line below.
            try
            {
                await AddCommentOrThrowAsync(new AddCommentParams { TaskId = taskId, ApprovalChoice = ApprovalChoice.Approved, ForceWorkflow = forceWorkflow }).ConfigureAwait(false);
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Logger.Info($"Approving task {taskId} failed: {e.Message}");
            }
        }

        /// <summary>Posts data to a path under the v4 API address.</summary>
        public async Task<T> PostDataAsync<T>(string path, object data)
        {
            var ep = await GetEndpoints().ConfigureAwait(false);
            // Leading slashes are trimmed from path, so "/tasks" and "tasks" give the same URL.
            return await PostAsync<T>(ep.V4.ApiUrl + path.TrimStart('/'), data).ConfigureAwait(false);
        }

        #endregion

        #region Tasks and forms (v4)

        public async Task<TaskResponse> GetTaskV4Async(int taskId)
        {
            // v4 task URLs are built by appending the relative path to ApiUrl.
            var url = (await GetEndpoints().ConfigureAwait(false)).V4.ApiUrl + $"tasks/{taskId}";
            // The URL is passed to ThrowOnClientError along with the answer.
            return ThrowOnClientError(await GetAsync<TaskResponse>(url).ConfigureAwait(false), url);
        }

        public async Task<TaskResponse> AddCommentAsync(int taskId, TaskCommentRequest request)
        {
            var url = (await GetEndpoints().ConfigureAwait(false)).V4.ApiUrl + $"tasks/{taskId}/comments";
            return ThrowOnClientError(await PostAsync<TaskResponse>(url, request).ConfigureAwait(false), url);
        }

        public async Task<TaskWithComments> CreateTaskV4Async(AddTaskParams taskParams, IWorkerLogger logger = null)
        {
            var url = (await GetEndpoints().ConfigureAwait(false)).V4.ApiUrl + "tasks";
            // The v4 body uses snake_case property names. Only the values of taskParams.Fields are
            // sent, its keys are dropped, and a null Fields sends null.
            var response = ThrowOnClientError(await PostAsync<TaskResponse>(url, new
            {
                text = taskParams.Text,
                formatted_text = taskParams.FormattedText,
                subject = taskParams.Subject,
                responsible = taskParams.ResponsibleId,
                form_id = taskParams.FormId,
                parent_task_id = taskParams.ParentTaskId,
                due_date = taskParams.DueDate,
                attachments = taskParams.AttachmentIds,
                approvals = taskParams.AddedApprovals,
                list_ids = taskParams.AddedProjectIds,
                fields = taskParams.Fields?.Values.ToArray()
            }).ConfigureAwait(false), url);
            // logger is optional. A missing Task in the answer is logged with an empty id and
            // returned as null.
            logger?.Log($"Task {response.Task?.Id} created.");
            return response.Task;
        }

        public async Task<FormResponse> GetFormV4Async(int formId)
        {
            var url = (await GetEndpoints().ConfigureAwait(false)).V4.ApiUrl + $"forms/{formId}";
            return ThrowOnClientError(await GetAsync<FormResponse>(url).ConfigureAwait(false), url);
        }

        /// <summary>
        /// Tasks of a form's register. Without further arguments only open tasks come back, with
        /// no date or id bound.
        /// </summary>
        public async Task<List<ClientTask>> GetRegisterV4Async(int formTemplateId, RegisterFilter[] filter = null, int? greaterThanTaskId = null,
            DateTime? fromDate = null, DateTime? toDate = null, bool activeOnly = true, int? limit = null,
            IWorkerLogger logger = null)
        {
            // With the defaults, activeOnly true sends include_archived false, and the null
            // filters and bounds are sent as nulls.
            var url = (await GetEndpoints().ConfigureAwait(false)).V4.GetFormRegisterUrl(formTemplateId);
            var response = ThrowOnClientError(await PostAsync<FormRegisterResponse>(url, new
            {
                filters = filter,
                task_id_greater_than = greaterThanTaskId,
                modified_after = fromDate,
                modified_before = toDate,
                include_archived = !activeOnly,
                item_count = limit
            }).ConfigureAwait(false), url);
            // A missing Tasks list becomes an empty list, so callers always get a list and a count
            // of at least zero.
            var tasks = response.Tasks ?? new List<ClientTask>();
            logger?.Log($"{tasks.Count} task(s) read from the register of form {formTemplateId}.");
            return tasks;
        }

        /// <summary>
        /// Register tasks. As the callers use it, requireArchive true keeps to open tasks (step
        /// imports, exports without finished tasks) and false takes closed tasks too.
        /// </summary>
        public Task<List<ClientTask>> GetFilteredRegisterTasksV4Async(int formId, RegisterFilter[] filter = null, DateTime? modifiedDateFrom = null,
            DateTime? modifiedDateTo = null, bool requireArchive = false, IWorkerLogger logger = null)
        {
            // requireArchive is passed as activeOnly, so true sends include_archived false. No
            // task id bound or limit is set.
            return GetRegisterV4Async(formId, filter, null, modifiedDateFrom, modifiedDateTo, requireArchive, null, logger);
        }

        /// <summary>Register tasks converted to the program's task model.</summary>
        public async Task<List<TaskWithNotes>> GetFilteredRegisterV4Async(int formId, RegisterFilter[] filter = null, DateTime? modifiedDateFrom = null,
            DateTime? modifiedDateTo = null, bool requireArchive = false, IWorkerLogger logger = null)
        {
            var tasks = await GetFilteredRegisterTasksV4Async(formId, filter, modifiedDateFrom, modifiedDateTo, requireArchive, logger).ConfigureAwait(false);
            // Each task is converted with the form id it was read from.
            return tasks.Select(t => t.ToTalroRioTask(formId)).ToList();
        }

        #endregion
    }
}
