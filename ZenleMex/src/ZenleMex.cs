/*
 * Windows service entry point that hosts SyncWcfService in a WCF ServiceHost. Startup runs
 * asynchronously: it sets process-wide TLS and JSON defaults, then creates the service and opens
 * the host. A failure during startup is logged and then the service is stopped.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalraVan.Logging;
using TalraVan.Utils;

namespace ZenleMex
{
    public class ZenleMexService : ServiceBase
    {
        /// <summary>
        /// Static, so a restart closes whatever host the previous start left behind.
        /// </summary>
        private static ServiceHost _serviceHost;

        static ZenleMexService()
        {
        }

        public ZenleMexService()
        {
            ServiceName = "SyncWcfService";
        }

        /// <param name="args"> -console</param>
        public static void Main(string[] args)
        {
            // The flag is matched case-insensitively. Without it, the process runs under the
            // Service Control Manager.
            if (args.Any(a => a.ToLower() == "-console"))
                DebugStart();
            else
                Run(new ZenleMexService());
        }

        private static void DebugStart()
        {
            new ZenleMexService().OnStart(null);
            // Keeps the console process alive, because hosting runs on other threads and Main
            // would otherwise exit.
            Thread.Sleep(TimeSpan.FromDays(10));
        }

        protected override void OnStart(string[] args)
        {
            // StartAsync is not awaited, so OnStart returns to the Service Control Manager while
            // startup continues.
            StartAsync();
        }

        private async Task StartAsync()
        {
            try
            {
                Logger.Info($"Service starting, version {Versions.CurrentVersion}...");

                _serviceHost?.Close();

                var settings = new AppSettings.Settings();

                ConfigureConnectionParameters(settings);

                _serviceHost = new ServiceHost(await SyncWcfService.CreateAsync(settings));
                try
                {
                    _serviceHost.Open();
                    Logger.Info("Service started.");
                }
                catch (AddressAlreadyInUseException ex)
                {
                    // Reports the port of the first base address, or an empty value if there is
                    // none.
                    int? portNumber = _serviceHost.BaseAddresses?.FirstOrDefault()?.Port;
                    Logger.Error(ex, $"Cannot start ZenleMex: Port {portNumber} is already in use.");
                    Stop();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Cannot start ZenleMex.");
                Stop();
            }
        }

        protected override void OnStop()
        {
            if (_serviceHost == null)
                return;

            Logger.Info("Stopping service...");
            // A host that was never opened, or that has already faulted, is only dropped and not
            // closed.
            if (_serviceHost.State == CommunicationState.Opened)
                _serviceHost.Close();
            _serviceHost = null;
            Logger.Info("Service stopped.");
    }

        private static void ConfigureConnectionParameters(AppSettings.Settings settings)
        {
            // Both settings are process-wide and are applied before SyncWcfService.CreateAsync
            // runs. The JSON defaults omit null-valued properties from every JsonConvert call that
            // relies on DefaultSettings.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            JsonConvert.DefaultSettings = (() =>
            {
                var jsonSettings = new JsonSerializerSettings();
                jsonSettings.NullValueHandling = NullValueHandling.Ignore;
                return jsonSettings;
            });
        }
    }
}
