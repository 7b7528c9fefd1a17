/*
 * Asks the service to change the backup setting for the view model's path and refills the shared
 * sync items container with the items it returns. The command disables itself while the call runs
 * by clearing _canStart and raising CanExecuteChanged, then re-enables itself the same way.
 */
using System;
using System.Security.Authentication;
using System.Windows.Input;
using TalroRio.Models;
using TalroRio.ViewModel;
using TalraVan.Models;

namespace TalroRio.Commands
{
    internal class ChangeBackUpCommand : ICommand
    {
        private readonly BackUpViewModel _vm;

        public bool CanExecute(object parameter)
        {
            return _canStart;
        }

        private bool _canStart = true;

        public ChangeBackUpCommand(BackUpViewModel vm)
        {
            _vm = vm;
        }
        public event EventHandler CanExecuteChanged;

        public async void Execute(object parameter)
        {
            if (parameter == null)
                return;

            _canStart=false;
            CanExecuteChanged?.Invoke(this, null);

            try
            {
                var container = SyncItemsContainerHolder.Instance;
                // Only a boxed true sends true; false, null-valued or non-bool parameters all send
                // false.
                var items = await AsyncServiceClient.ChangeBackUpAsync(_vm.Path, (parameter as bool?) == true);
                container.Fill(items);
            }
            catch (Exception)
            {
                // The container keeps its current items when the service call fails.
            }

            // Reached after success and after a caught exception alike, so the command is
            // re-enabled either way.
            _canStart=true;
            CanExecuteChanged?.Invoke(this, null);
        }
    }
}
