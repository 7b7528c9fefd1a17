/*
 * Code-behind with no logic of its own; the constructor's InitializeComponent call builds the
 * control from its paired XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalroRio.DataTemplate.Templates {
    /// <summary>
    /// Interaction logic for CheckMarkSelectorControl.xaml
    /// </summary>
    public partial class CheckMarkSelectorControl : UserControl
    {
        public CheckMarkSelectorControl()
        {
            InitializeComponent();
        }
    }
}
