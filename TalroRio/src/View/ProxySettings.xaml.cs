/*
 * Validates the proxy settings held in a ProxySettingsViewModel DataContext and closes the host
 * window once they pass. When the control loads it subscribes to the view model's property
 * changes, and a field that becomes valid has its error flag cleared. Save recomputes every flag.
 * It accepts only when all fields pass and the datacenter scheme check succeeds, then sets
 * DialogResult to true. Server, port and login checks apply only while UseProxyServer is true.
 */
using TalroRio.ViewModel;
using System;
using TalraVan.Resources;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TalroRio.View
{
    /// <summary>
    /// Interaction logic for ProxySettings.xaml
    /// </summary>
    public partial class ProxySettings : UserControl
    {
        public ProxySettings()
        {
            InitializeComponent();
            // The subscription is made on Loaded, which requires the DataContext at that point to
            // implement INotifyPropertyChanged.
            Loaded += ProxySettings_Loaded;
        }

        private void ProxySettings_Loaded(object sender, RoutedEventArgs e)
        {     
            ((INotifyPropertyChanged)DataContext).PropertyChanged += DataContext_PropertyChanged;
        }

        /// <summary>
        /// Flags are only ever cleared here, never set, so errors appear after Save and disappear
        /// as each field is corrected; a scheme change always clears its flag because the scheme is
        /// checked only on Save.
        /// </summary>
        private void DataContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var settings = DataContext as ProxySettingsViewModel;
            if (e.PropertyName == "Server" && IsServerValid(settings)) settings.InvalidServerValue = false;
            if (e.PropertyName == "Port" && IsPortValid(settings)) settings.InvalidPortValue = false;
            if (e.PropertyName == "UserLogin" && IsUserLoginValid(settings)) settings.InvalidUserLoginValue = false;
            if (e.PropertyName == "Scheme") settings.InvalidSchemaValue = false;
        }

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            if (DataContext is ProxySettingsViewModel settings)
            {
                // Every flag is recomputed on each save, and the scheme flag is reset so an
                // earlier failure does not linger when other fields now fail.
                settings.InvalidServerValue = !IsServerValid(settings);
                settings.InvalidPortValue = !IsPortValid(settings);
                settings.InvalidUserLoginValue = !IsUserLoginValid(settings);
                settings.InvalidSchemaValue = false;
                
                if (!settings.InvalidServerValue &&
                    !settings.InvalidPortValue &&
                    !settings.InvalidUserLoginValue)
                {
                    // Runs regardless of UseProxyServer: a DatacenterAddress ending in the domain
                    // suffix with scheme "http" shows an error, sets the scheme flag and leaves
                    // the window open.
                    if (!CheckLorlerexDatacenterScheme(settings?.Scheme, settings.DatacenterAddress))
                    {
                        settings.InvalidSchemaValue = true;
                        return;
                    }

                    window.DialogResult = true;
                    window.Close();
                }
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            // Closes without setting DialogResult, so the caller does not see the settings as
            // accepted.
            window.Close();
        }

        private bool IsServerValid(ProxySettingsViewModel settings)
        {
            return !settings.UseProxyServer || !String.IsNullOrWhiteSpace(settings?.Server);
        }

        private bool IsPortValid(ProxySettingsViewModel settings)
        {
            // Only parseability is checked: "8080" passes, "" or "80a" fail, and "-1" also passes.
            return !settings.UseProxyServer || Int32.TryParse(settings?.Port, out int _);
        }

        private bool IsUserLoginValid(ProxySettingsViewModel settings)
        {
            // A login is required only once a password is entered: password "x" with login "  "
            // fails, while an empty password accepts an empty login.
            return !settings.UseProxyServer || String.IsNullOrEmpty(settings.UserPassword) || !String.IsNullOrWhiteSpace(settings.UserLogin);
        }

        private static bool CheckLorlerexDatacenterScheme(string scheme,string datacenterAddress)
        {
            if (IsLorlerexCom (datacenterAddress?.Trim()) && !IsHTTPS(scheme?.Trim()))
            {
                MessageBoxShower.ShowError(SyncText.InvalidSchemeForLorlerexDatacenter);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Case-insensitive suffix match on the trimmed text; a null address counts as not
        /// matching.
        /// </summary>
        private static bool IsLorlerexCom(string address) => address?.EndsWith("lorlerex.com", StringComparison.InvariantCultureIgnoreCase) ?? false;

        private static bool IsHTTPS(string scheme) => scheme?.Equals("https", StringComparison.InvariantCultureIgnoreCase) ?? false;
    }
}
