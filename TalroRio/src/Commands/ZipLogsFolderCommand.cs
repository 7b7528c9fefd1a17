/*
 * Lets the user pick a zip path, removes any file already there, and asks the service to zip the
 * log folder into it, reporting the result over the main window. The command is disabled while
 * this runs, and the finally block re-enables it even on cancel or an early return.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using TalroRio.Models;
using TalroRio.View;
using TalraVan.Resources;

namespace TalroRio.Commands
{
	internal class ZipLogsFolderCommand : ICommand
	{
		public bool CanExecute(object parameter)
		{
			return _canStart;
		}

		private bool _canStart = true;

		public ZipLogsFolderCommand()
		{			
		}

		public event System.EventHandler CanExecuteChanged;

		public void Execute(object parameter)
		{
			_canStart = false;
			CanExecuteChanged?.Invoke(this, null);

			try
			{
				var dlg = new SaveFileDialog
				{
					Filter = "Zip file (*.zip)|*.zip",
					DefaultExt = ".zip"
				};

				if (dlg.ShowDialog() != DialogResult.OK) return;

				Window owner = System.Windows.Application.Current.MainWindow;

				// A failure to delete the old file is reported and stops the command before
				// zipping.
				if (TryDeleteExistingFile(dlg.FileName, owner) == false) return;

				bool res = AsyncServiceClient.ZipLogFolder(dlg.FileName);
				if (res)
					MessageBoxShower.ShowInfo(owner, SyncText.ZipFileCreated);
				else 
					MessageBoxShower.ShowWarning(owner, SyncText.ZipFileFailed);
			}
			finally
			{
				_canStart = true;
				CanExecuteChanged?.Invoke(this, null);
			}
		}

		/// <summary>
		/// Returns false only when deletion throws, after showing why; a missing file counts as
		/// success.
		/// </summary>
		static bool TryDeleteExistingFile(string fileName, Window owner)
		{
			try
			{
				if (File.Exists(fileName))
					File.Delete(fileName);
				return true;
			}
			catch (Exception e)
			{
				MessageBoxShower.ShowWarning(owner, 
						SyncText.ZipFileFailed + Environment.NewLine + e.Message);
				return false;
			}
		}
	}
}
