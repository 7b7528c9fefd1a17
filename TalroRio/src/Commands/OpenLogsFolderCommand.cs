/*
 * Opens the service's log folder in Explorer, or warns that it is inaccessible, and disables
 * itself while doing so.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using TalroRio.Models;
using TalroRio.View;
using TalraVan.Resources;

namespace TalroRio.Commands
{
	internal class OpenLogsFolderCommand : ICommand
	{
		public bool CanExecute(object parameter)
		{
			return _canStart;
		}

		private bool _canStart = true;

		public OpenLogsFolderCommand()
		{			
		}

		public event System.EventHandler CanExecuteChanged;

		public void Execute(object parameter)
		{
			// The flag is cleared and announced before the work and restored afterwards, so bound
			// controls are disabled for the length of the call.
			_canStart = false;
			CanExecuteChanged?.Invoke(this, null);

			var folderPath = AsyncServiceClient.GetLogFolderPath();
			if (Directory.Exists(folderPath))
				Process.Start("explorer.exe", folderPath);
			else MessageBoxShower.ShowWarning(string.Format(SyncText.InaccessibleFolder, folderPath));

			_canStart = true;
			CanExecuteChanged?.Invoke(this, null);
		}
	}
}
