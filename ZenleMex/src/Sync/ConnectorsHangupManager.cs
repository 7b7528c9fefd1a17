/*
 * Once per timer tick, asks ConnectorFactory for connectors reported as hung and tries to
 * terminate each one's process. Every kill attempt is logged, and so is each failure. Exceptions
 * from the check are caught and logged so they never leave the tick, which always completes
 * synchronously with null.
 */
using System.Threading.Tasks;
using Connector.Client;
using TalraVan.Logging;
using TalraVan.Resources;
using Serilog.Context;

namespace ZenleMex.Sync
{
    /// <summary>
    /// Класс для мониторинга модулей, которые не отвечают
    /// </summary>
    public class ConnectorsHangupManager : TimeManager
    {
        public ConnectorsHangupManager() : base(1000 * 60)
        {
        }

        protected override Task<int?> DoWorkAsync()
        {
            using (LogContext.PushProperty("CorrelationId", "_Hang_up"))
            {
                try
                {
                    CheckAndKillHangupModules();
                }
                catch (System.Exception ex)
                {
                    Logger.Error(ex, SyncText.HangupConnectorsCheckFailed);
                }
            }
            return Task.FromResult<int?>(null);
        }

        private void CheckAndKillHangupModules()
        {
            var connectors = ConnectorFactory.GetHangConnectors();
            int? hungPid;
            string errorDetails;

            foreach (var connector in connectors)
            {
                hungPid = connector.ProcessId;

                Logger.Error(string.Format(SyncText.HangupConnectorsKillProcess, connector.ModuleName, hungPid));

                // A successful termination needs no logging beyond the attempt above.
                if (connector.TryTerminateHangProcess(out errorDetails))
                    continue;

                string errorMessage = string.Format(SyncText.HangupConnectorsKillFailed, hungPid);
                // Details from TryTerminateHangProcess are appended only when they contain
                // non-whitespace text.
                if (!string.IsNullOrWhiteSpace(errorDetails))
                    errorMessage += " " + errorDetails;

                Logger.Error(errorMessage);
            }
        }
    }

}
