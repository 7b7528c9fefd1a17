/*
 * Validates and saves the import/export view model, closing the parameter Window only after
 * validation passes and the save completes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using TalroRio.ViewModel.Forms;

namespace TalroRio.Commands
{
	internal class SaveCommand : ICommand
	{
		private BaseImportExportViewModel _vm;

		public SaveCommand(BaseImportExportViewModel vm)
		{
			_vm = vm;
		}

		public bool CanExecute(object parameter)
		{
			return _vm.CanSave();
		}

		public async void Execute(object parameter)
		{
			if (_vm.ValidateBeforeSave())
			{
				await _vm.SaveAsync();
				(parameter as Window)?.Close();
			}
		}

		public event System.EventHandler CanExecuteChanged;

		/// <summary>
		/// Lets the owner ask bound controls to re-query CanSave after the view model's state
		/// changes.
		/// </summary>
		public void RaiseCanExecuteChanged()
		{
			if (null != CanExecuteChanged)
				CanExecuteChanged(this, new EventArgs());
		}
	}
}
