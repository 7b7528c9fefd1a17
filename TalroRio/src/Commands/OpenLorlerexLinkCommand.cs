/*
 * Opens, with the default handler, a web-app address built from the service's base URL and a
 * relative path given as the parameter.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using TalroRio.Models;

namespace TalroRio.Commands
{
    internal class OpenLorlerexLinkCommand : ICommand
    {        
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            var links = AsyncServiceClient.GetWebAppLinks();

            // Embed path link into base url
            var url = new Uri(new Uri(links.BaseUrl), (string)parameter ?? "").ToString();
            
			// Resolution follows relative-URI rules, so a null parameter opens the base URL
			// unchanged; a non-string parameter throws on the cast.
			Process.Start(new ProcessStartInfo(url));
        }
    }
}
