/*
 * Holds two catalog dialog commands: one hides the connection wizard's more-options area and shows
 * the skip-filter option, the other saves the catalog configuration and closes the dialog.
 */
using System;
using System.Windows;
using System.Windows.Input;
using TalroRio.ViewModel;
using Window = System.Windows.Window;

namespace TalroRio.Commands
{
	internal class CatalogSettingsMoreOptionsCommand : ICommand
	{
		private readonly ConnectionWizardViewModel _vm;

		public CatalogSettingsMoreOptionsCommand(ConnectionWizardViewModel vm)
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
			// A null view model makes the command do nothing.
			if (_vm != null)
			{
				_vm.MoreOptionsVisible = false;
				_vm.SkipFilterExpressionVisible = true;
			}
		}
	}

	internal class SaveCatalogChangesCommand : ICommand
	{
		private readonly CatalogConfigurationViewModel _vm;

		public SaveCatalogChangesCommand(CatalogConfigurationViewModel vm)
		{
			_vm = vm;
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public event System.EventHandler CanExecuteChanged;

		public async void Execute(object parameter)
		{
			var res = await _vm.SaveChangesAsync();
			// Closing fires after every save attempt, whether or not it succeeded; only a
			// successful save sets DialogResult to true and closes the Window passed as the
			// parameter.
			Closing?.Invoke();

			if (!res) return;

			var wnd = parameter as Window;
			if (wnd == null) return;
			wnd.DialogResult = true;
			wnd.Close();
		}

		public event Action Closing;
	}
}
