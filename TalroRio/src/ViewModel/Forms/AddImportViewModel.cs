/*
 * Lists the import or export providers that the factory reports and turns a picked provider index
 * into a new view model, which it passes to OnImportAdded listeners. The import flag given to the
 * constructor sets both the dialog title and the kind of view model the factory builds.
 */
using TalraVan.Models;
using System;
using System.Collections.ObjectModel;

namespace TalroRio.ViewModel.Forms
{
    class AddImportViewModel : ClosableViewModel
    {
        private ImportViewModelFactory _factory;
        private bool _import;

        public event Action<BaseImportExportViewModel> OnImportAdded;

        public string Name
        {
            get
            {
                return _import ? "Add New Import" : "Add New Export";
            }

        }

        public AddImportViewModel(FormViewModel form, bool import, UserInfo user)
        {
            _factory = new ImportViewModelFactory(form, import, user);
            _import = import;
            MappingFieldsCollections = new ObservableCollection<DescriptionAttribute>(_factory.GetAvailableTypes());
        }

        public ObservableCollection<DescriptionAttribute> MappingFieldsCollections { get; }

        /// <summary>
        /// Write-only. Setting it performs the action, and no selected value is kept.
        /// </summary>
        public int SelectedProvider
        {
            set
            {
                // An index of -1, as sent when a list selection is cleared, and any index at or
                // past the list's end raise no event.
                if (value >= 0 && value < MappingFieldsCollections.Count)
                {
                    OnImportAdded?.Invoke(_factory.CreateOne(value));
                }
            }
        }
    }
}
