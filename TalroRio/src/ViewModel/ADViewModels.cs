/*
 * Client-side models for the AD sync panes: ChangedValue, ADSyncUserModel and ADSyncRoleModel hold
 * the rows of the user and role sync lists, and ADGroupFilterViewModel wraps a scanned AD group as
 * a checkable filter. The two InfoViewModel panes copy their shown state from
 * SyncItemsContainerHolder.Instance in DataUpdated. Their cancel and switch commands send a
 * request through AsyncServiceClient and pass the answer to that container's Fill. LoadGroupsAsync
 * scans groups with ADReader on a worker task and checks the ones the container's AD settings
 * already list as filter groups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using TalroRio.Commands;
using TalroRio.Models;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Logging;
using TalraVan.Models;

namespace TalroRio.ViewModel
{
    /// <summary>
    /// A value with the value it replaces, for the old/new columns of the AD sync lists.
    /// </summary>
    internal class ChangedValue
    {
        /// <summary>
        /// Only Value is set here; OldValue stays null and IsChanged false until the code building
        /// the row sets them.
        /// </summary>
        public ChangedValue(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        public string OldValue { get; set; }

        public bool IsChanged { get; set; }

        /// <summary>
        /// A list cell that shows the object itself shows the new value, or nothing when Value is
        /// null.
        /// </summary>
        public override string ToString() => Value;
    }

    /// <summary>
    /// One user of the AD user sync list: what the sync does to the service's member.
    /// </summary>
    internal class ADSyncUserModel
    {
        public enum SyncStatusEnum { Add, Change, Block, NoChange }

        public enum OperationEnum { None, Add, ADBlocked, ADMailEmpty, ADNotExists, ActiveRestore, Merge, LinkViaMail, EXFilterFromChange, EXFilterFromNoChange }

        public bool DoSync { get; set; }
        public SyncStatusEnum SyncStatus { get; set; }
        public OperationEnum Operation { get; set; }
        /// <summary>
        /// The operation first found, restored when no exception rule matches any more.
        /// </summary>
        public OperationEnum SourceOperation { get; set; }
        public OrgMember Member { get; set; }
        public bool HasExternalId { get; set; }
        public ChangedValue Email { get; set; }
        public ChangedValue FirstName { get; set; }
        public ChangedValue LastName { get; set; }
        public ChangedValue NativeFirstName { get; set; }
        public ChangedValue NativeLastName { get; set; }
        public ChangedValue Position { get; set; }
        public ChangedValue Department { get; set; }
        /// <summary>
        /// Each row starts 30 high; nothing in this class changes it.
        /// </summary>
        public int RowHeight { get; set; } = 30;
    }

    /// <summary>
    /// One role of the AD role sync list.
    /// </summary>
    internal class ADSyncRoleModel
    {
        public enum SyncStatusEnum { Add, Change, Block, NoChange }

        /// <summary>
        /// Roles have a smaller set than users: there is no ADBlocked, ADMailEmpty or LinkViaMail
        /// operation here.
        /// </summary>
        public enum OperationEnum { None, Add, ADNotExists, ActiveRestore, Merge, EXFilterFromChange, EXFilterFromNoChange }

        public bool DoSync { get; set; }
        public SyncStatusEnum SyncStatus { get; set; }
        public OperationEnum Operation { get; set; }
        public OperationEnum SourceOperation { get; set; }
        public OrgRole Role { get; set; }
        public ChangedValue Name { get; set; }
        /// <summary>
        /// Members who have an account in the service, with the change the sync makes.
        /// </summary>
        public List<ADSyncRoleUserModel> LorlerexUsers { get; } = new List<ADSyncRoleUserModel>();
        /// <summary>
        /// Directory members who have no account in the service yet.
        /// </summary>
        public List<ADSyncRoleUserModel> NonLorlerexUsers { get; } = new List<ADSyncRoleUserModel>();
    }

    /// <summary>
    /// Immutable: every property is get-only and set once by a constructor.
    /// </summary>
    internal class ADSyncRoleUserModel
    {
        public enum OperationEnum { None, Add, Remove }

        /// <summary>
        /// Entries made this way carry Operation None and a null LorlerexId.
        /// </summary>
        public ADSyncRoleUserModel(string name, string mail)
            : this(OperationEnum.None, name, mail, null)
        {
        }

        public ADSyncRoleUserModel(OperationEnum operation, string name, string mail, int? id)
        {
            Operation = operation;
            Name = name;
            Mail = mail;
            LorlerexId = id;
        }

        public OperationEnum Operation { get; }
        public string Name { get; }
        public string Mail { get; }
        public int? LorlerexId { get; }
    }

    /// <summary>
    /// An AD group with its active users.
    /// </summary>
    internal class ADGroupWithADUsers
    {
        /// <summary>
        /// The group is fixed at construction; ADUsers starts empty and is filled by whoever builds
        /// the object.
        /// </summary>
        public ADGroupWithADUsers(ADReader.GroupInfo group)
        {
            ADGroup = group;
        }

        public ADReader.GroupInfo ADGroup { get; }

        public List<ADReader.UserInfo> ADUsers { get; } = new List<ADReader.UserInfo>();
    }

    /// <summary>
    /// An AD group offered as a sync filter.
    /// </summary>
    internal class ADGroupFilterViewModel : NoParentBaseViewModel
    {
        private bool _isChecked;
        private bool _isPickChecked;
        /// <summary>
        /// Starts true, so every group is shown until something sets it false.
        /// </summary>
        private bool _isVisible = true;

        public ADGroupFilterViewModel(ADReader.GroupInfo group)
        {
            Group = group;
            // When BuildPropertyValue gives null for the name and displayName properties, the
            // group's path is shown instead, so Name is only null when Path is too.
            Name = ADIntegrationHelper.BuildPropertyValue(group.Properties, "name", "displayName") ?? group.Path;
        }

        public ADReader.GroupInfo Group { get; }
        public string Name { get; }
        public bool IsChecked { get => _isChecked; set => ChangePropertyValue(ref _isChecked, value); }
        public bool IsPickChecked { get => _isPickChecked; set => ChangePropertyValue(ref _isPickChecked, value); }
        public bool IsVisible { get => _isVisible; set => ChangePropertyValue(ref _isVisible, value); }
    }

    /// <summary>
    /// AD users pane: state of the service's AD user sync, the scheduled-sync switch, "sync now"
    /// (ADIntegrationProvider builds the change list here and sends it) and cancel.
    /// </summary>
    internal class ADIntegrationViewModel : InfoViewModel
    {
        private bool _isSyncEnabled;
        private bool _inProgress;
        private string _message;
        private bool _canSyncUsers;
        private ObservableCollection<ADGroupFilterViewModel> _adGroupFilters = new ObservableCollection<ADGroupFilterViewModel>();
        private ICommand _syncNowCommand;
        private ICommand _cancelCommand;
        private ICommand _switchSyncCommand;
        private ICommand _loadGroupsCommand;

        public ADIntegrationViewModel() : base("AD users")
        {
        }

        public bool IsSyncEnabled { get => _isSyncEnabled; set => ChangePropertyValue(ref _isSyncEnabled, value); }
        public bool InProgress { get => _inProgress; set => ChangePropertyValue(ref _inProgress, value); }
        public string Message { get => _message; set => ChangePropertyValue(ref _message, value); }
        public bool CanSyncUsers { get => _canSyncUsers; set => ChangePropertyValue(ref _canSyncUsers, value); }

        public ObservableCollection<ADGroupFilterViewModel> ADGroupFilters
        {
            get => _adGroupFilters;
            set => ChangePropertyValue(ref _adGroupFilters, value);
        }

        /// <summary>
        /// Each command is built on first read and kept in its field, so every binding gets the
        /// same instance. This one passes a label and true to the provider's sync.
        /// </summary>
        public ICommand SyncNowCommand => _syncNowCommand ?? (_syncNowCommand =
            new AsyncCommand(_ => ADIntegrationProvider.DoSynchronizationAsync("AD sync (user)", true)) { IsEnabled = true });

        /// <summary>
        /// The cancel request's answer replaces the container's data; this pane's own properties
        /// change only when DataUpdated reads them again.
        /// </summary>
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand =
            new AsyncCommand(async _ => SyncItemsContainerHolder.Instance.Fill(await AsyncServiceClient.CancelADIntegrationAsync())) { IsEnabled = true });

        /// <summary>
        /// Sends the opposite of the state shown now: with the switch shown on, it asks the service
        /// to turn scheduled sync off. IsSyncEnabled is not flipped here; it follows the answer
        /// once DataUpdated runs.
        /// </summary>
        public ICommand SwitchSyncCommand => _switchSyncCommand ?? (_switchSyncCommand =
            new AsyncCommand(async _ => SyncItemsContainerHolder.Instance.Fill(await AsyncServiceClient.SetADUserSynchronizationStateAsync(!IsSyncEnabled))) { IsEnabled = true });

        /// <summary>
        /// Scans the AD groups under the configured root; the groups the settings filter by come
        /// checked.
        /// </summary>
        public ICommand LoadGroupsCommand => _loadGroupsCommand ?? (_loadGroupsCommand =
            new AsyncCommand(_ => LoadGroupsAsync()) { IsEnabled = true });

        private async Task LoadGroupsAsync()
        {
            var info = SyncItemsContainerHolder.Instance.ADIntegrationInfo;
            // With no AD settings loaded yet, the scan starts from an empty root path.
            var reader = new ADReader(null) { RootPath = info?.LdapPath ?? "" };
            reader.GroupProperties.AddRange(ADReader.GetADGroupsPropertyNames());
            // The scan runs on the thread pool so the UI thread stays free while the directory is
            // read; it has no cancellation token and passes null for the remaining two arguments.
            var ok = await Task.Run(() => reader.ScanGroupsByProperties(System.Threading.CancellationToken.None, null, null));
            // On failure the reader's error is logged and shown in Message, and the existing
            // filter list is left as it was.
            if (!ok)
            {
                Logger.Error(reader.ErrorMessage);
                Message = reader.ErrorMessage;
                return;
            }
            // Groups are matched by path. When there are no settings or no filter groups, the set
            // is empty and every group comes unchecked.
            var selected = new HashSet<string>(info?.FilterGroups ?? new string[0]);
            // The whole list is replaced and sorted by name, so checks made on the old list are
            // dropped. Example: FilterGroups holds the path of group A, and the scan finds A and
            // B; only A comes checked.
            ADGroupFilters = new ObservableCollection<ADGroupFilterViewModel>(
                reader.Groups.Select(g => new ADGroupFilterViewModel(g) { IsChecked = selected.Contains(g.Path) }).OrderBy(m => m.Name));
        }

        /// <summary>
        /// Reads the shared container on each update; "== true" turns a missing user or missing
        /// integration info into false, and a missing info gives a null Message.
        /// </summary>
        public override void DataUpdated()
        {
            var container = SyncItemsContainerHolder.Instance;
            IsSyncEnabled = container.ADUserSyncEnabled;
            CanSyncUsers = container.User?.CanSyncUsers == true;
            InProgress = container.ADIntegrationInfo?.InProgress == true;
            Message = container.ADIntegrationInfo?.Message;
        }
    }

    /// <summary>
    /// AD roles pane: state of the service's AD role sync, its scheduled-sync switch and cancel.
    /// </summary>
    internal class ADRolesViewModel : InfoViewModel
    {
        private bool _isSyncEnabled;
        private bool _inProgress;
        private string _message;
        private int _completed;
        private int _total;
        private ICommand _cancelCommand;
        private ICommand _switchSyncCommand;

        public ADRolesViewModel() : base("AD roles")
        {
        }

        public bool IsSyncEnabled { get => _isSyncEnabled; set => ChangePropertyValue(ref _isSyncEnabled, value); }
        public bool InProgress { get => _inProgress; set => ChangePropertyValue(ref _inProgress, value); }
        public string Message { get => _message; set => ChangePropertyValue(ref _message, value); }
        public int Completed { get => _completed; set => ChangePropertyValue(ref _completed, value); }
        public int Total { get => _total; set => ChangePropertyValue(ref _total, value); }

        /// <summary>
        /// Same as the user pane's cancel, but for the role sync endpoint.
        /// </summary>
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand =
            new AsyncCommand(async _ => SyncItemsContainerHolder.Instance.Fill(await AsyncServiceClient.CancelADRolesIntegrationAsync())) { IsEnabled = true });

        /// <summary>
        /// Sends the negation of the shown state; the shown state changes only when DataUpdated
        /// reads the answer.
        /// </summary>
        public ICommand SwitchSyncCommand => _switchSyncCommand ?? (_switchSyncCommand =
            new AsyncCommand(async _ => SyncItemsContainerHolder.Instance.Fill(await AsyncServiceClient.SetADRoleSynchronizationStateAsync(!IsSyncEnabled))) { IsEnabled = true });

        /// <summary>
        /// Without role info both counters fall back to 0, so progress shows 0 of 0.
        /// </summary>
        public override void DataUpdated()
        {
            var container = SyncItemsContainerHolder.Instance;
            var info = container.ADRolesIntegrationInfo;
            IsSyncEnabled = container.ADRoleSyncEnabled;
            InProgress = info?.InProgress == true;
            Message = info?.Message;
            Completed = info?.Completed ?? 0;
            Total = info?.Total ?? 0;
        }
    }
}
