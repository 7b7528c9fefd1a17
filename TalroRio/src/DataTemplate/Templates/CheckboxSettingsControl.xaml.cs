/*
 * Code-behind that only loads its XAML and exposes a caption string.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalroRio.DataTemplate.Templates
{
    /// <summary>
    /// Interaction logic for CheckboxSettingsControl.xaml
    /// </summary>
    public partial class CheckboxSettingsControl : UserControl
    {
        /// <summary>
        /// This is a plain CLR property, so it can be set once in XAML but cannot be the target of
        /// a binding.
        /// </summary>
        public string Caption { get; set; }

        public CheckboxSettingsControl()
        {
            InitializeComponent();
        }
    }
}
