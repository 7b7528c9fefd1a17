using System.Windows;

namespace TalroRio.View
{
    /// <summary>
    /// A dialog whose OK button confirms it (ShowDialog returns true).
    /// </summary>
    public partial class ChangeSqlWindow : Window
    {
        public ChangeSqlWindow()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
