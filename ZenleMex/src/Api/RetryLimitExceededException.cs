using System;
using TalraVan.Exceptions;

namespace ZenleMex.Api
{
    /// <summary>
    /// A request kept failing (transport error or a 5xx/429 answer) on every attempt. It is a
    /// JobRetryException, so a job that meets it is retried later as a whole.
    /// </summary>
    public class RetryLimitExceededException : JobRetryException
    {
        public RetryLimitExceededException(string url, Exception lastError)
            : base($"Retry limit exceeded for '{url}': {lastError?.Message}", lastError)
        {
            Url = url;
        }

        public string Url { get; }
    }
}
