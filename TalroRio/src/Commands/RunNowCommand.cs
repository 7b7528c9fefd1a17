/*
 * Runs the import/export job immediately when the view model allows it, turning any exception into
 * an error message box so it does not escape the async void handler.
 */
using System;
using System.Windows;
using System.Windows.Input;
using TalroRio.View;
using TalroRio.ViewModel.Forms;
using TalraVan.Resources;

namespace TalroRio.Commands
{
	internal class RunNowCommand : ICommand
	{
		private BaseImportExportViewModel _vm;

		public RunNowCommand(BaseImportExportViewModel vm)
		{
			_vm = vm;
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public async void Execute(object parameter)
		{
			try
			{
				if (_vm.CanRunNow())
					await _vm.RunNowAsync();
			}
			catch (Exception ex)
			{
				MessageBoxShower.ShowError(SyncText.ErrorWhileRunCommand + Environment.NewLine + ex.Message);
			}
		}

		public event System.EventHandler CanExecuteChanged;
	}
}
