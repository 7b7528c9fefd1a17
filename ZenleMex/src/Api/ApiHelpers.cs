using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Logging;

namespace ZenleMex.Api
{
    /// <summary>Small helpers shared by the export and import providers around the API client.</summary>
    public static class ApiHelpers
    {
        /// <summary>
        /// Uploads each file (ApiCommunicator retries every one) and returns the guids; null or no
        /// paths give null, so a comment carries no attachments.
        /// </summary>
        public static async Task<string[]> UploadFilesWithRetryAsync(IApiCommunicator api, IEnumerable<string> filePaths)
        {
            var paths = filePaths?.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
            if (paths == null || paths.Length == 0)
                return null;
            var result = new List<string>();
            foreach (var path in paths)
                result.Add(await api.UploadFileAsync(path).ConfigureAwait(false));
            return result.ToArray();
        }

        /// <summary>Uploads base64-encoded content as a file and returns its guid.</summary>
        public static async Task<string> UploadFileFromBase64StringAsync(IApiCommunicator api, string fileName, string base64Data)
        {
            if (string.IsNullOrEmpty(base64Data))
                return null;
            using (var stream = new MemoryStream(Convert.FromBase64String(base64Data)))
            {
                var response = await api.UploadFileAsync(fileName, stream).ConfigureAwait(false);
                return response?.UploadedFile?.UploadedFileId;
            }
        }

        /// <summary>Adds a text comment to a task.</summary>
        public static Task CommentTaskAsync(IApiCommunicator api, int taskId, string message)
        {
            return api.AddCommentOrThrowAsync(new AddCommentParams { TaskId = taskId, Text = message });
        }

        /// <summary>Deletes temporary files; a file that cannot be deleted is logged and skipped.</summary>
        public static void DeleteFiles(IEnumerable<string> filePaths)
        {
            foreach (var path in filePaths ?? Enumerable.Empty<string>())
            {
                try
                {
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        File.Delete(path);
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"Cannot delete temporary file '{path}'.");
                }
            }
        }
    }
}
