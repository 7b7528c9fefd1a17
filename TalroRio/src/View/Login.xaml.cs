using System.Windows;
using System.Windows.Controls;

namespace TalroRio.View
{
	/// <summary>
	/// Interaction logic for Login.xaml
	/// </summary>
	public partial class Login : UserControl
	{
		/// <summary>
		/// Only loads the content defined in XAML; nothing else is set up here.
		/// </summary>
		public Login()
		{
			InitializeComponent();
		}

	}
}
