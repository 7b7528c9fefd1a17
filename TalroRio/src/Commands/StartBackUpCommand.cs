/*
 * Starts a service backup, passing the parameter's text and the view model's WithFiles option, and
 * refills the shared container with the response.
 */
using System;
using System.Windows.Input;
using TalroRio.Models;
using TalroRio.ViewModel;

namespace TalroRio.Commands
{
	internal class StartBackUpCommand : ICommand
	{
		private readonly BackUpViewModel _vm;

		public bool CanExecute(object parameter)
		{
			return _canStart;
		}

		private bool _canStart = true;

		public StartBackUpCommand(BackUpViewModel vm)
		{
			_vm = vm;
		}

		public event System.EventHandler CanExecuteChanged;

		public async void Execute(object parameter)
		{
			// A null parameter does nothing; otherwise the command stays disabled until the
			// service call returns or fails.
			if (parameter == null) return;

			_canStart = false;
			CanExecuteChanged?.Invoke(this, null);

			try
			{
				SyncItemsContainerHolder.Instance.Fill(await AsyncServiceClient.StartBackUpAsync(parameter.ToString(), _vm.WithFiles));
			}
			catch (Exception)
			{
				// The container keeps its current items when the service call fails.
			}

			_canStart = true;
			CanExecuteChanged?.Invoke(this, null);
		}
	}
}
