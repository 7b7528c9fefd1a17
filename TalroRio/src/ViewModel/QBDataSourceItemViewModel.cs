/*
 * View model for one QB data source: it holds a name and a list of company files, lets the user
 * add files through an inline form and test a file with a background check, and saves or deletes
 * the whole source through the async service client. UpdateDataSource copies server config into
 * the observable properties on the UI thread, and BuildDataSourceConfig turns them back into a
 * QBDataSource. To add a file, AddCompanyFileCommand resets the form, the chooser or typing sets
 * QBFileName, the test command runs the worker, and QBSaveCommand validates the file and stores
 * it. Save and delete follow the current user's right to sync catalogs.
 */
using TalroRio.Commands;
using TalroRio.Models;
using TalraVan;
using TalraVan.Models;
using TalraVan.QBExport;
using TalraVan.Resources;
using TalraVan.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace TalroRio.ViewModel
{
	internal class QBDataSourceItemViewModel : DataSourceItemViewModel
	{
		private string _dataSourceName;
		private ObservableCollection<CompanyFileItem> _companyFiles;
		private Command _addCompanyFileCommand;
		private bool _isShowAddFileForm;
		private Command _removeCompanyFileCommand;
		private string _qbCompanyName;
		private string _qbFileName;
		private bool _qbIsFileNameEmpty;
		private ChooseFileCommand _qbChooseFileCommand;
		private bool _qbConnectionStatus;
		private string _qbConnectionDescription;
		private bool _qbCanDoTestConnection;
		private Command _qbTestConnectionCommand;
		private Command _qbSaveCommand;
		private Command _qbCancelCommand;
		/// <summary>
		/// One worker is reused for every test run; the IsBusy check in TestQBConnectionAsync keeps
		/// runs from overlapping.
		/// </summary>
		private BackgroundWorker _checkConnectionWorker;

		public QBDataSourceItemViewModel(DataSourceListViewModel parent, string name)
			: base(parent, name)
		{
			_checkConnectionWorker = CreateBackgroundWorker();
			// Editing happens on a separate copy built in ChangeDataSourceCommandHandler, not on
			// this instance.
			ChangeDataSourceCommand = new Command(e => ChangeDataSourceCommandHandler()) { IsEnabled = true };
			DataSourceName = name;
			QBCanDoTestConnection = true;
			// A picked path fills the file name and also overwrites the company name with the
			// file's short name.
			QBChooseFileCommand.FileChosen += file =>
			{
				QBFileName = file;
				QBCompanyName = Util.GetFileShortName(file);
			};
			SaveCommand = new Command(e => SaveCommandHandler(e.Parameter)) { IsEnabled = true };
			DeleteCommand = new Command(e => DeleteCommandHandler(e.Parameter)) { IsEnabled = true };
			(SaveCommand.IsEnabled, DeleteCommand.IsEnabled) = 
				(SyncItemsContainerHolder.Instance?.User?.CanSyncCatalogs ?? false, SyncItemsContainerHolder.Instance?.User?.CanSyncCatalogs ?? false);
		}

		public override void UpdateDataSource(object configDataSourceParam)
		{
			// The cast throws for any other config type, and a null Files array is treated as an
			// empty list.
			var configDataSource = (QBDataSource)configDataSourceParam;
			var configFiles = configDataSource.Files?.ToList() ?? new List<QBCompanyFile>();
			// The UI dispatch happens only when the item has no Id yet, was renamed, or its file
			// list differs; otherwise nothing changes.
			if (string.IsNullOrEmpty(Id) || !string.Equals(Name, configDataSource.Name) || !IsCompanyFilesEquals(CompanyFiles, configFiles))
				ProcessInUIThread(() =>
				{
					Id = configDataSource.Id;
					Name = DataSourceName = configDataSource.Name;
					// The list is rebuilt only when file names differ, so an Id or name change
					// alone leaves existing entries in place.
					if (!IsCompanyFilesEquals(CompanyFiles, configFiles))
					{
						CompanyFiles.Clear();
						configFiles.ForEach(m => CompanyFiles.Add(new CompanyFileItem { CompanyName = m.Name, FileName = m.FileName }));
					}
					// An item filled from config exists on the server, so delete becomes
					// available.
					IsDeleteCommandVisible = true;
				});
		}

		public override void UpdatedUserRights(UserInfo user)
		{
			// Only SaveCommand is compared because both commands are always set to the same value.
			if (this.SaveCommand.IsEnabled != (user?.CanSyncCatalogs ?? false))
				ProcessInUIThread(() =>
					(this.SaveCommand.IsEnabled, this.DeleteCommand.IsEnabled) =
						(user?.CanSyncCatalogs ?? false, user?.CanSyncCatalogs ?? false));
		}

		//return true, if configFile does not changed
		private bool IsCompanyFilesEquals(ObservableCollection<CompanyFileItem> companyFiles, List<QBCompanyFile> configFiles)
		{
			// The comparison is ordered and case-insensitive on file names only: [A.qbw, b.QBW]
			// equals [a.QBW, B.qbw], swapped order does not, and company names are ignored.
			if (companyFiles.Count != configFiles.Count)
				return false;

			for (var i = 0; i < companyFiles.Count; i++)
				if (!string.Equals(companyFiles[i].FileName, configFiles[i].FileName, StringComparison.InvariantCultureIgnoreCase))
					return false;

			return true;
		}

		public QBDataSource BuildDataSourceConfig()
		{
			// The new Id is stored, so repeated builds of an unsaved item reuse the same Id.
			if (string.IsNullOrEmpty(Id))
				Id = Guid.NewGuid().ToString();
			return new QBDataSource()
			{
				Id = Id,
				Name = DataSourceName ?? "",
				Files = CompanyFiles
					.Select(m => new QBCompanyFile { Name = m.CompanyName, FileName = m.FileName })
					.ToArray()
			};
		}

		public string DataSourceName
		{
			get => _dataSourceName;
			set => this.ChangePropertyValue(ref _dataSourceName, value);
		}

		public ObservableCollection<CompanyFileItem> CompanyFiles
		{
			// The getter creates the collection on first use.
			get => _companyFiles ?? (_companyFiles = new ObservableCollection<CompanyFileItem>());
			set
			{
				_companyFiles = value;
				// Change notification is raised on every assignment, even when the same collection
				// is set again.
				OnPropertyChanged();
			}
		}

		public Command AddCompanyFileCommand => _addCompanyFileCommand ??
			(_addCompanyFileCommand = new Command(AddCompanyFileCommandHandler) { IsEnabled = true });

		public bool IsShowAddFileForm
		{
			get => _isShowAddFileForm;
			set => this.ChangePropertyValue(ref _isShowAddFileForm, value);
		}

		public class CompanyFileItem
		{
			public string CompanyName { get; set; }
			public string FileName { get; set; }
		}

		public Command RemoveCompanyFileCommand => _removeCompanyFileCommand ??
			(_removeCompanyFileCommand = new Command(RemoveCompanyFileCommandHandler) { IsEnabled = true });

		public string QBCompanyName
		{
			get => _qbCompanyName;
			set => this.ChangePropertyValue(ref _qbCompanyName, value);
		}

		public string QBFileName
		{
			get => _qbFileName;
			// The callback recomputes QBIsFileNameEmpty from the new value, and whitespace-only
			// text counts as empty.
			set => this.ChangePropertyValue(
				ref _qbFileName,
				value,
				() => QBIsFileNameEmpty = string.IsNullOrWhiteSpace(value));
		}

		public bool QBIsFileNameEmpty
		{
			get => _qbIsFileNameEmpty;
			set => this.ChangePropertyValue(ref _qbIsFileNameEmpty, value);
		}

		public ChooseFileCommand QBChooseFileCommand => _qbChooseFileCommand ??
			(_qbChooseFileCommand = new ChooseFileCommand("QuickBooks Files (*.QBW, *.QBA)|*.qbw;*.qba", skipFileExists: false));

		public bool QBConnectionStatus
		{
			get => _qbConnectionStatus;
			set => this.ChangePropertyValue(ref _qbConnectionStatus, value);
		}

		public string QBConnectionDescription
		{
			get => _qbConnectionDescription;
			set => this.ChangePropertyValue(ref _qbConnectionDescription, value);
		}

		public bool QBCanDoTestConnection
		{
			get => _qbCanDoTestConnection;
			set => this.ChangePropertyValue(ref _qbCanDoTestConnection, value);
		}

		public Command QBTestConnectionCommand => _qbTestConnectionCommand ??
			(_qbTestConnectionCommand = new Command(QBTestConnectionCommandHandler) { IsEnabled = true });

		public Command QBSaveCommand => _qbSaveCommand ??
			(_qbSaveCommand = new Command(QBSaveCommandHandler) { IsEnabled = true });

		public Command QBCancelCommand => _qbCancelCommand ??
			(_qbCancelCommand = new Command(QBCancelCommandHandler) { IsEnabled = true });

		protected void SetConnectionStatus(bool isOnline, string server = null)
		{
			QBConnectionStatus = isOnline;
			// A null server name shows the literal "server" in the connected text.
			QBConnectionDescription = isOnline
				? string.Format(SyncText.GP_ConnectedTo, server ?? "server")
				: SyncText.GP_Offline;
		}

		/// <summary>
		/// Holds the path the last completed check used, or the company file the check reported
		/// when filling was requested.
		/// </summary>
		protected string ValidatedQBFileName { get; set; }

		private void AddCompanyFileCommandHandler(EventArgs e)
		{
			// The form is cleared and shown offline so a previous file's status does not carry
			// over.
			QBCompanyName = "";
			QBFileName = "";
			SetConnectionStatus(false);
			IsShowAddFileForm = true;
		}

		private void RemoveCompanyFileCommandHandler(EventArgs e)
		{
			// A parameter that is not a CompanyFileItem removes nothing.
			if (((CommandEventArgs)e).Parameter is CompanyFileItem file)
				CompanyFiles.Remove(file);
		}

		private BackgroundWorker CreateBackgroundWorker()
		{
			var worker = new BackgroundWorker();
			worker.WorkerSupportsCancellation = true;
			worker.DoWork += (sender, e) =>
			{
				// The argument carries the file path, whether to show an error message, and
				// whether to fill the file name from the result.
				var datas = (Tuple<string, bool, bool>)e.Argument;
				var checkResult = QBTools.CheckDataFile(datas.Item1);

				// The check runs to completion first; a cancellation requested meanwhile discards
				// its result.
				if (((BackgroundWorker)sender).CancellationPending)
					e.Cancel = true;
				else
					e.Result = Tuple.Create(checkResult,
						datas.Item2,
						datas.Item3,
						!string.IsNullOrWhiteSpace(datas.Item1),
						datas.Item1);
			};

			worker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
			{
				// A cancelled or thrown check reports offline and re-enables testing; only a
				// thrown error shows a message.
				if (e.Cancelled || e.Error != null)
				{
					SetConnectionStatus(false);
					QBCanDoTestConnection = true;
					if (e.Error != null)
						MessageBox.Show(
							string.Format(SyncText.QB_UnableConnect, SyncText.QB_NotRunning),
							SyncText.ErrorTitle,
							MessageBoxButton.OK,
							MessageBoxImage.Error);
				}
				else
				{
					var result = (Tuple<TalraVan.QBExport.QBFileCheckResult, bool, bool, bool, string>)e.Result;
					// Online means the check result carries no Error value.
					var isOnline = result?.Item1?.Error == null ? true : false;
					ValidatedQBFileName = result.Item5;
					SetConnectionStatus(isOnline, Util.GetFileShortName(result.Item1.CompanyFile));
					if (isOnline)
					{
						// With the fill flag set, both the validated name and the visible file
						// name take the company file the check reported.
						if (result.Item3 && result?.Item1?.CompanyFile != null)
							(ValidatedQBFileName, QBFileName) = (result.Item1.CompanyFile, result.Item1.CompanyFile);
						// The company name is defaulted from the file only when the user left it
						// blank.
						if (string.IsNullOrWhiteSpace(QBCompanyName) && !string.IsNullOrWhiteSpace(QBFileName))
							QBCompanyName = Util.GetFileShortName(QBFileName);
					}
					else if (result.Item2)
						MessageBox.Show(
							result?.Item1?.Error != null
								? QBTools.BuildErrorDescription(result.Item1.Error.Value, result.Item1.ErrorMessage, SyncText.QB_UnableConnect, result.Item4)
								: null,
							SyncText.ErrorTitle,
							MessageBoxButton.OK,
							MessageBoxImage.Error);

					// Testing is re-enabled on this path and on the cancel or error path, so the
					// button never stays locked.
					QBCanDoTestConnection = true;
				}
			};
			return worker;
		}

		protected void TestQBConnectionAsync(string fileName, bool showMessage, bool fillFileName)
		{
			// A call while a check is running is ignored, not queued.
			if (!_checkConnectionWorker.IsBusy)
			{
				QBCanDoTestConnection = false;
				_checkConnectionWorker.RunWorkerAsync(Tuple.Create(fileName, showMessage, fillFileName));
			}
		}

		private void QBTestConnectionCommandHandler(EventArgs e) => TestQBConnectionAsync(QBFileName, true, true);
		private void QBSaveCommandHandler(EventArgs e)
		{
			if (ValidateCompanyFileItem())
			{
				// A blank company name falls back to the file's short name.
				var item = new CompanyFileItem { CompanyName = string.IsNullOrWhiteSpace(QBCompanyName) ? Util.GetFileShortName(QBFileName) : QBCompanyName, FileName = QBFileName };
				// Entries with the same path, ignoring case, are removed first so the new one
				// replaces them at the end; the array copy avoids changing the collection while it
				// is enumerated.
				foreach (var file in CompanyFiles.Where(m => string.Equals(m.FileName, item.FileName, StringComparison.InvariantCultureIgnoreCase)).ToArray())
					CompanyFiles.Remove(file);
				CompanyFiles.Add(item);
				IsShowAddFileForm = false;
			}
		}

		public bool ValidateCompanyFileItem()
		{
			if (string.IsNullOrWhiteSpace(QBFileName) || Util.HasInvalidPathChars(QBFileName))
			{
				MessageBox.Show(
					SyncText.QB_CompanyFileNameInvalid,
					SyncText.ErrorTitle,
					MessageBoxButton.OK,
					MessageBoxImage.Error);
				return false;
			}
			return true;
		}

		private void QBCancelCommandHandler(EventArgs e) => IsShowAddFileForm = false;

		private void SaveCommandHandler(object parameter)
		{
			// The config is built before Task.Run, so the background call reads no view-model
			// state; the window closes without waiting, and the server reply refreshes the shared
			// holder.
			var config = BuildDataSourceConfig();
			Task.Run(async () => SyncItemsContainerHolder.Instance.Fill(await AsyncServiceClient.AddOrUpdateQBDataSourceAsync(config)));
			(parameter as Window)?.Close();
		}

		private void DeleteCommandHandler(object parameter)
		{
			// No is the default answer, so pressing Enter keeps the data source.
			if (MessageBox.Show(
				SyncText.QBDataSourceDeleteConfirmation,
				"Question",
				MessageBoxButton.YesNo,
				MessageBoxImage.Question,
				MessageBoxResult.No) == MessageBoxResult.Yes)
			{
				Task.Run(async () => SyncItemsContainerHolder.Instance.Fill(await AsyncServiceClient.RemoveQBDataSourceAsync(Id)));
				(parameter as Window)?.Close();
			}
		}

		private void ChangeDataSourceCommandHandler()
		{
			// A fresh instance is seeded from this item's config, so closing the edit window
			// without saving leaves this item unchanged.
			var item = new QBDataSourceItemViewModel(ParentDataSourceList, "");
			item.UpdateDataSource(BuildDataSourceConfig());
			ParentDataSourceList.ShowChangeDataSourceItemWindow(item);
		}
	}
}
