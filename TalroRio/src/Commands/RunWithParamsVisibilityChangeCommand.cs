/*
 * Toggles the view model's CustomButtonVisible flag on each run, so two runs restore the original
 * state; the parameter is ignored.
 */
using System;
using System.Windows.Input;
using TalroRio.ViewModel.Forms;

namespace TalroRio.Commands
{
	internal class RunWithParamsVisibilityChangeCommand : ICommand
	{
		private readonly BaseImportExportViewModel _vm;

		public RunWithParamsVisibilityChangeCommand(BaseImportExportViewModel vm)
		{
			_vm = vm;
		}

		public virtual bool CanExecute(object parameter)
		{
			return true;
		}

		public virtual event EventHandler CanExecuteChanged;

		public void Execute(object parameter)
		{
			_vm.CustomButtonVisible = !_vm.CustomButtonVisible;
		}
	}
}
