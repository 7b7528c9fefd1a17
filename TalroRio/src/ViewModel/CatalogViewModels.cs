/*
 * View models for catalog editing: CatalogViewModel is one catalog in the main list, and
 * CatalogConfigurationViewModel is the settings dialog, a PreviewViewModel that owns a
 * ConnectionWizardViewModel. The preview reads driver, platform and connection string through that
 * wizard, using its own fields only while no wizard is set. Saving checks the required fields,
 * builds a fresh Catalog from the dialog plus the source catalog's columns and configs, sends it
 * through AsyncServiceClient and fills the shared container with the answer. ChangeSQLViewModel
 * backs the SQL dialog, and TableSourceViewModel chooses between a listed table and a custom query
 * for SQL imports.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Connector.Client;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.View;
using TalraVan.Models;
using TalraVan.Odbc;
using TalraVan.Resources;

namespace TalroRio.ViewModel
{
    /// <summary>
    /// A catalog in the main list: its settings open in CatalogSetting (AddCatalogCommand with the
    /// catalog), its auto-sync switch goes to ChangeCatalogAutoSyncSettings.
    /// </summary>
    internal class CatalogViewModel : BaseViewModel<SyncViewModel>
    {
        private Catalog _model;
        private ICommand _switchAutoSyncCommand;

        public CatalogViewModel(Catalog model, SyncViewModel parent) : base(parent)
        {
            _model = model;
        }

        public Catalog Model
        {
            get => _model;
            // Driver is derived from the model, so replacing the model raises a change for both
            // properties; without the second call a bound driver column would keep the old
            // catalog's driver.
            set
            {
                _model = value;
                OnPropertyChanged(nameof(Model));
                OnPropertyChanged(nameof(Driver));
            }
        }

        public OdbcDriver? Driver => Model?.Driver;

        public ICommand EditCommand => Parent.AddCatalogCommand;

        /// <summary>
        /// Built once and cached; the toggle sends the opposite of the model's current AutoSync.
        /// </summary>
        public ICommand SwitchAutoSyncCommand => _switchAutoSyncCommand ?? (_switchAutoSyncCommand =
            new AsyncCommand(async _ =>
            {
                // A catalog with no Id has never been saved to the service, so there is nothing to
                // switch and the command does nothing. Model is not changed here; only the
                // container is filled with the answer.
                if (Model?.Id == null) return;
                SyncItemsContainerHolder.Instance.Fill(await AsyncServiceClient.ChangeCatalogAutoSyncSettingsAsync(Model.Id.Value, !Model.AutoSync));
            }) { IsEnabled = true });
    }

    /// <summary>
    /// Where a catalog's data comes from: driver, bitness, connection string and password; the
    /// connection is tested locally through DataConnectionHelper.
    /// </summary>
    internal class ConnectionWizardViewModel : NoParentBaseViewModel
    {
        private OdbcDriver _driver;
        private string _connectionString;
        private string _password;
        private PlatformBitness? _platform;
        private bool _connectionStatus;
        private bool _moreOptionsVisible;
        private bool _skipFilterExpressionVisible;
        private string _skipFilterExpression;
        private readonly PreviewViewModel _preview;
        private ICommand _testConnectionCommand;
        private ICommand _moreOptionsCommand;

        /// <summary>
        /// Without a driver or a preview, the driver becomes Sql and the skip filter stays hidden.
        /// </summary>
        public ConnectionWizardViewModel(string connectionString, bool connectionStatus, bool moreOptionsVisible)
            : this(connectionString, connectionStatus, moreOptionsVisible, null, null, false)
        {
        }

        /// <param name="driver">Null keeps the driver the preview (if any) already has.</param>
        /// <param name="preview">The preview this connection feeds; it reads the connection from here.</param>
        public ConnectionWizardViewModel(string connectionString, bool connectionStatus, bool moreOptionsVisible,
            OdbcDriver? driver, PreviewViewModel preview, bool skipFilterExpressionVisible)
        {
            _connectionString = connectionString;
            _connectionStatus = connectionStatus;
            _moreOptionsVisible = moreOptionsVisible;
            _skipFilterExpressionVisible = skipFilterExpressionVisible;
            _preview = preview;
            // Driver precedence: the given driver, else the preview's, else Sql. In
            // CatalogConfigurationViewModel the wizard is built before it is assigned to the
            // preview, so for a new catalog preview.Driver falls back to the preview's own field,
            // which is Sql.
            _driver = driver ?? preview?.Driver ?? OdbcDriver.Sql;
        }

        /// <summary>
        /// Enum.GetValues repeats a value once for each name that shares its number; Distinct keeps
        /// each driver once in the list.
        /// </summary>
        public IEnumerable<OdbcDriver> Drivers => Enum.GetValues(typeof(OdbcDriver)).Cast<OdbcDriver>().Distinct();

        public OdbcDriver Driver { get => _driver; set => ChangePropertyValue(ref _driver, value); }

        public string ConnectionString { get => _connectionString; set => ChangePropertyValue(ref _connectionString, value); }

        public string Password { get => _password; set => ChangePropertyValue(ref _password, value); }

        public PlatformBitness? Platform { get => _platform; set => ChangePropertyValue(ref _platform, value); }

        public bool ConnectionStatus { get => _connectionStatus; set => ChangePropertyValue(ref _connectionStatus, value); }

        public bool MoreOptionsVisible { get => _moreOptionsVisible; set => ChangePropertyValue(ref _moreOptionsVisible, value); }

        public bool SkipFilterExpressionVisible { get => _skipFilterExpressionVisible; set => ChangePropertyValue(ref _skipFilterExpressionVisible, value); }

        public string SkipFilterExpression { get => _skipFilterExpression; set => ChangePropertyValue(ref _skipFilterExpression, value); }

        public ICommand MoreOptionsCommand => _moreOptionsCommand ?? (_moreOptionsCommand = new CatalogSettingsMoreOptionsCommand(this));

        public ICommand TestConnectionCommand => _testConnectionCommand ?? (_testConnectionCommand =
            new AsyncCommand(async _ =>
            {
                // The password is included through GetConnectionString, and a platform left unset
                // is tested as Any. On failure the status is false and a warning is shown.
                ConnectionStatus = await DataConnectionHelper.CheckConnectionAsync(Driver, GetConnectionString(), Platform ?? PlatformBitness.Any);
                if (!ConnectionStatus) MessageBoxShower.ShowWarning("Specify connection parameters");
            }) { IsEnabled = true });

        /// <summary>
        /// The connection string with the typed password added as PWD, when one was typed.
        /// </summary>
        public string GetConnectionString()
        {
            // Examples: ConnectionString "DSN=x;" with password "p" gives "DSN=x;PWD=p"; an empty
            // or null ConnectionString gives "PWD=p"; with no password the string is returned
            // unchanged, null included.
            if (string.IsNullOrEmpty(Password)) return ConnectionString;
            var cs = (ConnectionString ?? "").TrimEnd(';');
            return (cs.Length > 0 ? cs + ";" : "") + "PWD=" + Password;
        }
    }

    /// <summary>
    /// The catalog settings dialog (CatalogSetting): name, type, query and connection; Save sends
    /// the catalog to the service (ChangeCatalogSyncSettings).
    /// </summary>
    internal class CatalogConfigurationViewModel : PreviewViewModel
    {
        /// <summary>
        /// Kept to copy its Id, Columns and per-system configs into the catalog that is saved,
        /// since this dialog does not edit them.
        /// </summary>
        private readonly Catalog _source;
        private string _name;
        private bool _autoSync;
        private CatalogTypeEnum _catalogType;
        private SaveCatalogChangesCommand _saveCommand;

        public CatalogConfigurationViewModel(Catalog source, bool isNew, CatalogTypeEnum[] availableTypes)
        {
            // A source catalog is required even for a new one; null throws.
            _source = source ?? throw new ArgumentNullException(nameof(source));
            IsNew = isNew;
            _name = source.Name;
            _autoSync = source.AutoSync;
            _catalogType = source.CatalogType;
            Query = source.Query;
            // New catalogs may take any type not yet used; an edited catalog keeps its own.
            AvailableTypes = isNew
                ? Enum.GetValues(typeof(CatalogTypeEnum)).Cast<CatalogTypeEnum>().Where(t => t == CatalogTypeEnum.Default || availableTypes?.Contains(t) != true).ToArray()
                : new[] { source.CatalogType };
            // A new catalog passes no driver, so it starts on Sql (see the wizard constructor); an
            // edited one keeps its saved driver. The skip filter box shows only when the catalog
            // already has an expression, and an empty saved platform becomes null, which is later
            // tested as Any.
            ConnectionViewModel = new ConnectionWizardViewModel(source.ConnectionString, source.ConnectionStatus, true,
                isNew ? (OdbcDriver?)null : source.Driver, this, !string.IsNullOrEmpty(source.SkipFilterExpression))
            {
                Platform = string.IsNullOrEmpty(source.Platform) ? (PlatformBitness?)null : DataConnectionHelper.ParsePlatform(source.Platform),
                SkipFilterExpression = source.SkipFilterExpression
            };
        }

        public bool IsNew { get; }

        public string Name { get => _name; set => ChangePropertyValue(ref _name, value); }

        public bool AutoSync { get => _autoSync; set => ChangePropertyValue(ref _autoSync, value); }

        public CatalogTypeEnum[] AvailableTypes { get; }

        public CatalogTypeEnum CatalogType { get => _catalogType; set => ChangePropertyValue(ref _catalogType, value); }

        public SaveCatalogChangesCommand SaveCommand => _saveCommand ?? (_saveCommand = new SaveCatalogChangesCommand(this));

        /// <summary>
        /// Checks the fields, sends the catalog and loads the answer; false when something is
        /// missing or the service is not reached.
        /// </summary>
        public async Task<bool> SaveChangesAsync()
        {
            // ConnectionString here is the wizard's result with the typed password, so a password
            // alone is enough to pass this check. The warning text uses Name even when Name is
            // blank.
            if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Query) || string.IsNullOrWhiteSpace(ConnectionString))
            {
                MessageBoxShower.ShowWarning(string.Format(SyncText.CatalogParametersAreWrong, Name));
                return false;
            }
            // A new object rather than the edited source, so a failed save leaves the source as it
            // was. Name is trimmed, and Platform is stored as the enum's name or null.
            var catalog = new Catalog
            {
                Id = _source.Id,
                Name = Name.Trim(),
                Driver = Driver,
                Platform = Platform?.ToString(),
                ConnectionString = ConnectionString,
                Query = Query,
                AutoSync = AutoSync,
                CatalogType = CatalogType,
                SkipFilterExpression = ConnectionViewModel.SkipFilterExpression,
                Columns = _source.Columns,
                GPConfig = _source.GPConfig,
                QBConfig = _source.QBConfig,
                SAPConfig = _source.SAPConfig,
                SAPB1Config = _source.SAPB1Config,
                OneSConfig = _source.OneSConfig,
                DorraRioConfig = _source.DorraRioConfig,
                SLConfig = _source.SLConfig,
                InfVConfig = _source.InfVConfig
            };
            var items = await AsyncServiceClient.ChangeCatalogSyncSettingsAsync(catalog);
            // A null answer also counts as not connected; the container is then left unchanged and
            // false is returned without a message here.
            if (items?.Connected != true) return false;
            SyncItemsContainerHolder.Instance.Fill(items);
            return true;
        }
    }

    /// <summary>
    /// A CSV column offered for the preview.
    /// </summary>
    internal class PreviewColumn : NoParentBaseViewModel
    {
        /// <summary>
        /// Starts selected, so every column is shown until the user unchecks it.
        /// </summary>
        private bool _selected = true;

        public string Name { get; set; }

        public bool Selected { get => _selected; set => ChangePropertyValue(ref _selected, value); }
    }

    /// <summary>
    /// Sample rows of a query (PreviewCommand), reading the connection from ConnectionViewModel.
    /// </summary>
    internal class PreviewViewModel : NoParentBaseViewModel, IDataErrorInfo
    {
        private ConnectionWizardViewModel _connectionViewModel;
        private OdbcDriver _driver = OdbcDriver.Sql;
        private PlatformBitness? _platform;
        private string _query;
        private string _parameterName;
        private string _parameterValue;
        private DataView _preview;
        private ObservableCollection<PreviewColumn> _columns;
        private ICommand _showPreview;

        public ConnectionWizardViewModel ConnectionViewModel
        {
            get => _connectionViewModel;
            set => ChangePropertyValue(ref _connectionViewModel, value);
        }

        public OdbcDriver Driver
        {
            // The wizard's driver wins while one is set; the setter writes both places so the
            // fallback field matches the wizard, and it raises the change even when the value is
            // the same.
            get => ConnectionViewModel?.Driver ?? _driver;
            set
            {
                _driver = value;
                if (ConnectionViewModel != null) ConnectionViewModel.Driver = value;
                OnPropertyChanged(nameof(Driver));
            }
        }

        /// <summary>
        /// Null while no wizard is set.
        /// </summary>
        public string ConnectionString => ConnectionViewModel?.GetConnectionString();

        public PlatformBitness? Platform
        {
            // Same rule as Driver: the wizard's platform wins, and a null from the wizard falls
            // through to the local field.
            get => ConnectionViewModel?.Platform ?? _platform;
            set
            {
                _platform = value;
                if (ConnectionViewModel != null) ConnectionViewModel.Platform = value;
                OnPropertyChanged(nameof(Platform));
            }
        }

        public string Query { get => _query; set => ChangePropertyValue(ref _query, value); }

        public string ParameterName { get => _parameterName; set => ChangePropertyValue(ref _parameterName, value); }

        public string ParameterValue { get => _parameterValue; set => ChangePropertyValue(ref _parameterValue, value); }

        /// <summary>
        /// The CSV columns to show (CSV files only).
        /// </summary>
        public ObservableCollection<PreviewColumn> Columns { get => _columns; set => ChangePropertyValue(ref _columns, value); }

        public DataView Preview { get => _preview; set => ChangePropertyValue(ref _preview, value); }

        public ICommand ShowPreview => _showPreview ?? (_showPreview = new PreviewCommand(this));

        /// <summary>
        /// The text is always "Required", whatever is invalid; it is also what a blank Query
        /// returns.
        /// </summary>
        public string Error => "Required";

        public string this[string columnName] => Validate(columnName);

        /// <summary>
        /// Only Query is checked here; every other property returns an empty string, meaning valid.
        /// Subclasses may add more cases.
        /// </summary>
        protected virtual string Validate(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(Query):
                    return string.IsNullOrWhiteSpace(Query) ? Error : string.Empty;
                default:
                    return string.Empty;
            }
        }
    }

    /// <summary>
    /// The SQL editing dialog (ChangeSqlWindow).
    /// </summary>
    internal class ChangeSQLViewModel : NoParentBaseViewModel
    {
        private string _sqlQuery;
        private string _noResultRowsError;
        private string _multipleResultRowsError;

        public string Title { get; set; }

        public string SqlQuery { get => _sqlQuery; set => ChangePropertyValue(ref _sqlQuery, value); }

        public string NoResultRowsError { get => _noResultRowsError; set => ChangePropertyValue(ref _noResultRowsError, value); }

        /// <summary>
        /// This and the other visibility flags are plain auto-properties that raise no change, so
        /// they need to be set before the view reads them.
        /// </summary>
        public bool NoResultRowsErrorVisible { get; set; }

        public string MultipleResultRowsError { get => _multipleResultRowsError; set => ChangePropertyValue(ref _multipleResultRowsError, value); }

        public bool MultipleResultRowsErrorVisible { get; set; }

        /// <summary>
        /// Shows the hint on the error texts.
        /// </summary>
        public bool CommentVisible { get; set; }
    }

    /// <summary>
    /// Where an SQL import reads from: a table picked from the list, or a query of its own.
    /// </summary>
    internal class TableSourceViewModel : NoParentBaseViewModel
    {
        private ObservableCollection<TableInfo> _tables;
        private TableInfo _selectedTable;
        private bool _isTableSource;
        private bool _isQuerySource;

        /// <param name="selectTable">Run when a table is picked.</param>
        /// <param name="editSql">Run by EditSqlCommand.</param>
        /// <param name="previewTable">Run by PreviewCommand; null hides the preview.</param>
        public TableSourceViewModel(IEnumerable<TableInfo> tables, Func<Task> selectTable, Func<Task> editSql, Func<Task> previewTable)
        {
            // A null list becomes empty; the first table, or null when there is none, starts
            // selected.
            _tables = new ObservableCollection<TableInfo>(tables ?? Enumerable.Empty<TableInfo>());
            _selectedTable = _tables.FirstOrDefault();
            // A null delegate makes the command do nothing. PreviewCommand alone is null instead,
            // which is what hides the preview.
            SelectTableCommand = new AsyncCommand(_ => selectTable?.Invoke() ?? Task.CompletedTask) { IsEnabled = true };
            EditSqlCommand = new AsyncCommand(_ => editSql?.Invoke() ?? Task.CompletedTask) { IsEnabled = true };
            PreviewCommand = previewTable == null ? null : new AsyncCommand(_ => previewTable()) { IsEnabled = true };
        }

        public ObservableCollection<TableInfo> Tables { get => _tables; private set => ChangePropertyValue(ref _tables, value); }

        public TableInfo SelectedTable { get => _selectedTable; set => ChangePropertyValue(ref _selectedTable, value); }

        public bool IsTableSource { get => _isTableSource; set => ChangePropertyValue(ref _isTableSource, value); }

        public bool IsQuerySource { get => _isQuerySource; set => ChangePropertyValue(ref _isQuerySource, value); }

        public AsyncCommand SelectTableCommand { get; }

        public AsyncCommand EditSqlCommand { get; }

        public AsyncCommand PreviewCommand { get; }

        /// <summary>
        /// Replaces the list; the selected table stays selected when it is still there.
        /// </summary>
        public void UpdateTablesCollection(IEnumerable<TableInfo> tables)
        {
            // Tables are matched by SqlName. Example: with "dbo.A" selected and a new list that
            // lacks it, SelectedTable keeps the old object even though it is no longer in Tables.
            var selectedSqlName = SelectedTable?.SqlName;
            Tables = new ObservableCollection<TableInfo>(tables ?? Enumerable.Empty<TableInfo>());
            SelectedTable = Tables.FirstOrDefault(t => t.SqlName == selectedSqlName) ?? SelectedTable;
        }

        public void SetMappedTable(string sqlName)
        {
            // An unknown or null name keeps the current selection.
            SelectedTable = Tables.FirstOrDefault(t => t.SqlName == sqlName) ?? SelectedTable;
        }

        internal class TableInfo
        {
            public TableInfo(string name, string sqlName)
            {
                Name = name;
                SqlName = sqlName;
            }

            public string Name { get; }

            public string SqlName { get; }

            /// <summary>
            /// List and combo cells that show the object display its Name rather than its SqlName.
            /// </summary>
            public override string ToString() => Name;
        }
    }
}
