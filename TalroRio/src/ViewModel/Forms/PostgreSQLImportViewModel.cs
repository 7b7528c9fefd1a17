/*
 * Sets up the PostgreSQL flavour of the shared SQL form import by supplying the values
 * FormSQLImportViewModel reads: integration type, JSON integration type, settings slot, title
 * prefix and ODBC driver. Building the connection string, the table-list query and per-table
 * queries is handed to PostgreSQLDbHelper, fed from the server, database and login properties the
 * base class holds.
 */
using Connector;
using TalraVan;
using TalroRio.Models;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Odbc;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/logo-postgresql.png", "PostgreSQL import")]
    internal class PostgreSQLImportViewModel : FormSQLImportViewModel
    {
        protected override IntegrationType FormIntegrationType => IntegrationType.PostgreSQLImport;

        protected override JsonIntegrationType JsonIntegrationType => JsonIntegrationType.PostgreSQLImport;
        
        protected override FormSQLImportSettings FormImportSettings => ImportSettings.PostgreSQLDbSettings;

        protected override string ImportNameTitle => "PostgreSQL Import: ";

        protected override OdbcDriver ConnectionOdbcDriver => OdbcDriver.PostgreSQL;

        public PostgreSQLImportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config) { }

        public PostgreSQLImportViewModel(FormViewModel parent) : base(parent) { }

        protected override void FillConfigImportSettings(JsonImportSettings importSettings, ExternalSourceMapping[] fieldMappings)
        {
            // The assignment inside the argument stores a new JsonPostgreSQLDbSettings on
            // importSettings and passes that same object to be filled. Any PostgreSQL settings
            // already there are replaced, and the filled values land in the PostgreSQL slot.
            FillJsonFormImportSettings(importSettings.PostgreSQLDbSettings = new JsonPostgreSQLDbSettings(), fieldMappings);
        }

        protected override string BuildConnectionString() => PostgreSQLDbHelper.BuildConnectionString(ServerName, DatabaseName, UserLogin, UserPassword);

        protected override string BuildAllTablesQuery() => PostgreSQLDbHelper.BuildAllTablesQuery();

        protected override string BuildTableQuery(string tableName, string[] fieldNames, int? limit) => 
            PostgreSQLDbHelper.BuildTableQuery(tableName, fieldNames, limit);
    }
}
