/*
 * Starts a process for a Uri, file or folder parameter; the subclass also disables the command
 * unless such a target exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using TalroRio.View;

namespace TalroRio.Commands
{
	internal class RunProcessCommand : ICommand
	{
		public virtual bool CanExecute(object parameter)
		{
			return true;
		}

		public virtual event System.EventHandler CanExecuteChanged;

		public void Execute(object parameter)
		{
			// A Uri is opened by its absolute form; any other parameter is cast to string, so
			// other types throw.
			if (parameter is Uri)
				Process.Start(new ProcessStartInfo(((Uri) parameter).AbsoluteUri));
			else
			{
				var procPath = (string) parameter;
				if (!File.Exists(procPath) && !Directory.Exists(procPath))
				{
					MessageBoxShower.ShowWarning("File doesn't exists");
				}
				else Process.Start((string) parameter);
			}
		}
	}

	internal class RunProcessWithCheckCommand : RunProcessCommand
	{
		public override bool CanExecute(object parameter)
		{
			// Existence is checked each time CanExecute is queried, and a null parameter disables
			// the command.
			return parameter != null && (parameter is Uri || File.Exists((string) parameter) || Directory.Exists((string) parameter));
		}

		public override event System.EventHandler CanExecuteChanged;

	}
}
