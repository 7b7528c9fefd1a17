/*
 * Fills the preview view model with sample rows from the configured data source, working on a
 * thread-pool task. Execute picks a path by driver: CSV files are read directly, Oracle goes
 * through a connector proxy, and other ODBC drivers are connection-checked, given an optional
 * parameter substitution and queried with a row limit. Each path sets Preview to a DataView on
 * success and to null on failure, and logs the errors.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Connector;
using Connector.Client;
using Connector.Interfaces;
using TalroRio.Models;
using TalroRio.View;
using TalroRio.ViewModel;
using TalraVan.Logging;
using TalraVan.Odbc;
using TalraVan.Resources;
using TalraVan.Utils;

namespace TalroRio.Commands
{
	internal class PreviewCommand : ICommand
	{
		private readonly PreviewViewModel _vm;
		/// <summary>
		/// Used as the query timeout on the ODBC path only.
		/// </summary>
		private static readonly TimeSpan DefaultQueryTimeout = TimeSpan.FromSeconds(55);

		public PreviewCommand(PreviewViewModel vm)
		{
			_vm = vm;
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public event System.EventHandler CanExecuteChanged;

		public void Execute(object parameter)
		{
			// Task.Run returns at once and is not awaited, so the view model is updated from a
			// background thread.
			Task.Run(async () =>
			{
				if (_vm.Driver == OdbcDriver.ExportToCsv)
				{
					BuildCsvFileDataPreview();
				}
				else if (string.IsNullOrWhiteSpace(_vm.Query))
				{
					MessageBoxShower.ShowWarning(SyncText.NeedQuery);
				}
				else if (_vm.Driver == OdbcDriver.Oracle)
				{
					BuildOracleDataPreview();
				}
				else if (!DataConnectionHelper.CheckConnection(_vm.Driver, _vm.ConnectionString, _vm.Platform ?? PlatformBitness.Any))
				{
					MessageBoxShower.ShowWarning("Specify connection parameters");
				}
				else
				{
					string newQuery;
					if (string.IsNullOrWhiteSpace(_vm.ParameterName))
					{
						newQuery = _vm.Query;
					}
					else
					{
						if (string.IsNullOrWhiteSpace(_vm.ParameterValue))
						{
							MessageBoxShower.ShowInfo(string.Format("Specify parameter value for parameter {0}", _vm.ParameterName));
							return;
						}
						double doubleValue;
						// A numeric value is inserted in invariant form and anything else as a
						// quoted literal with its quotes doubled: 42 stays 42, and O'Brien becomes
						// 'O''Brien'. Replace substitutes every occurrence of the parameter name.
						var paramValue = double.TryParse(_vm.ParameterValue, out doubleValue) ?
																		 doubleValue.ToString(CultureInfo.InvariantCulture) : string.Format("'{0}'", _vm.ParameterValue.Replace("'", "''"));
						newQuery = _vm.Query.Replace(_vm.ParameterName, paramValue);
					}
					try
					{
						// The query is wrapped so that it returns at most 100 rows.
						var data = await DataConnectionHelper.RunQueryAsync(_vm.Driver, _vm.ConnectionString,
							DataConnectionHelper.BuildQueryWithLimit(_vm.Driver, newQuery, 100), _vm.Platform ?? PlatformBitness.Any, true, DefaultQueryTimeout);

						var table = (DataTable)data;

						foreach (DataColumn column in table.Columns)
						{
							// Column names are trimmed and lose every slash, so ' A/B ' becomes
							// 'AB'.
							column.ColumnName = column.ColumnName.Trim().Replace("/", "");
						}
						_vm.Preview = table.AsDataView();
					}
					catch (Exception ex)
					{
						_vm.Preview = null;
						Logger.Error(ex);
						MessageBoxShower.ShowError(SyncText.CannotGetData + "\n" + ex.Message);
					}
				}
			});
		}

		private void BuildCsvFileDataPreview()
		{
			try
			{
				// Only selected column names are read; a null column list counts as an error,
				// while an empty selection just clears the preview.
				var columns = _vm.Columns?.Where(m => m.Selected).Select(m => m.Name).ToArray();

				if (columns == null) throw new CsvDataSourceException("No columns found");

				if (columns.Length == 0)
				{
					_vm.Preview = null;
				}
				else
				{
					var filePath = CsvDataSourceHelper.ParseFileName(_vm.ConnectionString);
					// Reads at most 1000 rows from the file named in the connection string.
					var table = CsvDataSourceHelper.ReadData(filePath, columns, 1000);

					_vm.Preview = null != table ? table.ToDataTable().AsDataView() : null;
				}
			}
			catch (Exception ex)
			{
				_vm.Preview = null;
				Logger.Error(ex, "Failed to load catalog perview: " + ex.Message);
			}
		}

		private void BuildOracleDataPreview()
		{
			try
			{
				using (var proxy = ConnectorFactory.CreateProxy<IOraDbProviderAsync>(_vm.Platform ?? PlatformBitness.Any))
				{
					var settings = OraDbHelper.BuildSettings(Util.ParseConnectionDescription(_vm.ConnectionString));
					// The Oracle path ignores ParameterName and applies no row limit, sending the
					// query unchanged.
					var queryResult = proxy.Connector.ProcessQuery(settings, _vm.Query);

					// A result counts only when it has no error message and a table; anything else
					// clears the preview without showing the error text.
					if (null != queryResult && null == queryResult.ErrorMessage)
					{
						var table = queryResult.Table?.ToDataTable();
						if (null != table)
						{
							foreach (DataColumn column in table.Columns)
								column.ColumnName = column.ColumnName.Trim().Replace("/", "");
							_vm.Preview = table.AsDataView();
							return;
						}
					}
					_vm.Preview = null;
				}
			}
			catch (Exception ex)
			{
				_vm.Preview = null;
				Logger.Error(ex);
			}
		}
	}

}
