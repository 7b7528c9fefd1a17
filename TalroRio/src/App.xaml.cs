using System.Globalization;
using System.Windows;

namespace TalroRio
{
    /// <summary>
    /// The client's start (App.xaml opens View/MainWindow.xaml). UserDefault is the culture of the
    /// signed-in Windows user, read before WPF sets its own.
    /// </summary>
    public partial class App : Application
    {
        public CultureInfo UserDefault { get; } = CultureInfo.CurrentCulture;
    }
}
