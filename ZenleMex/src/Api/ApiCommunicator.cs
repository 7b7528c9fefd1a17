/*
 * Talks to the cloud API over HTTP. GetAccessTokenAsync posts the login and secret key and stores
 * the token and endpoint addresses from a successful answer. RefreshTokenAsync wraps it behind a
 * one-at-a-time lock, so concurrent refused calls lead to a single sign-in. SendAsync is the
 * common path for authorized calls: it signs in when no token is held, then adds the bearer header
 * and sends through the HttpClient that GetHttpClient caches per proxy setting. Its text answer
 * then goes to Deserialize and one of the ThrowOn… checks. AccessToken and Endpoints are state
 * that these methods share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;
using TalraVan.Utils;
using ZenleMex.Api.Exceptions;
using ZenleMex.Api.Requests;
using ZenleMex.AppSettings;
using ZenleMex.ImportExport;
using ClientTask = LorlerexApiClient.Task;
using FormResponse = LorlerexApiClient.FormResponse;
using FormRegisterResponse = LorlerexApiClient.FormRegisterResponse;
using TaskCommentRequest = LorlerexApiClient.TaskCommentRequest;
using TaskResponse = LorlerexApiClient.TaskResponse;
using TaskWithComments = LorlerexApiClient.TaskWithComments;

namespace ZenleMex.Api
{
    /// <summary>
    /// Client of the Lorlerex cloud API. Signs in with the login and secret key held in Settings
    /// (read at every sign-in, so a credentials change takes effect at once), keeps the access
    /// token and the endpoint addresses the sign-in returns, and signs in again when a call is
    /// refused for its token. Transport failures and 5xx/429 answers are retried a few times.
    /// </summary>
    public partial class ApiCommunicator : IApiCommunicator
    {
        /// <summary>
        /// Bounds both the SendAsync loop and the path upload loop in the partial file; combined,
        /// those allow up to nine sends for one path upload.
        /// </summary>
        private const int MaxAttempts = 3;
        /// <summary>
        /// Fixed pause between SendAsync tries; there is no pause after the last try.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Set on every HttpClient built by GetHttpClient; a timed-out request surfaces as
        /// TaskCanceledException, which the SendAsync filter examines.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Null members are left out of serialized bodies, and null JSON values are skipped when
        /// reading.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Error codes that IsTokenError looks for in an answer body; a match makes SendAsync sign
        /// in again and repeat the call.
        /// </summary>
        private static readonly string[] TokenErrorCodes =
        {
            LorlerexApiError.RevokedTokenErrorCode,
            LorlerexApiError.InvalidTokenErrorCode,
            LorlerexApiError.ExpiredTokenErrorCode,
            LorlerexApiError.TokenNotSpecifiedErrorCode
        };

        /// <summary>
        /// A sign-in failure carrying one of these codes, or a 401/403 status, is classed as
        /// InvalidCredentials rather than ServerFailure.
        /// </summary>
        private static readonly string[] InvalidCredentialsErrorCodes =
        {
            "invalid_credentials",
            ApiExceptionModel.InvalidLoginOrPasswordErrorCode,
            ApiExceptionModel.InvalidLoginOrSecurityKeyErrorCode,
            ApiExceptionModel.InvalidClientIdErrorCode
        };

        private readonly SyncWcfService _service;
        private readonly Settings _settings;
        /// <summary>
        /// Allows one sign-in at a time, so several calls refused together do not each sign in.
        /// </summary>
        private readonly SemaphoreSlim _authLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards _http and _httpProxyKey, which are read and replaced together.
        /// </summary>
        private readonly object _httpLock = new object();
        private HttpClient _http;
        /// <summary>
        /// The proxy key that _http was built for; a different key makes GetHttpClient build a new
        /// client.
        /// </summary>
        private string _httpProxyKey;

        public ApiCommunicator(SyncWcfService service, Settings settings)
        {
            _service = service;
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>The current access token; null before the first sign-in.</summary>
        public string AccessToken { get; private set; }

        /// <summary>Addresses returned by the last successful sign-in; null before it.</summary>
        public EndpointManager Endpoints { get; private set; }

        #region Sign-in

        /// <summary>
        /// Signs in with the credentials currently in Settings. Refused credentials give
        /// InvalidCredentials, any other answer without a token ServerFailure; transport errors
        /// and cancellation are thrown to the caller.
        /// </summary>
        public async Task<GetAccessTokenResult> GetAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            // Settings are read fresh on each sign-in rather than kept in fields.
            var login = _settings.Login;
            var secretKey = _settings.SecretKey;
            // Whitespace-only values are refused here without sending any request.
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(secretKey))
                return new GetAccessTokenResult(GetAccessTokenResultCode.InvalidCredentials, "Login or secret key is empty.");

            var url = string.IsNullOrWhiteSpace(_settings.Server)
                ? EndpointManager.AccountsServerAuthorizationUrl
                : EndpointManager.GetClusterServerAuthorizationUrl(_settings.Server);

            // The anonymous type fixes the JSON property names as "login" and "security_key".
            var body = JsonConvert.SerializeObject(new { login, security_key = secretKey }, JsonSettings);
            // This goes straight to the HttpClient, not through SendAsync, so it carries no bearer
            // header and has no retry. It also cannot recurse into RefreshTokenAsync, which calls
            // this method while holding the lock.
            using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") })
            using (var response = await GetHttpClient().SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                // The body is read whatever the status, because failure answers carry the error
                // code and message used below.
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                AccessTokenResponse tokenResponse = null;
                try
                {
                    // A body that is not JSON leaves tokenResponse null and falls through to the
                    // status-based classification.
                    tokenResponse = JsonConvert.DeserializeObject<AccessTokenResponse>(text, JsonSettings);
                }
                catch (JsonException)
                {
                }

                // Success needs both a 2xx status and a non-empty token; a 2xx answer without a
                // token is treated as a failure.
                if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(tokenResponse?.AccessToken))
                {
                    // The cluster addresses default to the server signed in to when the answer
                    // leaves them out.
                    var baseUrl = tokenResponse.BaseUrl ?? _settings.Server ?? EndpointManager.BaseUrls.MainCloudUrl;
                    // For example, an answer with BaseUrl "b" but no ApiUrl or FilesUrl gives all
                    // three addresses "b"; with no BaseUrl either, the configured server is used,
                    // then the main cloud URL.
                    Endpoints = new EndpointManager(baseUrl, tokenResponse.ApiUrl ?? baseUrl, tokenResponse.FilesUrl ?? baseUrl);
                    AccessToken = tokenResponse.AccessToken;
                    Logger.Info($"Signed in as '{login}' to {baseUrl}.");
                    return new GetAccessTokenResult(GetAccessTokenResultCode.Success);
                }

                // The first non-null of the answer's Error, then Message, then the HTTP reason
                // phrase.
                var errorText = tokenResponse?.Error ?? tokenResponse?.Message ?? response.ReasonPhrase;
                // For example, a 400 with code invalid_credentials, or any 401/403, gives
                // InvalidCredentials; a 500 whose code is not in the list gives ServerFailure.
                if (InvalidCredentialsErrorCodes.Contains(tokenResponse?.ErrorCode)
                    || response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    Logger.Info($"Sign-in of '{login}' refused: {errorText}");
                    return new GetAccessTokenResult(GetAccessTokenResultCode.InvalidCredentials, errorText);
                }

                Logger.Info($"Sign-in of '{login}' failed: {(int)response.StatusCode} {errorText}");
                return new GetAccessTokenResult(GetAccessTokenResultCode.ServerFailure, errorText);
            }
        }

        /// <summary>Signs in on first use and returns the endpoint addresses.</summary>
        public async Task<EndpointManager> GetEndpoints()
        {
            // A null refused token makes RefreshTokenAsync sign in whenever either value is still
            // missing.
            if (Endpoints == null || AccessToken == null)
                await RefreshTokenAsync(null).ConfigureAwait(false);
            return Endpoints;
        }

        /// <summary>
        /// Signs in again unless another caller already replaced the token that was refused.
        /// A refused sign-in raises TokenRequiredException.
        /// </summary>
        private async Task RefreshTokenAsync(string refusedToken)
        {
            // The wait takes no cancellation token, so a caller blocks until the sign-in ahead of
            // it finishes.
            await _authLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // For example, callers A and B are both refused token T; A signs in and gets T2,
                // then B enters, sees T2 differs from T and returns without signing in again.
                if (AccessToken != null && Endpoints != null && AccessToken != refusedToken)
                    return;
                var result = await GetAccessTokenAsync().ConfigureAwait(false);
                // The result code's name becomes the error code, e.g. "InvalidCredentials";
                // callers let TokenRequiredException pass through without retrying.
                if (result.Code != GetAccessTokenResultCode.Success)
                    throw new TokenRequiredException(new LorlerexApiError { Code = result.Code.ToString(), Message = result.ErrorText ?? result.Code.ToString() });
            }
            finally
            {
                // The release sits in finally, so a sign-in that throws does not leave later
                // callers waiting forever.
                _authLock.Release();
            }
        }

        #endregion

        #region Transport

        /// <summary>
        /// One HttpClient per proxy setting; a changed proxy in Settings gives a new client.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            // Every proxy setting is part of the key, so changing only the password still gives a
            // new client.
            var proxyKey = $"{_settings.ProxyIp}|{_settings.ProxyPort}|{_settings.ProxyUserName}|{_settings.ProxyPassword}";
            lock (_httpLock)
            {
                if (_http != null && proxyKey == _httpProxyKey)
                    return _http;
                var handler = new HttpClientHandler();
                if (!string.IsNullOrWhiteSpace(_settings.ProxyIp))
                {
                    // For example, ProxyIp "proxy.local" with ProxyPort "8080" gives
                    // "proxy.local:8080"; without a port, the address alone is used.
                    var address = string.IsNullOrWhiteSpace(_settings.ProxyPort) ? _settings.ProxyIp : _settings.ProxyIp + ":" + _settings.ProxyPort;
                    var proxy = new WebProxy(address);
                    // Proxy credentials are set only when a user name is present; the password
                    // alone is ignored.
                    if (!string.IsNullOrEmpty(_settings.ProxyUserName))
                        proxy.Credentials = new NetworkCredential(_settings.ProxyUserName, _settings.ProxyPassword);
                    handler.Proxy = proxy;
                    handler.UseProxy = true;
                }
                _http = new HttpClient(handler) { Timeout = RequestTimeout };
                _httpProxyKey = proxyKey;
                return _http;
            }
        }

        /// <summary>
        /// Sends a request with the bearer token, signing in first when there is none. A 401
        /// answer or a v3 token error signs in again and repeats once; transport errors and
        /// 5xx/429 answers are repeated up to MaxAttempts, then RetryLimitExceededException.
        /// Other answers, errors included, are returned as text for the caller to read.
        /// </summary>
        private async Task<string> SendAsync(HttpMethod method, string url, Func<HttpContent> content, bool retryOnTokenError = true)
        {
            // Signs in before the first try, so the header below has a token to carry.
            if (AccessToken == null)
                await RefreshTokenAsync(null).ConfigureAwait(false);

            Exception lastError = null;
            for (var attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                // The token is read on each attempt, so a sign-in made by another caller between
                // tries is picked up.
                var token = AccessToken;
                try
                {
                    using (var request = new HttpRequestMessage(method, url))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        // The factory builds new content for each attempt, because disposing the
                        // request also disposes its content.
                        request.Content = content?.Invoke();
                        using (var response = await GetHttpClient().SendAsync(request).ConfigureAwait(false))
                        {
                            var text = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // The repeat runs with retryOnTokenError false and its own MaxAttempts
                            // loop; a second 401 there is returned as text instead of signing in
                            // yet again.
                            if (retryOnTokenError && (response.StatusCode == HttpStatusCode.Unauthorized || IsTokenError(text)))
                            {
                                await RefreshTokenAsync(token).ConfigureAwait(false);
                                return await SendAsync(method, url, content, false).ConfigureAwait(false);
                            }
                            // The exception is thrown inside the try so that the catch filter
                            // below retries it; the body read above is discarded.
                            if ((int)response.StatusCode >= 500 || (int)response.StatusCode == 429)
                                throw new RetryableHttpException(response.StatusCode, $"{(int)response.StatusCode} {response.ReasonPhrase} from '{url}'.");
                            // A body that starts with "<" after whitespace is taken as an HTML
                            // page and thrown without retry.
                            if (text != null && text.TrimStart().StartsWith("<"))
                                throw new HtmlInsteadOfJsonException(url);
                            // Any other status, 4xx included, comes back as plain text for
                            // Deserialize and the ThrowOn… checks.
                            return text;
                        }
                    }
                }
                catch (Exception e) when (e is RetryableHttpException || e is HttpRequestException || e is WebException
                                          || (e is TaskCanceledException && !((TaskCanceledException)e).CancellationToken.IsCancellationRequested))
                {
                    // The filter retries only retryable statuses, HttpRequestException,
                    // WebException, and a TaskCanceledException whose token is not marked as
                    // cancelled; any other exception leaves the loop at once.
                    lastError = e;
                    Logger.Info($"Request to '{url}' failed (attempt {attempt} of {MaxAttempts}): {e.Message}");
                    if (attempt < MaxAttempts)
                        await Task.Delay(RetryDelay).ConfigureAwait(false);
                }
            }
            // For example, three 503 answers in a row end here, with the third
            // RetryableHttpException as the inner error.
            throw new RetryLimitExceededException(url, lastError);
        }

        private static bool IsTokenError(string text)
        {
            // A cheap ordinal, case-sensitive check: bodies that do not contain "Authorization"
            // are never parsed here.
            if (string.IsNullOrEmpty(text) || text.IndexOf("Authorization", StringComparison.Ordinal) < 0)
                return false;
            try
            {
                // Only a parsed v3 error code that appears in TokenErrorCodes counts; a body that
                // is not JSON counts as no token error.
                var code = JsonConvert.DeserializeObject<ApiResponseBase>(text, JsonSettings)?.ApiError?.Code;
                return code != null && TokenErrorCodes.Contains(code);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static T Deserialize<T>(string url, string text)
        {
            // An empty body and malformed JSON both become DeserializationException naming the
            // URL.
            if (string.IsNullOrWhiteSpace(text))
                throw new DeserializationException(url);
            try
            {
                return JsonConvert.DeserializeObject<T>(text, JsonSettings);
            }
            catch (JsonException)
            {
                throw new DeserializationException(url);
            }
        }

        private static Func<HttpContent> Json(object data)
        {
            // The body is serialized once, and each call to the factory wraps the same string in
            // fresh StringContent.
            var body = JsonConvert.SerializeObject(data, JsonSettings);
            return () => new StringContent(body, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// GetAsync, PostAsync and PutAsync only pair SendAsync with Deserialize; checking the
        /// answer for an API error is left to the caller.
        /// </summary>
        private async Task<T> GetAsync<T>(string url) =>
            Deserialize<T>(url, await SendAsync(HttpMethod.Get, url, null).ConfigureAwait(false));

        private async Task<T> PostAsync<T>(string url, object data) =>
            Deserialize<T>(url, await SendAsync(HttpMethod.Post, url, Json(data)).ConfigureAwait(false));

        private async Task<T> PutAsync<T>(string url, object data) =>
            Deserialize<T>(url, await SendAsync(HttpMethod.Put, url, Json(data)).ConfigureAwait(false));

        /// <summary>Throws LorlerexApiV3Exception when a v3 answer carries an error.</summary>
        private static T ThrowOnError<T>(T response) where T : ApiResponseBase
        {
            // A null response passes through unchanged.
            if (response?.ApiError != null)
                throw new LorlerexApiV3Exception(response.ApiError);
            return response;
        }

        /// <summary>Throws LorlerexApiV4Exception when a v4 answer carries an error.</summary>
        private static T ThrowOnV4Error<T>(T response) where T : ApiV4ResponseBase
        {
            // Either a non-empty message or a non-empty code counts as an error; the code is used
            // as the message when no message is given.
            if (!string.IsNullOrEmpty(response?.Error) || !string.IsNullOrEmpty(response?.ErrorCode))
                throw new LorlerexApiV4Exception(response.Error ?? response.ErrorCode, response.ErrorCode);
            return response;
        }

        /// <summary>Throws LorlerexClientException when a v4 task/form answer carries an error.</summary>
        private static T ThrowOnClientError<T>(T response, string url) where T : LorlerexApiClient.ResponseBase
        {
            // Unlike the two checks above, this treats a null answer as a
            // DeserializationException, and any non-null ErrorCode as an error.
            if (response == null)
                throw new DeserializationException(url);
            if (!string.IsNullOrEmpty(response.Error) || response.ErrorCode != null)
                throw new LorlerexClientException($"Lorlerex API error for '{url}': {response.Error ?? response.ErrorCode.ToString()}",
                    response.ErrorCode, response.Error, response.Error);
            return response;
        }

        #endregion
    }
}
