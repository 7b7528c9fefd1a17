/*
 * Code-behind that loads its XAML and holds a plain, non-bindable caption string.
 */
using System.Windows.Controls;

namespace TalroRio.DataTemplate.Templates
{
    public partial class FieldSelectorControl : UserControl
    {
        public string FieldCaption { get; set; }

        public FieldSelectorControl()
        {
            InitializeComponent();
        }
    }
}
