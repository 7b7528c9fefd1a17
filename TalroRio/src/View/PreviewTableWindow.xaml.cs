/*
 * Code-behind for the table preview window; it only loads its markup.
 */
using System.Windows;

namespace TalroRio.View
{
    public partial class PreviewTableWindow : Window
    {
        public PreviewTableWindow()
        {
            InitializeComponent();
        }
    }
}
