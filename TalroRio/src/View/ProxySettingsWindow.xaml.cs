/*
 * Proxy settings dialog whose close button reports a false DialogResult to the caller and closes
 * the window.
 */
using System.Windows;
using System.Windows.Controls;
using TalroRio.ViewModel;

namespace TalroRio.View
{
	/// <summary>
	/// Interaction logic for ProxySettingsWindow.xaml
	/// </summary>
	public partial class ProxySettingsWindow : Window
	{
		public ProxySettingsWindow()
		{
			InitializeComponent();
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

	}
}
