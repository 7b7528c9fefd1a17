/*
 * Code-behind for a user control whose constructor only builds its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalroRio.DataTemplate.Templates
{
    public partial class AutoCloseTaskControl : UserControl
    {
        public AutoCloseTaskControl()
        {
            InitializeComponent();
        }
    }
}
