/*
 * Loads proxy settings from the service, shows them in a modal proxy settings window, and writes
 * them back when the user confirms. On save a fresh settings object always gets the datacenter
 * address and scheme, but server, port, login and password are copied only when the proxy is
 * enabled, so unchecking it sends them unset. Any exception from loading, the dialog or saving is
 * logged and otherwise ignored.
 */
using System;
using System.Security.Authentication;
using System.Windows.Input;
using TalroRio.Models;
using TalroRio.View;
using TalroRio.ViewModel;
using TalraVan.Logging;

namespace TalroRio.Commands
{
    internal class ChangeProxySettingsCommand : ICommand
    {
        public ChangeProxySettingsCommand()
        {
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public async void Execute(object parameter)
        {
            try
            {
                var settings = await AsyncServiceClient.GetProxySettingsAsync();
                // The ?. accesses let a null result produce an empty form, and the proxy box
                // starts checked only for a non-blank server; the password is never loaded, only
                // sent from what the user enters.
                var vm = new ProxySettingsViewModel
                {
                    UseProxyServer = !string.IsNullOrWhiteSpace(settings?.Server),
                    Server = settings?.Server,
                    Port = settings?.Port,
                    UserLogin = settings?.UserLogin,
                    DatacenterAddress = settings?.DatacenterAddress,
                    Scheme = settings?.Scheme
                };

                var dialog = new ProxySettingsWindow{DataContext = vm};
                var result = dialog.ShowDialog();
                if (result == true)
                {
                    settings = new TalraVan.Models.ProxySettings();
                    settings.DatacenterAddress = vm.DatacenterAddress;
                    settings.Scheme = vm.Scheme;
                    if (vm.UseProxyServer)
                    {
                        settings.Server = vm.Server;
                        settings.Port = vm.Port;
                        settings.UserLogin = vm.UserLogin;
                        settings.UserPassword = vm.UserPassword;
                    }

                    await AsyncServiceClient.SetProxySettingsAsync(settings);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }
}
