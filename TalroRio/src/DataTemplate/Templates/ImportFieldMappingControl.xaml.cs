/*
 * Code-behind for a XAML control that adds one bindable FieldsCaption string to the markup loaded
 * by the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using TalroRio.ViewModel;
using TalroRio.ViewModel.Forms;

namespace TalroRio.DataTemplate.Templates
{

    /// <summary>
    /// Interaction logic for ImportFieldMappingControl.xaml
    /// </summary>
    public partial class ImportFieldMappingControl
    {
        /// <summary>
        /// Registered as a dependency property with default "" so XAML can bind or style the
        /// caption; the wrapper below only forwards to GetValue and SetValue.
        /// </summary>
        public static readonly DependencyProperty FieldsCaptionProperty = DependencyProperty.Register(nameof(FieldsCaption), typeof(string), typeof(ImportFieldMappingControl), new PropertyMetadata(""));

        public string FieldsCaption
        {
            get { return (string)GetValue(FieldsCaptionProperty); }
            set { SetValue(FieldsCaptionProperty, value); }
        }

        public ImportFieldMappingControl()
        {
            InitializeComponent();
         }
    }
}
