/*
 * Runs an async operation under a Polly wait-and-retry policy. After a failure it waits and tries
 * again, up to retryCount more times, so the default of 2 allows at most three attempts. The
 * exception reaches the caller once retries run out or RetryHandler declines to retry.
 */
using Polly;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalraVan.Utils
{
	public static class SafeRetry
	{
		private static readonly object LockObj = new object();
		private static readonly Random Rnd = new Random();

		public static Task<T> RunAsync<T>(
			Func<Task<T>> asyncAction,
			int retryCount = 2,
			int retryTimeout = 200,
			Func<Exception, bool> shouldRetryFunc = null
		)
		{
			return RunAsync(asyncAction, CancellationToken.None, retryCount, retryTimeout, shouldRetryFunc);
		}

		public static Task<T> RunAsync<T>(
			Func<Task<T>> asyncAction,
			CancellationToken cancellationToken,
			int retryCount = 2,
			int retryTimeout = 200,
			Func<Exception, bool> shouldRetryFunc = null
		)
		{
			if (asyncAction == null)
				throw new ArgumentNullException(nameof(asyncAction));

			var policy = Policy
				.Handle<Exception>(exception => RetryHandler(cancellationToken, shouldRetryFunc, exception))
				.WaitAndRetryAsync(retryCount, _ => GetDelayTimeout(retryTimeout));

			return policy.ExecuteAsync(asyncAction);
		}

		private static bool RetryHandler(CancellationToken cancellationToken, Func<Exception, bool> shouldRetryFunc, Exception exception)
		{
			// A cancellation is retried unless the caller's own token requested it, so an
			// OperationCanceledException from another source still counts as an ordinary failure.
			if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
				return false;

			return (exception is ThreadAbortException) is false
					&& (shouldRetryFunc == null || shouldRetryFunc(exception));
		}

		private static TimeSpan GetDelayTimeout(int timeout)
		{
			lock (LockObj)
			{
				// The lock is there because Random is not thread-safe. With the default of 200,
				// the delay falls between 200 and 399 ms.
				return TimeSpan.FromMilliseconds(timeout + Rnd.Next(timeout));
			}
		}
	}
}
