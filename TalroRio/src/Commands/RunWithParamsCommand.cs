/*
 * Hides the view model's custom button and opens a ChangeLocalPathWindow whose DataContext is that
 * same view model, handing it to WindowsManager.ShowIfNowExists.
 */
using System.Windows.Input;
using TalroRio.View;
using TalroRio.ViewModel;
using TalroRio.ViewModel.Forms;
using TalroRio.Utils;

namespace TalroRio.Commands
{
	internal class RunWithParamsCommand : ICommand
	{
		private readonly BaseImportExportViewModel _imVm;
		/// <summary>
		/// Holds only the window from the latest Execute call, because each call creates a new one
		/// and overwrites this field.
		/// </summary>
		private ChangeLocalPathWindow _wnd;

		public RunWithParamsCommand(BaseImportExportViewModel vm)
		{
			_imVm = vm;
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public event System.EventHandler CanExecuteChanged;

		public void Execute(object parameter)
		{
			// Hides the custom button, then opens a ChangeLocalPathWindow bound to this same view
			// model instance.
			_imVm.CustomButtonVisible = false;
			var vm = _imVm;
			if (vm == null) return;
			_wnd = new ChangeLocalPathWindow
			{
				DataContext = vm
			};
			WindowsManager.ShowIfNowExists(_wnd);
		}
	}
}
