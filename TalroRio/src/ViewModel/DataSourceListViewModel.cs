/*
 * Keeps one observable list of integration data-source item view models in step with the sources
 * held by SyncItemsContainerHolder.Instance, and opens a modal settings window to add or edit
 * them. DataUpdated reads the current user and each kind of source, and for each kind calls
 * SyncDataSources. That method matches items by type and Id, creates any that are missing, pushes
 * the model and user rights into each one, then drops items whose Id has gone. Adds and removes on
 * the list take the same lock that is registered with WPF for cross-thread collection access.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.View;
using TalraVan.Models;

namespace TalroRio.ViewModel
{
    internal class DataSourceListViewModel : InfoViewModel, IVisibilityChangeNotified
    {
        private ObservableCollection<DataSourceItemViewModel> _dataSourceItems;
        private Command _addQBDataSourceCommand;
        private Command _addOneSDataSourceCommand;
        private bool _addOneSDataSourceCommandVisible;
        private Command _addInfVDataSourceCommand;
        /// <summary>
        /// Shared with WPF through EnableCollectionSynchronization, so every add or remove must
        /// hold it for bound views to read the list safely from another thread.
        /// </summary>
        private object _dataSourceItemsLock = new object();

        public DataSourceListViewModel(SyncViewModel syncViewModel)
            : base("Integrations")
        {
            ParentSyncViewModel = syncViewModel;
            // Reading DataSourceItems creates the collection lazily, so it exists before it is
            // registered here.
            BindingOperations.EnableCollectionSynchronization(DataSourceItems, _dataSourceItemsLock);
            // Stays hidden until DataUpdated finds a user whose CanConfigureIntegrations is true.
            AddOneSDataSourceCommandVisible = false;
        }

        public SyncViewModel ParentSyncViewModel { get; }
        public System.Threading.Tasks.Task ActivateAsync()
        {
            // Activation has no work to do, so it returns an already completed task.
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public ObservableCollection<DataSourceItemViewModel> DataSourceItems => _dataSourceItems ?? (_dataSourceItems = new ObservableCollection<DataSourceItemViewModel>());
        public Command AddQBDataSourceCommand => _addQBDataSourceCommand ?? (_addQBDataSourceCommand = new Command(AddQBDataSourceCommandHandler) { IsEnabled = true });
        public Command AddOneSDataSourceCommand => _addOneSDataSourceCommand ?? (_addOneSDataSourceCommand = new Command(AddOneSDataSourceCommandHandler) { IsEnabled = true });

        public bool AddOneSDataSourceCommandVisible
        {
            get { return _addOneSDataSourceCommandVisible; }
            set
            {
                ChangePropertyValue(ref _addOneSDataSourceCommandVisible, value);
            }
        }
        public Command AddInfVDataSourceCommand => _addInfVDataSourceCommand ?? (_addInfVDataSourceCommand = new Command(AddInfVDataSourceCommandHandler) { IsEnabled = true });

        private void AddQBDataSourceCommandHandler(EventArgs e)
        {
            // The new item only becomes the dialog's DataContext; this handler does not add it to
            // DataSourceItems.
            var itemModelView = new QBDataSourceItemViewModel(this, BuildDataSourceName("QuickBooks Data Source"));
            var window = new DataSourceSettingsWindow
            {
                DataContext = itemModelView
            };
            window.ShowDialog();
        }
        private void AddOneSDataSourceCommandHandler(EventArgs e)
        {
            var itemModelView = new OneSDataSourceItemViewModel(this, BuildDataSourceName("1C"));
            var window = new DataSourceSettingsWindow
            {
                DataContext = itemModelView
            };
            window.ShowDialog();
        }
        private void AddInfVDataSourceCommandHandler(EventArgs e)
        {
            var itemModelView = new InfVDataSourceItemViewModel(this, BuildDataSourceName("Dorveren VISUAL Data Source"));
            var window = new DataSourceSettingsWindow
            {
                DataContext = itemModelView
            };
            window.ShowDialog();
        }

        public override void DataUpdated()
        {
            var user = SyncItemsContainerHolder.Instance.User;
            // A null user is treated as having no right to configure integrations.
            var userCanConfigureIntegrations = user?.CanConfigureIntegrations ?? false;
            // The UI thread is used only when the visibility actually changes.
            if (AddOneSDataSourceCommandVisible != userCanConfigureIntegrations)
            {
                ProcessInUIThread(() =>
                {
                    AddOneSDataSourceCommandVisible = userCanConfigureIntegrations;

                });
            }

            SyncDataSources(user, SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources,
                m => m.Id, m => new QBDataSourceItemViewModel(this, m.Name));

            SyncDataSources(user, SyncItemsContainerHolder.Instance?.OneSDataSources?.DataSources,
                m => m.Id, m => new OneSDataSourceItemViewModel(this, m.Name));

            SyncDataSources(user, SyncItemsContainerHolder.Instance?.InfVDataSources?.DataSources,
                m => m.Id, m => new InfVDataSourceItemViewModel(this, m.Name));

            var oneSHRMDataSources = SyncItemsContainerHolder.Instance?.OneSHRMDataSources;
            // The HRM settings are a single object, so they are wrapped in a one-element list
            // under a constant Id, and the factory ignores the model.
            SyncDataSources(user, oneSHRMDataSources == null ? null : new List<OneSHRMDataSources> { oneSHRMDataSources },
                m => "OneSHRMSettingsViewModel", m => new OneSHRMSettingsViewModel(this));


            // The base class is notified last, after the list has been brought up to date.
            base.DataUpdated();
        }

        private void SyncDataSources<TModel, TDataSourceItem>(UserInfo user, List<TDataSourceItem> dataSources, Func<TDataSourceItem, string> getIdAction, Func<TDataSourceItem, TModel> viewModelFactory)
            where TModel : DataSourceItemViewModel
        {
            // A null or empty source list removes every item of this view-model type.
            if (dataSources is null || !dataSources.Any())
            {
                ClearDataSourceItems<TModel>(null);
                return;
            }

            foreach (var configItem in dataSources)
            {
                // The search is limited to TModel, so equal Ids from different kinds of source do
                // not match each other.
                var item = DataSourceItems.OfType<TModel>().FirstOrDefault(m => m.Id == getIdAction(configItem));
                if (item is null)
                {
                    item = viewModelFactory(configItem);
                    lock (_dataSourceItemsLock)
                        DataSourceItems.Add(item);
                }

                // New items and existing ones both receive the latest model and the user's rights.
                item.UpdateDataSource(configItem);
                item.UpdatedUserRights(user);
            }

            // Items of this type whose Ids are no longer in the source list are removed.
            ClearDataSourceItems<TModel>(dataSources.Select(m => getIdAction(m)));
        }

        private void ClearDataSourceItems<T>(IEnumerable<string> exceptItems = null)
            where T : DataSourceItemViewModel
        {
            lock (_dataSourceItemsLock)
            {
                // ToList takes a snapshot of the Ids to drop before any removal, so the collection
                // is not changed while it is being enumerated.
                DataSourceItems.OfType<T>().Select(m => m.Id).Except(exceptItems ?? Enumerable.Empty<string>()).ToList()
                    .ForEach(m => DataSourceItems.Remove(DataSourceItems.First(d => d.Id == m)));
            }
        }

        private string BuildDataSourceName(string nameTemplate)
        {
            var newName = nameTemplate;
            // For example, if "1C" and "1C #1" are taken, the loop returns "1C #2". The last
            // candidate, "#100", is returned without being checked.
            for (int i = 0; i < 100; i++)
            {
                // Names are compared case-insensitively, so "1c" clashes with "1C".
                if (DataSourceItems.All(m => !string.Equals(m.Name, newName, StringComparison.InvariantCultureIgnoreCase)))
                    break;
                newName = $"{nameTemplate} #{i + 1}";
            }

            return newName;
        }

        /// <summary>
        /// Editing uses the same settings window as adding, with the existing item as its
        /// DataContext.
        /// </summary>
        public void ShowChangeDataSourceItemWindow(DataSourceItemViewModel model)
        {
            var window = new DataSourceSettingsWindow
            {
                DataContext = model
            };
            window.ShowDialog();
        }
    }
}
