/*
 * Code-behind whose constructor only loads the control's XAML content.
 */
using System.Windows.Controls;

namespace TalroRio.DataTemplate.Templates
{
    public partial class ErrorActionControl : UserControl
    {
        public ErrorActionControl()
        {
            InitializeComponent();
        }
    }
}
