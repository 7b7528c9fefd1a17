/*
 * Login window whose close button shuts down the whole application rather than closing only this
 * window.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalroRio.View
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
	{
		public LoginWindow()
		{
			InitializeComponent();
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Application.Current.Shutdown();
		}

	}
}
