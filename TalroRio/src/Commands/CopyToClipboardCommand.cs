/*
 * Copies the parameter's text form to the clipboard; a null parameter puts an empty string there.
 */
using System.Windows;
using System.Windows.Input;

namespace TalroRio.Commands
{
	internal class CopyToClipboardCommand : ICommand
	{
		public bool CanExecute(object parameter)
		{
			return true;
		}

		public void Execute(object parameter)
		{
			Clipboard.SetText(parameter?.ToString() ?? "");
		}

		public event System.EventHandler CanExecuteChanged;
	}
}
