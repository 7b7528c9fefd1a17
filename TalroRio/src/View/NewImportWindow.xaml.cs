using System.Windows;
using System.Windows.Controls;
using TalroRio.ViewModel;

namespace TalroRio.View
{
	/// <summary>
	/// Interaction logic for NewImportWindow.xaml
	/// </summary>
	public partial class NewImportWindow : Window
	{
		/// <summary>
		/// Only loads the content defined in XAML; nothing else is set up here.
		/// </summary>
		public NewImportWindow()
		{
			InitializeComponent();
		}
	}
}
