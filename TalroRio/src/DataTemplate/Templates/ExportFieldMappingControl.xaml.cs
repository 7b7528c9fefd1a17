/*
 * Code-behind that loads its XAML and registers FieldsCaption as a dependency property. Unlike the
 * plain captions on the sibling controls, it can be bound and styled.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalroRio.DataTemplate.Templates {
    public partial class ExportFieldMappingControl : UserControl {
        public string FieldsCaption {
            get { return (string)GetValue(FieldsCaptionProperty); }
            set { SetValue(FieldsCaptionProperty, value); }
        }

        /// <summary>
        /// The registered name must match the wrapper property. The default is an empty string, not
        /// null.
        /// </summary>
        public static readonly DependencyProperty FieldsCaptionProperty = DependencyProperty.Register("FieldsCaption", typeof(string), typeof(ExportFieldMappingControl), new PropertyMetadata(""));

        public ExportFieldMappingControl() {
            InitializeComponent();
        }
    }
}
