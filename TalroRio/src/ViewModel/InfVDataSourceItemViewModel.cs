/*
 * Edits a single data source that connects through a chosen provider: use a config file, SQL
 * Server or Oracle. It keeps the database, server, owner and login fields for the edit window and
 * fills them from a service-supplied InfVDataSource. It can also turn them back into an
 * InfVDataSource through BuildDataSourceConfig, which the connection test, save and
 * change-data-source commands all use. Whether the user may save or delete depends on
 * CanSyncCatalogs of the user in the shared SyncItemsContainerHolder. Field updates coming from
 * the service are marshalled to the UI thread through ProcessInUIThread.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TalroRio.Commands;
using TalroRio.Models;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Resources;
using Connector.Interfaces;
using TalroRio.ViewModel.Primitives.ConnectionTesting;

namespace TalroRio.ViewModel
{
	class InfVDataSourceItemViewModel : DataSourceItemViewModel
	{
		#region Commands

		public AsyncCommand TestConnectionCommand { get; }

		#endregion // Commands

		#region Constructor

		public InfVDataSourceItemViewModel(
			DataSourceListViewModel parent, string name)
			: base(parent, name)
		{
			DataSourceName = name;
			Providers = new ObservableCollection<ProviderItem>
			{
				new ProviderItem{ Provider = InfVConnectionProvider.Config, Name = "Use Database.config" },
				new ProviderItem{ Provider = InfVConnectionProvider.MsSql, Name = "Sql Server" },
				new ProviderItem{ Provider = InfVConnectionProvider.Oracle, Name = "Oracle" }
			};
			// A new item starts on the config-file provider, so ShowDatabaseConfigMessage is true
			// until another provider is picked.
			SelectedProvider = Providers.FirstOrDefault(m => m.Provider == InfVConnectionProvider.Config);
			SetConnectionStatus(false);

			// The delegate ignores the cancellation token and calls BuildDataSourceConfig only
			// when a test starts, so each test uses the field values current at that moment; the
			// tester gets a 30-second limit.
			_connectionTester = new ConnectionTester<TestConnectionResult>(
				ct => AsyncServiceClient.TestInfVConnectionAsync(BuildDataSourceConfig()),
				TestConnectionTimeout);

			SaveCommand = new Command((e) => SaveCommandHandler(e.Parameter));
			DeleteCommand = new Command((e) => DeleteCommandHandler(e.Parameter));
			ChangeDataSourceCommand = new Command((e) => ChangeDataSourceCommandHandler())
			{
				IsEnabled = true
			};

			// A missing holder, a missing user or a false flag all count as denied, which also
			// disables Save and Delete on the next line.
			IsPermissionDenied = !(SyncItemsContainerHolder.Instance?.User?.CanSyncCatalogs ?? false);
			SaveCommand.IsEnabled = DeleteCommand.IsEnabled = !IsPermissionDenied;

			TestConnectionCommand = new AsyncCommand(TestConnectionCommandHandlerAsync)
			{
				IsEnabled = true
			};
		}

		#endregion // Constructor
		
		#region Public methods

		public override void UpdateDataSource(object configDataSourceParam)
		{
			var configDataSource = (InfVDataSource)configDataSourceParam;

			// Fields are overwritten only if the item was never loaded (empty Id), the name
			// differs or any connection field differs; otherwise local edits are kept.
			if (string.IsNullOrEmpty(Id)
				|| !string.Equals(Name, configDataSource.Name)
				|| !IsConfigEquals(configDataSource)) // никогда не загружалась из сервиса или параметры изменились
			{
				ProcessInUIThread(() =>
				{
					Id = configDataSource.Id;
					Name = DataSourceName = configDataSource.Name;
					DatabaseName = configDataSource.DatabaseName;
					// A provider value not in Providers leaves SelectedProvider null, and
					// GetProvider then treats it as the config-file provider.
					SelectedProvider = Providers.FirstOrDefault(m => m.Provider == configDataSource.Provider);
					ServerName = configDataSource.Server;
					OwnerUser = configDataSource.OwnerUser;
					OwnerPassword = configDataSource.OwnerPassword;
					LoginUser = configDataSource.LoginUser;
					LoginPassword = configDataSource.LoginPassword;
					IsDeleteCommandVisible = true;
					// For example, DatabaseName "Db1" gives "Db1" with the config-file provider,
					// and "srv/Db1" with ServerName "srv" and any other provider.
					FirstLineDescription = (configDataSource.Provider == InfVConnectionProvider.Config) ? DatabaseName : ServerName + "/" + DatabaseName;
					// Empty parts are dropped, so owner "o" with login "u" shows "o/u", and with
					// no owner it shows just "u".
					SecondLineDescription = string.Join("/", new string[] { OwnerUser, LoginUser }.Where(m => !string.IsNullOrEmpty(m)));
				});
			}
		}

		/// <summary>
		/// Name is checked separately by the caller; here null and empty strings count as equal, so
		/// "" against null does not trigger a reload.
		/// </summary>
		private bool IsConfigEquals(InfVDataSource config)
		{
			if (config == null)
				return false;

			return
				PropCompare(DatabaseName, config.DatabaseName)
				&& SelectedProvider?.Provider == config.Provider
				&& PropCompare(ServerName, config.Server)
				&& PropCompare(OwnerUser, config.OwnerUser)
				&& PropCompare(OwnerPassword, config.OwnerPassword)
				&& PropCompare(LoginUser, config.LoginUser)
				&& PropCompare(LoginPassword, config.LoginPassword);
		}

		private bool PropCompare(string value1, string value2) => (value1 ?? "") == (value2 ?? "");

		public override void UpdatedUserRights(UserInfo user)
		{
			// The change is applied only when the denied state actually flips; inside the
			// UI-thread call the value is read again from the shared holder's current user rather
			// than from the argument.
			var isNewPermissionDenied = !(user?.CanSyncCatalogs ?? false);
			if (IsPermissionDenied != isNewPermissionDenied)
			{
				ProcessInUIThread(() =>
				{
					IsPermissionDenied = !(SyncItemsContainerHolder.Instance?.User?.CanSyncCatalogs ?? false);
					SaveCommand.IsEnabled = DeleteCommand.IsEnabled = !IsPermissionDenied;
				});
			}
		}

		/// <summary>
		/// This has a side effect: an item without an Id gets a new GUID here, and every later
		/// build and save reuse that same Id.
		/// </summary>
		public InfVDataSource BuildDataSourceConfig()
		{
			if (string.IsNullOrEmpty(Id))
				Id = Guid.NewGuid().ToString();

			var config = new InfVDataSource
			{
				Id = Id,
				Name = DataSourceName ?? "",
				DatabaseName = DatabaseName ?? "",
				Provider = GetProvider(),
				LoginUser = LoginUser ?? "",
				LoginPassword = LoginPassword ?? "",
			};

			// Server and owner credentials are filled only for real database providers; with the
			// config-file provider they stay unset in the result.
			if (config.Provider != InfVConnectionProvider.Config)
			{
				config.Server = ServerName ?? "";
				config.OwnerUser = OwnerUser ?? "";
				config.OwnerPassword = OwnerPassword ?? "";
			}

			return config;
		}
		
		#endregion // Public methods

		#region Properties

		public string DataSourceName { get => _dataSourceName; set => ChangePropertyValue(ref _dataSourceName, value); }

		public string DatabaseName { get => _databaseName; set => ChangePropertyValue(ref _databaseName, value); }

		public ObservableCollection<ProviderItem> Providers { get; private set; }

		public ProviderItem SelectedProvider
		{
			get => _selectedProvider;
			// ShowDatabaseConfigMessage is computed from this value, so its change notification
			// has to be raised by hand here.
			set => ChangePropertyValue(ref _selectedProvider, value, () => OnPropertyChanged(nameof(ShowDatabaseConfigMessage)));
		}
		public bool ShowDatabaseConfigMessage => SelectedProvider?.Provider == InfVConnectionProvider.Config;


		public string ServerName { get => _serverName; set => ChangePropertyValue(ref _serverName, value); }

		public string OwnerUser { get => _ownerUser; set => ChangePropertyValue(ref _ownerUser, value); }

		public string OwnerPassword { get => _ownerPassword; set => ChangePropertyValue(ref _ownerPassword, value); }

		public string LoginUser { get => _loginUser; set => ChangePropertyValue(ref _loginUser, value); }

		public string LoginPassword { get => _loginPassword; set => ChangePropertyValue(ref _loginPassword, value); }
		
		public bool ConnectionStatus
		{
			get => _connectionStatus;
			set
			{
				ChangePropertyValue(ref _connectionStatus, value);
			}
		}

		public string ConnectionDescription
		{
			get => _connectionDescription; set => ChangePropertyValue(ref _connectionDescription, value);
		}
		
		public override string FirstLineTitle => "Database:";
		public override string SecondLineTitle => "User:";

		#endregion Properties

		#region Members

		public class ProviderItem
		{
			public string Name { get; set; }
			public InfVConnectionProvider Provider { get; set; }
		}
		private static readonly TimeSpan TestConnectionTimeout = TimeSpan.FromSeconds(30);

		private readonly ConnectionTester<TestConnectionResult> _connectionTester;

		private string _dataSourceName;
		private string _databaseName;
		private ProviderItem _selectedProvider;
		private string _serverName;
		private string _ownerUser;
		private string _ownerPassword;
		private string _loginUser;
		private string _loginPassword;
		private bool _connectionStatus;
		private string _connectionDescription;

		#endregion Members

		#region Command handlers

		/// <summary>
		/// All failures end in one error box: a timeout (if ThrowIfTimeoutExceeded throws), a
		/// non-success code with the service message (or "Unknown error"), or a communication
		/// exception. Status text looks like "Db1 (MsSql)", using the provider enum name.
		/// </summary>
		async Task TestConnectionCommandHandlerAsync(EventArgs e)
		{
			try
			{
				var connectionTestResult = await _connectionTester.TestConnectionAsync();
				if (connectionTestResult.IsCancelled)
				{
					// A cancelled test either throws here, and the catch below reports it, or
					// returns quietly with no message.
					connectionTestResult.ThrowIfTimeoutExceeded();
					return;
				}

				var result = connectionTestResult.Result;
				var isConnected = result.Code == TestConnectionResultCode.Success;
				SetConnectionStatus(isConnected, $"{DatabaseName} ({GetProvider()})");

				if (!isConnected)
					throw new Exception(result.Message ?? "Unknown error");
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					string.Format(SyncText.InfV_ErrorConnection, ex.Message),
					SyncText.ErrorTitle,
					MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
			}
		}

		/// <summary>
		/// The config is built on the UI thread before the background task starts. The window
		/// closes at once without waiting for the service, and the service's reply later refreshes
		/// the shared holder through Fill.
		/// </summary>
		void SaveCommandHandler(object parameter)
		{
			var config = BuildDataSourceConfig();
			Task.Run(async () =>
			{
				var result = await AsyncServiceClient.AddOrUpdateInfVDataSourceAsync(config);
				SyncItemsContainerHolder.Instance.Fill(result);
			});

			(parameter as Window)?.Close();
		}

		void DeleteCommandHandler(object parameter)
		{
			// No is the default button, so only an explicit Yes removes the item by Id; the window
			// then closes without waiting for the service.
			if (MessageBox.Show(
					SyncText.InfVDataSourceDeleteConfirmation,
					"Question",
					MessageBoxButton.YesNo,
					MessageBoxImage.Question,
					MessageBoxResult.No)
				== MessageBoxResult.Yes)
			{
				Task.Run(async () =>
				{
					var result = await AsyncServiceClient.RemoveInfVDataSourceAsync(Id);

					SyncItemsContainerHolder.Instance.Fill(result);
				});
				(parameter as Window)?.Close();
			}
		}

		/// <summary>
		/// The copy starts with an empty Id, so its UpdateDataSource always copies every field.
		/// Building the config first gives this item an Id if it had none, so both items share it.
		/// </summary>
		void ChangeDataSourceCommandHandler()
		{
			// Create new InfVDataSourceItemViewModel and copy old configuration 
			var model = new InfVDataSourceItemViewModel(ParentDataSourceList, "");
			model.UpdateDataSource(BuildDataSourceConfig());

			// show window in parrent
			ParentDataSourceList.ShowChangeDataSourceItemWindow(model);
		}


		#endregion Command handlers

		#region Connection

		protected void SetConnectionStatus(bool isOnline, string server = null)
		{
			ConnectionStatus = isOnline;
			// Online text puts the server string into GP_ConnectedTo, using "server" if it is
			// null; offline shows GP_Offline.
			ConnectionDescription = isOnline ? string.Format(SyncText.GP_ConnectedTo, server ?? "server") : SyncText.GP_Offline;
		}

		/// <summary>
		/// A null selection is treated as the config-file provider, which matches the default
		/// chosen in the constructor.
		/// </summary>
		private InfVConnectionProvider GetProvider() => (SelectedProvider?.Provider ?? InfVConnectionProvider.Config);

		#endregion Connection
	}
}
