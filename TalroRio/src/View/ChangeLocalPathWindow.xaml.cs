using System.Windows;
using System.Windows.Controls;
using TalroRio.ViewModel;

namespace TalroRio.View
{
	/// <summary>
	/// Interaction logic for ChangeLocalPathWindow.xaml
	/// </summary>
	public partial class ChangeLocalPathWindow : Window
	{
		/// <summary>
		/// Only loads the content defined in XAML; nothing else is set up here.
		/// </summary>
		public ChangeLocalPathWindow()
		{
			InitializeComponent();
		}
    }
}
