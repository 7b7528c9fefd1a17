using System.Windows.Controls;

namespace TalroRio.DataTemplate.Templates
{
    /// <summary>
    /// Interaction logic for WaitForDataControl.xaml
    /// </summary>
    public partial class WaitForDataControl
    {
        /// <summary>
        /// Only loads the XAML markup defined for this control.
        /// </summary>
        public WaitForDataControl()
        {
            InitializeComponent();
        }
    }
}
