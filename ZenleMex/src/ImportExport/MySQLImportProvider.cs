/*
 * Adapts the shared SQL import base class to MySQL by overriding three members: the ODBC driver,
 * the form settings section and the connection string. All three read the MySQL section of the
 * import settings, which the constructor requires up front.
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
    internal class MySQLImportProvider : BaseSQLImportProvider
    {
        public MySQLImportProvider(int formId, List<FieldMetaData> formFields,
            ImportSettings settings,
            ApiCommunicator api,
            SyncItemsContainerV2 container,
            TaskNotificationProcessor notifier,
            ExceptionProcessor logger)
            : base(formId, formFields, settings, api, container, notifier, logger)
        {
            // The base constructor has already run here, so Settings is available; rejecting a
            // null section now lets BuildConnectionString use it without its own null check.
            if (Settings.MySQLDbSettings == null) throw new ArgumentNullException(nameof(Settings.MySQLDbSettings));
        }

        protected override OdbcDriver ConnectionOdbcDriver => OdbcDriver.MySQLODBC;

        protected override FormSQLImportSettings FormImportSettings => Settings?.MySQLDbSettings;

        /// <summary>
        /// Connection string building is left entirely to MySQLDbHelper.
        /// </summary>
        protected override string BuildConnectionString()
            => MySQLDbHelper.BuildConnectionString(Settings.MySQLDbSettings);
    }
}
