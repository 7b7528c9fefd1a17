/*
 * Backs the synchronisation screen. A one-shot timer polls the service about once a second while
 * the user is logged in and passes the items into the shared container. When the container raises
 * DataUpdated, the user's name and email are refreshed. Catalog and form view models are then
 * merged into the bound collections by model Id, under locks registered with WPF for cross-thread
 * access. After that, form exports and imports are updated and every info view model is notified.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Data;
using System.Windows.Input;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.ViewModel.Forms;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Settings;

namespace TalroRio.ViewModel
{
    internal class SyncViewModel : BaseViewModel<MainViewModel>
    {
        #region Private

        /// <summary>
        /// These locks are static, so every instance of this class shares them.
        /// </summary>
        private static readonly object _formsLock = new object();
        private static readonly object _catalogsLock = new object();

        private ICommand _addCatalogCommand;

        private ObservableCollection<CatalogViewModel> _catalogItems;
        private ObservableCollection<FormViewModel> _formItems;
        private ObservableCollection<InfoViewModel> _infoViewModels;

        private ICommand _logoutCommand;
        private ICommand _openLinkCommand;
        private ICommand _openLorlerexLinkCommand;
        private NoParentBaseViewModel _selectedViewModel;

        private bool _needRefresh;
        private Timer _refreshTimer;
        private bool _logUpdated;

        private string _userName;
        private string _userEmail;

        #endregion
        #region Properties

        public ICommand OpenLinkCommand => _openLinkCommand ?? (_openLinkCommand = new RunProcessWithCheckCommand());

        public ICommand OpenLorlerexLinkCommand => _openLorlerexLinkCommand ?? (_openLorlerexLinkCommand = new OpenLorlerexLinkCommand());

        /// <summary>
        /// Logging out goes through the login command built on the parent's login view model.
        /// </summary>
        public ICommand LogOutCommand => _logoutCommand ?? (_logoutCommand = new LoginCommand(Parent.LoginViewModel));

        public ICommand AddCatalogCommand => _addCatalogCommand ?? (_addCatalogCommand = new AddCatalogCommand(this));

        public ObservableCollection<CatalogViewModel> CatalogItems => _catalogItems ?? (_catalogItems = new ObservableCollection<CatalogViewModel>());

        public ObservableCollection<FormViewModel> FormItems => _formItems ?? (_formItems = new ObservableCollection<FormViewModel>());

        public string UserName
        {
            get => _userName;
            set => this.ChangePropertyValue(ref _userName, value);
        }

        public string UserEmail
        {
            get => _userEmail;
            set => this.ChangePropertyValue(ref _userEmail, value);
        }

        /// <summary>
        /// Created lazily with a fixed set and order. The constructor picks the About entry from
        /// this list.
        /// </summary>
        public ObservableCollection<InfoViewModel> InfoViewModels =>
            _infoViewModels ?? (_infoViewModels = new ObservableCollection<InfoViewModel>
            {
                new DataSourceListViewModel(this),
                new ADIntegrationViewModel(),
                new ADRolesViewModel(),
                new LogViewModel(null),
                new BackUpViewModel(),
                new AboutViewModel()
            });

        public NoParentBaseViewModel SelectedViewModel
        {
            get => _selectedViewModel ?? (_selectedViewModel = new AboutViewModel());
            set
            {
                // Null is ignored, so the getter never has to fall back after the first
                // assignment.
                if (_selectedViewModel == value || value == null) return;
                _selectedViewModel = value;
                OnPropertyChanged();
            }
        }

        #endregion

        public SyncViewModel(MainViewModel parent) : base(parent)
        {
            // WPF bindings may read these collections from the UI thread while DataUpdatedAsync
            // changes them on other threads. That works only because every change takes the same
            // lock registered here.
            BindingOperations.EnableCollectionSynchronization(FormItems, _formsLock);
            BindingOperations.EnableCollectionSynchronization(CatalogItems, _catalogsLock);

            SyncItemsContainerHolder.Instance.DataUpdated += DataUpdatedAsync;

            _refreshTimer = new Timer(Refresh);
            // A one-second due time with a period of -1 fires just once. Refresh re-arms the timer
            // itself, so two polls never overlap.
            _refreshTimer.Change(1000, -1);

            // Polling runs only while the login view model reports that the user is logged in.
            Parent.LoginViewModel.LoggedChanged += r => _needRefresh = r;
            // Selecting the instance from the list keeps the selection equal to a list item. The
            // getter's fallback would create a separate AboutViewModel instead.
            SelectedViewModel = InfoViewModels.OfType<AboutViewModel>().FirstOrDefault();
        }

        #region Private

        /// <summary>
        /// Runs on a thread-pool thread about once a second while logged in. An exception from
        /// GetItemsSync or Fill is logged and polling goes on.
        /// </summary>
        private void Refresh(object state)
        {
            try
            {
                if (_needRefresh)
                {
                    SyncItemsContainerHolder.Instance.Fill(AsyncServiceClient.GetItemsSync());
                    if (!_logUpdated)
                    {
                        // The check of the last two days of log events runs once per instance,
                        // after the first successful fill.
                        Logger.CheckLastEvents(DateTime.Now.AddDays(-2));
                        _logUpdated = true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            // The timer is re-armed even after an exception, so polling continues.
            _refreshTimer.Change(1000, -1);
        }

        #region Updating UI data

        /// <summary>
        /// This is an async void event handler, so every exception is caught here. Otherwise none
        /// would reach the code that raised the event.
        /// </summary>
        private async void DataUpdatedAsync()
        {
            try
            {
                // If there is no user, both fields become empty strings.
                UserName = SyncItemsContainerHolder.Instance.User != null ? SyncItemsContainerHolder.Instance.User.FirstName + " " + SyncItemsContainerHolder.Instance.User.LastName : string.Empty;
                UserEmail = SyncItemsContainerHolder.Instance.User != null ? SyncItemsContainerHolder.Instance.User.Email : string.Empty;

                var cats = SyncItemsContainerHolder.Instance.Catalogs?.ToList();

                lock (_catalogsLock)
                {
                    if (cats == null || !cats.Any())
                        CatalogItems.Clear();
                    else
                    {
                        // Worked example of the merge: view models with Ids {1, 2} and incoming
                        // catalogs {2, 3}. Catalog 3 is added, view model 2 gets the new model,
                        // and Id 1 is left in vmIds and removed below. View models with a null
                        // Model never join vmIds, so the merge never removes them. Only an empty
                        // or null source clears them.
                        var vmIds = CatalogItems.Where(c => c.Model != null).Select(c => c.Model.Id).ToList();

                        foreach (var t in cats)
                        {
                            if (!vmIds.Contains(t.Id))
                                CatalogItems.Add(new CatalogViewModel(t, this));
                            else
                            {
                                CatalogItems.Where(ci => ci.Model != null).First(c => c.Model.Id == t.Id).Model = t;
                                vmIds.Remove(t.Id);
                            }
                        }

                        foreach (var id in vmIds)
                            CatalogItems.Remove(CatalogItems.Where(ci => ci.Model != null).First(ci => ci.Model.Id == id));
                    }
                }

                var forms = SyncItemsContainerHolder.Instance.Forms?.ToList();

                // A null or empty form list clears all form view models.
                if (forms == null || !forms.Any())
                    lock (_formsLock)
                        FormItems.Clear();
                else
                {
                    List<FormViewModel> formList;
                    lock (_formsLock)
                    {
                        var vmIds = FormItems.Where(c => c.Model != null).Select(c => c.Model.Id).ToList();

                        foreach (var t in forms)
                        {
                            if (!vmIds.Contains(t.Id))
                                FormItems.Add(new FormViewModel(t, this));
                            else
                            {
                                FormItems.Where(ci => ci.Model != null).First(c => c.Model.Id == t.Id).Model = t;
                                vmIds.Remove(t.Id);
                            }
                        }

                        foreach (var id in vmIds)
                            FormItems.Remove(FormItems.Where(ci => ci.Model != null).First(ci => ci.Model.Id == id));

                        // This snapshot lets the awaits below run outside the lock, because C#
                        // does not allow await inside a lock block.
                        formList = FormItems.ToList();
                    }

                    foreach (var form in formList)
                    {
                        // Configs are matched to the form by FormId. If the container has no
                        // configs, both updates receive null.
                        var sc = SyncItemsContainerHolder.Instance.DataSyncConfigs?.Where(x => x.FormId == form.Model.Id).ToList();
                        await form.UpdateExportsAsync(sc?.Where(x => x.GetSettings().ExportSettings != null).ToArray());
                        await form.UpdateImportsAsync(sc?.Where(x => x.GetSettings().ImportSettings != null).ToArray());
                    }
                }

                // Runs only after the collections are updated, so the info view models see the
                // merged state.
                foreach (var vm in InfoViewModels)
                    vm.DataUpdated();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        #endregion

        #endregion
    }
}
