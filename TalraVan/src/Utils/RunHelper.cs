/*
 * Wraps async delegates with two policies: retrying on any exception after a delay taken from a
 * list, and running under a timeout. Every timeout overload funnels into the generic token-taking
 * one. It races the action against a delay that shares one cancellation source, cancels whichever
 * loses, and on timeout gives the action a fixed grace period before throwing or calling the
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalraVan.Utils
{
    public static class RunHelper
    {
        /// <summary>
        /// How long a timed-out action may keep running after cancellation before the caller stops
        /// waiting for it.
        /// </summary>
        private static readonly TimeSpan AbandonedTaskGraceTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Runs the action once, then once more for each entry in retryTimes, each entry being a
        /// delay in seconds. For {1, 5}, an action that keeps failing runs three times, waiting 1 s
        /// and then 5 s, and the third exception is rethrown. exHandler sees every exception, the
        /// final one included, and an exception it throws ends the loop.
        /// </summary>
        public static async Task<T> RunWithRetryAsync<T>(
            Func<Task<T>> action,
            IReadOnlyCollection<int> retryTimes,
            Func<Exception, Task> exHandler = null
        )
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (retryTimes == null) throw new ArgumentNullException(nameof(retryTimes));
            if (retryTimes.Count == 0) throw new InvalidOperationException("Retry intervals are not set.");

            using (var retryEnumerator = retryTimes.GetEnumerator())
            {
                while (true)
                    try
                    {
                        return await action();
                    }
                    catch (Exception ex)
                    {
                        if (exHandler != null)
                            await exHandler(ex);

                        if (retryEnumerator.MoveNext())
                            await Task.Delay(retryEnumerator.Current * 1000);
                        else
                            throw;
                    }
            }
        }

        public static async Task RunWithTimeoutAsync(
            Func<CancellationToken, Task> action,
            TimeSpan timeout,
            Func<Task> timeoutHandler = null
        )
        {
            // The action receives the token, and both callbacks return a throwaway bool so they
            // fit the generic overload.
            await RunWithTimeoutAsync<bool>(async ct =>
            {
                await action(ct);
                return true;
            }, timeout, async () =>
            {
                if (timeoutHandler != null)
                    await timeoutHandler();
                return true;
            });
        }

        public static async Task RunWithTimeoutAsync(
            Func<Task> action,
            TimeSpan timeout,
            Func<Task> timeoutHandler = null
        )
        {
            await RunWithTimeoutAsync<bool>(async ct =>
            {
                await action();
                return true;
            }, timeout, async () =>
            {
                if (timeoutHandler != null)
                    await timeoutHandler();
                return true;
            });
        }

        public static async Task<T> RunWithTimeoutAsync<T>(
            Func<Task<T>> action,
            TimeSpan timeout,
            Func<Task<T>> timeoutHandler = null
        )
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            return await RunWithTimeoutAsync(ct => action(), timeout, timeoutHandler);
        }

        public static async Task<T> RunWithTimeoutAsync<T>(
            Func<CancellationToken, Task<T>> action,
            TimeSpan timeout,
            Func<Task<T>> timeoutHandler = null
        )
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            using (var cts = new CancellationTokenSource())
            {
                // Task.Run starts the action off the caller's context. The delay shares the token,
                // so a single Cancel both signals the action and stops the timer.
                var actionTask = Task.Run(async () => await action(cts.Token));
                var delayTask = Task.Delay(timeout, cts.Token);
                await Task.WhenAny(actionTask, delayTask);

                // A completed task here may also be faulted or cancelled, and awaiting it rethrows
                // that outcome to the caller.
                if (actionTask.IsCompleted)
                {
                    cts.Cancel();
                    return await actionTask;
                }

                cts.Cancel();

                // The action only gets a request to stop. Its result and any exception are
                // discarded, and it may still be running when the grace period ends.
                await WaitAbandonedTaskToFinishAsync(actionTask);

                if (timeoutHandler == null)
                    throw new TimeoutException();

                return await timeoutHandler();
            }
        }

        private static async Task WaitAbandonedTaskToFinishAsync(Task abandonedTask)
        {
            try
            {
                var completed = await Task.WhenAny(abandonedTask, Task.Delay(AbandonedTaskGraceTimeout));
                if (completed == abandonedTask)
                    await abandonedTask;
            }
            catch
            {
                // Ignored
            }
        }
    }
}
