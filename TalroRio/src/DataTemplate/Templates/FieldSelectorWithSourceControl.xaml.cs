/*
 * Code-behind whose constructor only loads the XAML markup; FieldDelimiter is a plain property,
 * not a dependency property, so it cannot be a binding target.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using TalroRio.ViewModel.Forms;

namespace TalroRio.DataTemplate.Templates
{
    /// <summary>
    /// Interaction logic for FieldSelectorWithSourceControl.xaml
    /// </summary>
    public partial class FieldSelectorWithSourceControl 
    {
        public FieldSelectorWithSourceControl()
        {
            InitializeComponent();
         }
         public string FieldDelimiter { get; set; }
    }
}
