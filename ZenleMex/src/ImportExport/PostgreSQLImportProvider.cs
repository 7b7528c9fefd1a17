/*
 * Adapts the same SQL import base class to PostgreSQL, following the MySQL provider's pattern. The
 * driver, settings section and connection string all come from the PostgreSQL part of the import
 * settings, which must be present when the object is built.
 */
using System;
using System.Collections.Generic;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Odbc;
using TalraVan.Models.Import;
using ZenleMex.Api;

namespace ZenleMex.ImportExport
{
    internal class PostgreSQLImportProvider : BaseSQLImportProvider
    {
        public PostgreSQLImportProvider(int formId, List<FieldMetaData> formFields,
            ImportSettings settings,
            ApiCommunicator api,
            SyncItemsContainerV2 container,
            TaskNotificationProcessor notifier,
            ExceptionProcessor logger)
            : base(formId, formFields, settings, api, container, notifier, logger)
        {
            // The check runs after the base constructor, so a missing PostgreSQL section throws
            // ArgumentNullException before any connection string is built.
            if (Settings.PostgreSQLDbSettings == null) throw new ArgumentNullException(nameof(Settings.PostgreSQLDbSettings));
        }

        protected override OdbcDriver ConnectionOdbcDriver => OdbcDriver.PostgreSQLODBC;

        /// <summary>
        /// The ?. operator makes this yield null rather than throw when Settings itself is null.
        /// </summary>
        protected override FormSQLImportSettings FormImportSettings => Settings?.PostgreSQLDbSettings;

        protected override string BuildConnectionString()
            => PostgreSQLDbHelper.BuildConnectionString(Settings.PostgreSQLDbSettings);
    }
}
