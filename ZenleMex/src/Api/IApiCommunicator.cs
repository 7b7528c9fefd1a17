/*
 * Declares awaitable operations on contacts, endpoints, forms, tasks (create, read, update, close,
 * search), comments, file uploads, catalog data, org members and register queries. Every member
 * returns a Task, so callers await the result instead of blocking. Several register and
 * task-creation members take an optional IWorkerLogger. Some operations appear twice with
 * different signatures, such as the OrThrow methods beside plain ones and the two UploadFileAsync
 * overloads.
 */
using LorlerexApiClient;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;
using ZenleMex.Api.Requests;
using ZenleMex.ImportExport;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ZenleMex.Api
{
    public interface IApiCommunicator
    {
        Task<EndpointManager> GetEndpoints();
        Task<ContactsResponse> GetContactsAsync();
        Task<CreateFormResponse> CreateFormTaskAsync(int formId, FormFieldValue[] fields, string fileId = null);
        Task<AddTaskResponse> CreateTaskAsync(AddTaskParams taskParams);
        Task<GetTaskResponse> GetTaskOrThrowAsync(int taskId);
        Task<TaskResponse> GetTaskV4Async(int taskId);
        Task<AddTaskResponse> UpdateFormTaskAsync(int taskId, FormFieldValue[] changes, bool needToReopen, ApprovalChoice? approvalChoice = null, bool closeTask = false);
        Task<AddTaskResponse> AddCommentOrThrowAsync(AddCommentParams parameters);
        Task<TaskResponse> AddCommentAsync(int taskId, TaskCommentRequest request);
        Task<SearchTaskResponse> SearchTaskAsync( int projectId, string searchString );
        Task<UploadFileResponse> UploadFileAsync(string fileName, Stream stream);
        /// <summary>
        /// Neither nullable parameter has a default, so callers must always pass both, even when
        /// the value is null.
        /// </summary>
        Task<CatalogDataResponse> GetCatalogDataAsync(long catalogId, bool? useSourceHash, int? version);
        Task<List<LorlerexApiClient.Task>> GetRegisterV4Async(int formTemplateId, RegisterFilter[] filter = null, int? greaterThanTaskId = null, 
                                            DateTime? fromDate = null, DateTime? toDate = null, bool activeOnly = true, int? limit = null,
                                            IWorkerLogger logger = null);
        Task<TaskWithComments> CreateTaskV4Async(AddTaskParams taskParams, IWorkerLogger logger = null);
        Task<FormResponse> GetFormV4Async(int formId);
        Task<GetOrgMembersResponse> GetOrgMembersAsync();
        /// <summary>
        /// Unlike GetTaskOrThrowAsync, this takes a long id, and throwOnError defaults to false.
        /// </summary>
        Task<GetTaskResponse> GetTaskAsync(long taskId, bool throwOnError = false);
        Task<AddTaskResponse> CloseTaskAsync(int taskId);
        /// <summary>
        /// This overloads the stream-based UploadFileAsync only by the type of its second
        /// parameter, so passing a bare null as the second argument is ambiguous and will not
        /// compile without a cast.
        /// </summary>
        Task<string> UploadFileAsync(string path, Func<Exception, System.Threading.Tasks.Task> onError = null);
        Task<string> UploadTextAsFileAsync(string fileName, string text);
        Task<List<LorlerexApiClient.Task>> GetFilteredRegisterTasksV4Async(int formId, RegisterFilter[] filter = null, DateTime? modifiedDateFrom = null,
                                            DateTime? modifiedDateTo = null, bool requireArchive = false, IWorkerLogger logger = null);
        /// <summary>
        /// Takes the same parameters as GetFilteredRegisterTasksV4Async; only the element type of
        /// the returned list differs.
        /// </summary>
        Task<List<TaskWithNotes>> GetFilteredRegisterV4Async(int formId, RegisterFilter[] filter = null, DateTime? modifiedDateFrom = null,
                                            DateTime? modifiedDateTo = null, bool requireArchive = false, IWorkerLogger logger = null);
    }
}
