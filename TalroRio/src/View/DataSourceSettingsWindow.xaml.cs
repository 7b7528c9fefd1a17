/*
 * Code-behind for the data source settings window; it only loads its markup.
 */
using System.Windows;

namespace TalroRio.View
{
    public partial class DataSourceSettingsWindow : Window
    {
        public DataSourceSettingsWindow()
        {
            InitializeComponent();
        }
    }
}
