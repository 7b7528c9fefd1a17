using System;
using System.Windows.Input;
using TalroRio.Commands;

namespace TalroRio.ViewModel
{
    /// <summary>
    /// The main window's model: the sign-in part and, once signed in, the catalogs, forms and info
    /// panes.
    /// </summary>
    internal class MainViewModel : NoParentBaseViewModel
    {
        public MainViewModel()
        {
            // SyncViewModel subscribes to LoginViewModel in its constructor, so this comes first.
            LoginViewModel = new LoginViewModel();
            SyncViewModel = new SyncViewModel(this);
        }

        public LoginViewModel LoginViewModel { get; }

        public SyncViewModel SyncViewModel { get; }
    }

    /// <summary>
    /// Sign-in form: LoginCommand sends the credentials to the service (ChangeCredentialsAsync) and
    /// reports the outcome through LoggedChanged.
    /// </summary>
    internal class LoginViewModel : NoParentBaseViewModel
    {
        private string _login;
        private string _password;
        private bool _proceedLogin;
        private LoginCommand _loginCommand;
        private ICommand _proxySettingsCommand;

        public event Action<bool> LoggedChanged;

        public string Login
        {
            get => _login;
            set => ChangePropertyValue(ref _login, value);
        }

        public string Password
        {
            get => _password;
            set => ChangePropertyValue(ref _password, value);
        }

        /// <summary>
        /// True while a sign-in or sign-out call is running.
        /// </summary>
        public bool ProceedLogin
        {
            get => _proceedLogin;
            set => ChangePropertyValue(ref _proceedLogin, value);
        }

        public LoginCommand LoginCommand => _loginCommand ?? (_loginCommand = new LoginCommand(this));

        public ICommand ProxySettingsCommand => _proxySettingsCommand ?? (_proxySettingsCommand = new ChangeProxySettingsCommand());

        public string GetLogin() => Login?.Trim();

        public string GetPassword() => Password;

        public void RaiseLoggedChanged(bool isLogged)
        {
            LoggedChanged?.Invoke(isLogged);
        }
    }
}
