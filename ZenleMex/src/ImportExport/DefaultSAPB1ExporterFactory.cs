/*
 * Builds an SAP Business One provider wrapper from data-contract connection settings. It copies
 * the login, server and company fields into the connector's own settings type, creates a connector
 * proxy whose interface matches the configured application version, and wraps the settings, the
 * proxy's Connector and the proxy together.
 */
using Connector.Client;
using Connector.Interfaces;
using TalraVan.DataContract;
using System;

namespace ZenleMex.ImportExport
{
    public class DefaultSAPB1ExporterFactory : ISAPB1ExporterFactory
    {
        public ISAPB1ProviderWrapper CreateSAPB1Provider(TalraVan.DataContract.SAPB1ConnectionSettings settings)
        {
            var connectionSettings = new Connector.Interfaces.SAPB1ConnectionSettings
            {
                UserLogin = settings.UserLogin,
                UserPassword = settings.UserPassword,
                ServerType = settings.ServerType,
                Server = settings.Server,
                CompanyDB = settings.CompanyDB
            };
            // An unset bitness (None) is passed to CreateProxy as Both; any other bitness value is
            // passed through unchanged.
            var bitness = settings.PlatformBitness == PlatformBitness.None ? PlatformBitness.Both : settings.PlatformBitness;

            switch (settings.AppVersion)
            {
                case SAPb1AppVesion.SAPB1Version9:
                    {
                        // Versions 9 and 10 differ only in the proxy interface type requested, and
                        // both build the same wrapper type.
                        var connectorProxy = ConnectorFactory.CreateProxy<ISAPB1v9ProviderAsync>(bitness);
                        return new SAPB1ProviderWrapper(connectionSettings, connectorProxy.Connector, connectorProxy);
                    }

                case SAPb1AppVesion.SAPB1Version10:
                    {
                        var connectorProxy = ConnectorFactory.CreateProxy<ISAPB1v10ProviderAsync>(bitness);
                        return new SAPB1ProviderWrapper(connectionSettings, connectorProxy.Connector, connectorProxy);
                    }

                default:
                    // Any AppVersion other than the two handled cases throws, so no provider is
                    // created for it.
                    throw new Exception(string.Format("Unsupported SAPB1 app version {0}", settings.AppVersion));
            }
        }
    }
}
