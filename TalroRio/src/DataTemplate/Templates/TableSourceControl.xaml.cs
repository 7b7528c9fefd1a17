/*
 * Code-behind whose constructor only builds the control from its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalroRio.DataTemplate.Templates {
    public partial class TableSourceControl : UserControl
    {
        public TableSourceControl()
        {
            InitializeComponent();
        }
    }
}
