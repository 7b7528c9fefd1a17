/*
 * Calls SwitchSync on the given view model, doing nothing when it is null; the parameter is
 * ignored.
 */
using System.Windows.Input;
using TalroRio.ViewModel;

namespace TalroRio.Commands
{
	internal class SwitchImportExportSyncCommand : ICommand
	{
		private ISwitchableInfoViewModel _vm;

		public SwitchImportExportSyncCommand(ISwitchableInfoViewModel vm)
		{
			_vm = vm;
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public event System.EventHandler CanExecuteChanged;

		public void Execute(object parameter)
		{
			_vm?.SwitchSync();
		}
	}
}
