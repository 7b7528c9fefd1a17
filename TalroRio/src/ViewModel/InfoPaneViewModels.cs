/*
 * View models for the About, Logs and Backup info panes, each an InfoViewModel. About and Backup
 * pull their state from SyncItemsContainerHolder.Instance whenever DataUpdated is called, while
 * the log pane receives lines as Logger raises LogWritten, filters them for its job, and caps the
 * list. Commands are created lazily on first access and then reused.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows.Input;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.ViewModel.Forms;
using TalraVan.Logging;

namespace TalroRio.ViewModel
{
    /// <summary>
    /// About pane: the client's version, the newest version the service reports, and the update
    /// (UpdateCommand runs the installer the service has downloaded).
    /// </summary>
    internal class AboutViewModel : InfoViewModel
    {
        private string _lastVersion;
        private UpdateCommand _updateCommand;
        private ICommand _proxySettingsCommand;

        public AboutViewModel() : base("About")
        {
        }

        /// <summary>
        /// The version of the running assembly.
        /// </summary>
        public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public string LastVersion
        {
            get => _lastVersion;
            set => ChangePropertyValue(ref _lastVersion, value);
        }

        public bool IsNewVersionAvailable =>
            System.Version.TryParse(LastVersion, out var last) && last > Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Created once on first access and reused afterwards.
        /// </summary>
        public UpdateCommand UpdateCommand => _updateCommand ?? (_updateCommand = new UpdateCommand());

        public ICommand ProxySettingsCommand => _proxySettingsCommand ?? (_proxySettingsCommand = new ChangeProxySettingsCommand());

        public override void DataUpdated()
        {
            // IsNewVersionAvailable is computed from LastVersion, so its change is raised by hand
            // after the update.
            LastVersion = SyncItemsContainerHolder.Instance.LastVersion;
            OnPropertyChanged(nameof(IsNewVersionAvailable));
            // The result is captured here so the UI-thread call passes the value computed in this
            // update.
            var isNew = IsNewVersionAvailable;
            ProcessInUIThread(() => UpdateCommand.RaiseCanExecuteChanged(isNew));
        }
    }

    /// <summary>
    /// Log pane: the event-log lines Logger reports (for one job, the lines naming it), and the
    /// log folder, zip and send-to-support commands.
    /// </summary>
    internal class LogViewModel : InfoViewModel
    {
        /// <summary>
        /// Beyond this count the oldest lines are dropped.
        /// </summary>
        private const int MaxLines = 1000;
        /// <summary>
        /// Null means the pane is not tied to a job and shows every line.
        /// </summary>
        private readonly BaseImportExportViewModel _owner;
        private ICommand _openLogsFolderCommand;
        private ICommand _zipLogsFolderCommand;
        private ICommand _sendLogsCommand;
        private ICommand _createTaskCommand;

        public LogViewModel(BaseImportExportViewModel owner) : base("Logs")
        {
            _owner = owner;
            // Subscribed in the constructor, so only lines written after construction are shown.
            Logger.LogWritten += OnLogWritten;
        }

        public ObservableCollection<string> Messages { get; } = new ObservableCollection<string>();

        public ICommand OpenLogsFolderCommand => _openLogsFolderCommand ?? (_openLogsFolderCommand = new OpenLogsFolderCommand());

        public ICommand ZipLogsFolderCommand => _zipLogsFolderCommand ?? (_zipLogsFolderCommand = new ZipLogsFolderCommand());

        public ICommand SendLogsCommand => _sendLogsCommand ?? (_sendLogsCommand = new StartSendLogsCommand());

        public ICommand CreateTaskCommand => _createTaskCommand ?? (_createTaskCommand = new CreateTaskCommand(this));

        private void OnLogWritten(long eventId, string message)
        {
            // A job's log keeps only the lines that name the job.
            var jobName = _owner?.Name;
            // With an owner, an empty job name shows nothing; otherwise the match is a
            // case-insensitive substring, e.g. job "Invoices" keeps "import invoices finished".
            if (_owner != null && (string.IsNullOrEmpty(jobName) || message.IndexOf(jobName, StringComparison.OrdinalIgnoreCase) < 0))
                return;
            // Messages is bound to the view, so when a WPF application exists the change is queued
            // on its dispatcher; without one it runs on the calling thread.
            var app = System.Windows.Application.Current;
            Action add = () =>
            {
                // The new line is added first and the oldest are then removed until the count is
                // back at MaxLines.
                Messages.Add(message);
                while (Messages.Count > MaxLines) Messages.RemoveAt(0);
            };
            if (app != null) app.Dispatcher.BeginInvoke(add);
            else add();
        }
    }

    /// <summary>
    /// Backup pane: the backup the service runs (StartBackUp / ChangeBackUp / CancelBackup) and its
    /// progress from BackupInfo.
    /// </summary>
    internal class BackUpViewModel : InfoViewModel
    {
        private string _path;
        private bool _withFiles;
        private bool _inProgress;
        private int _completed;
        private int _total;
        private string _message;
        private bool _canMakeBackup;
        private ChooseFolderCommand _chooseFolderCommand;
        private ICommand _startCommand;
        private ICommand _changeCommand;
        private ICommand _cancelCommand;

        public BackUpViewModel() : base("Backup")
        {
        }

        public string Path { get => _path; set => ChangePropertyValue(ref _path, value); }

        public bool WithFiles { get => _withFiles; set => ChangePropertyValue(ref _withFiles, value); }

        public bool InProgress { get => _inProgress; set => ChangePropertyValue(ref _inProgress, value); }

        public int Completed { get => _completed; set => ChangePropertyValue(ref _completed, value); }

        public int Total { get => _total; set => ChangePropertyValue(ref _total, value); }

        public string Message { get => _message; set => ChangePropertyValue(ref _message, value); }

        public bool CanMakeBackup { get => _canMakeBackup; set => ChangePropertyValue(ref _canMakeBackup, value); }

        /// <summary>
        /// Parameter: the folder to back up to.
        /// </summary>
        public ICommand StartCommand => _startCommand ?? (_startCommand = new StartBackUpCommand(this));

        /// <summary>
        /// Parameter: whether files are backed up too.
        /// </summary>
        public ICommand ChangeCommand => _changeCommand ?? (_changeCommand = new ChangeBackUpCommand(this));

        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new CancelBackUpCommand());

        public ChooseFolderCommand ChooseFolderCommand
        {
            get
            {
                if (_chooseFolderCommand == null)
                {
                    _chooseFolderCommand = new ChooseFolderCommand();
                    // The chosen folder is written to Path, where the user can still edit it.
                    _chooseFolderCommand.FolderChoosen += path => Path = path;
                }
                return _chooseFolderCommand;
            }
        }

        public override void DataUpdated()
        {
            var container = SyncItemsContainerHolder.Instance;
            // True only when a user is loaded and that user has the backup flag set.
            CanMakeBackup = container.User?.CanMakeBackup == true;
            var info = container.BackupInfo;
            // Without backup info the remaining fields keep their previous values.
            if (info == null) return;
            // The path typed by the user is kept until the service reports one.
            if (!string.IsNullOrEmpty(info.Path)) Path = info.Path;
            // These fields are overwritten from the service on every update.
            WithFiles = info.WithFiles;
            InProgress = info.InProgress;
            Completed = info.Completed;
            Total = info.Total;
            Message = info.Message;
        }
    }
}
