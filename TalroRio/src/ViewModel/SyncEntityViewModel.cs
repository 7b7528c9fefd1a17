/*
 * Generic view model that turns one synchronizable entity of type T into display state. Assigning
 * Model derives the message type, name, humanized last-sync time, info text, help link and sync
 * action in a single pass. Setting Query extracts the text between the leading SELECT and the
 * first later FROM into ColumnsList. Changing Driver clears that list for any driver other than
 * OleDb or CData. The remaining properties are plain notifying values, and the link command is
 * created on first use.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Humanizer;
using TalroRio.Commands;
using TalraVan.Models;
using TalraVan.Odbc;
using TalraVan.Utils;

namespace TalroRio.ViewModel
{
    internal class SyncEntityViewModel<T> : BaseViewModel<SyncViewModel>
        where T : IModel
    {
        private T _model;

        private string _query;

        private string _columnsList;
        private OdbcDriver _driver;
        private bool _showQuery;
        private bool _showColumns;
        private string _connectionString;
        private string _connectionDescription;
        private string _lastSync;

        private string _info;

        private Uri _helpUri;

        private string _lastSyncInfo;
        private SyncAction _action;
        private MessageType _msgType;
        private string _name;
        private bool _showSwitch;
        private bool _showDescription;
        private bool _connectionStatus;
        private ICommand _openLinkCommand;

        /// <summary>
        /// The model goes through the Model setter, so all derived display properties are filled at
        /// construction.
        /// </summary>
        public SyncEntityViewModel(SyncViewModel parent, T model) : base(parent)
        {
            Model = model;
        }

        public virtual T Model
        {
            get => _model;
            set
            {
                // There is no equality check, so assigning the same model again recomputes every
                // derived property.
                _model = value;
                // Entities that are not auto-synced, or a missing model, always show as Log,
                // whatever the model's own message type.
                MessageType = _model == null || !_model.AutoSync ? MessageType.Log : _model.MessageType;
                Name = _model == null ? "" : _model.Name;

                try
                {
                    // Humanize can throw for some dates, so the catch falls back to a plain
                    // formatted date string.
                    LastSync = _model == null ? "" : _model.LastSync.Humanize();
                }
                catch
                {
                    LastSync = _model?.LastSync.GetDateTimeString();
                }

                if (_model != null)
                {
                    // For Info the raw text is shown, or empty if null. Any other type is
                    // prefixed, for example Warning with info "x" gives "Warning: x".
                    Info = MessageType == MessageType.Info ? _model.Info ?? "" : $"{MessageType}: {_model.Info}";
                    // new Uri throws for a HelpUrl that is not a valid absolute URI, which aborts
                    // the rest of this setter.
                    HelpUri = _model.HelpUrl != null ? new Uri(_model.HelpUrl) : null;
                    // This must run after LastSync is assigned above, since it reads that value.
                    LastSyncInfo = $"Last check: {LastSync}";
                }
                else
                {
                    Info = LastSyncInfo = string.Empty;
                    HelpUri = null;
                }

                // Auto-synced models default to Sync, everything else to NotSyncronize.
                Action = _model != null && _model.AutoSync ? SyncAction.Sync : SyncAction.NotSyncronize;
            }
        }
        
        public string Query
        {
            get => _query;
            // The callback recomputes ColumnsList from the new query text.
            set => ChangePropertyValue(ref _query, value, () =>
            {
                if (Query == null)
                {
                    ColumnsList = string.Empty;
                    return;
                }
                if (Driver != OdbcDriver.OleDb && Driver != OdbcDriver.CData) ColumnsList = string.Empty;

                if (Query == null) ColumnsList = string.Empty;
                // The query is assumed to begin with "select", so the column text starts at index
                // 6. For example, "SELECT a, b FROM t" finds FROM at 12, takes Substring(6, 6) and
                // trims it to "a, b".
                int startIndex = "select".Length;
                // The search ignores case and takes the first whole word "from" at or after
                // index 6.
                Match fromMatch = Regex.Match(Query, @"\bfrom\b", RegexOptions.IgnoreCase);
                while (fromMatch.Success && fromMatch.Index < startIndex) fromMatch = fromMatch.NextMatch();
                // -1 means no FROM follows the select keyword, and the column list is then left
                // empty.
                int endIndex = fromMatch.Success ? fromMatch.Index : -1;
                ColumnsList = endIndex == -1 ? string.Empty : Query.Substring(startIndex, endIndex - startIndex).Trim();
            }, nameof(Query));
        }

        public string ColumnsList
        {
            get => _columnsList;
            set => ChangePropertyValue(ref _columnsList, value, null, nameof(ColumnsList));
        }
        public OdbcDriver Driver
        {
            get => _driver;
            // Only this class and its subclasses can change the driver.
            protected set
            {
                // An unchanged driver neither clears the column list nor raises a notification.
                if (_driver == value) return;
                _driver = value;
                // Switching to a driver other than OleDb or CData drops any column list extracted
                // earlier.
                if (Driver != OdbcDriver.OleDb && Driver != OdbcDriver.CData) ColumnsList = string.Empty;
                OnPropertyChanged(nameof(Driver));
            }
        }

        public bool ShowQuery
        {
            get => _showQuery;
            set => ChangePropertyValue(ref _showQuery, value, null, nameof(ShowQuery));
        }

        public bool ShowColumns
        {
            get => _showColumns;
            set => ChangePropertyValue(ref _showColumns, value, null, nameof(ShowColumns));
        }
        public string ConnectionString
        {
            get => _connectionString;
            set => ChangePropertyValue(ref _connectionString, value, null, nameof(ConnectionString));
        }
        public string ConnectionDescription
        {
            get => _connectionDescription;
            set => ChangePropertyValue(ref _connectionDescription, value, null, nameof(ConnectionDescription));
        }
        public string LastSync
        {
            get => _lastSync;
            set => ChangePropertyValue(ref _lastSync, value, null, nameof(LastSync));
        }
        public string Info
        {
            get => _info;
            set => ChangePropertyValue(ref _info, value, null, nameof(Info));
        }
        public Uri HelpUri
        {
            get => _helpUri;
            set => ChangePropertyValue(ref _helpUri, value, null, nameof(HelpUri));
        }
        public string LastSyncInfo
        {
            get => _lastSyncInfo;
            set => ChangePropertyValue(ref _lastSyncInfo, value, null, nameof(LastSyncInfo));
        }

        public SyncAction Action
        {
            get => _action;
            set => ChangePropertyValue(ref _action, value, null, nameof(Action));
        }
        public virtual MessageType MessageType
        {
            get => _msgType;
            set => ChangePropertyValue(ref _msgType, value, null, nameof(MessageType));
        }
        public virtual string Name
        {
            get => _name;
            set => ChangePropertyValue(ref _name, value, null, nameof(Name));
        }

        public bool ShowSwitch
        {
            get => _showSwitch;
            set => ChangePropertyValue(ref _showSwitch, value, null, nameof(ShowSwitch));
        }

        public bool ShowDescription
        {
            get => _showDescription;
            set => ChangePropertyValue(ref _showDescription, value, null, nameof(ShowDescription));
        }

        public bool ConnectionStatus
        {
            get => _connectionStatus;
            set => ChangePropertyValue(ref _connectionStatus, value, null, nameof(ConnectionStatus));
        }

        /// <summary>
        /// A single RunProcessCommand is created on first access and reused afterwards.
        /// </summary>
        public ICommand OpenLinkCommand =>
            _openLinkCommand ?? (_openLinkCommand = new RunProcessCommand());
    }
}
