/*
 * Code-behind that copies the password box text into the wizard's nested connection view model
 * each time it changes.
 */
using System.Windows;
using System.Windows.Controls;
using TalroRio.ViewModel;

namespace TalroRio.View
{
    /// <summary>
    /// Interaction logic for SqlToFormTableWizard.xaml
    /// </summary>
    public partial class SqlToFormTableWizard
    {
        public SqlToFormTableWizard()
        {
            InitializeComponent();
        }

        private void pwd_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var vm = (SqlToTableWizardViewModel) DataContext;
            // The password goes to the nested ConnectionViewModel, not to the wizard view model
            // itself.
            vm.ConnectionViewModel.Password = pwd.Password;
        }
    }
}
