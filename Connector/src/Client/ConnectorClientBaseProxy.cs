/*
 * Base class for typed proxies that forward calls to a shared ConnectorClient, passing the full
 * name of T as the service name and a method name plus arguments. The constructor calls
 * LockReference on the client and Dispose calls UnlockReference, so each proxy holds the client
 * from creation until it is disposed or finalized. After disposal the client field is null, so the
 * proxy must not be used again. The async variants send the method name without a trailing
 * "Async", so GetItemsAsync is sent as GetItems.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Connector.Client
{
    public abstract class ConnectorClientBaseProxy<T> : IDisposable
    {
        private const string AsyncSuffix = "Async";

        private ConnectorClient client;
        private bool disposed;

        public ConnectorClientBaseProxy(ConnectorClient client)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            client.LockReference();
        }

        protected TResult CallService<TResult>(string methodName, params object[] methodParams)
        {
            return this.client.RunCommand<TResult>(typeof(T).FullName, methodName, methodParams);
        }

        protected async Task<TResult> CallServiceAsync<TResult>(string methodName, params object[] methodParams)
        {
            if (methodName == null)
            {
                throw new ArgumentNullException(nameof(methodName));
            }

            // Only the last five characters are checked; a name that is exactly "Async" becomes an
            // empty string.
            if (methodName.EndsWith(AsyncSuffix))
            {
                methodName = methodName.Substring(0, methodName.Length - AsyncSuffix.Length);
            }

            return await this.client.RunCommandAsync<TResult>(typeof(T).FullName, methodName, methodParams);
        }

        protected async Task<TResult> CallServiceWithCancellationAsync<TResult>(CancellationToken cancellationToken, string methodName, params object[] methodParams)
        {
            if (methodName == null)
            {
                throw new ArgumentNullException(nameof(methodName));
            }

            if (methodName.EndsWith(AsyncSuffix))
            {
                methodName = methodName.Substring(0, methodName.Length - AsyncSuffix.Length);
            }

            var task = this.client.RunCommandAsync<TResult>(typeof(T).FullName, methodName, methodParams);
            // The infinite delay ends only when the token is cancelled, so this wait returns when
            // either the command or the cancellation finishes first. The token is never passed to
            // RunCommandAsync, so cancelling ends only the wait and the command keeps running.
            await Task.WhenAny(task, Task.Delay(-1, cancellationToken)).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return await task;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ConnectorClientBaseProxy()
        {
            this.Dispose(false);
        }

        public virtual void Dispose(bool disposing)
        {
            // The flag stops a second Dispose, or the finalizer after Dispose, from unlocking the
            // client twice.
            if (this.disposed) return;

            client.UnlockReference();
            this.client = null;
            this.disposed = true;
        }
    }
}
