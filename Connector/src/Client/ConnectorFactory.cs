/*
 * Keeps a static table of connector executables keyed by interface full name and bitness, filled
 * once by the static constructor, and creates a proxy that owns a newly started ConnectorClient.
 * Before a client is created, CreateProxyInternal waits on the chosen module's InstanceSemaphore.
 * That slot is released when the client's last reference is unlocked, or at once if creation
 * fails. Live clients are tracked together with their module so that GetHangConnectors can compare
 * each one against its module's WorkTimeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Concurrent;
using System.Threading;
using Connector.ClientProxy;
using Connector.Tools;

namespace Connector.Client
{
	/// <summary>
	/// фабрика коннекторов
	/// </summary>
	public static class ConnectorFactory
	{
		/// <summary>
		/// таймаут на ожидание освобождения процесса коннектора для новой команды по умолчанию
		/// </summary>
		static readonly TimeSpan WaitForFreeConnectorModuleDefaultTime = TimeSpan.FromMinutes(5);

		/// <summary>
		/// Written only through Register in the static constructor, then only read by
		/// CreateProxyInternal.
		/// </summary>
		static readonly List<RegisteredModuleInfo> registeredModules = new();

		static TimeSpan dataSourceConnectorWorkTimeout;

		static TimeSpan oneSConnectorWorkTimeout;

		/// <summary>
		/// создать прокси для спрятанного коннектора
		/// </summary>
		/// <param name="platformBitness">платформа спрятанного коннектора</param>
		/// <param name="waitTimeout">таймаут на ожидание освобождения коннектора (5 минут, если не задан)</param>
		/// <typeparam name="T">тип интерфейса спрятанного коннектора</typeparam>
		/// <returns>прокси для спрятанного коннектора</returns>
		public static ConnectorProxy<T> CreateProxy<T>(PlatformBitness platformBitness = PlatformBitness.Any, TimeSpan? waitTimeout = default) where T : class
		{
			// Throws ConnectorException when no module matches; a null wait becomes 5 minutes.
			return CreateProxyInternal<T>(platformBitness, false, waitTimeout ?? WaitForFreeConnectorModuleDefaultTime);
		}

		/// <summary>
		/// попытаться создать прокси для спрятанного коннектора
		/// </summary>
		/// <param name="platformBitness">платформа спрятанного коннектора</param>
		/// <param name="waitTimeout">таймаут на ожидание освобождения коннектора (5 минут, если не задан)</param>
		/// <typeparam name="T">тип интерфейса спрятанного коннектора</typeparam>
		/// <returns>прокси для спрятанного коннектора</returns>
		/// <exception cref="ConnectorException">в случае ошибки</exception>
        public static ConnectorProxy<T> TryCreateProxy<T>(PlatformBitness platformBitness = PlatformBitness.Any, TimeSpan? waitTimeout = default) where T : class
        {
            // Returns null when no module matches; a slot wait timeout or a failed start still
            // throws.
            return CreateProxyInternal<T>(platformBitness, true, waitTimeout ?? WaitForFreeConnectorModuleDefaultTime);
        }

        static ConnectorProxy<T> CreateProxyInternal<T>(PlatformBitness platformBitness, bool skipModuleNotFoundException, TimeSpan waitTimeout) where T : class
        {
            // A zero value is treated as Any.
            platformBitness = platformBitness == default ? PlatformBitness.Any : platformBitness;

            // On a 32-bit OS the x64 flag is cleared from the search mask, so x64 registrations
            // fail the overlap test below; a request for x64 alone becomes an empty mask and finds
            // nothing.
            var searchPlatformBitness = Environment.Is64BitOperatingSystem
                ? platformBitness
                : platformBitness & ~PlatformBitness.x64;

            var interfaceName = typeof(T).FullName;

            // A candidate needs the exact interface full name and at least one bitness flag in
            // common with the mask.
            var moduleInfo = ChooseRegisteredModuleInfo(registeredModules.Where(m => string.Equals(m.InterfaceName, interfaceName) && (m.Bitness & searchPlatformBitness) != default).ToArray(), searchPlatformBitness);

            if (moduleInfo is null)
            {
                if (skipModuleNotFoundException)
                    return null;
                throw new ConnectorException($"module not found: {interfaceName}, {platformBitness}", ConnectorExceptionCode.Processing);
            }

            // Blocks for up to waitTimeout for a free slot; the slot stays taken until
            // OnFreeReference fires or the catch below releases it.
            if (!moduleInfo.InstanceSemaphore.Wait(waitTimeout))
                throw new ConnectorException($"wait connector module '{moduleInfo.ModulePath}' timeout", ConnectorExceptionCode.Timeout);

            ConnectorClient connectorClient = null;
            T clientProxy = null;

            try
            {
                connectorClient = CreateConnectorClient(moduleInfo);
                clientProxy = moduleInfo.ClientProxyFactory.Invoke(connectorClient) as T;

                // Started after the proxy exists, so a missing executable or a failed start goes
                // through the cleanup below.
                connectorClient.StartProcess();

                return new ConnectorProxy<T>(clientProxy);
            }
            catch
            {
                // Undoes creation: drops the client from hang tracking, suppresses the proxy's
                // finalization, frees the slot and rethrows.
                if (connectorClient is not null)
                    liveClients.TryRemove(connectorClient, out _);

                if (clientProxy is not null)
                    GC.SuppressFinalize(clientProxy);

                moduleInfo.InstanceSemaphore.Release();
                throw;
            }
        }

        /// <summary>
        /// найти путь к спрятанному коннектору
        /// </summary>
        /// <param name="name">наименование коннектора</param>
        /// <returns>путь к исполняемому файлу</returns>
        /// <exception cref="FileNotFoundException">в случае отсутствия спрятанного коннектора</exception>
        private static string BuidlProductionModulePath(string name)
		{
			// Looks first for name.exe beside this assembly, then in a project tree three levels
			// up, and falls back to the first path so that StartProcess reports the missing file.
			var assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			// Names and the fallback path are written with '\'; on Linux the separator is '/'.
			var productionLocation = Path.Combine(assemblyLocation, $"{name}.exe".Replace('\\', Path.DirectorySeparatorChar));

			if (File.Exists(productionLocation))
				return productionLocation;

			// An assembly path containing "Release" selects bin\Release, otherwise bin\Debug. For
			// "x86\\GPx86Connector" the second path is
			// ..\..\..\x86\GPx86Connector\bin\Debug\x86\GPx86Connector.exe.
			var isDebug = assemblyLocation.Contains("Release");

			var location = Path.Combine(assemblyLocation, ("..\\..\\..\\" + name + "\\bin\\" + (isDebug ? "Release" : "Debug") + $"\\{name}.exe").Replace('\\', Path.DirectorySeparatorChar));

			if (File.Exists(location))
				return location;

			return productionLocation;
		}

		/// <summary>
		/// The path is resolved once, at registration. A null workTimeout leaves the module out of
		/// GetHangConnectors, and processCount defaults to 1.
		/// </summary>
		private static void Register<T>(string name, PlatformBitness bitness, Func<ConnectorClient, object> clientProxyFactory, int processCount = 1, TimeSpan? workTimeout = null)
		{
			var path = BuidlProductionModulePath(name);

			var interfaceName = typeof(T).FullName;

			// Duplicates are judged by interface name and exact bitness, while lookup uses flag
			// overlap.
			if (registeredModules.Any(m => m.InterfaceName == interfaceName && m.Bitness == bitness))
				throw new ConnectorException($"interface '{interfaceName}'/{bitness} is already registered", ConnectorExceptionCode.Processing);

			registeredModules.Add(new RegisteredModuleInfo(interfaceName, bitness, path, clientProxyFactory, processCount, workTimeout));
		}

		/// <summary>
		/// зарегистрированные коннекторы
		/// </summary>
		static ConnectorFactory()
		{
			// Per-registration instance limits, passed to Register as processCount.
			const int dataSourceConcurrentInstances = 4;
			const int oneSConcurrentInstances = 3;

			const int quickbooksConcurrentInstances = 1;
			const int gpConcurrentInstances = 1;
			const int sapConcurrentInstances = 1;

			dataSourceConnectorWorkTimeout = TimeSpan.FromMinutes(20);
			oneSConnectorWorkTimeout = TimeSpan.FromMinutes(60);

			// ODBC => x86, x64
			Register<Interfaces.IDataSourceProviderAsync>("DataSourceX86Connector", PlatformBitness.x86, c => new DataSourceProviderProxy(c), dataSourceConcurrentInstances, dataSourceConnectorWorkTimeout);
			Register<Interfaces.IDataSourceProviderAsync>("DataSourceX64Connector", PlatformBitness.x64, c => new DataSourceProviderProxy(c), dataSourceConcurrentInstances, dataSourceConnectorWorkTimeout);

			// V83 => x86, x64
			Register<Interfaces.IOneSProviderAsync>("OneSx86Connector", PlatformBitness.x86, c => new OneSProviderProxy(c), oneSConcurrentInstances, oneSConnectorWorkTimeout);
			// The same executables are registered again for a second interface just below; the
			// duplicate check is per interface, so these become separate entries.
			Register<Interfaces.IOneSProviderAsync>("OneSx64Connector", PlatformBitness.x64, c => new OneSProviderProxy(c), oneSConcurrentInstances, oneSConnectorWorkTimeout);

			// 1cHRM => x86, x64
			Register<Interfaces.IOneSHRMProviderAsync>("OneSx86Connector", PlatformBitness.x86, c => new OneSHRMProviderProxy(c), oneSConcurrentInstances, oneSConnectorWorkTimeout);
			Register<Interfaces.IOneSHRMProviderAsync>("OneSx64Connector", PlatformBitness.x64, c => new OneSHRMProviderProxy(c), oneSConcurrentInstances, oneSConnectorWorkTimeout);

			// QB => x86
			Register<Interfaces.IQBProviderAsync>("QBx86Connector", PlatformBitness.x86, c => new QBProviderProxy(c), quickbooksConcurrentInstances);

			// GP => x86, x64
			Register<Interfaces.IGPProviderAsync>("x86\\GPx86Connector", PlatformBitness.x86, c => new GPProviderProxy(c), gpConcurrentInstances);
			// Backslashes in these names become the platform separator when the path is built.
			Register<Interfaces.IGPProviderAsync>("x64\\GPx64Connector", PlatformBitness.x64, c => new GPProviderProxy(c), gpConcurrentInstances);

			// SAP => x86, x64
			Register<Interfaces.ISAPProviderAsync>("x86\\SAPx86Connector", PlatformBitness.x86, c => new SAPProviderProxy(c), sapConcurrentInstances);
			Register<Interfaces.ISAPProviderAsync>("x64\\SAPx64Connector", PlatformBitness.x64, c => new SAPProviderProxy(c), sapConcurrentInstances);

			// SAP Business 1 v9
			Register<Interfaces.ISAPB1v9ProviderAsync>("x86\\SAPB1x86Connector", PlatformBitness.x86, c => new SAPB1v9ProviderProxy(c), sapConcurrentInstances);
			Register<Interfaces.ISAPB1v9ProviderAsync>("x64\\SAPB1x64Connector", PlatformBitness.x64, c => new SAPB1v9ProviderProxy(c), sapConcurrentInstances);

			// SAP Business 1 v10
			Register<Interfaces.ISAPB1v10ProviderAsync>("x86\\SAPB1v10x86Connector", PlatformBitness.x86, c => new SAPB1v10ProviderProxy(c), sapConcurrentInstances);
			Register<Interfaces.ISAPB1v10ProviderAsync>("x64\\SAPB1v10x64Connector", PlatformBitness.x64, c => new SAPB1v10ProviderProxy(c), sapConcurrentInstances);

			// ORADB connector => x86, x64
			Register<Interfaces.IOraDbProviderAsync>("x86\\ORADBx86Connector", PlatformBitness.x86, c => new OraDbProviderProxy(c));
			// Left at the defaults: one process and no work timeout.
			Register<Interfaces.IOraDbProviderAsync>("x64\\ORADBx64Connector", PlatformBitness.x64, c => new OraDbProviderProxy(c));

			// InfViewIntegration => x86
			Register<Interfaces.IInfVProviderAsync>("InfVx86Connector", PlatformBitness.x86, c => new InfVProviderProxy(c));
		}

		/// <summary>
		/// Maps each client to its module from creation until its last reference is unlocked or
		/// creation fails.
		/// </summary>
		static readonly ConcurrentDictionary<ConnectorClient, RegisteredModuleInfo> liveClients = new();

		/// <summary>
		/// Клиенты, чьи процессы обработчика запущены, и для которых истек таймаут выполнения запроса
		/// </summary>
		/// <returns>список потенциально зависших клиентов (могут освободиться штатным путем)</returns>
		public static IReadOnlyList<ConnectorClient> GetHangConnectors()
		{
			var result = new List<ConnectorClient>();
			foreach (var pair in liveClients)
			{
				// Modules without a WorkTimeout are skipped; a client is reported when its process
				// is running and more than the timeout has passed since it last sent a command.
				if (pair.Value.WorkTimeout is { } timeout && pair.Key.IsHang(timeout))
					result.Add(pair.Key);
			}

			return result;
		}

		static ConnectorClient CreateConnectorClient(RegisteredModuleInfo module)
		{
			var client = new ConnectorClient(module.ModulePath);
			// Added before the process starts, which is why the failure path in
			// CreateProxyInternal must remove it.
			liveClients[client] = module;
			// On the last Unlock the handler stops tracking the client, frees the slot and
			// disposes the client. The slot is freed before Dispose waits for exit, so a waiting
			// creator can start a new process while the old one is still closing.
			client.OnFreeReference += (sender, e) => Safe.Execute(() =>
			{
				liveClients.TryRemove((ConnectorClient)sender, out _);
				module.InstanceSemaphore.Release();
				((ConnectorClient)sender).Dispose();
			});

			return client;
		}

		/// <summary>
		/// выбрать информацию о зарегистрированном коннекторе
		/// </summary>
		/// <param name="modules">доступные для выбора коннекторы</param>
		/// <param name="platformBitness">предпочтительная платформа</param>
		/// <returns>информация о зарегистрированном коннекторе</returns>
		static RegisteredModuleInfo ChooseRegisteredModuleInfo(RegisteredModuleInfo[] modules, PlatformBitness platformBitness)
		{
			if (modules is null)
				throw new ArgumentNullException(nameof(modules));

			// A single candidate is returned without a bitness check; an empty array falls through
			// and yields null.
			if (modules.Length == 1)
				return modules[0];

			RegisteredModuleInfo module = null;

			// x64 is preferred only inside a 64-bit process when the mask allows it. A 32-bit
			// process on a 64-bit OS asking for Any skips this and takes the x86 module.
			if (Environment.Is64BitProcess && (platformBitness & PlatformBitness.x64) != default)
				module = modules.FirstOrDefault(m => (m.Bitness & PlatformBitness.x64) != default);

			if (module is null && (platformBitness & PlatformBitness.x86) != default)
				module = modules.FirstOrDefault(m => (m.Bitness & PlatformBitness.x86) != default);

			return module;
		}
	}
}
