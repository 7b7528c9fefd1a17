/*
 * Chooses how each entry in a data-source list is drawn by testing the runtime type of the bound
 * view model and returning one of four settable template properties.
 */
using System.Windows;
using System.Windows.Controls;
using TalroRio.ViewModel;

namespace TalroRio.DataTemplate
{
    using DataTemplate = System.Windows.DataTemplate;

    class DataSourceListItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate QBDataSourceItemTemplate { get; set; }
        public DataTemplate InfVDataSourceItemTemplate { get; set; }
        public DataTemplate OneSDataSourceItemTemplate { get; set; }
        public DataTemplate OneSHRMSettingsTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The is checks run top to bottom, so the first matching type wins. A null item fails
            // every check and gets a new empty template, and so does any type not listed here.
            if (item is QBDataSourceItemViewModel)
                return QBDataSourceItemTemplate;
            else if (item is InfVDataSourceItemViewModel)
                return InfVDataSourceItemTemplate;
            else if (item is OneSDataSourceItemViewModel)
                return OneSDataSourceItemTemplate;
            else if (item is OneSHRMSettingsViewModel)
                return OneSHRMSettingsTemplate;
            else
                return new System.Windows.DataTemplate();
        }
    }
}
