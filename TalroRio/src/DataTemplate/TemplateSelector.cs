/*
 * Picks the WPF data template for a view model by testing the item against a fixed list of view
 * model types and returning the template held in the matching property. The properties have public
 * setters, so whoever creates the selector assigns the templates. The checks run top to bottom and
 * the first match wins, so a subclass of a listed view model gets its base type's template.
 */
using TalroRio.ViewModel;
using TalroRio.ViewModel.Forms;
using System.Windows;
using System.Windows.Controls;

namespace TalroRio.DataTemplate
{
    class TemplateSelector : DataTemplateSelector
    {
        public System.Windows.DataTemplate CatalogTemplate { get; set; }
        public System.Windows.DataTemplate FormTemplate { get; set; }
        public System.Windows.DataTemplate AboutTemplate { get; set; }
        public System.Windows.DataTemplate LogTemplate { get; set; }
        public System.Windows.DataTemplate BackupTemplate { get; set; }
        public System.Windows.DataTemplate ADIntegrationTemplate { get; set; }
        public System.Windows.DataTemplate DataSourceListTemplate { get; set; }
        public System.Windows.DataTemplate ADRolesTemplate { get; set; }

        public override System.Windows.DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is CatalogViewModel)
                return CatalogTemplate;
            if (item is FormViewModel)
                return FormTemplate;
            if (item is AboutViewModel)
                return AboutTemplate;
            if (item is LogViewModel)
                return LogTemplate;
            if (item is BackUpViewModel)
                return BackupTemplate;
            if (item is ADIntegrationViewModel)
                return ADIntegrationTemplate;
            if (item is ADRolesViewModel)
                return ADRolesTemplate;
            if (item is DataSourceListViewModel)
                return DataSourceListTemplate;
            // An item matching no listed type, including null, gets a new empty DataTemplate
            // rather than null. A matching type whose property was never set returns null.
            return new System.Windows.DataTemplate();
        }
    }
}
