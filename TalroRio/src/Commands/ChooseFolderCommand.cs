/*
 * Shows a folder browser and raises FolderChoosen with the selected path when the user clicks OK.
 * A path given as the parameter becomes the starting folder only if it is found to exist, either
 * directly or, with a timeout set, by a background check that counts as missing when it runs past
 * the timeout.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;

namespace TalroRio.Commands
{
    internal class ChooseFolderCommand : ICommand
    {
        public event Action<string> FolderChoosen;
        private readonly int? _timeout;

        public ChooseFolderCommand(int? timeout = null)
        {
            _timeout = timeout;
            // The new-folder button stays on unless a caller clears the property before Execute.
            ShowNewFolderButton = true;
        }

        public bool ShowNewFolderButton { get; set; }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public async void Execute(object parameter)
        {
            var dialog = new FolderBrowserDialog();

             var currentPath = parameter as string;
             if (currentPath != null 
                    && (_timeout == null && Directory.Exists(currentPath)
                        || _timeout != null && await FastCheckAsync(currentPath)))
                     dialog.SelectedPath = currentPath;

            dialog.ShowNewFolderButton = ShowNewFolderButton;    
            if (dialog.ShowDialog() != DialogResult.OK)
                return;
            FolderChoosen?.Invoke(dialog.SelectedPath);
        }
        /// <summary>
        /// Returns false when the delay of _timeout milliseconds, or 1000 if unset, finishes first;
        /// the Directory.Exists task is not cancelled.
        /// </summary>
        private async Task<bool> FastCheckAsync(string currentPath)
        {
            var checkTask = System.Threading.Tasks.Task.Run(() => Directory.Exists(currentPath));
            var checkWithTimeout = await System.Threading.Tasks.Task.WhenAny(checkTask, System.Threading.Tasks.Task.Delay(_timeout ?? 1000));
            if (checkWithTimeout == checkTask)
                return checkTask.Result;
            return false;
        }
    }
}
