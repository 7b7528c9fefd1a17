/*
 * Code-behind that loads its XAML and exposes placeholder text.
 */
using System.Windows.Controls;

namespace TalroRio.DataTemplate.Templates
{
    /// <summary>
    /// Interaction logic for CustomFieldsMappingControl.xaml
    /// </summary>
    public partial class CustomFieldsMappingControl : UserControl
    {
        /// <summary>
        /// This is an ordinary property, not a dependency property, so it cannot be bound and
        /// raises no change notice.
        /// </summary>
        public string PlaceholderText { get; set; }

        public CustomFieldsMappingControl()
        {
            InitializeComponent();
        }
    }
}
