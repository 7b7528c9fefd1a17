/*
 * Builds connection settings from two input shapes and composes an ODBC connection string for a
 * test connection. Both BuildSettings overloads copy the data source, login and password. Each
 * throws ArgumentNullException on null input.
 */
using System;
using System.Data.Odbc;
using Connector.Interfaces;

namespace TalraVan.Odbc
{
    public static class OraDbHelper
    {
        public static OraDbConnectionSettings BuildSettings(Models.ConnectionDescription connectionDescription)
        {
            if (connectionDescription == null) throw new ArgumentNullException(nameof(connectionDescription));
            return new OraDbConnectionSettings
            {
                DataSource = connectionDescription.DataBase,
                UserLogin = connectionDescription.UserName,
                UserPassword = connectionDescription.Password,
            };
        }

        public static OraDbConnectionSettings BuildSettings(DataContract.OraDbSettings oraDbSettings)
        {
            if (oraDbSettings == null) throw new ArgumentNullException(nameof(oraDbSettings));
            return new OraDbConnectionSettings
            {
                DataSource = oraDbSettings.DataSource,
                UserLogin = oraDbSettings.UserLogin,
                UserPassword = oraDbSettings.UserPassword,
            };
        }

        public static string GetTestConnectionString(string dataSource, string userName, string password)
        {
            // The builder quotes values that contain separators; the driver name is fixed while
            // the data source and credentials are added as separate keys.
            var connBuilder = new OdbcConnectionStringBuilder
            {
                Driver = "Oracle SQL Server"
            };
            connBuilder.Add("DataSource", dataSource);
            connBuilder.Add("Username", userName);
            connBuilder.Add("Password", password);
            // The returned string embeds the password in plain form.
            return connBuilder.ConnectionString;
        }
    }
}
