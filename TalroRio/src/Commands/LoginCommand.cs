/*
 * Logs in or out through the async service client and copies the returned state into the shared
 * SyncItemsContainerHolder instance. The view model's ProceedLogin flag brackets each check and
 * login, and RaiseLoggedChanged reports whether a user with an email is present.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using TalroRio.Models;
using TalroRio.ViewModel;

namespace TalroRio.Commands
{
	internal class LoginCommand : ICommand
	{
		private readonly LoginViewModel _viewModel;

		public LoginCommand(LoginViewModel viewModel)
		{
			_viewModel = viewModel;
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public event EventHandler CanExecuteChanged;

		public async void Execute(object parameter)
		{
			// A null or true parameter logs in and false logs out; a non-bool parameter throws on
			// the cast.
			if (parameter == null || (bool)parameter)
				await LogInAsync();
			else
				await LogOutAsync();
		}

		public async Task CheckLoginAsync()
		{
			_viewModel.ProceedLogin = true;

			SyncItemsContainerHolder.Instance.Fill(await AsyncServiceClient.GetItemsAsync());
			_viewModel.RaiseLoggedChanged(
				SyncItemsContainerHolder.Instance.User != null &&
				!string.IsNullOrEmpty(SyncItemsContainerHolder.Instance.User.Email));

			_viewModel.ProceedLogin = false;
		}

		private async Task LogInAsync()
		{
			_viewModel.ProceedLogin = true;

			var resp = await AsyncServiceClient.ChangeCredentialsAsync(_viewModel.GetLogin(), _viewModel.GetPassword());
			// The container is refilled only on a connected response, so a failed login keeps the
			// previous state, and the check below then decides on that state.
			if (resp.Connected)
				SyncItemsContainerHolder.Instance.Fill(resp);

			// Login only ever raises true; a failed attempt leaves the logged state as it was.
			if (SyncItemsContainerHolder.Instance.User != null &&
			    !string.IsNullOrEmpty(SyncItemsContainerHolder.Instance.User.Email))
				_viewModel.RaiseLoggedChanged(true);

			_viewModel.ProceedLogin = false;
		}

		private async Task LogOutAsync()
		{
			_viewModel.Password = "";
			// The user's email is put back into the login field and the password cleared before
			// the logout call.
			_viewModel.Login = SyncItemsContainerHolder.Instance.User.Email;

			SyncItemsContainerHolder.Instance.Fill(await AsyncServiceClient.LogoutAsync());

			_viewModel.RaiseLoggedChanged(false);
		}
	}
}
