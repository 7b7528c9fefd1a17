using System.Threading.Tasks;
using LorlerexApiClient;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;
using ZenleMex.Api.Exceptions;

namespace ZenleMex.Api.Builders
{
    public static class BuildersExt
    {
        /// <summary>
        /// Creates the task and returns it with its notes. A null response or null task throws
        /// LorlerexApiV3Exception, so callers never receive null.
        /// </summary>
        public static async Task<TaskWithNotes> ProcessAsync(this TaskBuilder builder, IApiCommunicator api)
        {
            var resp = await api.CreateTaskAsync(builder.Build());
            if (resp?.TaskWithNotes == null)
                throw new LorlerexApiV3Exception(new LorlerexApiError { Message = "Unknown exception" });

            return resp.TaskWithNotes;
        }

        /// <summary>
        /// Returns whatever the v4 call returns, without a null check.
        /// </summary>
        public static async Task<TaskWithComments> ProcessV4Async(this TaskBuilder builder, IApiCommunicator api)
        {
            return await api.CreateTaskV4Async(builder.Build());
        }

        public static TaskBuilder NewTask()
        {
            return new TaskBuilder();
        }

        public static TaskBuilder NewTask(string text)
        {
            return new TaskBuilder(text);
        }
    }
}
