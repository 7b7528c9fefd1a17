/*
 * Runs a group-picking dialog over the integration view model's ADGroupFilters. It stages choices
 * in each filter's IsPickChecked, seeded from IsChecked, and copies them back to IsChecked only
 * when ADPickRolesCommand runs. The filter text sets each item's IsVisible, and
 * ADGroupFiltersFiltered exposes the visible ones. When the integration replaces its
 * ADGroupFilters, the new collection is adopted and staged picks are carried over by Group.Path.
 * Dispose detaches the PropertyChanged handler.
 */
using TalroRio.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TalroRio.Models;

namespace TalroRio.ViewModel
{
    internal class ADPickRoleDialogViewModel : NoParentBaseViewModel, IDisposable
    {
        private ADIntegrationViewModel _integrationViewModel;
        private ObservableCollection<ADGroupFilterViewModel> _adGroupFilters;
        private CustomCommand<ADPickRoleDialogViewModel> _adPickRolesCommand;
        private CustomCommand<ADPickRoleDialogViewModel> _clearFilterText;
        private string _filterText;
        /// <summary>
        /// Delays FilterRoles after typing rather than running it on every FilterText change.
        /// </summary>
        private DebounceDispatcher _filterTextDebounceTimer = new DebounceDispatcher();

        public ADPickRoleDialogViewModel(ADIntegrationViewModel integrationViewModel)
        {
            _integrationViewModel = integrationViewModel ?? throw new ArgumentNullException(nameof(integrationViewModel));
            // The same collection and item objects as the integration view model are used, so
            // IsPickChecked and IsVisible are written onto shared items.
            ADGroupFilters = _integrationViewModel.ADGroupFilters;
            
            ADGroupFilters?.ToList().ForEach(m => m.IsPickChecked = m.IsChecked);
            FilterText = null;
            // Runs the filter at once, without the debounce, so IsVisible is set before the dialog
            // first binds.
            FilterRoles();

            // The integration view model holds this handler until Dispose is called.
            _integrationViewModel.PropertyChanged += IntegrationViewModel_PropertyChanged;
        }

        public void Dispose()
        {
            _integrationViewModel.PropertyChanged -= IntegrationViewModel_PropertyChanged;
        }

        private void IntegrationViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ADIntegrationViewModel.ADGroupFilters))
            {
                UpdateADGroupFilters(_integrationViewModel.ADGroupFilters);
                FilterRoles();
            }
        }

        private void UpdateADGroupFilters(ObservableCollection<ADGroupFilterViewModel> adGroupFilters)
        {
            // When the current list has items, staged picks are kept by Group.Path: if A and B
            // were picked and the new list holds A and C, A stays picked and C does not, even if
            // C.IsChecked is true. When the list is empty, picks are seeded from IsChecked
            // instead.
            if (ADGroupFilters.Any())
            {
                var checkedFilters = new HashSet<string>(ADGroupFilters.Where(m => m.IsPickChecked).Select(m => m.Group.Path));
                ADGroupFilters = adGroupFilters;
                foreach (var item in ADGroupFilters)
                    item.IsPickChecked = checkedFilters.Contains(item.Group.Path);
            }
            else
            {
                ADGroupFilters = adGroupFilters;
                foreach (var item in ADGroupFilters)
                    item.IsPickChecked = item.IsChecked;
            }
        }

        public ObservableCollection<ADGroupFilterViewModel> ADGroupFilters
        {
            get => _adGroupFilters;
            set
            {
                _adGroupFilters = value;

                OnPropertyChanged(nameof(ADGroupFilters));
                OnPropertyChanged(nameof(ADGroupFiltersFiltered));
            }
        }

        /// <summary>
        /// Builds a new list on every read, so a view sees changes only after this property's
        /// PropertyChanged.
        /// </summary>
        public List<ADGroupFilterViewModel> ADGroupFiltersFiltered => ADGroupFilters?.Where(m => m.IsVisible).ToList();

        public CustomCommand<ADPickRoleDialogViewModel> ADPickRolesCommand => _adPickRolesCommand ?? (_adPickRolesCommand = new CustomCommand<ADPickRoleDialogViewModel>(
            this,
            (vm, wnd) =>
            {
                // If the parameter is not a Window, nothing is committed and the dialog stays
                // open.
                if (wnd is Window w)
                {
                    // This is the only place staged picks reach IsChecked, so cancelling the
                    // dialog leaves IsChecked unchanged.
                    ADGroupFilters?.ToList().ForEach(m => m.IsChecked = m.IsPickChecked);
                    w.DialogResult = true;
                    w.Close();
                }
                return Task.CompletedTask;
            },
            (vm, wnd) => true));

        public CustomCommand<ADPickRoleDialogViewModel> ClearFilterTextCommand => _clearFilterText ?? (_clearFilterText = new CustomCommand<ADPickRoleDialogViewModel>(
            this,
            (vm, wnd) =>
            {
                // Assigning through the property raises IsFilterText and schedules the debounced
                // re-filter.
                vm.FilterText = null;
                return Task.CompletedTask;
            },
            (vm, wnd) => true));

        public bool IsFilterText => !string.IsNullOrEmpty(_filterText);

        public string FilterText
        {
            get => _filterText;
            set => this.ChangePropertyValue(ref _filterText, value, () =>
            {
                OnPropertyChanged(nameof(IsFilterText));
                _filterTextDebounceTimer.Throttle(200, x => FilterRoles());
            });
        }

        private void FilterRoles()
        {
            // Both the filter and each name are lowercased with the invariant culture, so matching
            // ignores case: "adm" matches "Domain Admins".
            var filterText = _filterText?.ToLowerInvariant();

            var isChanged = false;

            foreach (var item in ADGroupFilters ?? Enumerable.Empty<ADGroupFilterViewModel>())
            {
                // Picked items always stay visible, and a null filter shows every item. An empty
                // string matches every name because Contains("") is true.
                var isVisible = item.IsPickChecked || filterText == null || item.Name.ToLowerInvariant().Contains(filterText);
                if (item.IsVisible != isVisible)
                {
                    item.IsVisible = isVisible;
                    isChanged = true;
                }
            }

            // PropertyChanged is raised only when at least one item's visibility changed, so the
            // list is rebuilt only when needed.
            if (isChanged)
            {
                OnPropertyChanged(nameof(ADGroupFiltersFiltered));
            }
        }
    }
}
