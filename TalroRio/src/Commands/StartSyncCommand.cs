/*
 * Runs a single catalog sync after checks: the parameter must be the id of a catalog in the parent
 * sync view model's container, an optional Windows time-sync connection check may ask for
 * confirmation, and the catalog's settings must pass validation before CatalogViewModel.RunAsync
 * starts.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TalroRio.Models;
using TalroRio.ViewModel;
using TalraVan.Models;
using TalraVan.Odbc;
using TalraVan.Resources;

namespace TalroRio.Commands
{
	internal class StartSyncCommand : ICommand
	{
		private readonly CatalogViewModel _cat;
		private readonly SyncViewModel _vm;

		public StartSyncCommand(CatalogViewModel cat)
		{
			_cat = cat;
			_vm = cat.Parent;
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public event System.EventHandler CanExecuteChanged;

		public async void Execute(object parameter)
		{
			// The cast accepts an int or null; any other type throws.
			var catalogId = (int?)parameter;
			if (catalogId == null) return;
			var catalog = _vm.SyncItemsContainer.Catalogs.FirstOrDefault(m => m.CatalogId == catalogId.Value);
			if (catalog == null) return;
			// The prompt appears only when WindowsTimeSync is on and the connection check fails;
			// answering No stops the run and Yes continues it.
			if (_vm.WindowsTimeSync && !await _vm.CheckConnectionIsEqual(catalog)
			    && MessageBox.Show(SyncText.WindowsTimeSync + System.Environment.NewLine + SyncText.ContinueQuestion,
				    SyncText.Attention,
				    MessageBoxButton.YesNo) == MessageBoxResult.No) return;

			var check = await CheckCatalogSettingsValidAsync(catalog);
			if (!check)
			{
				MessageBoxShower.ShowWarning(string.Format(SyncText.CatalogParametersAreWrong, catalog.Name));
				return;
			}

			await _cat.RunAsync(CancellationToken.None);
		}


		private async Task<bool> CheckCatalogSettingsValidAsync(Catalog catalog)
		{
			if (catalog == null) throw new System.ArgumentNullException(nameof(catalog));

			// The query and connection string must both be non-blank; CSV catalogs also need at
			// least one parsed query column and a valid connection string, while other drivers
			// need a live connection on the parsed platform.
			if (string.IsNullOrWhiteSpace(catalog.Query)) return false;
			if (string.IsNullOrWhiteSpace(catalog.ConnectionString)) return false;

			if (catalog.Driver == OdbcDriver.ExportToCsv)
			{
				var queryColumns = CsvDataSourceHelper.ParseQueryColumns(catalog.Query);
				if (queryColumns == null || queryColumns.Any() == false) return false;

				return CsvDataSourceHelper.CheckConnectionString(catalog.ConnectionString);
			}
			return await DataConnectionHelper.CheckConnectionAsync(catalog.Driver, catalog.ConnectionString,
				DataConnectionHelper.ParsePlatform(catalog.Platform));
		}

	}
}
