/*
 * Backs a MySQL import form on top of the shared SQL-import form model. It supplies the MySQL
 * integration types, the settings slot, and the connection-string and query builders from
 * MySQLDbHelper. A connection test tries each listed MySQL ODBC driver name in turn against the
 * service. The first driver that works is stored in DriverName, which then feeds
 * BuildConnectionString and is written into the saved JSON settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalraVan.DataContract;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using Connector.Client;
using TalroRio.Models;
using TalroRio.ViewModel.Primitives.ConnectionTesting;
using TalraVan.Odbc;

namespace TalroRio.ViewModel.Forms
{
	[Description("pack://application:,,,/Images/logo-mysql.png", "MySQL import")]
	internal class MySQLImportViewModel : FormSQLImportViewModel
	{
		/// <summary>
		/// Driver name taken from the last successful connection test or from saved settings; it is
		/// empty when neither has supplied one.
		/// </summary>
		private string _driverName;

		protected override IntegrationType FormIntegrationType => IntegrationType.MySQLDbImport;

		protected override JsonIntegrationType JsonIntegrationType => JsonIntegrationType.MySQLDbImport;

		protected override FormSQLImportSettings FormImportSettings => ImportSettings.MySQLDbSettings;

		protected override string ImportNameTitle => "MySQL Import: ";

		protected override OdbcDriver ConnectionOdbcDriver => OdbcDriver.MySeries;

		public MySQLImportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
		{

		}

		public MySQLImportViewModel(FormViewModel parent) : base(parent)
		{

		}
		public string DriverName
		{
			get { return _driverName; }
			set { this.ChangePropertyValue(ref _driverName, value); }
		}

		protected override void ApplySettings()
		{
			// If there are no MySQL settings, or no saved driver, this becomes an empty string
			// rather than null.
			DriverName = ImportSettings.MySQLDbSettings?.DriverName ?? String.Empty;
			base.ApplySettings();
		}

		/// <summary>
		/// Every exception, including one raised by ThrowIfTimeoutExceeded, ends in the catch and
		/// is reported by HandleFailedConnection with its message.
		/// </summary>
		protected override async Task ProcessTestConnectionAsync(bool showMessage)
		{
			try
			{
				var result = await ConnectionTester.TestConnectionAsync();
				// A cancelled test returns without a message unless ThrowIfTimeoutExceeded throws.
				if (result.IsCancelled)
				{
					result.ThrowIfTimeoutExceeded();
					return;
				}

				// A non-null Result counts as success; otherwise the errors collected per driver
				// are passed on.
				if (result.Result != null)
					await HandleSuccessfulConnectionAsync(result.Result.UsePlatformBitness);
				else
					HandleFailedConnection(result.Errors.ToList(), showMessage);
			}
			catch (Exception ex)
			{
				HandleFailedConnection(new[] { ex.Message }, showMessage);
			}
		}

		/// <summary>
		/// Stops at the first driver that succeeds. Example: with three drivers where the second
		/// succeeds, errors holds one entry from the first and the result is non-null. If all fail,
		/// the result is null with one error per driver.
		/// </summary>
		protected override async Task<(ConnectionDiscoverResult, IEnumerable<string>)> TestConnectionAction(
			CancellationToken cancellationToken)
		{
			var errors = new List<string>();
			ConnectionDiscoverResult successfulResult = null;
			foreach (var driverName in MySQLDbHelper.MySqlOdbcDrivers)
			{
				// The token is checked only between drivers, because the service call itself is
				// not given the token.
				cancellationToken.ThrowIfCancellationRequested();
				var connectionString =
					MySQLDbHelper.BuildConnectionString(driverName, ServerName, DatabaseName, UserLogin, UserPassword);
				var result = await AsyncServiceClient.TestConnectionDiscoverAsync(
							 OdbcDriver.MySeries, connectionString, PlatformBitness.Auto);
				// A null reply aborts the whole loop, so the remaining drivers are not tried.
				if (result == null)
					throw new Exception("Unknown communication error with the service.");
				if (result.IsSuccess)
				{
					successfulResult = result;
					// Sets the property as a side effect, so a later save or BuildConnectionString
					// uses the driver that worked.
					DriverName = driverName;
					break;
				}

				// ErrorMessage is preferred, then Message, then a placeholder, so each failed
				// driver adds exactly one entry.
				if (!String.IsNullOrWhiteSpace(result.ErrorMessage))
					errors.Add(result.ErrorMessage);
				else if (!String.IsNullOrWhiteSpace(result.Message))
					errors.Add(result.Message);
				else
					errors.Add("Unknown error");
			}

			return (successfulResult, errors);
		}


		protected override void FillConfigImportSettings(JsonImportSettings importSettings, ExternalSourceMapping[] fieldMappings)
		{
			// Replaces any previous MySQL settings object; the shared form fields are filled into
			// it afterwards.
			importSettings.MySQLDbSettings = new JsonMySQLDbSettings
			{
				DriverName = DriverName
			};
			FillJsonFormImportSettings(importSettings.MySQLDbSettings, fieldMappings);
		}

		protected override string BuildConnectionString() =>
			MySQLDbHelper.BuildConnectionString(DriverName, ServerName, DatabaseName, UserLogin, UserPassword);

		protected override string BuildAllTablesQuery() => MySQLDbHelper.BuildAllTablesQuery(DatabaseName);

		protected override string BuildTableQuery(string tableName, string[] fieldNames, int? limit) =>
			MySQLDbHelper.BuildTableQuery(tableName, fieldNames, limit);
	}
}
