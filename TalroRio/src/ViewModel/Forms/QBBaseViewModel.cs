/*
 * Base view model for forms that work with a QB company file or a QB data source. It holds the
 * chosen file, the list of data sources and the selector for data-source fields, and it runs
 * connection tests. Choosing a source with an Id hides the company-file settings and limits the
 * data-source fields to catalogs tied to that source. Connection tests go through a
 * ConnectionTester with a 30-second timeout, record the tested file name and status, and throw on
 * failure; TestConnectionAsync shows that error in a message box and logs it. Derived classes
 * supply the external fields used for mappings.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.ViewModel.Primitives;
using TalroRio.ViewModel.Primitives.ConnectionTesting;
using TalraVan.DataContract;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.QBExport;
using TalraVan.Resources;
using TalraVan.Utils;

namespace TalroRio.ViewModel.Forms
{
	abstract class QBBaseViewModel : UIConfigImportExportViewModel, ITestExporterConnectionModel
	{
		/// <summary>
		/// The tester's delegate reads QBFileName each time a test runs, not when the tester is
		/// built, so a test checks whichever file is current when it starts.
		/// </summary>
		[NotNull] readonly ConnectionTester<QBFileCheckResult> _connectionTester;
		public QBBaseViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
		{
			QBDataSourceField = CreateQBDataSourceFieldViewModel();
			// Picking a file in the dialog sets QBFileName, which also raises a change for
			// QBFileShortName.
			ChooseQBFileCommand.FileChosen += file => QBFileName = file;
			TestConnectionCommand = new TestExporterConnectionAsyncCommand(this) { IsEnabled = true };
			_connectionTester = new ConnectionTester<QBFileCheckResult>(ct => QBTools.CheckDataFileAsync(QBFileName, CancellationToken.None),
				TestConnectionTimeout);
		}

		public QBBaseViewModel(FormViewModel parent) : base(parent)
		{
			QBDataSourceField = CreateQBDataSourceFieldViewModel();
			ChooseQBFileCommand.FileChosen += file => QBFileName = file;
			TestConnectionCommand = new TestExporterConnectionAsyncCommand(this) { IsEnabled = true };
			_connectionTester = new ConnectionTester<QBFileCheckResult>(ct => QBTools.CheckDataFileAsync(QBFileName, CancellationToken.None),
				TestConnectionTimeout);
		}

		string _qbFileName;
		public string QBFileName
		{
			get => _qbFileName;
			// QBFileShortName is computed from _qbFileName, so the callback raises its change too.
			set => this.ChangePropertyValue(ref _qbFileName, value,
				() => OnPropertyChanged(nameof(QBFileShortName)));
		}

		public string QBFileShortName => Util.GetFileShortName(_qbFileName);

		ObservableCollection<QBDataSource> _qbDataSources;
		public ObservableCollection<QBDataSource> QBDataSources => _qbDataSources ?? (_qbDataSources = new ObservableCollection<QBDataSource>());

		QBDataSource _qbDataSourcesSelectedItem;
		public QBDataSource QBDataSourcesSelectedItem
		{
			get => _qbDataSourcesSelectedItem;
			set => this.ChangePropertyValue(ref _qbDataSourcesSelectedItem, value, () =>
			{
				// The placeholder entry added by FillQBDataSources has no Id, so selecting it or
				// clearing the selection shows the company-file settings and removes the
				// data-source filter from the fields.
				IsQBCompanyFileSettingsVisible = _qbDataSourcesSelectedItem?.Id == null;
				UpdateQBDataSourceFieldsForSourceId(_qbDataSourcesSelectedItem?.Id);
			});
		}

		/// <summary>
		/// Rebuilds the list with the placeholder first, so index 0 is the company-file entry; null
		/// sources leave only the placeholder.
		/// </summary>
		protected void FillQBDataSources(List<QBDataSource> sources)
		{
			QBDataSources.Clear();
			QBDataSources.Add(new QBDataSource { Name = "< Use Company File >" });
			sources?.ForEach(m => QBDataSources.Add(m));
		}

		bool _isQBCompanyFileSettingsVisible;
		public bool IsQBCompanyFileSettingsVisible
		{
			get => _isQBCompanyFileSettingsVisible;
			set => this.ChangePropertyValue(ref _isQBCompanyFileSettingsVisible, value);
		}

		FieldSelectorViewModel _qbDataSourceField;
		public FieldSelectorViewModel QBDataSourceField
		{
			get => _qbDataSourceField;
			set => this.ChangePropertyValue(ref _qbDataSourceField, value);
		}

		[NotNull]
		FieldSelectorViewModel CreateQBDataSourceFieldViewModel()
		{
			return new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.QBDataSource);
		}

		void UpdateQBDataSourceFieldsForSourceId(string id)
		{
			// Keeps the Ids of catalogs that use this driver, have the FILECATALOG query and have
			// a positive Id. A null id keeps every such catalog, and a null holder or catalog list
			// gives an empty array, so no field is allowed.
			var allowedCatalogs = SyncItemsContainerHolder.Instance?.Catalogs?
				.Where(m => m.Driver == TalraVan.Odbc.OdbcDriver.LorlerexODBC && m.Query == "FILECATALOG" && m.Id.GetValueOrDefault() > 0)
				.Where(m => id == null || m.QBConfig?.DataSourceId == id)
				.Select(m => m.Id)
				.ToArray()
				?? Array.Empty<int?>();

			QBDataSourceField.UpdateFields(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.QBDataSource && allowedCatalogs.Contains(m.CatalogId));
		}

		/// <summary>
		/// Syncs QBDataSources with sources by Id: changed entries are replaced in place, missing
		/// ones are removed and new ones are appended. Entries without an Id, such as the
		/// placeholder, are never touched. Example: {placeholder, A, B} with sources {A renamed, C}
		/// becomes {placeholder, A renamed, C}. With null sources nothing changes, and selectedItem
		/// is returned unchanged.
		/// </summary>
		[CanBeNull]
		protected QBDataSource UpdateQBDataSources([CanBeNull] List<QBDataSource> sources, [CanBeNull] QBDataSource selectedItem)
		{
			if (sources != null)
			{
				var update = QBDataSources
					.Where(m => m.Id != null && IsChanged(m, sources.FirstOrDefault(s => s.Id == m.Id))).ToList();
				var remove = QBDataSources
					.Where(m => m.Id != null && sources.FirstOrDefault(s => s.Id == m.Id) == null).ToList();
				var add = sources
					.Where(m => m.Id != null && QBDataSources.FirstOrDefault(s => s.Id == m.Id) == null).ToList();

				// All three lists are built with ToList before the collection changes, and the
				// changes are made through ProcessInUIThread only when at least one list is not
				// empty.
				if (update.Any() || remove.Any() || add.Any())
				{
					ProcessInUIThread(() =>
					{
						update.ForEach(m =>
						{
							// If the old item is no longer in the list, its replacement is
							// skipped.
							var i = QBDataSources.IndexOf(m);
							if (i >= 0)
								QBDataSources[i] = sources.FirstOrDefault(s => s.Id == m.Id);
						});
						remove.ForEach(m =>
						{
							QBDataSources.Remove(m);
						});
						add.ForEach(m =>
						{
							QBDataSources.Add(m);
						});
					});
				}
			}

			return selectedItem;
		}

		/// <summary>
		/// Returns true when the name differs, the file counts differ, or the file names, compared
		/// ignoring case, are not the same set. A null on either side counts as unchanged. Example:
		/// {a.qbw, B.QBW} against {b.qbw, A.qbw} is unchanged.
		/// </summary>
		bool IsChanged([CanBeNull] QBDataSource cur, [CanBeNull] QBDataSource upd)
		{
			if (cur == null || upd == null)
				return false;

			if (!string.Equals(cur.Name, upd.Name))
				return true;
			if ((cur.Files?.Length ?? 0) != (upd.Files?.Length ?? 0))
				return true;
			if (cur.Files == null || upd.Files == null)
				return false;

			if (cur.Files.All(c => upd.Files.FirstOrDefault(u => string.Equals(u.FileName, c.FileName, StringComparison.InvariantCultureIgnoreCase)) != null) &&
				upd.Files.All(u => cur.Files.FirstOrDefault(c => string.Equals(u.FileName, c.FileName, StringComparison.InvariantCultureIgnoreCase)) != null))
			{
				// previous and updated lists configured of same set of files.
				return false;
			}

			return true;
		}

		/// <summary>
		/// Set by TestQBConnectionAsync on every test that returns a result, including a failed
		/// one.
		/// </summary>
		protected string ValidatedQBFileName { get; set; }

		ChooseFileCommand _chooseQBFileCommand;
		/// <summary>
		/// The dialog filter accepts .qbw and .qba files.
		/// </summary>
		public ChooseFileCommand ChooseQBFileCommand => _chooseQBFileCommand ?? (_chooseQBFileCommand = new ChooseFileCommand("QuickBooks Files (*.QBW, *.QBA)|*.qbw;*.qba"));

		/// <summary>
		/// Any exception from the test, including a failed connection, is shown to the user and
		/// logged instead of being passed on.
		/// </summary>
		public virtual async Task TestConnectionAsync()
		{
			try
			{
				await TestQBConnectionAsync(QBFileName, true);
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(ex.Message ?? "Unknown error", SyncText.ErrorTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
				Logger.Error(ex);
			}
		}

		bool _connectionStatus;
		public bool ConnectionStatus
		{
			get => _connectionStatus;
			set => this.ChangePropertyValue(ref _connectionStatus, value);
		}

		string _connectionDescription;
		public string ConnectionDescription
		{
			get => _connectionDescription;
			set => this.ChangePropertyValue(ref _connectionDescription, value);
		}

		protected void SetConnectionStatus(bool isOnline, string server = null)
		{
			ConnectionStatus = isOnline;
			// When offline, the offline text is used; when online, the server name is used, or the
			// word "server" if it is null.
			ConnectionDescription = isOnline ? string.Format(SyncText.GP_ConnectedTo, server ?? "server") : SyncText.GP_Offline;
		}

		[NotNull]
		public TestExporterConnectionAsyncCommand TestConnectionCommand { get; }

		static readonly TimeSpan TestConnectionTimeout = TimeSpan.FromSeconds(30);
		/// <summary>
		/// The tester itself reads QBFileName; fileName is only recorded and tells the error
		/// builder whether a name was given. On cancel, ThrowIfTimeoutExceeded is called and the
		/// method returns without changing the status.
		/// </summary>
		protected async Task TestQBConnectionAsync([NotNull]string fileName, bool fillFileName)
		{
			var result = await _connectionTester.TestConnectionAsync();
			if (result.IsCancelled)
			{
				result.ThrowIfTimeoutExceeded();
				return;
			}

			if (result.Result == null)
				throw new Exception("Unknown communication error with the service");

			// The connection counts as good only when Error has no value.
			bool isConnected = !result.Result.Error.HasValue;

			ValidatedQBFileName = fileName;

			SetConnectionStatus(isConnected, Util.GetFileShortName(result.Result.CompanyFile));

			if (!isConnected)
			{
				// Passes whether fileName was empty, which changes the message that is built.
				string errorMessage = QBTools.BuildErrorDescription(result.Result.Error.Value, result.Result.ErrorMessage, SyncText.QB_UnableConnect, string.IsNullOrEmpty(fileName));
				throw new Exception(errorMessage);
			}

			// When fillFileName is set, the typed name is replaced by the company file the check
			// reported, and both properties are kept equal.
			if (fillFileName)
				QBFileName = ValidatedQBFileName = result.Result.CompanyFile;
		}

		protected void CancelTestQBConnection()
		{
			_connectionTester.Cancel();
		}

		public override bool DropDownButtonVisible => false;

		[PublicAPI]
		public bool ValidateFileSource()
		{
			// Valid when a source with an Id is chosen or a file name is given; the path-character
			// check applies only in the file case.
			if (string.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id) && string.IsNullOrWhiteSpace(QBFileName))
			{
				System.Windows.MessageBox.Show(SyncText.QBSourceNotSpecified, SyncText.ErrorTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand); 
				return false;
			}

			if (string.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id))
			{
				if (Util.HasInvalidPathChars(QBFileName))
				{
					System.Windows.MessageBox.Show(SyncText.QB_CompanyFileNameInvalid, SyncText.ErrorTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Both overloads take the mapping from settings.QBMapping; this one also lets the caller
		/// allow constants.
		/// </summary>
		protected void SetFieldsMapping([NotNull] ExportFieldMappingViewModel fieldMapping, [NotNull] BaseSettings settings, bool isConstantAllowed = false)
		{
			fieldMapping.SetFieldsMapping(Parent.Model?.Fields, ExternalFields, settings.QBMapping, isConstantAllowed, true);
		}

		protected void SetFieldsMapping([NotNull] ImportFieldMappingViewModel fieldMapping, [NotNull] BaseSettings settings)
		{
			fieldMapping.SetFieldsMapping(Parent.Model?.Fields, ExternalFields, settings.QBMapping);
		}

		/// <summary>
		/// Builds the default mapping from the parent's model and the external fields that the
		/// derived class supplies.
		/// </summary>
		[NotNull] protected ExternalSourceMapping[] BuildDefaultMappingBasedOnCode() => BaseSettings.BuildMappingForFormFields(Parent?.Model, ExternalFields);
		[NotNull] protected abstract ExtSourceField[] ExternalFields { get; }

		public ObservableCollection<StepNameItem> StepNames { get; protected set; }

		StepNameItem _selectedStepName = null;
		public StepNameItem SelectedStepName
		{
			get => _selectedStepName;
			set => this.ChangePropertyValue(ref _selectedStepName, value);
		}

		RunScheduleViewModel _runSchedule;
		public RunScheduleViewModel RunSchedule
		{
			get => _runSchedule;
			set => this.ChangePropertyValue(ref _runSchedule, value);
		}
		
		AutoCloseTaskViewModel _autoCloseTask;
		public AutoCloseTaskViewModel AutoCloseTask
		{
			get => _autoCloseTask;
			set => this.ChangePropertyValue(ref _autoCloseTask, value);
		}

		ErrorActionViewModel _errorAction;
		public ErrorActionViewModel ErrorAction
		{
			get => _errorAction;
			set => this.ChangePropertyValue(ref _errorAction, value);
		}
	}
}
