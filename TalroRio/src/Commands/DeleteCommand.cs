/*
 * Deletes through the import/export view model, then closes the Window given as the parameter, if
 * any, once deletion finishes.
 */
using System.Windows;
using System.Windows.Input;
using TalroRio.ViewModel.Forms;

namespace TalroRio.Commands
{
	internal class DeleteCommand : ICommand
	{
		private BaseImportExportViewModel _vm;

		public DeleteCommand(BaseImportExportViewModel vm)
		{
			_vm = vm;
		}

		public bool CanExecute(object parameter)
		{
			// Enablement is the view model's CanDelete answer.
			return _vm.CanDelete();
		}

		public async void Execute(object parameter)
		{
			await _vm.DeleteAsync();
			(parameter as Window)?.Close();
		}

		public event System.EventHandler CanExecuteChanged;

	}
}
