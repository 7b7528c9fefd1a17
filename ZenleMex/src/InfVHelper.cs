/*
 * Bridges an InfV data source to the out-of-process connector. It copies the source's fields into
 * connection settings, then sends those settings to the connector's catalog call and returns the
 * result as a DataTable.
 */
using System;
using System.Data;
using Connector.Client;
using Connector.Interfaces;
using TalraVan.Models;

namespace ZenleMex
{
    public static class InfVHelper
    {
        /// <summary>
        /// Provider falls back to DbOleDB when the null-conditional read yields no value. Server
        /// and the credential fields are read directly from dataSource.
        /// </summary>
        public static InfVConnectionSettings BuildConnectionSettings(this InfVDataSource dataSource)
        {
            return new InfVConnectionSettings
            {
                DatabaseName = dataSource?.DatabaseName,
                Provider = dataSource?.Provider ?? InfVConnectionProvider.DbOleDB,
                Server = dataSource.Server,
                OwnerUser = dataSource.OwnerUser,
                OwnerPassword = dataSource.OwnerPassword,
                LoginUser = dataSource.LoginUser,
                LoginPassword = dataSource.LoginPassword
            };
        }

        public static DataTable LoadCatalog(InfVCatalogType catalogType, InfVConnectionSettings connectionSettings)
        {
            if (connectionSettings == null)
                throw new ArgumentNullException(nameof(connectionSettings));

            // The proxy is disposed when the using block ends, so each catalog load opens and
            // closes its own connector channel.
            using (var connectorProxy = ConnectorFactory.CreateProxy<IInfVProviderAsync>())
            {
                var result = connectorProxy.Connector.LoadCatalog(catalogType, connectionSettings);

                // Any error text the connector reports becomes a plain Exception carrying that
                // text.
                if (result.ErrorMessage != null)
                    throw new Exception(result.ErrorMessage);

                // If the connector returns no data, the result is null rather than an empty table.
                return result.Data?.ToDataTable();
            }
        }
    }
}
