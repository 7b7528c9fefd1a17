/*
 * Asks the service to cancel the backup and hands the items it returns to the shared container,
 * logging any failure as a trace error.
 */
using System;
using System.Security.Authentication;
using System.Windows.Input;
using TalroRio.Models;

namespace TalroRio.Commands
{
    internal class CancelBackUpCommand : ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Always enabled. The service's refreshed items are handed to the shared container.
        /// </summary>
        public async void Execute(object parameter)
        {
            // Execute is async void, so no caller could catch a failure. On error the container is
            // left unfilled.
            try
            {
                var container = SyncItemsContainerHolder.Instance;
                var items = await AsyncServiceClient.CancelBackupAsync();
                container.Fill(items);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
        }
    }
}
