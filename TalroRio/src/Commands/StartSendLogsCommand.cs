/*
 * Asks for confirmation, then starts sending event logs through the service and polls the status
 * every two seconds until it is no longer InProgress or comes back null.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TalroRio.Models;
using TalroRio.View;
using TalraVan.Resources;

namespace TalroRio.Commands
{
	internal class StartSendLogsCommand : ICommand
	{
		public bool CanExecute(object parameter)
		{
			return _canStart;
		}

		private bool _canStart = true;

		public StartSendLogsCommand()
		{			
		}

		public event System.EventHandler CanExecuteChanged;

		public async void Execute(object parameter)
		{
			// The command stays disabled through the confirmation and the whole polling loop, and
			// is re-enabled afterwards whether or not the user agreed.
			_canStart = false;
			CanExecuteChanged?.Invoke(this, null);

			if (MessageBoxShower.ShowQuestion(
					SyncText.SendEventLogsConfirmMessage,
					SyncText.SendEventLogsConfirmTitle) == MessageBoxResult.Yes)
			{
				var sendLogsOperation = await AsyncServiceClient.StartSendLogs();
				while (sendLogsOperation != null && sendLogsOperation.Status == TalraVan.DataContract.AsyncOperationStatus.InProgress)
				{
					await Task.Delay(2000);
					sendLogsOperation = await AsyncServiceClient.CheckSendLogsStatus();
				}
			}

			_canStart = true;
			CanExecuteChanged?.Invoke(this, null);
		}
	}
}
