/*
 * Opens a Log window bound to the import/export view model through WindowsManager.ShowIfNowExists;
 * the parameter is ignored.
 */
using System.Windows.Input;
using TalroRio.View;
using TalroRio.ViewModel.Forms;
using TalroRio.Utils;

namespace TalroRio.Commands
{
	internal class ShowLogCommand : ICommand
	{
		private BaseImportExportViewModel _vm;

		public ShowLogCommand(BaseImportExportViewModel vm)
		{
			_vm = vm;
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public void Execute(object parameter)
		{
			var log = new Log
			{
				DataContext = _vm
			};
			WindowsManager.ShowIfNowExists(log);
		}

		public event System.EventHandler CanExecuteChanged;
	}
}
