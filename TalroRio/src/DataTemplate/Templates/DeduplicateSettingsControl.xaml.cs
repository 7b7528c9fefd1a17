/*
 * Code-behind that loads its XAML and carries a plain, non-bindable caption string.
 */
using System.Windows.Controls;

namespace TalroRio.DataTemplate.Templates {
    public partial class DeduplicateSettingsControl : UserControl
    {
        public string DeduplicateCaption { get; set; }

        public DeduplicateSettingsControl()
        {
            InitializeComponent();
        }
    }
}
