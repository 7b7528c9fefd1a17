using System.Windows.Controls;

namespace TalroRio.DataTemplate.Templates
{
    /// <summary>
    /// Interaction logic for QBDataSourceControl.xaml
    /// </summary>
    public partial class QBDataSourceControl
    {
        /// <summary>
        /// Loads the XAML markup; this part holds no other logic.
        /// </summary>
        public QBDataSourceControl()
        {
            InitializeComponent();
        }
    }
}
