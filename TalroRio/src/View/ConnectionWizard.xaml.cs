/*
 * Code-behind that pushes the password box text into the ConnectionWizardViewModel on every
 * change, since a PasswordBox value cannot be data-bound.
 */
using System.Windows;
using System.Windows.Controls;
using TalroRio.ViewModel;

namespace TalroRio.View
{
    /// <summary>
    /// Interaction logic for ConnectionWizard.xaml
    /// </summary>
    public partial class ConnectionWizard
    {
        public ConnectionWizard()
        {
            InitializeComponent();
        }

        private void pwd_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The DataContext must already be a ConnectionWizardViewModel, or this cast throws.
            var vm = (ConnectionWizardViewModel) DataContext;
            vm.Password = pwd.Password;
        }
    }
}
