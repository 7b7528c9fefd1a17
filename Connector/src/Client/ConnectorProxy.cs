/*
 * Holds the settings for one registered connection module, and wraps a connector object so that
 * disposing the wrapper disposes the connector. RegisteredModuleInfo turns the process count into
 * a semaphore. ConnectorProxy<T> forwards disposal and ignores repeat calls.
 */
using System;
using System.Threading;

namespace Connector.Client
{
	/// <summary>
	/// Информация о модуле подключения (плагине), зарегистрированном для работы через контроллер подключений
	/// </summary>
	public class RegisteredModuleInfo
	{
		public string InterfaceName { get; }

		public PlatformBitness Bitness { get; }

		public string ModulePath { get; }

		public Func<ConnectorClient, object> ClientProxyFactory { get; }

		/// <summary>
		/// Starts with processCount free slots. For processCount 3, three Wait calls succeed and a
		/// fourth blocks until one of them calls Release.
		/// </summary>
		public SemaphoreSlim InstanceSemaphore { get; }

		public TimeSpan? WorkTimeout { get; }

		public RegisteredModuleInfo(string interfaceName, PlatformBitness bitness, string modulePath, Func<ConnectorClient, object> clientProxyFactory, int processCount, TimeSpan? workTimeout)
		{
			// A count below 1 is rejected before any property is assigned.
			if (processCount < 1)
				throw new ArgumentOutOfRangeException(nameof(processCount));

			InterfaceName = interfaceName;
			Bitness = bitness;
			ModulePath = modulePath;
			ClientProxyFactory = clientProxyFactory;
			InstanceSemaphore = new SemaphoreSlim(processCount);
			WorkTimeout = workTimeout;
		}
	}

	public class ConnectorProxy<T> : IDisposable where T : class
	{
		private readonly T connector;


		private bool disposed;

		public ConnectorProxy(T connector)
		{
			this.connector = connector ?? throw new ArgumentNullException(nameof(connector));
		}	

		public T Connector => connector;


		public void Dispose()
		{
			Dispose(true);
			// Suppressing finalization here keeps the finalizer from calling Dispose(false) again
			// after an explicit dispose.
			GC.SuppressFinalize(this);
		}

		~ConnectorProxy()
		{
			Dispose(false);
		}

		/// <summary>
		/// Only a connector that implements IDisposable is disposed. The disposed flag turns a
		/// second call into a no-op.
		/// </summary>
		public virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;

			(connector as IDisposable)?.Dispose();

			disposed = true;
		}
	}
}
