/*
 * Picks the settings panel for a selected data source by testing the item's runtime type against
 * three view-model types and returning the matching template property.
 */
using TalroRio.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace TalroRio.DataTemplate
{
    using DataTemplate = System.Windows.DataTemplate;

    class DataSourceSettingTemplateSelector : DataTemplateSelector
    {
        public DataTemplate QBDataSourceSettingsTemplate { get; set; }
        public DataTemplate OneSDataSourceSettingsTemplate { get; set; }
        public DataTemplate InfVDataSourceSettingsTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is QBDataSourceItemViewModel)
                return QBDataSourceSettingsTemplate;
            else if (item is OneSDataSourceItemBaseViewModel)
                return OneSDataSourceSettingsTemplate;
            else if (item is InfVDataSourceItemViewModel)
                return InfVDataSourceSettingsTemplate;
            else
                return new System.Windows.DataTemplate();
        }
    }
}
