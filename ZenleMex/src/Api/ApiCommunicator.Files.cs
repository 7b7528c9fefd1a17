/*
 * Uploads files to the API and downloads files from it. Uploads read the whole stream into memory
 * and go through SendAsync, which signs in first when needed and retries transport errors and
 * 5xx/429 answers. The path overload repeats the whole upload on top of those retries, so a path
 * upload can reach MaxAttempts × MaxAttempts sends. Downloads skip SendAsync and send their own
 * request with the current bearer token. They sign in again once on a 401, and turn any other
 * failing status into a typed exception with no retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using TalraVan.Logging;
using ZenleMex.Api.Exceptions;
using ZenleMex.Api.Requests;

namespace ZenleMex.Api
{
    public partial class ApiCommunicator
    {
        /// <summary>Uploads one file as multipart form data; the answer carries its guid.</summary>
        public async Task<UploadFileResponse> UploadFileAsync(string fileName, Stream stream)
        {
            // Signs in first if no token or endpoints are held yet, since the upload URL comes
            // from the endpoints.
            var ep = await GetEndpoints().ConfigureAwait(false);
            // The bytes are read once, so each try inside SendAsync can rebuild the content from
            // the same array; the caller's stream is not rewound, and reading starts at its
            // current position.
            var data = ReadAll(stream);
            var url = ep.V3.UploadFileUrl;
            // The lambda is a factory rather than a ready content object, because each request
            // disposes its content and a retry needs a fresh one.
            return ThrowOnError(Deserialize<UploadFileResponse>(url, await SendAsync(HttpMethod.Post, url, () =>
            {
                var file = new ByteArrayContent(data);
                file.Headers.ContentDisposition = new ContentDispositionHeaderHack("form-data", Path.GetFileName(fileName));
                var form = new MultipartFormDataContent();
                form.Add(file);
                return form;
            }).ConfigureAwait(false)));
        }

        /// <summary>
        /// Uploads a file from disk and returns its guid. Each failed attempt is reported to
        /// onError; after MaxAttempts the last error is thrown.
        /// </summary>
        public async Task<string> UploadFileAsync(string path, Func<Exception, Task> onError = null)
        {
            // There is no upper bound in the loop header; the catch below ends the loop by
            // rethrowing once attempt reaches MaxAttempts.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // The file is reopened on every attempt, so a file that appears or unlocks
                    // between attempts can still succeed.
                    using (var stream = File.OpenRead(path))
                    {
                        var response = await UploadFileAsync(Path.GetFileName(path), stream).ConfigureAwait(false);
                        var guid = response?.UploadedFile?.UploadedFileId;
                        // A 2xx answer without a guid counts as a failed attempt and is retried
                        // like any other error.
                        if (string.IsNullOrEmpty(guid))
                            throw new DeserializationException(path);
                        return guid;
                    }
                }
                catch (Exception e) when (!(e is OperationCanceledException) && !(e is TokenRequiredException))
                {
                    // onError sees every caught failure, including the last one just before it is
                    // rethrown.
                    if (onError != null)
                        await onError(e).ConfigureAwait(false);
                    // A missing file or folder will not appear by retrying, so it is rethrown
                    // after the first report; cancellation and TokenRequiredException never reach
                    // this catch and are not reported.
                    if (attempt >= MaxAttempts || e is FileNotFoundException || e is DirectoryNotFoundException)
                        throw;
                }
            }
        }

        /// <summary>Uploads text (UTF-8) as a file and returns the file's guid.</summary>
        public async Task<string> UploadTextAsFileAsync(string fileName, string text)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text ?? string.Empty)))
            {
                var response = await UploadFileAsync(fileName, stream).ConfigureAwait(false);
                // Any API error was already thrown by ThrowOnError inside the stream overload;
                // this only covers an answer that lacks the guid.
                return response?.UploadedFile?.UploadedFileId ?? throw new DeserializationException(fileName);
            }
        }

        /// <summary>Uploads every file and returns their guids in the same order.</summary>
        public async Task<string[]> UploadAttachmentsAsync(IEnumerable<string> filePaths)
        {
            var result = new List<string>();
            // Files go one at a time, in order; the first upload that fails for good throws and
            // discards the guids gathered so far.
            foreach (var path in filePaths ?? Enumerable.Empty<string>())
                result.Add(await UploadFileAsync(path).ConfigureAwait(false));
            return result.ToArray();
        }

        /// <summary>Downloads a file the API serves (with the bearer token).</summary>
        public async Task<byte[]> DownloadDataAsync(string url)
        {
            // Only makes sure a token exists; the download URL is the caller's, not one of the
            // endpoints.
            await GetEndpoints().ConfigureAwait(false);
            for (var attempt = 1; ; attempt++)
            {
                // The token is captured before sending, so RefreshTokenAsync can tell whether
                // another caller has already replaced this refused token.
                var token = AccessToken;
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    using (var response = await GetHttpClient().SendAsync(request).ConfigureAwait(false))
                    {
                        // Only the first attempt may refresh; a second 401 falls through to
                        // NonRetryableHttpException, because 401 is below 500.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 1)
                        {
                            await RefreshTokenAsync(token).ConfigureAwait(false);
                            continue;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            var message = $"{(int)response.StatusCode} {response.ReasonPhrase} from '{url}'.";
                            // For example, a 503 gives RetryableHttpException and a 404 gives
                            // NonRetryableHttpException; neither is retried here.
                            if ((int)response.StatusCode >= 500)
                                throw new RetryableHttpException(response.StatusCode, message);
                            throw new NonRetryableHttpException(response.StatusCode, message);
                        }
                        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>Downloads a file to a path; an existing file is kept unless canOverwrite.</summary>
        public async Task DownloadFileAsync(string url, string filePath, bool canOverwrite = false)
        {
            // The existence check comes before the download, so a refused overwrite costs no
            // network call.
            if (!canOverwrite && File.Exists(filePath))
                throw new IOException($"File '{filePath}' already exists.");
            var data = await DownloadDataAsync(url).ConfigureAwait(false);
            var folder = Path.GetDirectoryName(filePath);
            // A bare file name has no folder part, so no directory is created for it.
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllBytes(filePath, data);
            Logger.Info($"Downloaded '{url}' to '{filePath}' ({data.Length} bytes).");
        }

        /// <summary>
        /// Blocks the calling thread until the whole download is in memory, then wraps the bytes in
        /// a stream.
        /// </summary>
        public Stream DownloadFileStream(string url) => new MemoryStream(DownloadDataAsync(url).GetAwaiter().GetResult());

        private static byte[] ReadAll(Stream stream)
        {
            // The source stream is only read, not disposed; the caller still owns it.
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
