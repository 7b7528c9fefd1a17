/*
 * Closes the Window passed as the command parameter, optionally setting its DialogResult and
 * asking a ClosableViewModel to clean temporary data first. The result either is fixed at
 * construction or comes from a callback on each run.
 */
using System;
using System.Windows;
using System.Windows.Input;
using TalroRio.ViewModel;

namespace TalroRio.Commands
{
	internal class CloseWindowCommand : ICommand
	{
		private readonly Func<bool> _getResult;
		private bool _result;
		private ClosableViewModel _vm;

		private readonly bool _closeIfBad = true;

		public CloseWindowCommand(ClosableViewModel vm, bool result = false)
		{
			_result = result;
			_vm = vm;
		}

		public CloseWindowCommand(bool result = false)
		{
			_result = result;
		}

		public CloseWindowCommand(ClosableViewModel vm, Func<bool> getResult, bool closeIfBad)
		{
			_vm = vm;
			_getResult = getResult;
			_closeIfBad = closeIfBad;
		}

		#region Implementation of ICommand

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public event EventHandler CanExecuteChanged;

		public virtual void Execute(object parameter)
		{
			var window = parameter as Window;
			// When the callback is present it overrides the stored result, and its value is kept
			// in _result.
			_result = _getResult?.Invoke() ?? _result;
			// A false result blocks closing only when closeIfBad is false; the first two
			// constructors leave it true.
			if (window == null || !_result && !_closeIfBad) return;
			// DialogResult is set only when a callback exists and the thread is modal, because WPF
			// throws when it is set on a window not shown as a dialog.
			if (_getResult != null && System.Windows.Interop.ComponentDispatcher.IsThreadModal)
				window.DialogResult = _result;

			_vm?.CleanTemp();

			window.Close();
		}

		#endregion
	}
}
