/*
 * Binds a command to a view model of type T by passing it, along with the parameter, to the
 * execute and can-execute delegates.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TalroRio.Commands
{
	internal class CustomCommand<T> : ICommand where T : class
	{
		private readonly T _viewModel;
		private readonly Func<T, object, Task> _onExecute;
		private readonly Func<T, object, bool> _onCanExecute;

		public CustomCommand(T viewModel, Func<T, object, Task> onExecute, Func<T, object, bool> onCanExecute = null)
		{
			_viewModel = viewModel;
			_onExecute = onExecute;
			_onCanExecute = onCanExecute;
		}

		public bool CanExecute(object parameter)
		{
			// Without a can-execute delegate the command is always enabled.
			return _onCanExecute?.Invoke(_viewModel, parameter) ?? true;
		}

		public async void Execute(object parameter)
		{
			// Async void means callers cannot await the work, and a null execute delegate makes
			// the command do nothing.
			if (_onExecute != null) await _onExecute(_viewModel, parameter);
		}

		public event EventHandler CanExecuteChanged;

	}
}
