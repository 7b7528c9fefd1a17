/*
 * Opens a modal catalog settings dialog for an existing catalog passed as the parameter, or for a
 * blank new one built here when the parameter is not a Catalog. For a new catalog it collects the
 * catalog types already present in the sync view model's items and hands them to the dialog view
 * model; for an existing catalog that array stays null.
 */
using System;
using System.Linq;
using System.Windows.Input;
using TalroRio.ViewModel;
using TalraVan.Models;
using ProxySettings = TalraVan.Models.ProxySettings;
using TalroRio.View;

namespace TalroRio.Commands
{
    internal class AddCatalogCommand : ICommand
    {
        private SyncViewModel _syncViewModel;
        public AddCatalogCommand(SyncViewModel syncViewModel)
        {
            _syncViewModel = syncViewModel;
        }
        
        public bool CanExecute(object parameter)
        {
            return true; 
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            CatalogTypeEnum[] availableTypes = null;
            Catalog source = parameter as Catalog;
            bool isNewItem = false;
            if (source == null)
            {
                source = new Catalog { Id = null, Name = "" };
                isNewItem = true;
                // Items whose Model is null contribute no type, and repeated types collapse to one
                // through Distinct.
                availableTypes = _syncViewModel.CatalogItems.Where(m => m.Model != null).Select(m => m.Model.CatalogType).Distinct().ToArray();
            }
            var vm = new CatalogConfigurationViewModel(source, isNewItem, availableTypes);
            var dialog = new CatalogSetting { DataContext = vm };
            dialog.ShowDialog();
        }
    }
}
