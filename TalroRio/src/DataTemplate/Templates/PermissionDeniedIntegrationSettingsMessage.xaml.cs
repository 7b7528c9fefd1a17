/*
 * Code-behind for a XAML message control; its constructor only loads the markup and adds no
 * behaviour.
 */
using System.Windows.Controls;

namespace TalroRio.DataTemplate.Templates
{
    /// <summary>
    /// Interaction logic for PermissionDeniedIntegrationSettingsMessage.xaml
    /// </summary>
    public partial class PermissionDeniedIntegrationSettingsMessage
    {
        public PermissionDeniedIntegrationSettingsMessage()
        {
            InitializeComponent();
        }
    }
}
