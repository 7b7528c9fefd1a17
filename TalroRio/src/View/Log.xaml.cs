using System.Windows;
using System.Windows.Controls;

namespace TalroRio.View
{
	/// <summary>
	/// Interaction logic for Log.xaml
	/// </summary>
	public partial class Log : Window
	{
		/// <summary>
		/// Only loads the content defined in XAML; nothing else is set up here.
		/// </summary>
		public Log()
		{
			InitializeComponent();
		}
	}
}
