/*
 * Catalog settings window whose password box copies each change into the connection view model of
 * its DataContext, which must be a CatalogConfigurationViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using TalroRio.ViewModel;

namespace TalroRio.View
{
	/// <summary>
	/// Interaction logic for CatalogSetting.xaml
	/// </summary>
	public partial class CatalogSetting : Window
	{
		public CatalogSetting()
		{
			InitializeComponent();
		}

		private void pwd_PasswordChanged(object sender, RoutedEventArgs e)
		{
			((CatalogConfigurationViewModel)this.DataContext).ConnectionViewModel.Password = pwd.Password;
		}
	}
}
