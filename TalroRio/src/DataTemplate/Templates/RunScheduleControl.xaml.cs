using System.Windows.Controls;

namespace TalroRio.DataTemplate.Templates
{
    /// <summary>
    /// Interaction logic for RunScheduleControl.xaml
    /// </summary>
    public partial class RunScheduleControl
    {
        /// <summary>
        /// Loads the XAML markup; there is no other setup here.
        /// </summary>
        public RunScheduleControl()
        {
            InitializeComponent();
        }
    }
}
