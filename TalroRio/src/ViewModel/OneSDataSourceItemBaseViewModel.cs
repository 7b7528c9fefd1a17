/*
 * Serves as the shared base for editing a OneS data source, which is either a database file or a
 * database on a server, with user credentials. It keeps the form fields, loads them from a
 * OneSDataSource sent by the service and builds one back with BuildDataSourceConfig. It checks
 * required fields and removes the source through the service after confirmation. A connection test
 * runs TestConnectionCommandHandler, then TestOneSConnection, then the ConnectionTester, which
 * calls TestConnectionHandler. That handler starts a service operation and polls it every two
 * seconds, with a five-minute limit, and it can be cancelled by command or by CleanTemp. Save,
 * change-data-source and delete permission are virtual hooks that subclasses can override.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalroRio.Commands;
using TalroRio.Models;
using TalraVan.DataContract;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Resources;
using TalraVan.Utils;
using TalroRio.ViewModel.Primitives.ConnectionTesting;

namespace TalroRio.ViewModel
{
    internal abstract class OneSDataSourceItemBaseViewModel : DataSourceItemViewModel
	{
		public OneSDataSourceItemBaseViewModel(DataSourceListViewModel parent, string name)
			: base(parent, name)
		{
			TestConnectionCommand = new AsyncCommand((e) => TestConnectionCommandHandler(e))
			{
				IsEnabled = true
			};

			CancelTestConnectionCommand = new Command(CancelTestConnectionCommandHandler)
			{
				IsEnabled = true
			};

			ChangeDataSourceCommand = new Command((e) => ChangeDataSourceCommandHandler())
			{
				IsEnabled = true
			};

			DataSourceName = name;
			// Delete stays hidden until UpdateDataSource loads a stored source and checks the
			// rights.
			IsDeleteCommandVisible = false;

			// Picking another file makes the previous test result stale, so the status goes back
			// to offline.
			ChooseDatabaseFileCommand.FolderChoosen += (folder) =>
				{
					DatabaseFileName = folder;
					SetConnectionStatus(false);
				};
			ChooseDatabaseFileCommand.ShowNewFolderButton = false;

			// Enabled here, but the permission check below sets the final state of Save and
			// Delete.
			SaveCommand = new Command((e) => SaveCommandHandler(e.Parameter))
			{
				IsEnabled = true
			};
			DeleteCommand = new Command((e) => DeleteCommandHandler(e.Parameter))
			{
				IsEnabled = true
			};
			SetConnectionStatus(false);

			IsPermissionDenied = !(SyncItemsContainerHolder.Instance?.User?.CanSyncCatalogs ?? false);
			SaveCommand.IsEnabled = DeleteCommand.IsEnabled = !IsPermissionDenied;

			_connectionTester = new ConnectionTester<TestDataSourceResult>(
				cancellationToken => TestConnectionHandler(cancellationToken),
				TestConnectionTimeout);
		}

	    public override void UpdateDataSource(object configDataSourceParam) 
	    {
		    var configDataSource = (OneSDataSource)configDataSourceParam;

			// If Id is empty the comparison is skipped, so BuildDataSourceConfig cannot assign a
			// new Id before the service values are copied in.
			if (string.IsNullOrEmpty(Id) || !BuildDataSourceConfig().IsEquals(configDataSource)) // никогда не загружалась из сервиса или параметры изменились
			{
				ProcessInUIThread(() =>
										{
											// Обновить dsi по полученному обьекту
											Id = configDataSource.Id;
					string name;
											DataSourceName = name = configDataSource.Name;
											Name = name;
											// Only the fields of the chosen type are written. For
											// a file source the server and database fields keep
											// their old values, and for a server source the file
											// field keeps its old value.
											if (configDataSource.SourceType == OneSDataSourceType.DatabaseFile)
											{
												SourceTypeSelectedType = OneSDataSourceType.DatabaseFile;
												DatabaseFileName = name = configDataSource.DatabaseFile;
												FirstLineDescription = name;
											}
											else
											{
												SourceTypeSelectedType = OneSDataSourceType.DatabaseServer;
												DatabaseServer = configDataSource.DatabaseServer;
												DatabaseName = configDataSource.DatabaseName;
												// For example, server "srv" and database "Base"
												// display as "srv\Base".
												FirstLineDescription = DatabaseServer + "\\" + DatabaseName;
											}
											UserName = name = configDataSource.User;
											SecondLineDescription = name;
											UserPassword = configDataSource.Password;
											// Delete is shown if the subclass allows user deletion
											// or if the current user can configure integrations.
											IsDeleteCommandVisible = IsDeleteByUserEnabled || (SyncItemsContainerHolder.Instance?.User?.CanConfigureIntegrations ?? false);
										});
			}
		}

		protected virtual void ChangeDataSourceCommandHandler() { }

		public override void UpdatedUserRights(UserInfo user)
		{
			var isNewPermissionDenied = !(user?.CanSyncCatalogs ?? false);
			if (IsPermissionDenied != isNewPermissionDenied)
			{
				ProcessInUIThread(() =>
				{
					// The new permission value from the argument is applied directly, together
					// with the Save and Delete enabled states.
					IsPermissionDenied = isNewPermissionDenied;
					SaveCommand.IsEnabled = DeleteCommand.IsEnabled = !IsPermissionDenied;
				});
			}
		}

		public string DataSourceName { get => _dataSourceName; set => ChangePropertyValue(ref _dataSourceName, value); }
		public bool ConnectionTestingInProgress { get => _connectionTestingInProgress; set => ChangePropertyValue(ref _connectionTestingInProgress, value); }


		/// <summary>
		/// формирует конфиг сконф настроек формы
		/// </summary>
		public OneSDataSource BuildDataSourceConfig()
		{
			// Has the side effect of fixing a new GUID as Id on first use.
			if (string.IsNullOrEmpty(Id))
				Id = Guid.NewGuid().ToString();

			// User and Password are passed through as they are and may be null, while the other
			// strings default to "". ConnectionOnline reports the last test status.
			return new OneSDataSource
			{
				Id = Id,
				Name = DataSourceName ?? "",
				SourceType = SourceTypeSelectedType,
				DatabaseFile = DatabaseFileName ?? "",
				DatabaseServer = DatabaseServer ?? "",
				DatabaseName = DatabaseName ?? "",
				User = UserName,
				Password = UserPassword,
				ConnectionOnline = ConnectionStatus
			};
		}

		/// <summary>
		/// The busy flag stays set for the whole test and is cleared in finally whatever the
		/// outcome. Every failure, cancellation included, is shown in a box and logged.
		/// </summary>
		async Task TestConnectionCommandHandler(EventArgs e)
		{
			try
			{
				ConnectionTestingInProgress = true;
				await TestOneSConnection(BuildDataSourceConfig(), true);
			}
			catch (Exception exception)
			{
				var errorMessage = exception.Message;
				// Cancellations, including the service reporting Canceled, are shown as the
				// timeout message rather than the exception text.
				if (exception is OperationCanceledException)
					errorMessage = SyncText.ConnectionTestingTimeoutMessage;

				MessageBox.Show(
					errorMessage,
					SyncText.ErrorTitle,
					MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);

				Logger.Error(exception);
			}
			finally
			{
				ConnectionTestingInProgress = false;
			}
		}

		/// <summary>
		/// Clears the busy flag at once instead of waiting for the awaited test to unwind.
		/// </summary>
		private void CancelTestConnectionCommandHandler(CommandEventArgs e)
		{
			_connectionTester.Cancel();
			ConnectionTestingInProgress = false;
		}

		/// <summary>
		/// The operation is started with the current form values. It is finished at once if the
		/// service reports Success, and otherwise it is polled by the operation Id.
		/// </summary>
		async Task<TestDataSourceResult> TestConnectionHandler(CancellationToken cancellationToken)
		{
			var result = await AsyncServiceClient.StartOneSTestAsync(BuildDataSourceConfig(), cancellationToken);
			if (result.Status == AsyncOperationStatus.Success)
				return result.Result;

			var operationId = result.Id;
			// Each round checks the token, queries the status, then waits two seconds. For
			// example, statuses InProgress then Success cost one check and one two-second wait. A
			// cancelled token makes either call or the delay throw.
			while (result.Status == AsyncOperationStatus.InProgress)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// A null reply to a status check is turned into an exception instead of ending the
				// loop.
				result = await AsyncServiceClient.CheckOneSTestAsync(operationId, cancellationToken) ?? throw new Exception("Race condition");

				await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
			}

			if (result == null)
				throw new ArgumentNullException("Unknown error");

			// Success with a non-empty error message still counts as a failure and surfaces that
			// message.
			if (result.Status == AsyncOperationStatus.Success && !string.IsNullOrEmpty(result.ErrorMessage))
				throw new Exception(result.ErrorMessage);

			// Any status that is neither Success nor Canceled falls through and returns whatever
			// Result the service sent.
			if (result.Status == AsyncOperationStatus.Canceled)
				throw new OperationCanceledException();

			return result.Result;
		}

		private static TimeSpan TestConnectionTimeout { get; } = TimeSpan.FromMinutes(5);

		/// <summary>
		/// The dataSource snapshot is used only for status text and write-back. The tester builds
		/// its own config from the fields through TestConnectionHandler.
		/// </summary>
		async Task TestOneSConnection(OneSDataSource dataSource, bool fillFileName)
		{
			var connectionTestResult = await _connectionTester.TestConnectionAsync();
			if (connectionTestResult.IsCancelled)
			{
				// After a cancel, the method either throws through ThrowIfTimeoutExceeded or
				// returns without changing the status.
				connectionTestResult.ThrowIfTimeoutExceeded();
				return;
			}

			if (connectionTestResult.Result == null)
				throw new Exception("Unknown communication error");

			var connectionResult = connectionTestResult.Result;

			var isConnected = connectionResult.Status == TestDataSourceStatus.Success;
			// The status shows the file's short name for file sources and "server\database" for
			// server sources; any other type leaves the status as it was.
			if (dataSource.SourceType == OneSDataSourceType.DatabaseFile)
				SetConnectionStatus(isConnected, Util.GetFileShortName(dataSource.DatabaseFile ?? ""));
			else if (dataSource.SourceType == OneSDataSourceType.DatabaseServer)
				SetConnectionStatus(isConnected, dataSource.DatabaseServer + "\\" + dataSource.DatabaseName);

			if (isConnected)
			{
				if (fillFileName)
				{
					// On success the tested values are written back, and the fields of the unused
					// type are cleared, so the form matches exactly what connected.
					if (dataSource.SourceType == OneSDataSourceType.DatabaseFile)
					{
						DatabaseFileName = dataSource.DatabaseFile ?? "";
						DatabaseServer = DatabaseName = "";
					}
					else if (dataSource.SourceType == OneSDataSourceType.DatabaseServer)
					{
						DatabaseFileName = "";
						DatabaseServer = dataSource.DatabaseServer ?? "";
						DatabaseName = dataSource.DatabaseName ?? "";
					}
					UserName = dataSource.User;
					UserPassword = dataSource.Password;
				}
			}
			else
			{
				// A failed test raises an exception carrying BuildErrorMessage's text, which the
				// command handler then displays.
				throw new Exception(BuildErrorMessage(dataSource, connectionResult));
			}
		}

		string BuildErrorMessage(OneSDataSource dataSource, TestDataSourceResult testResult)
		{
			// In order of priority: a missing connector gives its own text, then the service's
			// message, then a generic failure text that depends on whether the source is a server
			// or a file.
			if (testResult?.Status == TestDataSourceStatus.ConnectorNotInstalled)
				return SyncText.OneS_TestConnectionNotInstalled;
			else if (testResult?.ErrorMessage != null)
				return testResult.ErrorMessage;
			else
				return dataSource != null && dataSource.SourceType == OneSDataSourceType.DatabaseServer ?
					SyncText.OneS_TestConnectionServerFailed :
					SyncText.OneS_TestConnectionFailed;
		}

		public bool ValidateSettings()
		{
			var user = SyncItemsContainerHolder.Instance.User;
			// Users who can configure integrations skip these checks. For everyone else only the
			// fields of the selected type are required, and any type other than a file is checked
			// as a server.
			if (!(user?.CanConfigureIntegrations ?? false))
			{
				if (SourceTypeSelectedType == OneSDataSourceType.DatabaseFile)
				{
					if (!ValidateDatabaseFile())
						return false;
				}
				else
				{
					if (!ValidateDatabaseServer())
						return false;
				}
			}
			return true;
		}

		public bool ValidateDatabaseFile()
		{
			if (string.IsNullOrWhiteSpace(DatabaseFileName))
			{
				MessageBox.Show(
					SyncText.OneSDatabaseNotSpecified,
					SyncText.ErrorTitle,
					MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
				return false;
			}
			return true;
		}

		public bool ValidateDatabaseServer()
		{
			// The server is checked first, so with both fields empty only the missing-server
			// message is shown.
			if (string.IsNullOrWhiteSpace(DatabaseServer))
			{
				MessageBox.Show(
					SyncText.OneSDatabaseServerNotSpecified,
					SyncText.ErrorTitle,
					MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
				return false;
			}
			else if (string.IsNullOrWhiteSpace(DatabaseName))
			{
				MessageBox.Show(
					SyncText.OneSDatabaseNameNotSpecified,
					SyncText.ErrorTitle,
					MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
				return false;
			}

			return true;
		}

		protected virtual void SaveCommandHandler(object parameter)
		{
			(parameter as Window)?.Close();
		}

		/// <summary>
		/// False here, so in this base class only users with CanConfigureIntegrations see Delete.
		/// </summary>
		protected virtual bool IsDeleteByUserEnabled { get; } = false;

		private void DeleteCommandHandler(object parameter)
		{
			// No is the default button; the hook runs and the window closes only on Yes.
			if (MessageBox.Show(
				SyncText.OneSDataSourceDeleteConfirmation,
					"Question",
					MessageBoxButton.YesNo,
					MessageBoxImage.Question,
					MessageBoxResult.No)
				== MessageBoxResult.Yes)
			{
				OnDeleteCommandConfirmed();
				(parameter as Window)?.Close();
			}
		}

		protected virtual void OnDeleteCommandConfirmed()
		{
			// Runs in the background without being awaited; the service's reply replaces the
			// shared holder's contents through Fill.
			Task.Run(async () =>
			{
				var result = await AsyncServiceClient.RemoveOneSDataSourceAsync(Id);

				SyncItemsContainerHolder.Instance.Fill(result);
			});
		}

		int _sourceTypeSelectedIndex;
		public int SourceTypeSelectedIndex
		{
			get => _sourceTypeSelectedIndex;
			// SourceTypeSelectedType is computed from the index, so its change notification is
			// raised alongside.
			set => ChangePropertyValue(ref _sourceTypeSelectedIndex, value, () => OnPropertyChanged(nameof(SourceTypeSelectedType)));
		}
		public OneSDataSourceType SourceTypeSelectedType
		{
			// The index maps to the enum by numeric value, so combo item order must follow
			// OneSDataSourceType values; setting the type goes through the index and raises both
			// notifications.
			get => (OneSDataSourceType)SourceTypeSelectedIndex;
			set => SourceTypeSelectedIndex = (int)value;
		}

		string _databaseFileName;
		public string DatabaseFileName { get => _databaseFileName; set => ChangePropertyValue(ref _databaseFileName, value); }
		string _databaseServer;
		public string DatabaseServer { get => _databaseServer; set => ChangePropertyValue(ref _databaseServer, value); }
		string _databaseName;
		public string DatabaseName { get => _databaseName; set => ChangePropertyValue(ref _databaseName, value); }

		string _userName;
		public string UserName { get => _userName; set => ChangePropertyValue(ref _userName, value); }
		string _userPassword;
		public string UserPassword { get => _userPassword; set => ChangePropertyValue(ref _userPassword, value); }

		ChooseFolderCommand _chooseDatabaseFileCommand;
		/// <summary>
		/// Created on first access; the constructor already touches it when it subscribes to
		/// FolderChoosen.
		/// </summary>
		public ChooseFolderCommand ChooseDatabaseFileCommand => _chooseDatabaseFileCommand ?? (_chooseDatabaseFileCommand = new ChooseFolderCommand());

		private readonly ConnectionTester<TestDataSourceResult> _connectionTester;

		bool _connectionTestingInProgress = false;

		private string _dataSourceName;

		bool _connectionStatus;

		public bool ConnectionStatus
		{
			get => _connectionStatus;
			set => ChangePropertyValue(ref _connectionStatus, value);
		}

		string _connectionDescription;
		public string ConnectionDescription
		{
			get => _connectionDescription; set => ChangePropertyValue(ref _connectionDescription, value);
		}

		public AsyncCommand TestConnectionCommand { get; }
		public Command CancelTestConnectionCommand { get; }

		protected void SetConnectionStatus(bool isOnline, string server = null)
		{
			ConnectionStatus = isOnline;
			// Online text puts the location into CS_ConnectedTo, using "server" if it is null;
			// offline shows CS_Offline.
			ConnectionDescription = isOnline ? string.Format(SyncText.CS_ConnectedTo, server ?? "server") : SyncText.CS_Offline;
		}

        public override string FirstLineTitle => "Database:";
        public override string SecondLineTitle => "User:";


        public override void CleanTemp()
		{
			// Cancels any test still polling the service before the base cleanup runs.
			_connectionTester.Cancel();
			base.CleanTemp();
		}
	}
}
