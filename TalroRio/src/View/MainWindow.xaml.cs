/*
 * Keeps the main window hidden behind a modal login window and swaps which of the two is shown
 * whenever the login state changes or the service connection drops. The login window's data
 * context is the main view model's LoginViewModel, so its LoggedChanged event drives LoginChanged,
 * which marshals to the UI thread before toggling visibility. On close, if any form has a
 * QBBillExportViewModel export or a QODBC catalog has AutoSync on, the user must answer Yes to a
 * warning before the login window is closed and the application is shut down.
 */
using TalroRio.Converters;
using TalroRio.Models;
using TalroRio.ViewModel;
using TalroRio.ViewModel.Forms;
using TalraVan.Logging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
namespace TalroRio.View
{
    public partial class MainWindow : Window
    {
        private readonly LoginWindow _loginWnd;
        public MainWindow()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                Logger.Error(e, "MainWindow::InitializeComponent");
            }
            // Closing runs before the window goes away, so OnClosing can still cancel it by
            // setting e.Cancel.
            Closing += OnClosing;
            Closed += MainWindow_Closed;

            // The main view model must exist first because the login window takes its
            // LoginViewModel from it.
            DataContext = new MainViewModel();
            _loginWnd = new LoginWindow
            {
                DataContext = ((MainViewModel)DataContext).LoginViewModel
            };
            ((LoginViewModel)_loginWnd.DataContext).LoggedChanged += LoginChanged;
            // ShowDialog runs the login window modally, so the constructor does not return until
            // that dialog closes.
            Hide();
            // CheckLogin is async void and not awaited, so it runs up to its first await and the
            // dialog opens while the login check is still pending.
            CheckLogin();
            _loginWnd.ShowDialog();
        }

        private async void CheckLogin()
        {
            await ((LoginViewModel)_loginWnd.DataContext).LoginCommand.CheckLoginAsync();
            // ConnectionLost is subscribed only after the login check finishes, so a connection
            // drop before then does not reach this window.
            AsyncServiceClient.ConnectionLost += ConnectionLost;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // With OnExplicitShutdown the QB prompt is skipped and the close goes straight to
            // shutting down.
            if (Application.Current.ShutdownMode != ShutdownMode.OnExplicitShutdown)
            {
                var formsWithQBBillExportViewModels = ((MainViewModel)DataContext).SyncViewModel.FormItems.Any(m => m.Exports.Any(p => p is QBBillExportViewModel));
                // A null Model makes both comparisons false, so that catalog item does not count
                // as linked.
                var qBDatabaseLinked = ((MainViewModel)DataContext).SyncViewModel.CatalogItems.Any(m => m.Model?.Driver == TalraVan.Odbc.OdbcDriver.QODBC && m.Model?.AutoSync == true);
                if (formsWithQBBillExportViewModels || qBDatabaseLinked)
                {
                    string textMessage = null;
                    // Picks the warning text by case: export only, import only, or both together.
                    if (formsWithQBBillExportViewModels && !qBDatabaseLinked) textMessage = TalraVan.Resources.SyncText.QB_ExportIsArranged;
                    else if (!formsWithQBBillExportViewModels && qBDatabaseLinked) textMessage = TalraVan.Resources.SyncText.QB_ImportIsArranged;
                    else textMessage = TalraVan.Resources.SyncText.QB_ExportImportIsArranged;
                    // Cancel is the default button, and any result other than Yes (No, Cancel, or
                    // dismissing the box) cancels the close.
                    var r = MessageBox.Show(textMessage, "TalroRio", MessageBoxButton.YesNoCancel, MessageBoxImage.Hand, MessageBoxResult.Cancel);
                    e.Cancel = r != MessageBoxResult.Yes;
                }
            }
            if (e.Cancel) return;
            if (_loginWnd == null) return;
            _loginWnd.Close();
            Application.Current.Shutdown();
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
        }

        private void ConnectionLost(string message)
        {
            ShowError(message);
            LoginChanged(false);
        }

        private void LoginChanged(bool isLogged)
        {
            if (_loginWnd == null) return;
            // Dispatcher.Invoke moves the window switch onto the UI thread, so this can be raised
            // from the connection or login code.
            Dispatcher.Invoke(() =>
            {
                if (isLogged)
                {
                    if (AsyncServiceClient.ShowChannelRestrictedFlag)
                    {
                        // The flag is cleared before the warning is shown, so it appears once per
                        // time it is set.
                        AsyncServiceClient.ShowChannelRestrictedFlag = false;
                        MessageBoxShower.ShowWarning(this, TalraVan.Resources.SyncText.ChannelRestricted);
                    }
                    _loginWnd.Hide();
                    Show();
                }
                else
                {
                    Hide();
                    _loginWnd.Show();
                }
            });
        }

        /// <summary>
        /// Error boxes are owned by whichever window is on screen: the login window while it is
        /// visible, otherwise this one.
        /// </summary>
        private Window TopWindow => _loginWnd?.IsVisible ?? false ? (Window)_loginWnd : this;

        public void ShowError(string message, string title = null)
        {
            Dispatcher.Invoke(() => MessageBoxShower.ShowError(TopWindow, message, title));
        }
    }
}
